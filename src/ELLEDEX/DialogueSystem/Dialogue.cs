using System;
using ELLEDEX.PlayerProgression;
using UnityEngine;

namespace ELLEDEX.DialogueSystem
{
    public class Dialogue_SO : ScriptableObject
    {
        [SerializeField] private string m_strGuid;

        public string strGuid => m_strGuid;
    }

    /// <summary>One conversation path of a speaker, opened by its first-encounter dialogue.</summary>
    [Serializable]
    public class DialogueFlow
    {
        [SerializeField] private Dialogue_SO m_firstEncounterDialogueSO;

        public Dialogue_SO FirstEncounterDialogueSO => m_firstEncounterDialogueSO;
    }

    /// <summary>What a speaker can say in one place.</summary>
    [Serializable]
    public class DialogueSpeakerState
    {
        [SerializeField] private DialogueFlow[] m_arDialogueFlows;

        public DialogueFlow[] arDialogueFlows => m_arDialogueFlows;
    }

    public static class DialogueHandler
    {
        public static event Action<Dialogue_SO, GameObject> OnDialogueFinished;

        /// <summary>Ends a dialogue the player had with the interactor; it counts as seen from then on.</summary>
        public static void FinishDialogue(Dialogue_SO _dialogueSO, GameObject _goInteractor)
        {
            ProgressionSaveData.s_hashSeenDialogues.Add(_dialogueSO.strGuid);
            OnDialogueFinished?.Invoke(_dialogueSO, _goInteractor);
        }
    }
}
