/*
 * Plain data types for entities: affiliation and tier enums, the reason an entity is destroyed,
 * the ScriptableObject sheets that describe an entity's looks and tier, a per-entity copy of the
 * tier that can change at runtime, and events that carry the entity that raised them.
 * EntityManager builds an EntityDataSheetInstance from a sheet when it spawns an entity, then
 * sends an EntitySpawnedEvent for it.
 */
using System;
using ELLEDEX.CharacterCreation.Character;
using UnityEngine;

namespace ELLEDEX.Entities
{
    public static class EntityDataEnums
    {
        public enum Affiliation
        {
            Enemy,
            Player,
            Companion,
            /// <summary>A player who fights the other player.</summary>
            PlayerEnemy
        }

        public enum Tier
        {
            Regular,
            Champion
        }
    }

    public static class EntityHealth
    {
        /// <summary>
        /// Flags lets values be combined bitwise; Health, 1, is the only bit so far.
        /// </summary>
        [Flags]
        public enum HealthType
        {
            Health = 1
        }
    }

    public class EntityDestroyData
    {
        public enum DestroyReason
        {
            Despawn,
            HubAreaChange
        }

        public EntityDestroyData(DestroyReason _eReason)
        {
            eReason = _eReason;
        }

        public DestroyReason eReason { get; }
    }

    public class EntityVisualData_SO : ScriptableObject
    {
        [SerializeField] private CharacterConfiguration m_characterConfiguration;

        public CharacterConfiguration CharacterConfiguration => m_characterConfiguration;
    }

    /// <summary>What an entity is: its looks and tier.</summary>
    public class EntityDataSheet : ScriptableObject
    {
        [SerializeField] private EntityVisualData_SO m_visualDataSO;
        [SerializeField] private EntityDataEnums.Tier m_eTier;

        public EntityVisualData_SO VisualDataSO => m_visualDataSO;
        public EntityDataEnums.Tier eTier => m_eTier;
    }

    /// <summary>A spawned entity's own copy of its data sheet values.</summary>
    public class EntityDataSheetInstance
    {
        /// <summary>
        /// Copies the tier out of the shared sheet asset, so SetEntityTier changes only this entity
        /// and leaves the sheet, and every other entity spawned from it, as they were.
        /// </summary>
        public EntityDataSheetInstance(EntityDataSheet _dataSheet)
        {
            eTier = _dataSheet.eTier;
        }

        public EntityDataEnums.Tier eTier { get; private set; }

        public void SetEntityTier(EntityDataEnums.Tier _eTier)
        {
            eTier = _eTier;
        }
    }

    public class EntityEvent
    {
        public readonly Entity m_entitySender;

        /// <summary>
        /// Protected, so only the subclasses below are created, and the sender is fixed once set.
        /// </summary>
        protected EntityEvent(Entity _entitySender)
        {
            m_entitySender = _entitySender;
        }
    }

    public class EntitySpawnedEvent : EntityEvent
    {
        public EntitySpawnedEvent(Entity _entitySender) : base(_entitySender) { }
    }

    public class EntityDefeatedEvent : EntityEvent
    {
        public EntityDefeatedEvent(Entity _entitySender) : base(_entitySender) { }
    }

    public class EntityDestroyedEvent : EntityEvent
    {
        public EntityDestroyedEvent(Entity _entitySender) : base(_entitySender) { }
    }
}
