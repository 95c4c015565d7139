using Hub.Core.Services;

namespace Hub.Core;

/// <summary>
/// Outcome of a currency operation: its status, the user-facing message and
/// the amount involved.
/// </summary>
internal sealed record CurrencyOpResult(CurrencyOpStatus Status, string Message, long Amount);

/// <summary>One row of the recent-transactions list on the currency page.</summary>
internal sealed record CurrencyHistoryItem(
    DateTime When, CurrencyHistoryKind Kind, long Paid, long Amount, string Key);
