/*
 * Runs the hub session, from startup through moves between areas to departure for a dungeon or the
 * main menu. Startup loads the floor layout scene, then the story's start scene. Once scene work
 * finishes it places the players at the active area's default spawn and raises
 * OnHubManagerInitialized one fixed step later. A move between areas clears the current area,
 * starts a wipe teleport and, behind the loading screen, swaps in the next area's core scene. The
 * new area's HubArea then registers itself, and static fields carry the entry direction across the
 * load so the spawn point can be picked. It also times the session and adds the elapsed seconds to
 * a lifetime stat.
 */
using System;
using LB_Utility.Singletons;
using LB_Utility.Unity;
using LB_Utility.Unity.Clock;
using LB_Utility.Unity.EventManager;
using MM.DialogueSystem;
using MM.DropFramework;
using MM.DungeonSystem;
using MM.Entities;
using MM.Entities.PossessionSystem;
using MM.GameState;
using MM.LoadingScreenSystem;
using MM.PlayerProgression;
using MM.SaveLoad;
using MM.SceneManagement;
using MM.Shop;
using MM.StatTrackingSystem;
using MM.World;
using MM.World.Story;
using UnityEngine;
using Cardinals = ELLEDEX.Hub.HubExitData.CardinalDirection;

namespace ELLEDEX.Hub
{
    /// <summary>
    /// Loads the player's selected hub area, initializes all room slots and provides an API for the room management.
    /// </summary>
    public class HubManager : MonoBehaviour
    {
        #region Editor Fields
        /// <summary>
        /// When set, Awake only raises OnHubManagerInitialized and returns, leaving Instance unset
        /// and skipping every other setup step.
        /// </summary>
        [SerializeField] private bool m_bJustInvokeAndDestroy = false;
        [SerializeField] private AssetReferenceSceneAsset m_hubLayoutScene;
        [SerializeField] private AssetReferenceSceneAsset m_noStoryStartScene;
        [SerializeField] private ProgressionMilestoneBase_SO m_gameIntroCompletedMilestoneSO;
        [SerializeField] private ProgressionMilestoneBase_SO m_tutorialCompletedMilestoneSO;
        [SerializeField] private GameplayStat_SO m_hubTimeStatSO;
        #endregion

        #region Static Fields
        /// <summary>
        /// True from the start of an area change until the new scene is placed; the teleport
        /// validator waits on it.
        /// </summary>
        public static bool s_bHubAreaChangeInProgress = false;

        /// <summary>
        /// Static state that spans the asynchronous scene swap, read in OnSceneOperationFinished
        /// after the new area exists.
        /// </summary>
        private static bool s_bDirectTeleportationInProgress;
        private static Cardinals s_eTeleportExitDirection;
        private static Cardinals s_eTeleportEntryDirection;
        private static WorldTeleportationData s_teleportationData;
        #endregion

        #region Public Properties
        public static HubManager Instance { get; private set; }
        public static HubArea ActiveHubArea { get; private set; }
        #endregion

        #region Events
        /// <summary>
        /// Invoked once the hub manager has finished its initialization.
        /// </summary>
        public static event Action OnHubManagerInitialized;
        #endregion

        #region Unity Methods
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(Instance);
                Instance = null;
            }

            if (m_bJustInvokeAndDestroy)
            {
                OnHubManagerInitialized?.Invoke();
                return;
            }
            Instance = this;
            // The manager and layout scenes are marked persistent here and in OnHubLayoutLoaded,
            // and unmarked in RemoveFromPersistentScenes before leaving for a dungeon or the menu.
            UnitySceneManager.AddPersistentScene(gameObject.scene);
            SaveLoadManager.Instance.EnableOnApplicationQuitAutoSave();
            EnterDungeonGameEvent.s_enterDungeonEvent += OnEnterDungeonInvoked;
            UnityEventManager<PlayerEvent>.Instance.AddListener<BackToMainMenuEvent>(OnBackToMainMenu);          

            GameStateManager.SetGameState(GameStateManager.GameState.Hub);
            GameStateManager.OnBeforeBackToMenu += SaveHubTime;
            // A fresh clock per session; SaveHubTime adds its seconds to the lifetime stat, then
            // stops and clears it.
            GameTimeTracker.HubTimeClock = new IngameClock();
            GameTimeTracker.HubTimeClock.Start();
        }

        private void OnDestroy()
        {
            GameStateManager.OnBeforeBackToMenu -= SaveHubTime;
            UnitySceneManager.OnSceneOperationsFinished -= OnSceneOperationsFinishedDuringHubInit;
            // Clears every subscriber of this static event so listeners from this session do not
            // carry over.
            OnHubManagerInitialized = null;
            Instance = null;
            EnterDungeonGameEvent.s_enterDungeonEvent -= OnEnterDungeonInvoked;
            UnityEventManager<PlayerEvent>.Instance?.RemoveListener<BackToMainMenuEvent>(OnBackToMainMenu);
            StopAndResetHubTimeClock();
        }

        private void Start()
        {
            ShopManager.Instance.DestroyEmptyShopInstances();
            // The layout loads first because each HubArea's Awake calls HubFloorLayout.Instance.
            UnitySceneManager.LoadScene(m_hubLayoutScene, OnHubLayoutLoaded);
        }

        private void OnHubLayoutLoaded()
        {
            UnitySceneManager.AddPersistentScene(HubFloorLayout.Instance.gameObject.scene);

            // Without an active story state the fixed no-story scene is used as the start scene.
            if (StoryStateHandler.ActiveStoryState != null)
            {
                UnitySceneManager.LoadScene(StoryStateHandler.ActiveStoryState.GameStartScene);
            }
            else
            {
                UnitySceneManager.LoadScene(m_noStoryStartScene);
            }
            // Subscribed after the start scene request; the handler unsubscribes itself when it runs.
            UnitySceneManager.OnSceneOperationsFinished += OnSceneOperationsFinishedDuringHubInit;
        }

        private void OnSceneOperationsFinishedDuringHubInit()
        {
            UnitySceneManager.OnSceneOperationsFinished -= OnSceneOperationsFinishedDuringHubInit;
            // By now the start scene's HubArea has set ActiveHubArea in its Awake, so its default
            // spawn can be used.
            MonoBehaviourSingleton<EntityPossessionManager>.Instance.TeleportPlayersNoTransition(new WorldTeleportationData(ActiveHubArea.DefaultSpawnData));

            // Removes itself when it runs, so the event fires once, on the first OnFixedUpdate
            // after the players are placed.
            void FinishHubInitialization()
            {
                EntityCollisionManager.OnFixedUpdate -= FinishHubInitialization;
                OnHubManagerInitialized?.Invoke();
            }

            EntityCollisionManager.OnFixedUpdate += FinishHubInitialization;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Apply when a player is moved away from the current hub area.
        /// </summary>
        public static void RemoveActiveHubArea()
        {
            // Does nothing when no area is active, so repeated calls are no-ops; otherwise the
            // area's room stops being the current room.
            if (ActiveHubArea != null)
            {
                DebugHelper.Log($"Player left Hub Area {ActiveHubArea.HubAreaDataSO.eHubType}.", LogPrefix.Hub);
                HubFloorLayout.Instance.SetActiveHubRoom(ActiveHubArea.HubAreaDataSO.eHubType, false);
                ActiveHubArea = null;
            }
        }

        /// <summary>
        /// Apply for updating the current hub area.
        /// </summary>
        public static void SetActiveHubArea(HubArea _hubArea)
        {
            // Called from HubArea.Awake of each loaded area; it also sets that area's default
            // spawn as the player hub spawn.
            ActiveHubArea = _hubArea;
            DebugHelper.Log($"Player entered Hub Area {ActiveHubArea.HubAreaDataSO.eHubType}.", LogPrefix.Hub);
            HubFloorLayout.Instance.SetActiveHubRoom(ActiveHubArea.HubAreaDataSO.eHubType, true);
            PlayerEntitySpawner.PlayerHubSpawnData = ActiveHubArea.DefaultSpawnData;
        }

        public static void DirectRoomTeleportation(HubRoomType _eRoomType, Action _onLoadingSceenFadeIn = null, EntityPossessionManager.ValidatePlayerTeleportReadyDelegate _teleportValidator = null)
        {
            // A room type missing from the layout's area data throws here instead of reaching the
            // null check.
            HubAreaDataSO hubAreaDataSO = HubFloorLayout.Instance.GetHubAreaData(_eRoomType);
            if (hubAreaDataSO != null)
            {
                // Makes OnSceneOperationFinished use the area's TeleportationSpawnData instead of
                // a portal's spawn.
                s_bDirectTeleportationInProgress = true;
                StartTeleportation(hubAreaDataSO, _onLoadingSceenFadeIn, _teleportValidator, true);
            }
        }

        /// <summary>
        /// Apply when the player is teleported into a different hub area.
        /// </summary>
        /// <param name="_eExitDirection">The direction in which the previous hub area was left. It needs to
        /// be the direction of one of the input axis (e.g. left, right, up, down).</param>
        public static void TriggerTeleportation(Cardinals _eExitDirection)
        {
            if (ActiveHubArea == null)
            {
                Debug.LogError("There was no active Hub Area while a teleportation was triggered.");
                return;
            }

            s_eTeleportExitDirection = _eExitDirection;
            // Stored statically for after the load, e.g. leaving East through an exit whose entry
            // is West spawns players at the next area's West portal.
            s_eTeleportEntryDirection = ActiveHubArea.HubAreaDataSO.eGetEntryDirection(_eExitDirection);
           
            StartTeleportation(ActiveHubArea.HubAreaDataSO.GetHubAreaDataOfDirection(s_eTeleportExitDirection));
        }        

        private static void StartTeleportation(HubAreaDataSO _nextHubAreaDataSO, Action _onLoadingSceenFadeIn = null, EntityPossessionManager.ValidatePlayerTeleportReadyDelegate _teleportValidator = null, bool _bPlayTeleportEffects = false)
        {
            // The current area is left and non-player entities and drops are cleared before the
            // transition starts.
            RemoveActiveHubArea();
            MonoBehaviourSingleton<EntityManager>.Instance.DespawnAllActiveNonPlayerEntities(new EntityDestroyData(EntityDestroyData.DestroyReason.HubAreaChange));
            DropManager.DespawnAllDropObjects();
            s_bHubAreaChangeInProgress = true;
            Action startNewRoomSetup = () => OnLoadingScreenFadedIn(_nextHubAreaDataSO);
            // The multicast delegate runs the scene swap first, then the caller's callback.
            if (_onLoadingSceenFadeIn != null) startNewRoomSetup += _onLoadingSceenFadeIn;

            // A caller validator is combined with the area change check, so both must pass when
            // it is invoked.
            EntityPossessionManager.ValidatePlayerTeleportReadyDelegate hubAreaChangeValidation = () => !s_bHubAreaChangeInProgress;
            if (_teleportValidator != null) hubAreaChangeValidation = () => !s_bHubAreaChangeInProgress && _teleportValidator();

            // Empty target data is passed; the real targets are set in OnSceneOperationFinished,
            // just before the flag clears and the validator passes.
            MonoBehaviourSingleton<EntityPossessionManager>.Instance.TeleportPlayers(new WorldTeleportationData(), TransitionType.Wipe, true,
                startNewRoomSetup,
                hubAreaChangeValidation,
                bPlayTeleportEffects: _bPlayTeleportEffects);
        }

        private static void OnLoadingScreenFadedIn(HubAreaDataSO _nextHubAreaDataSO)
        {
            // Subscribed before the load request so the completion is caught.
            UnitySceneManager.OnSceneOperationsFinished += OnSceneOperationFinished;
            MonoBehaviourSingleton<UnitySceneManager>.Instance.UnloadAllThenLoadScene(true, _nextHubAreaDataSO.HubAreaCoreScene);
        }

        private static void OnSceneOperationFinished()
        {
            UnitySceneManager.OnSceneOperationsFinished -= OnSceneOperationFinished;
            ShopManager.Instance.DestroyEmptyShopInstances();

            WorldRoomSpawnData spawnData;
            if (s_bDirectTeleportationInProgress)
            {
                // ActiveHubArea is now the newly loaded area, registered by its own Awake during
                // the load.
                spawnData = ActiveHubArea.TeleportationSpawnData;
            }
            else
            {
                spawnData = ActiveHubArea.GetPortalEntrySpawnData(s_eTeleportEntryDirection);
            }

            // Takes position and rotation of four transforms: each player and each player's
            // companion.
            s_teleportationData = new WorldTeleportationData(spawnData.tPlayer1Spawn.position, spawnData.tPlayer1CompanionSpawn.position, spawnData.tPlayer2Spawn.position, spawnData.tPlayer2CompanionSpawn.position,
                    spawnData.tPlayer1Spawn.rotation, spawnData.tPlayer1CompanionSpawn.rotation, spawnData.tPlayer2Spawn.rotation, spawnData.tPlayer2CompanionSpawn.rotation);            
            MonoBehaviourSingleton<EntityPossessionManager>.Instance.SetPlayerTeleportTargetValues(s_teleportationData);
            // Both flags are cleared only after the targets are set, which lets the waiting
            // teleport finish.
            s_bDirectTeleportationInProgress = false;
            s_bHubAreaChangeInProgress = false;
        }
        #endregion

        #region Event Listeners

        private void OnBackToMainMenu(BackToMainMenuEvent _event)
        {
            // Unsubscribes itself, so a second menu event does nothing here.
            UnityEventManager<PlayerEvent>.Instance?.RemoveListener<BackToMainMenuEvent>(OnBackToMainMenu);
            RemoveFromPersistentScenes();
        }

        private void OnEnterDungeonInvoked(GameObject arg1, GameObject arg2)
        {
            // One-shot; hub time is saved before the persistent scenes are released.
            EnterDungeonGameEvent.s_enterDungeonEvent -= OnEnterDungeonInvoked;
            SaveHubTime();
            RemoveFromPersistentScenes();
        }
        #endregion

        #region Private Methods
        public void RemoveFromPersistentScenes()
        {
            UnitySceneManager.RemovePersistentScene(gameObject.scene);
            // Needs HubFloorLayout.Instance to still exist when called.
            UnitySceneManager.RemovePersistentScene(HubFloorLayout.Instance.gameObject.scene);
        }

        private void SaveHubTime()
        {
            StatTracker.Instance.LifeTimeStats.ModifyStat(m_hubTimeStatSO, GameTimeTracker.HubTimeClock.Elapsed.TotalSeconds);
            StopAndResetHubTimeClock();
        }

        private static void StopAndResetHubTimeClock()
        {
            // Leaves repeated calls, as from SaveHubTime followed by OnDestroy, as no-ops.
            if (GameTimeTracker.HubTimeClock == null) return;

            GameTimeTracker.HubTimeClock.Stop();
            GameTimeTracker.HubTimeClock = null;
        }
        #endregion
    }
}
