/*
 * Hub room identities; HubRoom decides teleport permission for each value.
 */
namespace ELLEDEX.Hub
{
    public enum HubRoomType
    {
        Schoolyard,

        LandingPlatform,

        Atrium,

        Promenade,

        Faction1,

        Faction2,

        Faction3,

        Faction4,

        SecretHideout
    }
}
