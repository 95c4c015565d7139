// Plain stand-ins for the rest of the studio framework (MM.*) that the hub scripts call: game
// events, spawn and teleport data, the story state, the loading-screen transition kinds, the
// collision manager's fixed-update tick, stat tracking, and the drop and shop managers (the hub
// here spawns no drops and no shops, so those have nothing to remove).
using System;
using System.Collections.Generic;
using LB_Utility.Unity.Clock;
using MM.SceneManagement;
using UnityEngine;

namespace MM.DungeonSystem
{
    public static class EnterDungeonGameEvent
    {
        public static event Action<GameObject, GameObject> s_enterDungeonEvent;
    }
}

namespace MM.GameState
{
    public class PlayerEvent
    {
    }

    public class BackToMainMenuEvent : PlayerEvent
    {
    }
}

namespace MM.Entities
{
    /// <summary>Raises OnFixedUpdate on every physics step.</summary>
    public class EntityCollisionManager : MonoBehaviour
    {
        public static event Action OnFixedUpdate;

        private void FixedUpdate() => OnFixedUpdate?.Invoke();

        private void OnDestroy() => OnFixedUpdate = null;
    }

    public static class PlayerEntitySpawner
    {
        /// <summary>Where players appear when they come back into the hub.</summary>
        public static World.WorldRoomSpawnData PlayerHubSpawnData { get; set; }
    }
}

namespace MM.World
{
    [Serializable]
    public class WorldRoomSpawnData
    {
        public Transform tPlayer1Spawn;
        public Transform tPlayer1CompanionSpawn;
        public Transform tPlayer2Spawn;
        public Transform tPlayer2CompanionSpawn;
    }

    /// <summary>Where a teleport puts player 1, its companion, player 2 and its companion (in that order).</summary>
    public class WorldTeleportationData
    {
        public readonly Vector3[] arPositions = new Vector3[4];
        public readonly Quaternion[] arRotations = { Quaternion.identity, Quaternion.identity, Quaternion.identity, Quaternion.identity };

        public WorldTeleportationData()
        {
        }

        public WorldTeleportationData(WorldRoomSpawnData _spawnData)
            : this(_spawnData.tPlayer1Spawn.position, _spawnData.tPlayer1CompanionSpawn.position, _spawnData.tPlayer2Spawn.position, _spawnData.tPlayer2CompanionSpawn.position,
                   _spawnData.tPlayer1Spawn.rotation, _spawnData.tPlayer1CompanionSpawn.rotation, _spawnData.tPlayer2Spawn.rotation, _spawnData.tPlayer2CompanionSpawn.rotation)
        {
        }

        public WorldTeleportationData(Vector3 _v3Player1, Vector3 _v3Player1Companion, Vector3 _v3Player2, Vector3 _v3Player2Companion,
                                      Quaternion _qPlayer1, Quaternion _qPlayer1Companion, Quaternion _qPlayer2, Quaternion _qPlayer2Companion)
        {
            arPositions = new[] { _v3Player1, _v3Player1Companion, _v3Player2, _v3Player2Companion };
            arRotations = new[] { _qPlayer1, _qPlayer1Companion, _qPlayer2, _qPlayer2Companion };
        }
    }
}

namespace MM.World.Story
{
    public class StoryState
    {
        public AssetReferenceSceneAsset GameStartScene { get; set; }
    }

    public static class StoryStateHandler
    {
        /// <summary>The running story; none in a game without story.</summary>
        public static StoryState ActiveStoryState { get; set; }
    }
}

namespace MM.LoadingScreenSystem
{
    public enum TransitionType
    {
        Wipe
    }
}

namespace MM.DropFramework
{
    public static class DropManager
    {
        public static void DespawnAllDropObjects()
        {
        }
    }
}

namespace MM.Shop
{
    public class ShopManager
    {
        public static ShopManager Instance { get; } = new ShopManager();

        public void DestroyEmptyShopInstances()
        {
        }
    }
}

namespace MM.StatTrackingSystem
{
    public class GameplayStat_SO : ScriptableObject
    {
    }

    public class GameplayStats
    {
        private readonly Dictionary<GameplayStat_SO, double> m_dictValues = new Dictionary<GameplayStat_SO, double>();

        public void ModifyStat(GameplayStat_SO _stat, double _dValue)
        {
            m_dictValues.TryGetValue(_stat, out double dOld);
            m_dictValues[_stat] = dOld + _dValue;
        }
    }

    public class StatTracker
    {
        public static StatTracker Instance { get; } = new StatTracker();

        public GameplayStats LifeTimeStats { get; } = new GameplayStats();
    }

    public static class GameTimeTracker
    {
        public static IngameClock HubTimeClock { get; set; }
    }
}

namespace MM.DataConditions.GenericDataConditionComparers
{
    public enum HasComparer
    {
        Has,
        HasNot
    }
}
