using System;
using LB_Utility.Unity;

namespace ELLEDEX.GameState
{
    public static class GameStateManager
    {
        public enum GameState
        {
            None,
            Hub
        }

        /// <summary>Set when a game for two players starts.</summary>
        public static bool bPlayingCoop { get; set; }

        /// <summary>Raised before the game goes back to the main menu.</summary>
        public static event Action OnBeforeBackToMenu;

        /// <summary>Nothing here reads the game state, so it is not kept.</summary>
        public static void SetGameState(GameState _eGameState) { }
    }

    /// <summary>Sits in the core scene; once it has started, the scene's managers and players are set up.</summary>
    public class CoreSceneInitializer : OrderedInitializer<CoreSceneInitializer>
    {
    }
}
