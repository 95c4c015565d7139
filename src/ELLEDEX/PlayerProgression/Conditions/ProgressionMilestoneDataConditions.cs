using System;
using ELLEDEX.DataConditions;
using ELLEDEX.PlayerProgression.Conditions;
using UnityEngine;

namespace ELLEDEX.PlayerProgression.Conditions
{
    /// <summary>The player a progression condition is checked for; the hub checks for nobody in particular.</summary>
    public class PlayerProgressionConditionMockClass
    {
    }

    public interface IProgressionMilestoneDataCondition : IDataCondition<PlayerProgressionConditionMockClass>
    {
    }

    [Serializable]
    public class ProgressionMilestoneDataConditionList : GenericDataConditionList<IProgressionMilestoneDataCondition, PlayerProgressionConditionMockClass>
    {
    }
}

// Kept under the framework's namespace, the one its deriving script imports: a generic type has
// no alias.
namespace MM.PlayerProgression.Conditions
{
    /// <summary>
    /// A progression condition that compares a value with a comparer, and re-checks itself on the
    /// events it listens to while event-based state changes are on.
    /// </summary>
    [Serializable]
    public abstract class ProgressionMilestoneDataConditionBase<TComparer, TValue> : IProgressionMilestoneDataCondition
    {
        [SerializeField] protected TComparer m_eTComparer;
        [SerializeField] protected TValue m_eTCompareValue;

        private Action m_onStateMayHaveChanged;

        public bool bIsConditionMet(PlayerProgressionConditionMockClass _checkTarget = null, PlayerProgressionConditionMockClass _checkSource = null)
        {
            return bGetConditionMetStateInternal(_checkTarget, _checkSource);
        }

        public void EnableEventBasedStateChange(Action _onStateMayHaveChanged)
        {
            m_onStateMayHaveChanged = _onStateMayHaveChanged;
            StartEventListener();
        }

        public void DisableEventBasedStateChange()
        {
            StopEventListener();
            m_onStateMayHaveChanged = null;
        }

        protected abstract bool bGetConditionMetStateInternal(PlayerProgressionConditionMockClass _checkTarget, PlayerProgressionConditionMockClass _checkSource = null);
        protected abstract void StartEventListener();
        protected abstract void StopEventListener();

        protected void UpdateEventBasedConditionMetState() => m_onStateMayHaveChanged?.Invoke();
    }
}
