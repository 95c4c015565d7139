/*
 * A content asset for one hub room. It holds the map marker entries, a dedicated lost schoolmate
 * entry and a list of schoolmates. It reports whether any schoolmate that counts for this room
 * still has an unseen first-encounter dialogue.
 */
using UnityEngine;
using ELLEDEX.PlayerProgression;
using ELLEDEX.LostSchoolmates;
using ELLEDEX.DialogueSystem;
namespace ELLEDEX.Hub
{
    [CreateAssetMenu(fileName = "HubRoomContentContainer", menuName = "Hub/ContentContainer")]
    public class HubRoomContentContainer : ScriptableObject
    {
        [SerializeField]
        private HubRoomContentEntry[] m_arContentEntries;

        [SerializeField]
        private HubRoomContentEntry m_lostSchoolmateContentEntry;

        [SerializeField]
        private LostSchoolmate_SO[] m_arRescuedSchoolmates;

        public HubRoomContentEntry[] arContentEntries => m_arContentEntries;
        public HubRoomContentEntry LostSchoolmateContentEntry => m_lostSchoolmateContentEntry;
        public LostSchoolmate_SO[] arRescuedSchoolmates => m_arRescuedSchoolmates;

        public bool bAnyRescuedSchoolmateWithRewardDialogue(bool _bConsiderDefaultSchoolmates)
        {
            if (m_arRescuedSchoolmates == null || m_arRescuedSchoolmates.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < m_arRescuedSchoolmates.Length; i++)
            {
                LostSchoolmate_SO schoolmateSO = m_arRescuedSchoolmates[i];

                if (schoolmateSO == null)
                {
                    continue;
                }

                // Default schoolmates count without being rescued only when the flag is true;
                // every other schoolmate must appear in the saved rescued set.
                if (!schoolmateSO.bDefaultSchoolmate || !_bConsiderDefaultSchoolmates)
                {
                    if (!ProgressionSaveData.s_hashRescuedSchoolmates.Contains(schoolmateSO.strGuid))
                    {
                        continue;
                    }
                }

                // Only the first dialogue flow's first-encounter dialogue is checked, and the loop
                // returns on the first schoolmate whose dialogue is unseen.
                DialogueFlow[] arFlows = schoolmateSO.DialogueSpeakerStateHub.arDialogueFlows;

                if (arFlows == null || arFlows.Length == 0)
                {
                    continue;
                }

                if (!ProgressionSaveData.bHasSeenFirstEncounterDialogue(arFlows[0].FirstEncounterDialogueSO?.strGuid))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
