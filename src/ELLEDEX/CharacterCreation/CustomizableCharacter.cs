using UnityEngine;

namespace ELLEDEX.CharacterCreation.Character
{
    /// <summary>A character's looks, as chosen in the character creation.</summary>
    public class CharacterConfiguration : ScriptableObject
    {
    }

    /// <summary>A character model that wears a configuration.</summary>
    public class CustomizableCharacter : MonoBehaviour
    {
        public CharacterConfiguration Configuration { get; private set; }

        public void LoadConfiguration(CharacterConfiguration _configuration, bool _bApplyImmediately)
        {
            Configuration = _configuration;
        }
    }
}
