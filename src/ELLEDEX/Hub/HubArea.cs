/*
 * Scene component of one hub area that makes itself HubManager's active area as soon as it wakes.
 * It maps each of its portals by cardinal direction and passes portal teleport requests on to
 * HubManager. After a scene load HubManager reads its default, teleportation or portal entry spawn
 * data to place the players.
 */
using System.Collections.Generic;
using MM.Entities;
using MM.Entities.PossessionSystem;
using MM.World;
using UnityEngine;
using static ELLEDEX.Hub.HubExitData;

namespace ELLEDEX.Hub
{
    /// <summary>
    /// A component present in every instance of a hub area scene, containing all external dependencies used by it.
    /// </summary>
    public class HubArea : MonoBehaviour
    {
        #region Editor Fields
        [SerializeField]
        private HubAreaDataSO m_hubAreaDataSO;
        [SerializeField]
        private HubPortal[] m_arHubPortals;
        [SerializeField]
        private WorldRoomSpawnData m_defaultSpawnData;
        [SerializeField]
        private WorldRoomSpawnData m_teleportationSpawnData;
        #endregion

        #region Private Fields
        private Dictionary<CardinalDirection, HubPortal> m_dictDirectionalPortalMap;
        #endregion

        #region Properties
        public WorldRoomSpawnData DefaultSpawnData => m_defaultSpawnData;
        public WorldRoomSpawnData TeleportationSpawnData => m_teleportationSpawnData;
        public HubAreaDataSO HubAreaDataSO => m_hubAreaDataSO;
        #endregion

        #region Unity Methods

        private void Awake()
        {
            // This calls into HubFloorLayout.Instance, so the layout scene must already be loaded
            // when an area scene wakes.
            HubManager.SetActiveHubArea(this);

            CreateDirectionalPortalMap();

            AddTeleportationListener();
        }

        private void CreateDirectionalPortalMap()
        {
            m_dictDirectionalPortalMap = new Dictionary<CardinalDirection, HubPortal>();
            for (int i = 0; i < m_arHubPortals.Length; i++)
            {
                // Dictionary.Add throws on a duplicate key, so two portals set to the same
                // direction make Awake fail.
                m_dictDirectionalPortalMap.Add(m_arHubPortals[i].eCardinalDirection, m_arHubPortals[i]);
            }
        }

        private void OnDestroy()
        {
            // The portal event is static, so a destroyed area must unsubscribe or it would keep
            // forwarding requests.
            RemoveTeleportationListener();
        } 
        #endregion

        #region Private Methods
        private void AddTeleportationListener()
        {
            HubPortal.s_teleportationTriggeredEvent += OnTeleportationTriggered;
        }

        private void RemoveTeleportationListener()
        {
            HubPortal.s_teleportationTriggeredEvent -= OnTeleportationTriggered;
        }
        #endregion

        #region Event Listeners
        private void OnTeleportationTriggered(CardinalDirection _eDirection)
        {
            // Every live HubArea is subscribed, so each one forwards a portal's request.
            HubManager.TriggerTeleportation(_eDirection);
        }
        #endregion

        #region Internal Methods
        internal WorldRoomSpawnData GetPortalEntrySpawnData(CardinalDirection _eEntryDirection)
        {
            // Throws KeyNotFoundException when no portal of this area faces the requested entry
            // direction.
            return m_dictDirectionalPortalMap[_eEntryDirection].SpawnData;
        }
        #endregion
    }
}
