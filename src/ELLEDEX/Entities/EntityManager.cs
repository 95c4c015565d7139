/*
 * Tracks live entities in two lists, all of them and the player ones, and builds new entities as
 * scene objects with sub-components and a copy of their sheet data. Registration keeps both lists
 * in step, and the despawn pass reads them to choose what to remove.
 */
using System.Collections.Generic;
using System.Linq;
using ELLEDEX.Entities.SubComponents;
using LB_Utility.Singletons;
using LB_Utility.Unity.EventManager;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ELLEDEX.Entities
{
    /// <summary>Keeps the active entities and spawns new ones.</summary>
    public class EntityManager : MonoBehaviourSingleton<EntityManager>
    {
        private readonly List<Entity> m_liActiveEntities = new List<Entity>();

        public List<Entity> liActivePlayerEntities { get; } = new List<Entity>();

        internal void RegisterEntity(Entity _entity)
        {
            m_liActiveEntities.Add(_entity);
            // A player entity goes into both lists; registering the same entity twice adds it
            // twice, and each Remove below takes out only one copy.
            if (_entity.bIsPlayerEntity)
            {
                liActivePlayerEntities.Add(_entity);
            }
        }

        internal void UnregisterEntity(Entity _entity)
        {
            m_liActiveEntities.Remove(_entity);
            // Remove on a list without the entity does nothing, so non-players need no check here.
            liActivePlayerEntities.Remove(_entity);
        }

        /// <summary>Called by the arena as a fight starts and ends. No combat state is kept here, so it does nothing.</summary>
        public void ForcePlayerCombatState(bool _bForce) { }

        public Entity SpawnEntity(EntityDataSheet _dataSheet, Transform _tSpawnPoint, Vector3 _v3Offset, Scene _scene)
        {
            GameObject goEntity = new GameObject(_dataSheet.name);
            SceneManager.MoveGameObjectToScene(goEntity, _scene);
            // The offset is added in world space and is not turned by the spawn point's rotation:
            // a point at (1, 0, 2) with offset (0, 1, 0) gives (1, 1, 2).
            goEntity.transform.position = _tSpawnPoint.position + _v3Offset;
            goEntity.transform.rotation = _tSpawnPoint.rotation;
            goEntity.AddComponent<Collider>();
            goEntity.AddComponent<EntityCollisionHandler>();
            goEntity.AddComponent<EntityAbilityHandler>();
            Entity entity = goEntity.AddComponent<Entity>();
            // Awake on the added components runs inside AddComponent, before this line, so only
            // later callbacks and the spawn event's listeners see the sheet instance.
            entity.DataSheetInstance = new EntityDataSheetInstance(_dataSheet);
            UnityEventManager<EntityEvent>.Instance.TriggerEvent(new EntitySpawnedEvent(entity));
            return entity;
        }

        /// <summary>Removes every entity but the players and their companions.</summary>
        public void DespawnAllActiveNonPlayerEntities(EntityDestroyData _destroyData)
        {
            // ToArray copies the matches first, so the loop keeps going even if destroying an
            // entity takes it out of m_liActiveEntities.
            foreach (Entity entity in m_liActiveEntities.Where(entity => !entity.bIsPlayerEntity && entity.eAffiliation != EntityDataEnums.Affiliation.Companion).ToArray())
            {
                entity.DestroyEntity(_destroyData);
            }
        }
    }

    /// <summary>Spawns one entity at its own position, such as an arena prop.</summary>
    public class SingleEntitySpawner : MonoBehaviour
    {
        [SerializeField] private EntityDataSheet m_dataSheet;

        public Entity SpawnedEntity { get; private set; }

        public void SpawnEntity()
        {
            SpawnedEntity = EntityManager.Instance.SpawnEntity(m_dataSheet, transform, Vector3.zero, gameObject.scene);
        }
    }
}
