/*
 * Tests whether any rescued schoolmate has a reward dialogue, optionally counting default
 * schoolmates, by asking the HubRoomContentContainer held as the compare value. The answer can
 * change once a dialogue plays, so the condition is re-evaluated each time DialogueHandler reports
 * a finished dialogue.
 */
using MM.DataConditions.GenericDataConditionComparers;
using MM.DialogueSystem;
using MM.PlayerProgression.Conditions;
using UnityEngine;

namespace ELLEDEX.Hub
{
	/// <summary>
	/// A condition that checks whether any schoolmate has been rescued and has a reward dialogue.
	/// </summary>
	public class AnyRescuedSchoolmateWithRewardDialogueCondition : ProgressionMilestoneDataConditionBase<HasComparer, HubRoomContentContainer>
	{
		#region Editor Fields
		[SerializeField] private bool m_bConsiderDefaultSchoolmates;
		#endregion

		#region Protected Methods
		protected override bool bGetConditionMetStateInternal(PlayerProgressionConditionMockClass _checkTarget, PlayerProgressionConditionMockClass _checkSource = null)
		{
			if (m_eTCompareValue == null)
			{
				// Without a container there is nothing to ask, so the condition counts as unmet
				// whatever the comparer says.
				return false;
			}

			// With Has the condition holds when the container answers true; with any other
			// comparer it holds when the answer is false.
			return m_eTCompareValue.bAnyRescuedSchoolmateWithRewardDialogue(m_bConsiderDefaultSchoolmates) == (m_eTComparer == HasComparer.Has);
		}

		protected override void StartEventListener()
		{
			DialogueHandler.OnDialogueFinished += OnDialogueFinished;
		}

		private void OnDialogueFinished(Dialogue_SO _dialogueSO, GameObject _goInteractor)
		{
			UpdateEventBasedConditionMetState();
		}

		protected override void StopEventListener()
		{
			DialogueHandler.OnDialogueFinished -= OnDialogueFinished;
		} 
		#endregion
	}
}
