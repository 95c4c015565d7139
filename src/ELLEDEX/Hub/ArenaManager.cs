/*
 * Runs the hub arena's two kinds of encounter: a coop duel between two registered player entities
 * and a boss fight against up to two bosses picked through interactables. Picks come in through
 * two static game events, and a duel starts by itself once both duelist slots are filled, while
 * StartBossfight is called from outside. Both start paths set bCombatActive, spawn props, heal
 * players, move companions, raise the barrier, block teleporting and broadcast
 * s_arenaCombatActiveEvent. FinishDuel and FinishBossEncounter both end in FinishEncounter, which
 * undoes these steps. While bCombatActive is true, picks are ignored, and the abort trigger can
 * end the encounter early.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.Entities.SubComponents;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.Interactables;
using ELLEDEX.Audio;
using ELLEDEX.PlayerProgression;
using ELLEDEX.GameState;
using LB_Utility.Singletons;
using LB_Utility.Unity;
using LB_Utility.Unity.EventManager;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using ELLEDEX.CharacterCreation.Character;

namespace ELLEDEX.Hub
{
	public class ArenaManager : MonoBehaviour
	{
		/// <summary>
		/// Raised with true by StartDuel and StartBossfight and with false by FinishEncounter.
		/// </summary>
		public static event Action<bool> s_arenaCombatActiveEvent;

		/// <summary>
		/// Set true by StartDuel and StartBossfight and false only in FinishEncounter; while true,
		/// duelist and boss selection events return early.
		/// </summary>
		public bool bCombatActive { get; private set; }

		/// <summary>
		/// RegisterDuelist starts the duel as soon as this becomes true.
		/// </summary>
		private bool bDuelReady => m_arDuelists[0] != null && m_arDuelists[1] != null;

		/// <summary>
		/// Duels are only offered in coop play; the duel interactable helpers do nothing otherwise.
		/// </summary>
		private bool bDuelsEnabled => GameStateManager.bPlayingCoop;

		/// <summary>
		/// Decides whether the boss fight start interactable is shown and which path AbortEncounter
		/// takes.
		/// </summary>
		private bool bHasBossSpawnData => m_arBossSpawnData[0] != null || m_arBossSpawnData[1] != null;
		
		/// <summary>
		/// False once both slots are taken, so further selections are ignored and the other boss
		/// interactables lose their colliders.
		/// </summary>
		private bool bCanAssignBossSpawnData => m_arBossSpawnData[0] == null || m_arBossSpawnData[1] == null;
		
		/// <summary>
		/// Assigned in OnInitialized rather than Awake, so it stays null until the core scene
		/// initializer has run; cleared in OnDestroy only if it still points here.
		/// </summary>
		public static ArenaManager Instance { get; private set; }

		[SerializeField]
		private Transform[] m_arBossSpawnPoints = new Transform[] { };
		[SerializeField, Tooltip("The points the companions will be set to when an encounter starts.")]
		private Transform[] m_arBossCompanionStartPoints = new Transform[] { };
		[SerializeField, Tooltip("The points the companions will be set to when an encounter starts.")]
		private Transform[] m_arDuelCompanionStartPoints = new Transform[] { };
		[SerializeField]
		private CustomizableCharacter m_bossAPreview = null;
		[SerializeField]
		private CustomizableCharacter m_bossBPreview = null;
		[SerializeField]
		private float m_fBossEncounterEndDelay = 3.0f;
		[SerializeField]
		private Interactable m_bossFightStartInteractable = null;
		[SerializeField]
		private Interactable m_duelInteractableA = null;
		[SerializeField]
		private Interactable m_duelInteractableB = null;
		[SerializeField]
		private Interactable[] m_arBossSpawnInteractables = new Interactable[9];

		[SerializeField]
		private SingleEntitySpawner[] m_arPropSpawner = new SingleEntitySpawner[] { };

		[SerializeField]
		private GameObject m_goArenaBarrier = null;
		[SerializeField]
		private Collider m_barrierCollider = null;
		/// <summary>
		/// Both masks are turned into a single layer number for the barrier object, so each should
		/// hold exactly one layer.
		/// </summary>
		[SerializeField]
		private LayerMask m_barrierWallLayerMask = default;
		[SerializeField]
		private LayerMask m_barrierIgnoreLayerMask = default;

		[SerializeField]
		private AudioClipData m_duelStartClipData = null;
		[SerializeField]
		private AudioClipData m_duelFinishedClipData = null;

		[SerializeField]
		private AudioClipData m_bossFightStartClipData = null;
		[SerializeField]
		private AudioClipData m_bossFightFinishedClipData = null;
		[SerializeField]
		private UnityEvent m_startEvents = new UnityEvent();
		[SerializeField]
		private UnityEvent m_completionEvents = new UnityEvent();

		[SerializeField]
		private ProgressionMilestoneBase_SO m_coopDuelMilestone = null;
		[SerializeField]
		private ProgressionMilestoneBase_SO m_faction4FeatureUsed = null;

		/// <summary>
		/// Slot index is kept in BossSpawnData.m_iBossIndex and also picks the preview and spawn
		/// point.
		/// </summary>
		private BossSpawnData[] m_arBossSpawnData = new BossSpawnData[2];
		private Transform[] m_arAvailableSpawnPoints = new Transform[2];

		/// <summary>
		/// Entities reported by EntitySpawnedEvent during a boss fight; their defeats never end the
		/// fight, and undefeated ones are despawned in ClearArenaBossData.
		/// </summary>
		private List<Entity> m_liRuntimeEntities = new List<Entity>();
		/// <summary>
		/// Filled in order of registration, slot 0 first.
		/// </summary>
		private Entity[] m_arDuelists = new Entity[2];
		/// <summary>
		/// Scene of player 0's possessed entity, captured at init; bosses are spawned into it.
		/// </summary>
		private Scene m_coreScene = default;
		/// <summary>
		/// Non-null while the delayed boss finish is pending; guards against starting it twice.
		/// </summary>
		private Coroutine m_finishBossEncounterRoutine = null;

		private void Awake()
		{
			// Setup waits for the core scene initializer, since OnInitialized reads the possession
			// manager.
			OrderedInitializer<CoreSceneInitializer>.AddInitializedListener(OnInitialized);
		}

		private void OnInitialized()
		{
			Instance = this;

			RegisterArenaDuelistGameEvent.s_registeredArenaDuelistEvent += OnRegisteredArenaDuelist;
			SetArenaBossGameEvent.s_SetArenaBossEvent += OnSetArenaBossEvent;

			m_coreScene = EntityPossessionManager.Instance.GetPlayerController(0).CurrentPossessedEntity.gameObject.scene;
			// The start interactable is visible only if a boss is already chosen.
			m_bossFightStartInteractable.gameObject.SetActive(bHasBossSpawnData);
			// The duel interactables are shown or hidden only after both report initialized; with
			// duels disabled they end up hidden.
			StartCoroutine(coroWaitForInteractableInit());
		}

		private IEnumerator coroWaitForInteractableInit()
		{
			// The loop ends only when both interactables report initialized.
			while (!m_duelInteractableA.bInitialized || !m_duelInteractableB.bInitialized)
			{
				yield return null;
			}
			m_duelInteractableA.gameObject.SetActive(bDuelsEnabled);
			m_duelInteractableB.gameObject.SetActive(bDuelsEnabled);
		}

		private void OnDestroy()
		{
			// The events are static and outlive this object, so the handlers must be removed here.
			RegisterArenaDuelistGameEvent.s_registeredArenaDuelistEvent -= OnRegisteredArenaDuelist;
			SetArenaBossGameEvent.s_SetArenaBossEvent -= OnSetArenaBossEvent;

			if(Instance == this)
			{
				Instance = null;
			}
		}

		private void PlayAudioClip(AudioClipData _audioClipData)
		{
			GameplaySFXHelper.Instance.PlayOneShot(_audioClipData, null, this);
		}

		#region Duels

		private void OnRegisteredArenaDuelist(Entity _duelist, bool _bUnregister)
		{
			// Selection changes are ignored during any encounter, so the duel's participants stay
			// fixed.
			if (bCombatActive)
				return;

			if (_bUnregister)
			{
				UnregisterDuelist(_duelist);
			}
			else
			{
				RegisterDuelist(_duelist);
			}
		}

		private void RegisterDuelist(Entity _duelist)
		{
			// A registration arriving while both slots are full is dropped.
			if (m_arDuelists[0] == null)
			{
				m_arDuelists[0] = _duelist;
			}
			else
			if (m_arDuelists[1] == null)
			{
				m_arDuelists[1] = _duelist;
			}

			if (bDuelReady)
			{
				StartDuel();
			}
		}

		private void UnregisterDuelist(Entity _duelist)
		{
			// An entity held in neither slot leaves both unchanged.
			if (m_arDuelists[0] == _duelist)
			{
				m_arDuelists[0] = null;
			}
			else
			if (m_arDuelists[1] == _duelist)
			{
				m_arDuelists[1] = null;
			}
		}

		public void StartDuel()
		{
			m_startEvents?.Invoke();

			// Set before the rest of setup; from here on both selection handlers return early.
			bCombatActive = true;
			TrySetDuelInteractableActiveState(false);

			SpawnArenaProps();
			EntityManager.Instance.ForcePlayerCombatState(true);
			SetDuelistAffiliation(EntityDataEnums.Affiliation.PlayerEnemy, EntityDataEnums.Affiliation.PlayerEnemy);
			SetStatModBlockedState(true);
			ResetPlayerHealthAndConsumables();
			m_bossFightStartInteractable.gameObject.SetActive(false);
			SetCompanionPosition(true);
			SetArenaBarrierState(true);
			// This listener is removed again in FinishDuel.
			UnityEventManager<EntityEvent>.Instance.AddListener<EntityDefeatedEvent>(OnEntityDefeatedDuringDuel);

			s_arenaCombatActiveEvent?.Invoke(true);
			// Keyed to this manager; FinishEncounter removes the same blocker.
			EntityPossessionManager.Instance.AddTeleportBlocker(this);

			PlayAudioClip(m_duelStartClipData);
		}

		private void SetStatModBlockedState(bool _bBlock)
		{
			// Both slots are dereferenced, so this may only run while both duelists are set, as in
			// StartDuel and in FinishDuel before the slots are cleared.
			for (int i = 0; i < m_arDuelists.Length; i++)
			{
				if (_bBlock)
				{
					m_arDuelists[i].PlayerEntityController.BlockActiveStatMods();
				}
				else
				{
					m_arDuelists[i].PlayerEntityController.UnblockActiveStatMods();
				}
			}
		}

		/// <summary>
		/// Changes the affiliation of duelist slot 1 and, if present, its companion; StartDuel
		/// passes PlayerEnemy for both, and FinishDuel restores Player and Companion.
		/// </summary>
		private void SetDuelistAffiliation(EntityDataEnums.Affiliation _ePlayerAffiliation, EntityDataEnums.Affiliation _eCompanionAffiliation)
		{
			m_arDuelists[1].SetEntityAffiliation(_ePlayerAffiliation);

			if (m_arDuelists[1].PlayerEntityController.CompanionEntity != null)
			{
				m_arDuelists[1].PlayerEntityController.CompanionEntity.SetEntityAffiliation(_eCompanionAffiliation);
			}
		}

		private void TryResetDuelStartInteractables(bool _bEnable)
		{
			// Reverts both duel interactables to their original state; outside coop play they are
			// left untouched.
			if (!bDuelsEnabled)
			{
				return;
			}
			m_duelInteractableA.RevertToOriginalState();
			m_duelInteractableB.RevertToOriginalState();
		}

		private void OnEntityDefeatedDuringDuel(EntityDefeatedEvent _event)
		{
			// Both duelists are checked on any defeat, whatever the event's sender, so the first
			// defeated duelist ends the duel.
			bool bIsDuelistDefeated = false;
			for (int i = 0; i < m_arDuelists.Length; i++)
			{
				if (m_arDuelists[i].bDefeated)
					bIsDuelistDefeated = true;
			}

			if (bIsDuelistDefeated)
			{
				FinishDuel();
			}
		}

		private void FinishDuel()
		{
			// The milestone is unlocked whether the duel ended by defeat or by AbortEncounter.
			ProgressionSaveData.bUnlockProgressionMilestone(m_coopDuelMilestone);
			UnityEventManager<EntityEvent>.Instance.RemoveListener<EntityDefeatedEvent>(OnEntityDefeatedDuringDuel);

			SetStatModBlockedState(false);
			SetDuelistAffiliation(EntityDataEnums.Affiliation.Player, EntityDataEnums.Affiliation.Companion);
			// Cleared only after SetStatModBlockedState and SetDuelistAffiliation, which both read
			// the slots.
			m_arDuelists[0] = m_arDuelists[1] = null;
			FinishEncounter();

			PlayAudioClip(m_duelFinishedClipData);
		}
		#endregion

		#region Boss
		/// <summary>
		/// A pick fills the free slot and shows its preview; a removal frees whichever slot holds
		/// that interactable.
		/// </summary>
		private void OnSetArenaBossEvent(GameObject _goInteractable, EntityDataSheet _bossDataSheet, bool _bRemove)
		{
			if (bCombatActive)
				return;

			if (_bRemove)
			{
				UnregisterBossEntity(_goInteractable);
			}
			else
			if (bCanAssignBossSpawnData)
			{
				// Register boss spawn data if additional boss data is not yet set.
				BossSpawnData bossData = RegisterBossEntity(_goInteractable, _bossDataSheet);
				LoadPreviewConfig(bossData);
			}
			
			// After any change, the start interactable shows only while a boss is set, the duel
			// interactables hide while a boss is chosen, and the other boss interactables lose
			// their colliders once both slots are full.
			m_bossFightStartInteractable.gameObject.SetActive(bHasBossSpawnData);
			TrySetDuelInteractableActiveState(!bHasBossSpawnData && bDuelsEnabled);
			SetBossSpawnInteractablesColliderState(bCanAssignBossSpawnData);
		}

		private void SetBossSpawnInteractablesColliderState(bool _bEnable)
		{
			GameObject goInteractableA = m_arBossSpawnData[0]?.m_goInteractable;
			GameObject goInteractableB = m_arBossSpawnData[1]?.m_goInteractable;
			for (int i = 0; i < m_arBossSpawnInteractables.Length; i++)
			{
				Interactable interactable = m_arBossSpawnInteractables[i];
				// The interactables holding the chosen bosses are skipped, so their colliders stay
				// as they are.
				if (interactable.gameObject == goInteractableA || interactable.gameObject == goInteractableB)
					continue;

				if (_bEnable)
				{
					interactable.ActivateCollider();
				}
				else
				{
					interactable.DeactivateCollider();
				}
			}
		}

		private int iGetAvailableBossSpawnDataSlot()
		{
			// Slot 0 is preferred; for example, if slot 0 is freed while slot 1 is held, the next
			// pick goes back into slot 0.
			if (m_arBossSpawnData[0] != null)
				return 1;

			return 0;
		}

		private BossSpawnData RegisterBossEntity(GameObject _goInteractable, EntityDataSheet _dataSheet)
		{
			BossSpawnData newBossSpawnData = new BossSpawnData(_goInteractable, iGetAvailableBossSpawnDataSlot(), null, _dataSheet, null);
			m_arBossSpawnData[newBossSpawnData.m_iBossIndex] = newBossSpawnData;

			Transform tAssignedTransform = m_arAvailableSpawnPoints[newBossSpawnData.m_iBossIndex];
			newBossSpawnData.m_tAssignedSpawnpoint = tAssignedTransform;

			return newBossSpawnData;
		}

		private void UnregisterBossEntity(GameObject _goInteractable)
		{
			if (bCombatActive)
				return;

			BossSpawnData bossSpawnDataA = m_arBossSpawnData[0];
			BossSpawnData bossSpawnDataB = m_arBossSpawnData[1];

			if (bossSpawnDataA != null && bossSpawnDataA.m_goInteractable == _goInteractable)
			{
				DisposeBossSpawnData(bossSpawnDataA);
				return;
			}
			
			if (bossSpawnDataB != null && bossSpawnDataB.m_goInteractable == _goInteractable)
			{
				DisposeBossSpawnData(bossSpawnDataB);
				return;
			}
		}

		private void DisposeBossSpawnData(BossSpawnData _spawnData)
		{
			// The preview is hidden and the slot cleared before Dispose resets m_iBossIndex to -1,
			// since both steps need the index.
			SetBossPreviewState(_spawnData.m_iBossIndex, false);

			m_arBossSpawnData[_spawnData.m_iBossIndex] = null;
			_spawnData.Dispose();
		}

		public void LoadPreviewConfig(BossSpawnData _bossSpawnData)
		{
			// Indices other than 0 and 1 load nothing.
			if(_bossSpawnData.m_iBossIndex == 0)
			{
				SetBossPreviewState(_bossSpawnData.m_iBossIndex, true);
				m_bossAPreview.LoadConfiguration(_bossSpawnData.m_bossDataSheet.VisualDataSO.CharacterConfiguration, true);
			}
			else
			if(_bossSpawnData.m_iBossIndex == 1)
			{
				SetBossPreviewState(_bossSpawnData.m_iBossIndex, true);
				m_bossBPreview.LoadConfiguration(_bossSpawnData.m_bossDataSheet.VisualDataSO.CharacterConfiguration, true);
			}
		}

		private void SetBossPreviewState(int _iBossIndex, bool _bEnabled)
		{
			if (_iBossIndex == 0)
			{
				m_bossAPreview.gameObject.SetActive(_bEnabled);
			}
			else
			if (_iBossIndex == 1)
			{
				m_bossBPreview.gameObject.SetActive(_bEnabled);
			}
		}

		public void StartBossfight()
		{
			m_startEvents?.Invoke();

			bCombatActive = true;
			EntityManager.Instance.ForcePlayerCombatState(true);

			// Each chosen boss spawns at the spawn point of its slot and is raised to Champion
			// tier, and its preview is hidden.
			for (int i = 0; i < m_arBossSpawnData.Length; i++)
			{
				if(m_arBossSpawnData[i] != null)
				{
					m_arBossSpawnData[i].m_bossEntity = EntityManager.Instance.SpawnEntity(m_arBossSpawnData[i].m_bossDataSheet, m_arBossSpawnPoints[i], Vector3.zero, m_coreScene);
					m_arBossSpawnData[i].m_bossEntity.DataSheetInstance.SetEntityTier(EntityDataEnums.Tier.Champion);
					SetBossPreviewState(i, false);
				}
			}

			SpawnArenaProps();
			ResetPlayerHealthAndConsumables();
			TrySetDuelInteractableActiveState(false);
			m_bossFightStartInteractable.gameObject.SetActive(false);
			// False selects the boss companion start points.
			SetCompanionPosition(false);
			SetArenaBarrierState(true);
			// Listening starts only after the bosses and props have been spawned.
			UnityEventManager<EntityEvent>.Instance.AddListener<EntitySpawnedEvent>(OnEntitySpawned);
			UnityEventManager<EntityEvent>.Instance.AddListener<EntityDestroyedEvent>(OnEntityDestroyedDuringBossFight);
			UnityEventManager<EntityEvent>.Instance.AddListener<EntityDefeatedEvent>(OnEntityDefeatedDuringBossFight);

			s_arenaCombatActiveEvent?.Invoke(true);
			EntityPossessionManager.Instance.AddTeleportBlocker(this);

			PlayAudioClip(m_bossFightStartClipData);
		}
		#endregion

		#region Props

		private void SpawnArenaProps()
		{
			// A missing or empty spawner array is allowed and spawns no props.
			if (m_arPropSpawner == null || m_arPropSpawner.Length == 0)
			{
				return;
			}

			for (int i = 0; i < m_arPropSpawner.Length; i++)
			{
				m_arPropSpawner[i].SpawnEntity();
			}
		}

		private void DespawnArenaProps()
		{
			if (m_arPropSpawner == null || m_arPropSpawner.Length == 0)
			{
				return;
			}

			for (int i = 0; i < m_arPropSpawner.Length; i++)
			{
				// Spawners whose entity is already gone are skipped.
				if (m_arPropSpawner[i].SpawnedEntity != null)
				{
					m_arPropSpawner[i].SpawnedEntity.DestroyEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Despawn));
				}
			}
		}
		#endregion

		#region Progression

		private void OnEntitySpawned(EntitySpawnedEvent _event)
		{
			// The list is created again if null, so this handler never fails on it.
			if (m_liRuntimeEntities == null)
				m_liRuntimeEntities = new List<Entity>();
			m_liRuntimeEntities.Add(_event.m_entitySender);
		}

		private void OnEntityDefeatedDuringBossFight(EntityDefeatedEvent _event)
		{
			// A defeated runtime entity is removed from the list and returns here, so it never
			// counts toward ending the fight.
			if (m_liRuntimeEntities.Remove(_event.m_entitySender))
			{
				return;
			}

			// Starts true, so the bosses count as beaten once no live boss reference remains.
			// Defeated bosses are nulled so later checks skip them. Example: with two bosses, A's
			// defeat nulls A while B lives, giving false; B's later defeat nulls B, A is skipped,
			// giving true.
			bool bIsBossDefeated = true;
			for (int i = 0; i < m_arBossSpawnData.Length; i++)
			{
				Entity boss = m_arBossSpawnData[i]?.m_bossEntity;
				if (boss != null)
				{
					if (boss.bDefeated == false)
					{
						bIsBossDefeated = false;
					}
					else
						m_arBossSpawnData[i].m_bossEntity = null;
				}
			}

			bool bAllPlayerDefeated = bCheckIfAllPlayerDefeated();
			// Only one finishing coroutine runs, even if several defeats happen during the end delay.
			if ((bIsBossDefeated || bAllPlayerDefeated) && m_finishBossEncounterRoutine == null)
			{
				m_finishBossEncounterRoutine = StartCoroutine(coroFinishBossEncounterAfterDelay(m_fBossEncounterEndDelay));
			}
		}

		private void OnEntityDestroyedDuringBossFight(EntityDestroyedEvent _event)
		{
			m_liRuntimeEntities.Remove(_event.m_entitySender);
		}

		/// <summary>
		/// An empty player list yields true.
		/// </summary>
		private static bool bCheckIfAllPlayerDefeated()
		{
			bool bAllPlayerDefeated = true;
			for (int i = 0; i < EntityManager.Instance.liActivePlayerEntities.Count; i++)
			{
				if (EntityManager.Instance.liActivePlayerEntities[i].bDefeated == false)
				{
					bAllPlayerDefeated = false;
				}
			}

			return bAllPlayerDefeated;
		}

		private IEnumerator coroFinishBossEncounterAfterDelay(float _fDelay)
		{
			// Boss abilities are interrupted at once, then teardown waits for the end delay.
			InterruptBosses();
			yield return new WaitForSeconds(_fDelay);
			FinishBossEncounter();
		}

		private void FinishBossEncounter()
		{
			// Cleared first, so a later defeat or abort can schedule a new finish.
			m_finishBossEncounterRoutine = null;
			// Unlocked whether the players won, lost or left the arena.
			ProgressionSaveData.bUnlockProgressionMilestone(m_faction4FeatureUsed);
			UnityEventManager<EntityEvent>.Instance.RemoveListener<EntitySpawnedEvent>(OnEntitySpawned);
			UnityEventManager<EntityEvent>.Instance.RemoveListener<EntityDestroyedEvent>(OnEntityDestroyedDuringBossFight);
			UnityEventManager<EntityEvent>.Instance.RemoveListener<EntityDefeatedEvent>(OnEntityDefeatedDuringBossFight);

			// The boss slots are emptied first, then the interactables reverted, then the shared
			// encounter teardown runs.
			ClearArenaBossData();
			ResetBossFightInteractables();
			FinishEncounter();

			PlayAudioClip(m_bossFightFinishedClipData);
		}

		private void ClearArenaBossData()
		{
			for (int i = 0; i < m_arBossSpawnData.Length; i++)
			{
				BossSpawnData bossSpawnData = m_arBossSpawnData[i];
				if (bossSpawnData != null && bossSpawnData.m_bossEntity != null)
				{
					// Bosses still referenced are defeated with a despawn reason rather than
					// destroyed.
					bossSpawnData.m_bossEntity?.DefeatEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Despawn));
				}
			}

			for (int j = 0; j < m_liRuntimeEntities.Count; j++)
			{
				if (m_liRuntimeEntities[j] == null)
					continue;

				// Only undefeated runtime entities are destroyed.
				if (!m_liRuntimeEntities[j].bDefeated)
					m_liRuntimeEntities[j].DestroyEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Despawn));
			}
			// Lingering references cause issues across save instances / sessions.
			m_liRuntimeEntities.Clear();

			// Resets encounter data without triggering unwanted events.
			m_arBossSpawnData[0] = null;
			m_arBossSpawnData[1] = null;
		}
		#endregion

		private void ResetPlayerHealthAndConsumables()
		{
			// Reset health and consumables
			for (int i = 0; i < EntityManager.Instance.liActivePlayerEntities.Count; i++)
			{
				Entity playerEntity = EntityManager.Instance.liActivePlayerEntities[i];
				// Defeated players keep their health, but every player's consumables are made
				// usable again and any companion is healed either way.
				if (playerEntity.bDefeated == false)
				{
					playerEntity.ResetEntityHealth((EntityHealth.HealthType)(-1));
				}
			
				playerEntity.PlayerEntityController.SpellHandler.SetConsumableUsableState(true);
			
				if (playerEntity.PlayerEntityController.CompanionEntity != null)
				{
					playerEntity.PlayerEntityController.CompanionEntity.ResetEntityHealth((EntityHealth.HealthType)(-1));
				}
			}
		}

		private void SetCompanionPosition(bool _bIsDuel)
		{
			for (int i = 0; i < EntityManager.Instance.liActivePlayerEntities.Count; i++)
			{
				Entity playerEntity = EntityManager.Instance.liActivePlayerEntities[i];
				if (playerEntity.PlayerEntityController.CompanionEntity != null)
				{
					// Companion i goes to start point i of the chosen set; for example, in a duel
					// player 1's companion moves to m_arDuelCompanionStartPoints[1].
					playerEntity.PlayerEntityController.CompanionEntity.transform.position = _bIsDuel ? m_arDuelCompanionStartPoints[i].position : m_arBossCompanionStartPoints[i].position;
				}
			}
		}

		private void SetArenaBarrierState(bool _bEnabled)
		{
			m_goArenaBarrier.layer = _bEnabled ? UnityHelper.SingularLayerMaskToLayerNumber(m_barrierWallLayerMask) : UnityHelper.SingularLayerMaskToLayerNumber(m_barrierIgnoreLayerMask);
			if (_bEnabled)
			{
				// The pathfinding graph is updated over the barrier bounds after it is enabled, so
				// the new walls count in it.
				m_goArenaBarrier.SetActive(_bEnabled);
				AstarPath.active.UpdateGraphs(m_barrierCollider.bounds);
			}
			else
			{
				// Apply it before deactivating barriers to avoid unwalkable area graph artifacts.
				AstarPath.active.UpdateGraphs(m_barrierCollider.bounds);
				m_goArenaBarrier.SetActive(_bEnabled);
			}
		}

		private void TrySetDuelInteractableActiveState(bool _bEnable)
		{
			if (!bDuelsEnabled)
			{
				return;
			}
			m_duelInteractableA.gameObject.SetActive(_bEnable);
			m_duelInteractableB.gameObject.SetActive(_bEnable);
		}

		private void ResetBossFightInteractables()
		{
			for (int i = 0; i < m_arBossSpawnInteractables.Length; i++)
			{
				// Every boss interactable gets its collider back, undoing
				// SetBossSpawnInteractablesColliderState.
				m_arBossSpawnInteractables[i].RevertToOriginalState();
				m_arBossSpawnInteractables[i].ActivateCollider();
			}

			m_bossFightStartInteractable.RevertToOriginalState();
		}

		public void AbortEncounter()
		{
			// With boss data present, the boss fight ends through the same delayed coroutine,
			// started only if none is pending; otherwise the duel path is taken.
			if (bHasBossSpawnData)
			{
				if (m_finishBossEncounterRoutine == null)
					m_finishBossEncounterRoutine = StartCoroutine(coroFinishBossEncounterAfterDelay(m_fBossEncounterEndDelay));
			}
			else
			{
				FinishDuel();
			}
		}

		private void InterruptBosses()
		{
			for (int i = 0; i < m_arBossSpawnData.Length; i++)
			{
				BossSpawnData bossSpawnData = m_arBossSpawnData[i];
				if (bossSpawnData != null && bossSpawnData.m_bossEntity != null)
				{
					bossSpawnData.m_bossEntity?.SubComponent<EntityAbilityHandler>().IInterruptAbility(EntityAbilityHandler.FinishUsingAbilityMode.ImmediateComplete);
				}
			}
		}
		
		/// <summary>
		/// Shared teardown that reverses the start steps: combat state off, barrier down, props
		/// removed, duel interactables shown and reset, players restored, teleport unblocked.
		/// </summary>
		private void FinishEncounter()
		{
			m_completionEvents?.Invoke();

			EntityManager.Instance.ForcePlayerCombatState(false);
			bCombatActive = false;
			SetArenaBarrierState(false);
			DespawnArenaProps();
			TrySetDuelInteractableActiveState(true);
			TryResetDuelStartInteractables(true);
			ResetPlayerHealthAndConsumables();

			s_arenaCombatActiveEvent?.Invoke(false);
			EntityPossessionManager.Instance.RemoveTeleportBlocker(this);
		}
	}

	/// <summary>
	/// Holds one boss pick: the interactable that chose it, its slot, its data sheet and, once
	/// spawned, the boss entity.
	/// </summary>
	[System.Serializable]
	public class BossSpawnData : IDisposable
	{
		public GameObject m_goInteractable = null;
		/// <summary>
		/// -1 marks an entry that is unassigned or disposed.
		/// </summary>
		public int m_iBossIndex = -1;
		public Transform m_tAssignedSpawnpoint = null;
		public GameObject m_goVisualPreview = null;
		
		public EntityDataSheet m_bossDataSheet = null;
		public Entity m_bossEntity = null;
		
		public BossSpawnData(GameObject _goInteractable, int _iBossIndex, Transform _tAssignedSpawnpoint, 
							 EntityDataSheet _bossDataSheet, Entity _bossEntity)
		{
			m_goInteractable = _goInteractable;
			m_iBossIndex = _iBossIndex;
			m_tAssignedSpawnpoint = _tAssignedSpawnpoint;
			m_bossDataSheet = _bossDataSheet;
			m_bossEntity = _bossEntity;
		}

		public void Dispose()
		{
			// Only drops references; the boss entity and interactable are not destroyed here.
			m_goInteractable = null;
			m_iBossIndex = -1;
			m_tAssignedSpawnpoint = null;
			m_goVisualPreview = null;
			m_bossDataSheet = null;
			m_bossEntity = null;
		}
	}
}
