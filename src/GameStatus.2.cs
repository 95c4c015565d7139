namespace Hub;

/// <summary>
/// Доступ к серверам игрока с учётом признака тестера.
/// </summary>
internal enum ServerAccess
{
    /// <summary>
    /// Evaluate checks Open first, so a single open server outranks any technical ones.
    /// </summary>
    Open,
    Technical,
    TesterTechnical,
    Closed
}

/// <summary>Снимок из <c>auth.php action=status</c>.</summary>
internal sealed record GameStatus(bool Authenticated, bool Tester, ServerAccess Access);
