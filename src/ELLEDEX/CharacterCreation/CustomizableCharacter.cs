using UnityEngine;

namespace ELLEDEX.CharacterCreation.Character
{
    /// <summary>A character's looks, as chosen in the character creation.</summary>
    public class CharacterConfiguration : ScriptableObject
    {
    }

    /// <summary>A character model. Nothing is drawn here, so a loaded configuration is not kept.</summary>
    public class CustomizableCharacter : MonoBehaviour
    {
        public void LoadConfiguration(CharacterConfiguration _configuration, bool _bApplyImmediately) { }
    }
}
