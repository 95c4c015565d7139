using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;

namespace ELLEDEX.Entities
{
    /// <summary>
    /// A player, companion, boss or prop: its health, affiliation and defeat. It is known to the
    /// EntityManager from Awake until it is destroyed.
    /// </summary>
    public class Entity : MonoBehaviour
    {
        /// <summary>0 for player one, 1 for player two, -1 for any other entity.</summary>
        [SerializeField] private int m_iPlayerId = -1;
        [SerializeField] private EntityDataEnums.Affiliation m_eAffiliation;
        [SerializeField] private float m_fMaxHealth = 100f;

        public int iPlayerId => m_iPlayerId;
        public bool bIsPlayerEntity => m_iPlayerId >= 0;
        public EntityDataEnums.Affiliation eAffiliation => m_eAffiliation;
        public float fHealth { get; private set; }
        public bool bDefeated { get; private set; }
        public EntityDataSheetInstance DataSheetInstance { get; internal set; }
        public PlayerEntityController PlayerEntityController => GetComponent<PlayerEntityController>();

        private void Awake()
        {
            fHealth = m_fMaxHealth;
            MonoBehaviourSingleton<EntityManager>.Instance.RegisterEntity(this);
        }

        private void OnDestroy()
        {
            EntityManager.Instance?.UnregisterEntity(this);
        }

        public T SubComponent<T>() => GetComponent<T>();

        public void SetEntityAffiliation(EntityDataEnums.Affiliation _eAffiliation)
        {
            m_eAffiliation = _eAffiliation;
        }

        public void ResetEntityHealth(EntityHealth.HealthType _eHealthType)
        {
            if ((_eHealthType & EntityHealth.HealthType.Health) != 0)
            {
                fHealth = m_fMaxHealth;
            }
        }

        /// <summary>The entity falls; any but a player is then removed.</summary>
        public void DefeatEntity(EntityDestroyData _destroyData)
        {
            fHealth = 0f;
            bDefeated = true;
            UnityEventManager<EntityEvent>.Instance.TriggerEvent(new EntityDefeatedEvent(this));
            if (!bIsPlayerEntity)
            {
                DestroyEntity(_destroyData);
            }
        }

        public void DestroyEntity(EntityDestroyData _destroyData)
        {
            Debug.Log($"{name} is removed ({_destroyData.eReason}).");
            UnityEventManager<EntityEvent>.Instance.TriggerEvent(new EntityDestroyedEvent(this));
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The side of a player's entity that its player controls: companion and spells. No stat
    /// modifiers are kept here, so blocking them does nothing.
    /// </summary>
    public class PlayerEntityController : MonoBehaviour
    {
        [SerializeField] private Entity m_companionEntity;

        public Entity CurrentPossessedEntity => GetComponent<Entity>();
        public Entity CompanionEntity => m_companionEntity;
        public SpellHandler SpellHandler { get; } = new SpellHandler();

        public void BlockActiveStatMods() { }
        public void UnblockActiveStatMods() { }
    }

    /// <summary>A player's spells. Nothing here uses consumables, so their usable state is not kept.</summary>
    public class SpellHandler
    {
        public void SetConsumableUsableState(bool _bUsable) { }
    }
}
