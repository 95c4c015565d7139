/*
 * Asset data that describes one hub area: its room type, the core scene to load and its list of
 * exits. Each exit links an exit direction to the next area's data and to the direction by which
 * that area is entered. HubManager uses the two lookups to resolve a portal exit into the scene to
 * load and the portal to spawn at.
 */
using MM.SceneManagement;
using UnityEngine;

namespace ELLEDEX.Hub
{
    /// <summary>
    /// Contains all information necessary for connecting and loading a hub area.
    /// </summary>
    [CreateAssetMenu(fileName = "X_HubAreaData_SO", menuName = "Hub/AreaData")]
    public class HubAreaDataSO : ScriptableObject
    {
        #region Editor Fields
        [SerializeField]
        private HubRoomType m_eHubType;
        [SerializeField]
        private AssetReferenceSceneAsset m_hubAreaCoreScene;
        [SerializeField]
        private HubExitData[] m_arHubExitDatas;
        #endregion

        #region Properties
        public HubRoomType eHubType => m_eHubType;
        public AssetReferenceSceneAsset HubAreaCoreScene => m_hubAreaCoreScene;
        public HubExitData[] arHubExitDatas => m_arHubExitDatas;
        #endregion

        #region Public Methods
        public HubAreaDataSO GetHubAreaDataOfDirection(HubExitData.CardinalDirection _eExitDirection)
        {
            // A linear scan where the first exit with the direction wins; with no match the result
            // is null.
            foreach (HubExitData hubExitData in m_arHubExitDatas)
            {
                if (hubExitData.eExitDirection == _eExitDirection)
                {
                    return hubExitData.NextHubAreaData;
                }
            }
            return null;
        } 
        #endregion

        #region Internal Methods
        /// <summary>
        /// Gives the direction by which the next area is entered, e.g. an exit entry (East, next
        /// area, West) turns East into West.
        /// </summary>
        internal HubExitData.CardinalDirection eGetEntryDirection(HubExitData.CardinalDirection _eExitDirection)
        {
            foreach (HubExitData hubExitData in m_arHubExitDatas)
            {
                if (_eExitDirection == hubExitData.eExitDirection)
                {
                    return hubExitData.eEntryDirection;
                }
            }
            // With no matching exit the entry direction falls back to North.
            return HubExitData.CardinalDirection.North;
        }
        #endregion
    }

    /// <summary>
    /// A helper class containing information about one exit from a hub area.
    /// </summary>
    [System.Serializable]
    public class HubExitData
    {
        #region Editor Fields
        [SerializeField]
        [Tooltip ("The direction in which this hub area is exited.")]
        private CardinalDirection m_eExitDirection;
        [SerializeField]
        [Tooltip("The hub area the player will enter.")]
        private HubAreaDataSO m_nextHubAreaData;
        [SerializeField]
        [Tooltip("The direction in which the next hub area will be entered.")]
        private CardinalDirection m_eEntryDirection;
        #endregion

        #region Properties
        public CardinalDirection eExitDirection => m_eExitDirection;
        public HubAreaDataSO NextHubAreaData => m_nextHubAreaData;
        public CardinalDirection eEntryDirection => m_eEntryDirection;
        #endregion

        #region Additional Types
        /// <summary>
        /// Unity stores these enum values as integers in serialized assets, so reordering the
        /// members changes the directions saved in existing data.
        /// </summary>
        public enum CardinalDirection
        {
            North,
            East,
            West,
            South
        }
        #endregion
    }
}
