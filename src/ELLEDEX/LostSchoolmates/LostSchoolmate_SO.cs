using ELLEDEX.DialogueSystem;
using UnityEngine;

namespace ELLEDEX.LostSchoolmates
{
    /// <summary>A schoolmate the player can find and rescue; default schoolmates are there from the start.</summary>
    public class LostSchoolmate_SO : ScriptableObject
    {
        [SerializeField] private string m_strGuid;
        [SerializeField] private bool m_bDefaultSchoolmate;
        [SerializeField] private DialogueSpeakerState m_dialogueSpeakerStateHub = new DialogueSpeakerState();

        public string strGuid => m_strGuid;
        public bool bDefaultSchoolmate => m_bDefaultSchoolmate;
        /// <summary>What the schoolmate says in the hub.</summary>
        public DialogueSpeakerState DialogueSpeakerStateHub => m_dialogueSpeakerStateHub;
    }
}
