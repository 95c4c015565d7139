// Plain stand-in for the game's own audio system, which is not in the tree: the hub scripts only
// hand GameplaySFXHelper a clip to play once.
using UnityEngine;

namespace ELLEDEX.Audio
{
    public class AudioClipData : ScriptableObject
    {
    }

    /// <summary>Plays gameplay sounds. No audio device is driven here: a played sound is written to the log.</summary>
    public class GameplaySFXHelper
    {
        public static GameplaySFXHelper Instance { get; } = new GameplaySFXHelper();

        public void PlayOneShot(AudioClipData _clipData, Transform _tPosition = null, Object _context = null)
        {
            if (_clipData != null)
            {
                Debug.Log($"Sound: {_clipData.name}", _context);
            }
        }
    }
}
