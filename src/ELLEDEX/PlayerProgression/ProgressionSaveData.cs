using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.PlayerProgression
{
    /// <summary>A step of the player's progression, such as a feature used for the first time.</summary>
    public class ProgressionMilestoneBase_SO : ScriptableObject
    {
    }

    /// <summary>The player's progression: rescued schoolmates, seen dialogues and unlocked milestones.</summary>
    public static class ProgressionSaveData
    {
        /// <summary>Guids of the rescued schoolmates.</summary>
        public static HashSet<string> s_hashRescuedSchoolmates = new HashSet<string>();
        /// <summary>Guids of the dialogues the player has finished.</summary>
        public static HashSet<string> s_hashSeenDialogues = new HashSet<string>();

        private static readonly HashSet<ProgressionMilestoneBase_SO> s_hashUnlockedMilestones = new HashSet<ProgressionMilestoneBase_SO>();

        public static bool bHasSeenFirstEncounterDialogue(string _strDialogueGuid) => s_hashSeenDialogues.Contains(_strDialogueGuid);

        /// <summary>True when the milestone was not unlocked before.</summary>
        public static bool bUnlockProgressionMilestone(ProgressionMilestoneBase_SO _milestone) => s_hashUnlockedMilestones.Add(_milestone);
    }
}
