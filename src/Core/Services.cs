namespace Hub.Core.Services;

/// <summary>How a currency operation ended.</summary>
internal enum CurrencyOpStatus
{
    Success,
    /// <summary>The request key was already used: the earlier operation stands, nothing is charged again.</summary>
    AlreadyProcessed,
    Failed,
}

/// <summary>What a row of the currency history records.</summary>
internal enum CurrencyHistoryKind
{
    Purchase,
    Withdrawal,
}
