/*
 * Records at Start whether the object's collider was enabled, then lets callers enable, disable or
 * restore it; bInitialized tells them Start has run.
 */
using UnityEngine;

namespace ELLEDEX.Interactables
{
    /// <summary>Something players use by touching its collider; it is ready once it has started.</summary>
    public class Interactable : MonoBehaviour
    {
        private bool m_bOriginalColliderState;

        public bool bInitialized { get; private set; }
        private bool bColliderActive => TryGetComponent(out Collider collider) && collider.enabled;

        private void Start()
        {
            m_bOriginalColliderState = bColliderActive;
            bInitialized = true;
        }

        public void ActivateCollider() => SetColliderState(true);
        public void DeactivateCollider() => SetColliderState(false);
        /// <summary>
        /// Before Start the recorded state is still false, so reverting then disables the collider;
        /// with no Collider every setter does nothing.
        /// </summary>
        public void RevertToOriginalState() => SetColliderState(m_bOriginalColliderState);

        private void SetColliderState(bool _bEnabled)
        {
            if (TryGetComponent(out Collider collider))
            {
                collider.enabled = _bEnabled;
            }
        }
    }
}
