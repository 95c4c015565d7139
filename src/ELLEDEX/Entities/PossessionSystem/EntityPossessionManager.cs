/*
 * Teleports the entity each player controller possesses, and its companion, to positions and
 * rotations from a WorldTeleportationData. TeleportPlayers runs a coroutine that covers the
 * screen, calls back, waits for a validator, moves everyone and uncovers the screen, with a static
 * flag set while it runs; TeleportPlayersNoTransition moves them at once. Both refuse while any
 * blocker object is registered, and target values set during the coroutine can replace the data
 * passed at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LB_Utility.Singletons;
using MM.LoadingScreenSystem;
using MM.World;
using UnityEngine;

namespace ELLEDEX.Entities.PossessionSystem
{
    /// <summary>The player controllers and the entities they possess, and how those are teleported.</summary>
    public class EntityPossessionManager : MonoBehaviourSingleton<EntityPossessionManager>
    {
        /// <summary>Time the transition takes to cover the screen, and again to uncover it.</summary>
        private const float kfTransitionSeconds = 0.5f;

        [SerializeField] private PlayerEntityController[] m_arPlayerControllers = new PlayerEntityController[0];

        /// <summary>
        /// A set, so adding the same blocker twice counts once and a single remove releases it.
        /// </summary>
        private readonly HashSet<object> m_hashTeleportBlockers = new HashSet<object>();
        /// <summary>
        /// Landing data given by SetPlayerTeleportTargetValues while a transition runs; cleared
        /// each time TeleportPlayers starts.
        /// </summary>
        private WorldTeleportationData m_teleportTargetValues;

        public delegate bool ValidatePlayerTeleportReadyDelegate();

        public static bool bPlayerTeleportationActive { get; private set; }

        public PlayerEntityController GetPlayerController(int _iPlayerId) => m_arPlayerControllers[_iPlayerId];

        /// <summary>While any blocker is added, players are not teleported.</summary>
        public void AddTeleportBlocker(object _blocker) => m_hashTeleportBlockers.Add(_blocker);
        public void RemoveTeleportBlocker(object _blocker) => m_hashTeleportBlockers.Remove(_blocker);

        public void TeleportPlayersNoTransition(WorldTeleportationData _teleportationData)
        {
            if (!bTeleportBlocked())
            {
                MovePlayers(_teleportationData);
            }
        }

        /// <summary>
        /// Covers the screen with the transition and calls _onTransitionCovered, waits until the
        /// validator passes, moves the players and uncovers the screen. With _bUseTargetValues the
        /// players land where SetPlayerTeleportTargetValues said meanwhile.
        /// </summary>
        public void TeleportPlayers(WorldTeleportationData _teleportationData, TransitionType _eTransitionType, bool _bUseTargetValues,
            Action _onTransitionCovered, ValidatePlayerTeleportReadyDelegate _teleportValidator, bool bPlayTeleportEffects = false)
        {
            if (bTeleportBlocked())
            {
                return;
            }
            bPlayerTeleportationActive = true;
            // Clearing here keeps target values left from an earlier teleport from being used by
            // this one.
            m_teleportTargetValues = null;
            StartCoroutine(coroTeleportPlayers(_teleportationData, _eTransitionType, _bUseTargetValues, _onTransitionCovered, _teleportValidator, bPlayTeleportEffects));
        }

        public void SetPlayerTeleportTargetValues(WorldTeleportationData _teleportationData)
        {
            m_teleportTargetValues = _teleportationData;
        }

        private IEnumerator coroTeleportPlayers(WorldTeleportationData _teleportationData, TransitionType _eTransitionType, bool _bUseTargetValues,
            Action _onTransitionCovered, ValidatePlayerTeleportReadyDelegate _teleportValidator, bool _bPlayTeleportEffects)
        {
            Debug.Log($"{_eTransitionType} transition covers the screen.");
            yield return new WaitForSeconds(kfTransitionSeconds);
            _onTransitionCovered?.Invoke();

            // A null validator means no wait; otherwise it is polled once per frame and the
            // players stay put while it returns false. With no wait the teleport takes about 1
            // second, two waits of kfTransitionSeconds.
            while (_teleportValidator != null && !_teleportValidator())
            {
                yield return null;
            }

            // Target values win only when asked for and set after TeleportPlayers cleared them,
            // for example from _onTransitionCovered or while the validator holds.
            MovePlayers(_bUseTargetValues && m_teleportTargetValues != null ? m_teleportTargetValues : _teleportationData);
            if (_bPlayTeleportEffects)
            {
                Debug.Log("Teleport effects play on the players.");
            }
            yield return new WaitForSeconds(kfTransitionSeconds);
            bPlayerTeleportationActive = false;
        }

        private bool bTeleportBlocked()
        {
            if (m_hashTeleportBlockers.Count > 0)
            {
                Debug.Log("Teleport refused: a teleport blocker is active.");
            }
            return m_hashTeleportBlockers.Count > 0;
        }

        private void MovePlayers(WorldTeleportationData _teleportationData)
        {
            for (int i = 0; i < m_arPlayerControllers.Length; i++)
            {
                Entity player = m_arPlayerControllers[i].CurrentPossessedEntity;
                // Controller i uses entry 2i for its entity and 2i + 1 for its companion: with two
                // controllers, player 1 takes index 2 and its companion index 3, so the arrays
                // need two entries per controller.
                player.transform.position = _teleportationData.arPositions[2 * i];
                player.transform.rotation = _teleportationData.arRotations[2 * i];
                Entity companion = m_arPlayerControllers[i].CompanionEntity;
                if (companion != null)
                {
                    companion.transform.position = _teleportationData.arPositions[2 * i + 1];
                    companion.transform.rotation = _teleportationData.arRotations[2 * i + 1];
                }
            }
        }

        private void OnDestroy()
        {
            // Coroutines stop when their MonoBehaviour is destroyed, so without this the static
            // flag could stay true after a teleport cut short.
            bPlayerTeleportationActive = false;
        }
    }
}
