/*
 * Holds the slot of every hub room and tracks which rooms the player has visited, keyed by
 * HubRoomType. On Start it loads the visited set from progression data, marks those slots visited
 * and broadcasts their room transforms. HubManager calls SetActiveHubRoom as areas are entered and
 * left, which also adds rooms to the set. The set is written back before progression is saved and
 * when a dungeon is entered. It also maps room types to area data for direct teleports.
 */
using System;
using System.Collections.Generic;
using MM.DungeonSystem;
using MM.SaveLoad;
using UnityEngine;

namespace ELLEDEX.Hub
{
    /// <summary>
    /// Manages all room slots and knows about their current states.
    /// </summary>
    public class HubFloorLayout : MonoBehaviour
    {
        #region Editor Fields
        [SerializeField]
        private HubRoomSlot m_hubSlotSchoolyard;
        [SerializeField]
        private HubRoomSlot m_hubSlotLandingPlatform;
        [SerializeField]
        private HubRoomSlot m_hubSlotAtrium;
        [SerializeField]
        private HubRoomSlot m_hubSlotPromenade;
        [SerializeField]
        private HubRoomSlot m_hubSlotFaction1;
        [SerializeField]
        private HubRoomSlot m_hubSlotFaction2;
        [SerializeField]
        private HubRoomSlot m_hubSlotFaction3;
        [SerializeField]
        private HubRoomSlot m_hubSlotFaction4;
        [SerializeField]
        private HubRoomSlot m_hubSlotSecretHideout;
        [SerializeField]
        private HubAreaDataSO[] m_arHubAreaDataSOs;
        #endregion

        #region Private Fields
        /// <summary>
        /// Key under which the visited room set is saved and loaded.
        /// </summary>
        private const string ksIdentifier = "VisitedHubRooms";
        private Dictionary<HubRoomType, HubAreaDataSO> m_dictRoomTypeToAreaData;
        /// <summary>
        /// The in-memory visited set; it is what gets saved, and as a HashSet it ignores repeat
        /// visits.
        /// </summary>
        private HashSet<HubRoomType> m_hashVisitedRooms = new HashSet<HubRoomType>();
        #endregion

        #region Public Fields
        public static HubFloorLayout Instance;
        #endregion

        #region Public Properties
        /// <summary>
        /// Static, so it is cleared in OnDestroy to avoid keeping a room from a destroyed layout.
        /// </summary>
        public static HubRoom ActiveHubRoom { get; private set; }
        #endregion

        #region Events
        /// <summary>
        /// Carries the transforms of rooms loaded as visited; raised once from Start.
        /// </summary>
        public static event Action<List<Transform>> s_visitedRoomsInitializedEvent;
        public static event Action<HubRoom> OnActiveHubRoomChanged;
        #endregion

        #region Unity Methods
        private void OnDestroy()
        {
            SaveLoadManager.OnBeforeSaveProgressionToStorage -= OnSaveGameState;
            EnterDungeonGameEvent.s_enterDungeonEvent -= OnEnterDungeon;
            ActiveHubRoom = null;
        }

        private void Awake()
        {
            if (Instance != null)
            {
                // Destroys only the previous component, not its GameObject.
                Destroy(Instance);
            }
            Instance = this;
            EnterDungeonGameEvent.s_enterDungeonEvent += OnEnterDungeon;
            SaveLoadManager.OnBeforeSaveProgressionToStorage += OnSaveGameState;
            CreateRoomTypeToAreaDataDictionary();
        }

        private void CreateRoomTypeToAreaDataDictionary()
        {
            m_dictRoomTypeToAreaData = new Dictionary<HubRoomType, HubAreaDataSO>();
            for (int i = 0; i < m_arHubAreaDataSOs.Length; i++)
            {
                // Each area data asset must have a distinct room type; a duplicate makes Add
                // throw.
                m_dictRoomTypeToAreaData.Add(m_arHubAreaDataSOs[i].eHubType, m_arHubAreaDataSOs[i]);
            }
        }
        #endregion

        #region Internal Methods
        internal HubAreaDataSO GetHubAreaData(HubRoomType _eRoomType)
        {
            // Throws KeyNotFoundException for a room type that has no area data in the editor
            // list.
            return m_dictRoomTypeToAreaData[_eRoomType];
        }
        #endregion

        #region Unity Methods
        private void Start()
        {                        
            // Run in Start, after every Awake, so listeners that subscribed in Awake receive the
            // visited rooms event.
            InitializeVisitedRooms();           
        }
        #endregion

        #region Event Listeners
        private void OnEnterDungeon(GameObject arg1, GameObject arg2)
        {
            // Entering a dungeon saves the visited rooms at once.
            OnSaveGameState();
        }
        #endregion

        #region Private Methods
        private void OnSaveGameState()
        {
            SaveLoadManager.Instance.SaveProgressionData(ksIdentifier, m_hashVisitedRooms);
        }

        private void InitializeVisitedRooms()
        {
            // With no saved entry an empty set is used, and the event then carries an empty list.
            HashSet<HubRoomType> hashVisitedRooms = SaveLoadManager.Instance.LoadProgressionDataWithKey<HashSet<HubRoomType>>(ksIdentifier, new HashSet<HubRoomType>());

            List<Transform> liVisitedRoomTransforms = new List<Transform>();
            foreach (HubRoomType eRoomType in hashVisitedRooms)
            {
                m_hashVisitedRooms.Add(eRoomType);

                // A saved room type that has no slot case makes GetHubRoomSlot throw and stops the
                // load.
                HubRoomSlot hubRoomSlot = GetHubRoomSlot(eRoomType);
                hubRoomSlot.SetVisited(true);
                liVisitedRoomTransforms.Add(hubRoomSlot.Room.transform);
            }
            s_visitedRoomsInitializedEvent?.Invoke(liVisitedRoomTransforms);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Called with true on entering an area and false on leaving it, so the room counts as
        /// visited either way and only the current-room flag differs.
        /// </summary>
        public void SetActiveHubRoom(HubRoomType _eHubRoomType, bool _bActive)
        {
            HubRoomSlot activeHubRoomSlot = GetHubRoomSlot(_eHubRoomType);
            ActiveHubRoom = activeHubRoomSlot.HubRoom;
            activeHubRoomSlot.SetVisited(true);
            ActiveHubRoom.SetCurrentRoom(_bActive);
            m_hashVisitedRooms.Add(_eHubRoomType);
            // Listeners receive the room even when it was just made inactive.
            OnActiveHubRoomChanged?.Invoke(ActiveHubRoom);
        }

        /// <summary>
        /// Maps every listed room type to its editor slot; any other value throws
        /// NotImplementedException.
        /// </summary>
        private HubRoomSlot GetHubRoomSlot(HubRoomType _eHubRoomType)
        {
            HubRoomSlot hubRoomSlot;
            switch (_eHubRoomType)
            {
                case HubRoomType.Schoolyard:
                    hubRoomSlot = m_hubSlotSchoolyard;
                    break;

                case HubRoomType.LandingPlatform:
                    hubRoomSlot = m_hubSlotLandingPlatform;
                    break;

                case HubRoomType.Atrium:
                    hubRoomSlot = m_hubSlotAtrium;
                    break;

                case HubRoomType.Promenade:
                    hubRoomSlot = m_hubSlotPromenade;
                    break;

                case HubRoomType.Faction1:
                    hubRoomSlot = m_hubSlotFaction1;
                    break;

                case HubRoomType.Faction2:
                    hubRoomSlot = m_hubSlotFaction2;
                    break;

                case HubRoomType.Faction3:
                    hubRoomSlot = m_hubSlotFaction3;
                    break;

                case HubRoomType.Faction4:
                    hubRoomSlot = m_hubSlotFaction4;
                    break;

                case HubRoomType.SecretHideout:
                    hubRoomSlot = m_hubSlotSecretHideout;
                    break;

                default:
                    throw new NotImplementedException();
            }

            return hubRoomSlot;
        }

        /// <summary>
        /// Same mapping as GetHubRoomSlot, returning the slot's room instead of the slot.
        /// </summary>
        private HubRoom GetHubRoom(HubRoomType _eHubRoomType)
        {
            HubRoom hubRoom;

            switch (_eHubRoomType)
            {
                case HubRoomType.Schoolyard:
                    hubRoom = m_hubSlotSchoolyard.HubRoom;
                    break;

                case HubRoomType.LandingPlatform:
                    hubRoom = m_hubSlotLandingPlatform.HubRoom;
                    break;

                case HubRoomType.Atrium:
                    hubRoom = m_hubSlotAtrium.HubRoom;
                    break;

                case HubRoomType.Promenade:
                    hubRoom = m_hubSlotPromenade.HubRoom;
                    break;

                case HubRoomType.Faction1:
                    hubRoom = m_hubSlotFaction1.HubRoom;
                    break;

                case HubRoomType.Faction2:
                    hubRoom = m_hubSlotFaction2.HubRoom;
                    break;

                case HubRoomType.Faction3:
                    hubRoom = m_hubSlotFaction3.HubRoom;
                    break;

                case HubRoomType.Faction4:
                    hubRoom = m_hubSlotFaction4.HubRoom;
                    break;

                case HubRoomType.SecretHideout:
                    hubRoom = m_hubSlotSecretHideout.HubRoom;
                    break;

                default:
                    throw new NotImplementedException();
            }

            return hubRoom;
        }
        #endregion
    }
}
