// Plain stand-ins for an entity's sub-components; the game's own ability system is not in the tree.
// The hub scripts only get the entity from the collision handler on its collider and interrupt a
// boss's ability.
using UnityEngine;

namespace ELLEDEX.Entities.SubComponents
{
    /// <summary>Sits beside an entity's collider and names the entity it belongs to.</summary>
    public class EntityCollisionHandler : MonoBehaviour
    {
        public Entity Entity => GetComponent<Entity>();
    }

    /// <summary>The abilities an entity uses. No ability system runs here: an interrupt is written to the log.</summary>
    public class EntityAbilityHandler : MonoBehaviour
    {
        public enum FinishUsingAbilityMode
        {
            ImmediateComplete
        }

        public void IInterruptAbility(FinishUsingAbilityMode _eMode)
        {
            Debug.Log($"{name} stops its ability ({_eMode}).");
        }
    }
}
