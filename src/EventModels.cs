namespace Hub;

/// <summary>
/// Событие лаунчера из ответа <c>events/player.php</c>.
/// Временные поля хранятся как Unix-секунды.
/// </summary>
internal sealed class EventSummary
{
    public string Code { get; set; } = "";
    public string Project { get; set; } = "";
    public LocalizedText Title { get; set; } = new();
    public string Banner { get; set; } = "";
    public string NewsUrl { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Unix seconds. Use EventsClient.ToMoscow to turn them into display time.
    /// </summary>
    public long StartsAt { get; set; }
    public long EndsAt { get; set; }
    public bool Testing { get; set; }
    public List<string> Servers { get; set; } = new();
}

internal sealed class EventPrize
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public int? PlaceFrom { get; set; }
    public int? PlaceTo { get; set; }
    public int Count { get; set; }
}

internal sealed class EventReward
{
    public int Step { get; set; }
    public int? Place { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// Прогресс своего персонажа по цели.
/// </summary>
internal sealed class EventGoalProgress
{
    public long Value { get; set; }
    public bool Completed { get; set; }
    public List<EventReward> Rewards { get; set; } = new();
    public int? Steps { get; set; }
    /// <summary>The goal opens only after the previous one is done.</summary>
    public bool Locked { get; set; }
}

internal sealed class EventGoal
{
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public LocalizedText Title { get; set; } = new();
    public int Target { get; set; }
    public int? RepeatEvery { get; set; }
    public int? RepeatMax { get; set; }
    public List<EventPrize> Prizes { get; set; } = new();
    /// <summary>
    /// Nullable, so code that reads the player's own progress must check for null first.
    /// </summary>
    public EventGoalProgress? My { get; set; }
    /// <summary>Each server's total of a "server" goal; null for other kinds.</summary>
    public List<EventServerTotal>? ServerTotals { get; set; }
    /// <summary>The least own contribution that counts for a "server" goal.</summary>
    public long? MinContribution { get; set; }
}

internal sealed class EventServerTotal
{
    public string Server { get; set; } = "";
    public long Total { get; set; }
    public bool Reached { get; set; }
}

/// <summary>The least score that wins the prize of places PlaceFrom..PlaceTo.</summary>
internal sealed class EventPlaceMin
{
    public int PlaceFrom { get; set; }
    public int PlaceTo { get; set; }
    public long Min { get; set; }
}

internal sealed class EventTopPlace
{
    public int Place { get; set; }
    public string Name { get; set; } = "";
    public long Value { get; set; }
    /// <summary>The prize place this row wins, when the ranking has place minimums.</summary>
    public int? PrizePlace { get; set; }
}

internal sealed class EventTop
{
    public int GoalId { get; set; }
    public LocalizedText Title { get; set; } = new();
    public string Server { get; set; } = "";
    public int PrizePlaces { get; set; }
    public List<EventTopPlace> Places { get; set; } = new();
    public List<EventPlaceMin> PlaceMins { get; set; } = new();

    /// <summary>Своя строка в топе.</summary>
    public EventTopPlace? My { get; set; }
}

/// <summary>
/// Страница события: цели, топы и признак авторизованного игрока.
/// </summary>
internal sealed class EventDetails
{
    /// <summary>
    /// The defaults keep these members non-null when the JSON omits them. An explicit JSON null
    /// still overwrites the default with null.
    /// </summary>
    public EventSummary Event { get; set; } = new();
    public List<EventGoal> Goals { get; set; } = new();
    public List<EventTop> Tops { get; set; } = new();
    public bool Authenticated { get; set; }
}

/// <summary>Приз в инвентаре: один элемент награды.</summary>
internal sealed class InventoryPrize
{
    public string Kind { get; set; } = "";
    public string Item { get; set; } = "";
    public string Label { get; set; } = "";
    public int Count { get; set; }
}

internal sealed class InventoryEventRef
{
    public string Code { get; set; } = "";
    public string Project { get; set; } = "";
    public LocalizedText Title { get; set; } = new();
}

internal sealed class InventoryGoalRef
{
    public string Kind { get; set; } = "";
    public LocalizedText Title { get; set; } = new();
}

/// <summary>
/// Одна строка инвентаря.
/// </summary>
internal sealed class InventoryReward
{
    public int Id { get; set; }
    public InventoryEventRef Event { get; set; } = new();
    public InventoryGoalRef Goal { get; set; } = new();
    public int Step { get; set; }
    public int? Place { get; set; }
    public long EarnedAt { get; set; }
    /// <summary>
    /// These stay null when the field is absent or null. A zero would instead mean the Unix epoch.
    /// </summary>
    public long? SentAt { get; set; }
    public long? ClaimUntil { get; set; }
    public string Status { get; set; } = "";
    public string Server { get; set; } = "";
    public List<InventoryPrize> Prizes { get; set; } = new();
}

/// <summary>
/// Состояние инвентаря: строки наград и счётчики отправленного и неудачного.
/// </summary>
internal sealed class InventoryState
{
    public bool Authenticated { get; set; }
    public List<InventoryReward> Rewards { get; set; } = new();
    public int? Sent { get; set; }
    public int? Failed { get; set; }

    /// <summary>
    /// Rows with status "failed" are counted together with "available". Any other status, including
    /// an empty one, is left out. Matching is exact and case-sensitive.
    /// </summary>
    public int AvailableCount => Rewards.Count(r => r.Status is "available" or "failed");
}
