/*
 * Trigger volume at one hub exit that records which players stand inside it. When player one is
 * inside, and in coop player two as well, it raises a static event with its exit direction, which
 * HubArea forwards to HubManager to start the area change. Its spawn data is also where players
 * arrive when entering through this portal's direction.
 */
using System;
using MM.Entities;
using MM.Entities.PossessionSystem;
using MM.Entities.SubComponents;
using MM.GameState;
using MM.World;
using UnityEngine;

namespace ELLEDEX.Hub
{
    /// <summary>
    /// Transports the player when entering its tirgger collider.
    /// </summary>
    public class HubPortal : MonoBehaviour
    {
        #region Editor Fields
        [SerializeField]
        private WorldRoomSpawnData m_spawnData;
        [SerializeField]
        private HubExitData.CardinalDirection m_eExitDirection;
        #endregion

        #region Private Fields
        /// <summary>
        /// Players currently inside the trigger; cleared again when they exit.
        /// </summary>
        private Entity m_player1;
        private Entity m_player2;
        #endregion

        #region Properties
        public WorldRoomSpawnData SpawnData => m_spawnData;
        public HubExitData.CardinalDirection eCardinalDirection => m_eExitDirection;
        #endregion

        #region Events
        public static event Action<HubExitData.CardinalDirection> s_teleportationTriggeredEvent;
        #endregion

        #region Unity Methods
        private void OnTriggerExit(Collider other)
        {
            // Exits are not filtered by tag, but only a stored player entity clears a slot.
            if (other.TryGetComponent(out EntityCollisionHandler entityCollisionHandler))
            {
                if (entityCollisionHandler.Entity == m_player1)
                    m_player1 = null;
                if (entityCollisionHandler.Entity == m_player2)
                    m_player2 = null;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Entries during an active teleport are not recorded, so that player must leave and
            // re-enter to count.
            if (!other.CompareTag("Player") || EntityPossessionManager.bPlayerTeleportationActive)
                return;
            
            if (other.TryGetComponent(out EntityCollisionHandler entityCollisionHandler))
            {
                // Player id 0 fills the first slot; any other id fills the second.
                if (entityCollisionHandler.Entity.iPlayerId == 0)
                {
                    m_player1 = entityCollisionHandler.Entity;
                }
                else
                {
                    m_player2 = entityCollisionHandler.Entity;
                }

                // In coop both players must have entered; the stored players are cleared on exit, so
                // both must be inside the portal at the same time.
                if (m_player1 != null)
                {
                    if (!GameStateManager.bPlayingCoop || m_player2 != null)
                    {
                        // The event is static, so every subscribed HubArea receives it.
                        s_teleportationTriggeredEvent?.Invoke(m_eExitDirection);
                    }
                }
            }
        } 
        #endregion
    }
}
