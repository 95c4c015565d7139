/*
 * Plays the hub's jobs, each on a HubWorld that the constructor boots over its own save folder.
 * Each test drives players, pads, dialogues and the engine clock through that world, then checks
 * the static hub, arena, possession and progression state. That state outlives the world, so
 * Dispose resets the engine loop before it deletes the folder, and the serial-run setting keeps
 * tests from sharing it.
 */
using ElledexHub;
using ELLEDEX.DialogueSystem;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.Hub;
using ELLEDEX.PlayerProgression;
using ELLEDEX.World;
using UnityEngine;

// The engine stand-in and the hub scripts keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELLEDEX.Hub.Tests;

/// <summary>The hub's jobs, each played on a freshly started co-op hub.</summary>
public sealed class HubJobTests : IDisposable
{
    /// <summary>
    /// A fresh GUID for each instance keeps every test's saves apart.
    /// </summary>
    private readonly string saveFolder = Path.Combine(Path.GetTempPath(), "ElledexHubTests-" + Guid.NewGuid().ToString("N"));
    private readonly HubWorld world;

    public HubJobTests()
    {
        world = new HubWorld(saveFolder);
        // Boot must run before the area or the room slots are read; over a folder that already
        // holds a save, it restores the visited rooms.
        world.Boot();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        if (Directory.Exists(saveFolder))
        {
            Directory.Delete(saveFolder, true);
        }
    }

    /// <summary>
    /// This is static, so it reports whichever world booted or travelled last.
    /// </summary>
    private static HubRoomType ActiveArea => HubManager.ActiveHubArea.HubAreaDataSO.eHubType;
    private static bool CombatActive => ArenaManager.Instance.bCombatActive;
    private static EntityDestroyData Fall => new(EntityDestroyData.DestroyReason.Despawn);

    private void TravelToArena()
    {
        // The move lands only after FinishTeleport; the Faction4 room is used because the Atrium
        // cannot be a fast-travel target.
        world.Slots[HubRoomType.Faction4].HubRoom.RoomTeleportation();
        world.FinishTeleport();
    }

    [Fact]
    public void Hub_area_loads_with_the_players_at_its_spawn()
    {
        Assert.Equal(HubRoomType.Schoolyard, ActiveArea);
        Assert.True(world.Slots[HubRoomType.Schoolyard].HubRoom.bIsCurrentRoom);
        Assert.Equal(HubWorld.SchoolyardSpawn, world.Players[0].transform.position);
    }

    [Fact]
    public void Portal_takes_both_players_to_the_neighbouring_area()
    {
        // A player who has walked back out of the portal no longer counts as in it.
        world.Walk(0, HubWorld.NorthPortal);
        world.Walk(0, HubWorld.SchoolyardSpawn);
        world.Walk(1, HubWorld.NorthPortal);
        // Player 0 is back at the spawn, so only one player stands in the portal and no teleport
        // starts; a teleport needs both players in it.
        Assert.False(EntityPossessionManager.bPlayerTeleportationActive);
        world.Walk(0, HubWorld.NorthPortal);
        world.FinishTeleport();

        Assert.Equal(HubRoomType.Atrium, ActiveArea);
        Assert.Equal(HubWorld.AtriumArrival, world.Players[0].transform.position);
        Assert.False(world.Slots[HubRoomType.Schoolyard].HubRoom.bIsCurrentRoom);
        // Leaving the room clears its current flag but keeps its visited flag, which the save test
        // relies on.
        Assert.True(world.Slots[HubRoomType.Schoolyard].HubRoom.bVisited);
    }

    [Fact]
    public void Fast_travel_from_the_map_lands_on_the_rooms_teleport_spawn()
    {
        Assert.False(world.Slots[HubRoomType.Atrium].HubRoom.bCanTeleportToRoom());
        Assert.True(world.Slots[HubRoomType.Faction4].HubRoom.bCanTeleportToRoom());

        TravelToArena();

        Assert.Equal(HubRoomType.Faction4, ActiveArea);
        Assert.Equal(HubWorld.Faction4Arrival, world.Players[0].transform.position);
    }

    [Fact]
    public void Visited_rooms_are_saved_on_quit_and_restored_at_the_next_start()
    {
        world.WalkAll(HubWorld.NorthPortal);
        world.FinishTeleport();
        // Quitting writes the visited rooms into saveFolder, and a second world over the same
        // folder reads them back; Faction4 was never entered, so it stays unvisited.
        Application.Quit();

        HubWorld next = new(saveFolder);
        next.Boot();

        Assert.True(next.Slots[HubRoomType.Atrium].HubRoom.bVisited);
        Assert.False(next.Slots[HubRoomType.Faction4].HubRoom.bVisited);
    }

    [Fact]
    public void Minimap_tile_shows_at_most_four_icons_by_render_priority()
    {
        Assert.Equal(["Merchant", "Quest", "Teleporter", "Chest"], world.TileIcons(HubRoomType.Schoolyard));
        Assert.Empty(world.TileIcons(HubRoomType.Atrium));
    }

    [Fact]
    public void Map_marker_appears_once_its_condition_is_met()
    {
        // The rescued guid alone shows no marker; the marker waits for the rescue dialogue to
        // finish.
        ProgressionSaveData.s_hashRescuedSchoolmates.Add(world.Schoolmate.strGuid);
        Assert.DoesNotContain("Schoolmate", world.TileIcons(HubRoomType.Schoolyard));

        DialogueHandler.FinishDialogue(world.RescueDialogue, world.Players[0].gameObject);

        // The new Schoolmate marker ranks first and pushes Chest, the last of the earlier four,
        // off the four-icon tile.
        Assert.Equal(["Schoolmate", "Merchant", "Quest", "Teleporter"], world.TileIcons(HubRoomType.Schoolyard));
    }

    [Fact]
    public void Rescued_schoolmate_condition_ends_with_the_reward_dialogue()
    {
        HubRoomContentContainer content = world.ContentOf(HubRoomType.Schoolyard);
        ProgressionSaveData.s_hashRescuedSchoolmates.Add(world.Schoolmate.strGuid);
        DialogueHandler.FinishDialogue(world.RescueDialogue, world.Players[0].gameObject);
        Assert.True(content.bAnyRescuedSchoolmateWithRewardDialogue(false));

        // After the first-encounter dialogue, no rescued schoolmate is still waiting for a reward
        // dialogue, and the marker leaves the room's discovered content.
        DialogueHandler.FinishDialogue(world.FirstEncounterDialogue, world.Players[0].gameObject);

        Assert.False(content.bAnyRescuedSchoolmateWithRewardDialogue(false));
        Assert.DoesNotContain(MapMarkerType.Schoolmate, world.Slots[HubRoomType.Schoolyard].HubRoom.RoomContent.m_dictDiscoveredContent.Keys);
    }

    [Fact]
    public void Coop_duel_ends_when_a_duelist_falls()
    {
        TravelToArena();
        world.DuelPads[0].Raise(world.Players[0], false);
        // Combat starts only once both players stand on their pads; the duel then turns player 1
        // into PlayerEnemy and raises the barrier, and the fall undoes both.
        Assert.False(CombatActive);
        world.DuelPads[1].Raise(world.Players[1], false);
        Assert.True(CombatActive);
        Assert.Equal(EntityDataEnums.Affiliation.PlayerEnemy, world.Players[1].eAffiliation);
        Assert.True(world.ArenaBarrier.activeSelf);

        world.Players[1].DefeatEntity(Fall);

        Assert.False(CombatActive);
        Assert.Equal(EntityDataEnums.Affiliation.Player, world.Players[1].eAffiliation);
        Assert.False(world.ArenaBarrier.activeSelf);
        // False here means the duel already unlocked the milestone, as the assert's message says;
        // the boss test reads it the same way.
        Assert.False(ProgressionSaveData.bUnlockProgressionMilestone(world.CoopDuelMilestone), "the duel unlocked its milestone");
    }

    [Fact]
    public void Boss_fight_ends_after_its_delay_once_the_bosses_fall()
    {
        TravelToArena();
        world.BossPads[0].Raise(false);
        ArenaManager.Instance.StartBossfight();
        // Single also checks that the boss pad spawned exactly one entity.
        Entity boss = Assert.Single(world.Spawned);
        Assert.Equal(EntityDataEnums.Tier.Champion, boss.DataSheetInstance.eTier);

        int fightEnds = 0;
        // The handler adds one only for a false notice, that is, when the fight ends.
        Action<bool> countEnds = active => fightEnds += active ? 0 : 1;
        ArenaManager.s_arenaCombatActiveEvent += countEnds;
        boss.DefeatEntity(Fall);
        Assert.True(CombatActive);
        // A player who falls during the end delay does not finish the fight a second time.
        world.Players[0].DefeatEntity(Fall);
        // 3.1 seconds of engine time runs past the end delay; the handler is then removed so later
        // tests do not feed the counter.
        EngineLoop.Run(3.1f);
        ArenaManager.s_arenaCombatActiveEvent -= countEnds;

        Assert.False(CombatActive);
        Assert.Equal(1, fightEnds);
        Assert.False(ProgressionSaveData.bUnlockProgressionMilestone(world.ArenaMilestone), "the fight unlocked its milestone");
    }

    [Fact]
    public void Encounter_is_aborted_when_a_player_leaves_the_arena()
    {
        TravelToArena();
        world.WalkAll(HubWorld.ArenaCenter);
        world.BossPads[0].Raise(false);
        ArenaManager.Instance.StartBossfight();

        // Player 0 leaves the arena centre for the room's arrival point while player 1 stays.
        world.Walk(0, HubWorld.Faction4Arrival);
        EngineLoop.Run(3.1f);

        Assert.False(CombatActive);
        Assert.True(world.Spawned.Single() == null, "the boss is removed");
    }
}
