/*
 * Ends an active arena encounter when a player entity's collider leaves this trigger volume, by
 * calling AbortEncounter on the arena manager's current instance.
 */
using ELLEDEX.Entities.SubComponents;
using UnityEngine;

namespace ELLEDEX.Hub
{
    public class ArenaAbortTrigger : MonoBehaviour
    {
		private void OnTriggerExit(Collider _other)
		{
			if (!_other.gameObject.TryGetComponent(out EntityCollisionHandler entityCollisionHandler))
				return;

			if (entityCollisionHandler.Entity.bIsPlayerEntity && ArenaManager.Instance.bCombatActive)
            {   
                ArenaManager.Instance.AbortEncounter();
            }
		}
	}
}
