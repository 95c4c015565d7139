// The hub scripts name these game types, declared under ELLEDEX.*, in files that import either
// ELLEDEX.* or the studio framework's MM.* namespaces. The global aliases lead each name to its one
// type in both; the empty MM.* namespaces below only let those imports resolve.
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
