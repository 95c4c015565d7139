// Some hub scripts still import the studio framework's MM.* namespaces for types the game now
// holds under ELLEDEX.*; one type serves both names.
global using Dialogue_SO = ELLEDEX.DialogueSystem.Dialogue_SO;
global using DialogueHandler = ELLEDEX.DialogueSystem.DialogueHandler;
global using Entity = ELLEDEX.Entities.Entity;
global using EntityCollisionHandler = ELLEDEX.Entities.SubComponents.EntityCollisionHandler;
global using EntityDestroyData = ELLEDEX.Entities.EntityDestroyData;
global using EntityManager = ELLEDEX.Entities.EntityManager;
global using EntityPossessionManager = ELLEDEX.Entities.PossessionSystem.EntityPossessionManager;
global using GameStateManager = ELLEDEX.GameState.GameStateManager;
global using PlayerProgressionConditionMockClass = ELLEDEX.PlayerProgression.Conditions.PlayerProgressionConditionMockClass;
global using ProgressionMilestoneBase_SO = ELLEDEX.PlayerProgression.ProgressionMilestoneBase_SO;

namespace MM.DialogueSystem { }
namespace MM.Entities.PossessionSystem { }
namespace MM.Entities.SubComponents { }
