// Walks two players through the game's hub on the engine stand-in and prints what happens.
using ElledexHub;
using ELLEDEX.DialogueSystem;
using ELLEDEX.Entities;
using ELLEDEX.Hub;
using ELLEDEX.PlayerProgression;
using ELLEDEX.World;
using UnityEngine;

string saveFolder = Path.Combine(Path.GetTempPath(), "ElledexHub-" + Guid.NewGuid().ToString("N"));
HubWorld world = new(saveFolder);

void Say(string text) => Console.WriteLine(text);
string Where() => $"{HubManager.ActiveHubArea.HubAreaDataSO.eHubType}, players at {string.Join(" and ", world.Players.Select(player => player.transform.position))}";

Say("1. The hub loads.");
world.Boot();
Say($"   In {Where()}.");

Say("2. Both players walk through the Schoolyard's north portal.");
world.WalkAll(HubWorld.NorthPortal);
world.FinishTeleport();
Say($"   In {Where()}.");

Say("3. They open the floor map and fast-travel to Faction4.");
WorldRoomSlot.ToggleFloorMap(true);
HubRoom faction4 = world.Slots[HubRoomType.Faction4].HubRoom;
if (faction4.bCanTeleportToRoom())
{
    faction4.RoomTeleportation();
}
WorldRoomSlot.ToggleFloorMap(false);
world.FinishTeleport();
Say($"   In {Where()}.");

Say("4. The game quits and starts again.");
Application.Quit();
world = new HubWorld(saveFolder);
world.Boot();
Say($"   In {Where()}; visited on the map: {string.Join(", ", world.Slots.Where(slot => slot.Value.HubRoom.bVisited).Select(slot => slot.Key))}.");

Say($"5. The Schoolyard's minimap tile shows: {string.Join(", ", world.TileIcons(HubRoomType.Schoolyard))}.");

Say($"6. {world.Schoolmate.name} is rescued in a dungeon, and the rescue dialogue ends.");
ProgressionSaveData.s_hashRescuedSchoolmates.Add(world.Schoolmate.strGuid);
DialogueHandler.FinishDialogue(world.RescueDialogue, world.Players[0].gameObject);
Say($"   The Schoolyard's tile shows: {string.Join(", ", world.TileIcons(HubRoomType.Schoolyard))}.");

Say($"7. Player 1 talks to {world.Schoolmate.name} and gets the reward dialogue.");
DialogueHandler.FinishDialogue(world.FirstEncounterDialogue, world.Players[0].gameObject);
Say($"   Reward dialogue left: {world.ContentOf(HubRoomType.Schoolyard).bAnyRescuedSchoolmateWithRewardDialogue(false)}; the tile shows: {string.Join(", ", world.TileIcons(HubRoomType.Schoolyard))}.");

Say("8. In Faction4's arena, both players step on the duel pads.");
world.Slots[HubRoomType.Faction4].HubRoom.RoomTeleportation();
world.FinishTeleport();
world.WalkAll(HubWorld.ArenaCenter);
world.DuelPads[0].Raise(world.Players[0], false);
world.DuelPads[1].Raise(world.Players[1], false);
Say($"   Duel on: {ArenaManager.Instance.bCombatActive}; player 2 fights as {world.Players[1].eAffiliation}; barrier up: {world.ArenaBarrier.activeSelf}.");
world.Players[1].DefeatEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Despawn));
Say($"   Player 2 falls. Duel on: {ArenaManager.Instance.bCombatActive}; player 2 is {world.Players[1].eAffiliation} again; barrier up: {world.ArenaBarrier.activeSelf}.");

Say("9. Player 1 chooses both bosses and starts the fight.");
world.BossPads[0].Raise(false);
world.BossPads[1].Raise(false);
ArenaManager.Instance.StartBossfight();
Entity[] bosses = world.Spawned.ToArray();
Say($"   Fight on: {ArenaManager.Instance.bCombatActive}; bosses: {string.Join(", ", bosses.Select(boss => $"{boss.name} ({boss.DataSheetInstance.eTier})"))}.");
foreach (Entity boss in bosses)
{
    boss.DefeatEntity(new EntityDestroyData(EntityDestroyData.DestroyReason.Despawn));
}
Say($"   Both bosses fall. Fight on: {ArenaManager.Instance.bCombatActive}.");
world.RunUntil(() => !ArenaManager.Instance.bCombatActive);
Say($"   Fight on after the end delay: {ArenaManager.Instance.bCombatActive}.");

Say("10. Player 1 chooses the Warden again, starts the fight and walks out of the arena.");
world.BossPads[0].Raise(false);
ArenaManager.Instance.StartBossfight();
world.Walk(0, HubWorld.Faction4Arrival);
world.RunUntil(() => !ArenaManager.Instance.bCombatActive);
Say($"   Fight on: {ArenaManager.Instance.bCombatActive}; the Warden is still there: {world.Spawned.Last() != null}.");

Application.Quit();
Directory.Delete(saveFolder, true);
