namespace Hub.Core.Services;

/// <summary>How a currency operation ended.</summary>
internal enum CurrencyOpStatus
{
    Success,
    /// <summary>The request key was already used: the earlier operation stands, nothing is charged again.</summary>
    AlreadyProcessed,
    /// <summary>Refused for good: a retry is a new operation.</summary>
    Failed,
    /// <summary>No answer: the operation may have gone through, so a retry reuses its request key.</summary>
    Unknown,
}

/// <summary>What a row of the currency history records.</summary>
internal enum CurrencyHistoryKind
{
    Purchase,
    Withdrawal,
}
