using DG.Tweening;
using ELLEDEX.CharacterCreation.Character;
using ELLEDEX.DialogueSystem;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.Entities.SubComponents;
using ELLEDEX.GameConstants;
using ELLEDEX.GameState;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.Hub;
using ELLEDEX.Interactables;
using ELLEDEX.LostSchoolmates;
using ELLEDEX.Audio;
using ELLEDEX.PlayerProgression;
using ELLEDEX.PlayerProgression.Conditions;
using ELLEDEX.World;
using LB_Utility.Unity.EventManager;
using MM.DataConditions.GenericDataConditionComparers;
using MM.Entities;
using MM.GameState;
using MM.SaveLoad;
using MM.SceneManagement;
using MM.StatTrackingSystem;
using MM.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Cardinal = ELLEDEX.Hub.HubExitData.CardinalDirection;

namespace ElledexHub;

/// <summary>
/// Unity's part of the hub: the assets and scenes with their inspector data, the start in the
/// core scene, and the frames. The example and its tests share it.
/// </summary>
public sealed class HubWorld
{
    public const string CoreScene = "Hub_Core", LayoutScene = "Hub_Layout", SchoolyardScene = "Hub_Schoolyard", AtriumScene = "Hub_Atrium", Faction4Scene = "Hub_Faction4";

    public static readonly Vector3 SchoolyardSpawn = new(0, 0, -2), NorthPortal = new(0, 0, 10), AtriumArrival = new(0, 0, -7),
        Faction4Arrival = new(0, 0, 1), ArenaCenter = new(0, 0, 20);

    private readonly MapMarkerConstants markerConstants;
    private readonly Dictionary<MapMarkerType, Sprite> icons = new();
    private readonly Dictionary<HubRoomType, HubAreaDataSO> areas = new();
    private readonly Dictionary<HubRoomType, HubRoomContentContainer> containers = new();
    private readonly Dictionary<HubRoomType, List<GameObject>> tileLayouts = new();
    private readonly EntityDataSheet[] bossSheets;

    public HubWorld(string saveFolder)
    {
        EngineLoop.Reset();
        Application.persistentDataPath = saveFolder;
        GameStateManager.bPlayingCoop = true;
        HubManager.OnHubManagerInitialized += () => HubInitialized = true;

        (MapMarkerType Type, int Priority)[] markers = [(MapMarkerType.Obstacled, 0), (MapMarkerType.Schoolmate, 1), (MapMarkerType.Arena, 2),
            (MapMarkerType.Merchant, 3), (MapMarkerType.Quest, 4), (MapMarkerType.Teleporter, 5), (MapMarkerType.Chest, 6)];
        foreach ((MapMarkerType type, _) in markers)
        {
            icons[type] = new Sprite { name = type.ToString() };
        }
        markerConstants = new MapMarkerConstants().Set("m_arMapMarkerData", markers.Select(marker => new MapMarkerData()
            .Set("m_eMapMarkerType", marker.Type).Set("m_mapIcon", icons[marker.Type]).Set("m_iRenderPriority", marker.Priority)).ToArray());

        HubAreaDataSO schoolyard = Area(HubRoomType.Schoolyard, SchoolyardScene), atrium = Area(HubRoomType.Atrium, AtriumScene);
        Exit(schoolyard, Cardinal.North, atrium, Cardinal.South);
        Exit(atrium, Cardinal.South, schoolyard, Cardinal.North);
        Area(HubRoomType.Faction4, Faction4Scene).Set("m_arHubExitDatas", Array.Empty<HubExitData>());

        RescueDialogue = Dialogue("Mika_Rescue");
        FirstEncounterDialogue = Dialogue("Mika_FirstEncounter");
        Schoolmate = new LostSchoolmate_SO { name = "Mika" }.Set("m_strGuid", Guid.NewGuid().ToString())
            .Set("m_dialogueSpeakerStateHub", new DialogueSpeakerState().Set("m_arDialogueFlows", new[] { new DialogueFlow().Set("m_firstEncounterDialogueSO", FirstEncounterDialogue) }));
        HubRoomContentContainer schoolyardContent = Content(HubRoomType.Schoolyard, MapMarkerType.Chest, MapMarkerType.Quest, MapMarkerType.Merchant, MapMarkerType.Teleporter)
            .Set("m_arRescuedSchoolmates", new[] { Schoolmate });
        schoolyardContent.Set("m_lostSchoolmateContentEntry", Entry(MapMarkerType.Schoolmate, new AnyRescuedSchoolmateWithRewardDialogueCondition()
            .Set("m_eTComparer", HasComparer.Has).Set("m_eTCompareValue", schoolyardContent)));
        Content(HubRoomType.Atrium, MapMarkerType.Quest);
        Content(HubRoomType.Faction4, MapMarkerType.Arena);

        bossSheets = new[] { "Warden", "Golem" }.Select(boss => new EntityDataSheet { name = boss }
            .Set("m_visualDataSO", new EntityVisualData_SO().Set("m_characterConfiguration", new CharacterConfiguration { name = boss + "Looks" }))).ToArray();

        SceneManager.AddSceneToBuild(CoreScene, BuildCore);
        SceneManager.AddSceneToBuild(LayoutScene, BuildLayout);
        SceneManager.AddSceneToBuild(SchoolyardScene, () => BuildArea(HubRoomType.Schoolyard, SchoolyardSpawn, new Vector3(0, 0, 2), (Cardinal.North, NorthPortal, new Vector3(0, 0, 7))));
        SceneManager.AddSceneToBuild(AtriumScene, () => BuildArea(HubRoomType.Atrium, Vector3.zero, Vector3.zero, (Cardinal.South, new Vector3(0, 0, -10), AtriumArrival)));
        SceneManager.AddSceneToBuild(Faction4Scene, () =>
        {
            BuildArea(HubRoomType.Faction4, Vector3.zero, Faction4Arrival);
            BuildArena();
        });
    }

    public LostSchoolmate_SO Schoolmate { get; }
    public Dialogue_SO RescueDialogue { get; }
    public Dialogue_SO FirstEncounterDialogue { get; }
    public ProgressionMilestoneBase_SO CoopDuelMilestone { get; } = new() { name = "CoopDuel" };
    public ProgressionMilestoneBase_SO ArenaMilestone { get; } = new() { name = "Faction4FeatureUsed" };
    public bool HubInitialized { get; private set; }
    public Entity[] Players { get; private set; }
    public Dictionary<HubRoomType, HubRoomSlot> Slots { get; } = new();
    public RegisterArenaDuelistGameEvent[] DuelPads { get; private set; }
    public SetArenaBossGameEvent[] BossPads { get; private set; }
    public GameObject ArenaBarrier { get; private set; }
    /// <summary>The entities spawned while the game runs, such as arena bosses.</summary>
    public List<Entity> Spawned { get; } = new();

    public HubRoomContentContainer ContentOf(HubRoomType room) => containers[room];

    /// <summary>Starts the game in the core scene and plays frames until the hub reports it is set up.</summary>
    public void Boot()
    {
        SceneManager.LoadSceneAsync(CoreScene);
        RunUntil(() => HubInitialized);
    }

    public void RunUntil(Func<bool> done, float seconds = 10f)
    {
        float end = Time.time + seconds;
        while (!done() && Time.time < end)
        {
            EngineLoop.Step();
        }
        if (!done())
        {
            throw new TimeoutException("The hub did not get there in time.");
        }
    }

    public void FinishTeleport() => RunUntil(() => !EntityPossessionManager.bPlayerTeleportationActive);

    /// <summary>Puts a player at a place (player two walks two steps to the right of it) and plays a frame.</summary>
    public void Walk(int player, Vector3 to)
    {
        Players[player].transform.position = to + new Vector3(2 * player, 0, 0);
        EngineLoop.Step();
    }

    public void WalkAll(Vector3 to)
    {
        for (int i = 0; i < Players.Length; i++)
        {
            Walk(i, to);
        }
    }

    /// <summary>The icons a room's minimap tile shows, in their order.</summary>
    public string[] TileIcons(HubRoomType room) => tileLayouts[room].Where(layout => layout.activeSelf)
        .SelectMany(layout => layout.GetComponentsInChildren<SpriteRenderer>()).Where(icon => icon.sprite != null).Select(icon => icon.sprite.name).ToArray();

    private HubAreaDataSO Area(HubRoomType room, string scene) =>
        areas[room] = new HubAreaDataSO { name = room.ToString() }.Set("m_eHubType", room).Set("m_hubAreaCoreScene", new AssetReferenceSceneAsset(scene));

    private static void Exit(HubAreaDataSO from, Cardinal exit, HubAreaDataSO to, Cardinal entry) =>
        from.Set("m_arHubExitDatas", new[] { new HubExitData().Set("m_eExitDirection", exit).Set("m_nextHubAreaData", to).Set("m_eEntryDirection", entry) });

    private static Dialogue_SO Dialogue(string name) => new Dialogue_SO { name = name }.Set("m_strGuid", Guid.NewGuid().ToString());

    private static HubRoomContentEntry Entry(MapMarkerType type, params IProgressionMilestoneDataCondition[] conditions) => new HubRoomContentEntry()
        .Set("m_eMapMarkerType", type).Set("m_milestoneConditionList", new ProgressionMilestoneDataConditionList().Set("m_liConditions", conditions.ToList()));

    private HubRoomContentContainer Content(HubRoomType room, params MapMarkerType[] markers) => containers[room] = new HubRoomContentContainer { name = room + "Content" }
        .Set("m_arContentEntries", markers.Select(marker => Entry(marker)).ToArray())
        .Set("m_lostSchoolmateContentEntry", Entry(MapMarkerType.None))
        .Set("m_arRescuedSchoolmates", Array.Empty<LostSchoolmate_SO>());

    private static GameObject Child(GameObject parent, string name, Vector3 position = default)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent?.transform);
        child.transform.position = position;
        return child;
    }

    private static Collider Box(GameObject owner, Vector3 size, bool trigger)
    {
        Collider collider = owner.AddComponent<Collider>();
        collider.size = size;
        collider.isTrigger = trigger;
        return collider;
    }

    private static WorldRoomSpawnData SpawnAt(Vector3 position) => new()
    {
        tPlayer1Spawn = Child(null, "Player1Spawn", position).transform,
        tPlayer1CompanionSpawn = Child(null, "Player1CompanionSpawn", position + new Vector3(0, 0, -1)).transform,
        tPlayer2Spawn = Child(null, "Player2Spawn", position + new Vector3(2, 0, 0)).transform,
        tPlayer2CompanionSpawn = Child(null, "Player2CompanionSpawn", position + new Vector3(2, 0, -1)).transform,
    };

    private void BuildCore()
    {
        GameObject managers = new("Managers");
        managers.AddComponent<UnitySceneManager>();
        managers.AddComponent<SaveLoadManager>();
        managers.AddComponent<UnityEventManager<PlayerEvent>>();
        managers.AddComponent<UnityEventManager<WorldEvent>>();
        managers.AddComponent<UnityEventManager<EntityEvent>>().AddListener<EntitySpawnedEvent>(spawned => Spawned.Add(spawned.m_entitySender));
        managers.AddComponent<GameConstants>().Set("m_mapMarkerConstants", markerConstants);
        managers.AddComponent<EntityManager>();
        managers.AddComponent<EntityCollisionManager>();
        managers.AddComponent<CoreSceneInitializer>();
        EntityPossessionManager possession = managers.AddComponent<EntityPossessionManager>();

        Players = Enumerable.Range(0, 2).Select(id =>
        {
            GameObject player = Child(null, $"Player{id + 1}", new Vector3(100, 0, 100));
            player.tag = "Player";
            Box(player, new Vector3(1, 1, 1), false);
            player.AddComponent<EntityCollisionHandler>();
            player.AddComponent<PlayerEntityController>();
            return player.AddComponent<Entity>().Set("m_iPlayerId", id).Set("m_eAffiliation", EntityDataEnums.Affiliation.Player);
        }).ToArray();
        possession.Set("m_arPlayerControllers", Players.Select(player => player.PlayerEntityController).ToArray());

        new GameObject("HubManager").AddComponent<HubManager>()
            .Set("m_hubLayoutScene", new AssetReferenceSceneAsset(LayoutScene))
            .Set("m_noStoryStartScene", new AssetReferenceSceneAsset(SchoolyardScene))
            .Set("m_hubTimeStatSO", new GameplayStat_SO { name = "HubTime" });
    }

    private void BuildLayout()
    {
        HubFloorLayout layout = new GameObject("FloorLayout").AddComponent<HubFloorLayout>();
        foreach ((HubRoomType room, string field) in new[] { (HubRoomType.Schoolyard, "m_hubSlotSchoolyard"), (HubRoomType.Atrium, "m_hubSlotAtrium"), (HubRoomType.Faction4, "m_hubSlotFaction4") })
        {
            HubRoom hubRoom = new GameObject($"Room_{room}").AddComponent<HubRoom>().Set("m_eHubSlotType", room).Set("m_hubRoomContentContainer", containers[room]);
            layout.Set(field, Slots[room] = Tile(hubRoom, room, room == HubRoomType.Schoolyard));
        }
        layout.Set("m_arHubAreaDataSOs", areas.Values.ToArray());
    }

    /// <summary>A room's minimap tile, on the map plane below the world.</summary>
    private HubRoomSlot Tile(HubRoom hubRoom, HubRoomType room, bool connected)
    {
        GameObject tile = Child(null, $"Tile_{room}", new Vector3(10 * (int)room, -100, 0));
        tile.layer = 8;
        Box(tile, new Vector3(8, 1, 8), false);
        MeshRenderer visited = Child(tile, "Visited").AddComponent<MeshRenderer>();
        visited.sharedMaterial = new Material { name = "Visited", color = new Color(0.2f, 0.6f, 1f, 1f) };
        MeshRenderer highlight = Child(tile, "Highlight").AddComponent<MeshRenderer>();
        highlight.sharedMaterial = new Material { name = "Highlight", color = new Color(1f, 1f, 1f, 1f) };
        DOTweenAnimation tween = highlight.gameObject.AddComponent<DOTweenAnimation>().Set("m_target", highlight);
        // Layouts for one, two, and up to four icons.
        List<GameObject> layouts = tileLayouts[room] = new[] { 1, 2, 4 }.Select(count =>
        {
            GameObject layout = Child(visited.gameObject, $"Layout{count}");
            for (int i = 0; i < count; i++)
            {
                Child(layout, $"Icon{i}").AddComponent<SpriteRenderer>();
            }
            return layout;
        }).ToList();
        HubRoomConnection[] connections = connected ? [Connection(Child(tile, "Connection"))] : [];
        return tile.AddComponent<HubRoomSlot>().Set("m_hubRoom", hubRoom).Set("m_arHubRoomConnections", connections)
            .Set("m_visitedMeshRenderer", visited).Set("m_highlightMeshRenderer", highlight)
            .Set("m_goRoomMinimapVisited", visited.gameObject).Set("m_goRoomMinimapHighlight", highlight.gameObject)
            .Set("m_tweenHighlightAnimation", tween).Set("m_liGridLayouts", layouts);
    }

    private static HubRoomConnection Connection(GameObject line) => line.AddComponent<HubRoomConnection>()
        .Set("m_lineRenderer", line.AddComponent<LineRenderer>())
        .Set("m_lineRendererStartMaterial", new Material { color = new Color(1f, 1f, 1f, 1f) })
        .Set("m_lineRendererEndMaterial", new Material { color = new Color(0.2f, 0.6f, 1f, 1f) });

    private void BuildArea(HubRoomType room, Vector3 defaultSpawn, Vector3 teleportSpawn, params (Cardinal Exit, Vector3 At, Vector3 Arrival)[] portals)
    {
        HubPortal[] hubPortals = portals.Select(portal =>
        {
            GameObject gate = Child(null, $"Portal{portal.Exit}", portal.At);
            Box(gate, new Vector3(6, 2, 1), true);
            return gate.AddComponent<HubPortal>().Set("m_spawnData", SpawnAt(portal.Arrival)).Set("m_eExitDirection", portal.Exit);
        }).ToArray();
        new GameObject($"HubArea_{room}").AddComponent<HubArea>().Set("m_hubAreaDataSO", areas[room]).Set("m_arHubPortals", hubPortals)
            .Set("m_defaultSpawnData", SpawnAt(defaultSpawn)).Set("m_teleportationSpawnData", SpawnAt(teleportSpawn));
    }

    private void BuildArena()
    {
        static Interactable Pad(string name, Vector3 at)
        {
            GameObject pad = Child(null, name, at);
            Box(pad, new Vector3(1, 1, 1), true);
            return pad.AddComponent<Interactable>();
        }
        static CustomizableCharacter Preview(string name)
        {
            GameObject preview = Child(null, name, ArenaCenter);
            preview.SetActive(false);
            return preview.AddComponent<CustomizableCharacter>();
        }

        Interactable duelA = Pad("DuelPadA", new Vector3(-3, 0, 14)), duelB = Pad("DuelPadB", new Vector3(3, 0, 14));
        DuelPads = [duelA.gameObject.AddComponent<RegisterArenaDuelistGameEvent>(), duelB.gameObject.AddComponent<RegisterArenaDuelistGameEvent>()];
        Interactable[] bossPads = bossSheets.Select((sheet, i) => Pad($"BossPad_{sheet.name}", new Vector3(12 * i - 6, 0, 12))).ToArray();
        BossPads = bossPads.Select((pad, i) => pad.gameObject.AddComponent<SetArenaBossGameEvent>().Set("m_bossDataSheet", bossSheets[i])).ToArray();

        ArenaBarrier = Child(null, "ArenaBarrier", new Vector3(0, 0, 10));
        Collider barrier = Box(ArenaBarrier, new Vector3(20, 4, 1), false);
        ArenaBarrier.SetActive(false);
        Box(Child(null, "ArenaAbortTrigger", ArenaCenter), new Vector3(20, 4, 20), true).gameObject.AddComponent<ArenaAbortTrigger>();

        UnityEvent startEvents = new(), completionEvents = new();
        startEvents.AddListener(() => Console.WriteLine("   The arena gates close."));
        completionEvents.AddListener(() => Console.WriteLine("   The arena gates open."));
        AudioClipData Clip(string name) => new() { name = name };

        new GameObject("ArenaManager").AddComponent<ArenaManager>()
            .Set("m_arBossSpawnPoints", new[] { Child(null, "BossSpawnA", new Vector3(-2, 0, 25)).transform, Child(null, "BossSpawnB", new Vector3(2, 0, 25)).transform })
            .Set("m_bossAPreview", Preview("BossPreviewA")).Set("m_bossBPreview", Preview("BossPreviewB"))
            .Set("m_bossFightStartInteractable", Pad("BossFightStart", new Vector3(0, 0, 12)))
            .Set("m_duelInteractableA", duelA).Set("m_duelInteractableB", duelB)
            .Set("m_arBossSpawnInteractables", bossPads)
            .Set("m_goArenaBarrier", ArenaBarrier).Set("m_barrierCollider", barrier)
            .Set("m_barrierWallLayerMask", (LayerMask)(1 << 9)).Set("m_barrierIgnoreLayerMask", (LayerMask)(1 << 2))
            .Set("m_duelStartClipData", Clip("DuelStart")).Set("m_duelFinishedClipData", Clip("DuelFinished"))
            .Set("m_bossFightStartClipData", Clip("BossFightStart")).Set("m_bossFightFinishedClipData", Clip("BossFightFinished"))
            .Set("m_startEvents", startEvents).Set("m_completionEvents", completionEvents)
            .Set("m_coopDuelMilestone", CoopDuelMilestone).Set("m_faction4FeatureUsed", ArenaMilestone);
    }
}
