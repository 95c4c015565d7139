using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ELLEDEX.DataConditions
{
    /// <summary>A condition on some data, which can tell its owner when its state may have changed.</summary>
    public interface IDataCondition<TTarget>
    {
        bool bIsConditionMet(TTarget _checkTarget = default, TTarget _checkSource = default);
        void EnableEventBasedStateChange(Action _onStateMayHaveChanged);
        void DisableEventBasedStateChange();
    }

    /// <summary>
    /// Conditions that are met together when each one is met; an empty list is met.
    /// </summary>
    [Serializable]
    public class GenericDataConditionList<TCondition, TTarget> : IDisposable where TCondition : IDataCondition<TTarget>
    {
        [SerializeField] private List<TCondition> m_liConditions = new List<TCondition>();

        private Action<GenericDataConditionList<TCondition, TTarget>, bool> m_onConditionsMetChanged;
        private bool m_bConditionsMet;

        private bool bConditionsMet => m_liConditions.All(condition => condition.bIsConditionMet());

        /// <summary>
        /// Returns whether the conditions are met now, and from then on reports each change of that
        /// state to the callback.
        /// </summary>
        public bool bInitializeConditionsEventBased(Action<GenericDataConditionList<TCondition, TTarget>, bool> _onConditionsMetChanged)
        {
            m_onConditionsMetChanged = _onConditionsMetChanged;
            foreach (TCondition condition in m_liConditions)
            {
                condition.EnableEventBasedStateChange(OnConditionStateMayHaveChanged);
            }
            m_bConditionsMet = bConditionsMet;
            return m_bConditionsMet;
        }

        public void DisableEventBasedConditionStateChange()
        {
            foreach (TCondition condition in m_liConditions)
            {
                condition.DisableEventBasedStateChange();
            }
        }

        public void Dispose()
        {
            m_onConditionsMetChanged = null;
        }

        private void OnConditionStateMayHaveChanged()
        {
            bool bMet = bConditionsMet;
            if (bMet != m_bConditionsMet)
            {
                m_bConditionsMet = bMet;
                m_onConditionsMetChanged?.Invoke(this, bMet);
            }
        }
    }
}
