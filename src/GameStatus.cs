namespace Hub;

/// <summary>Результат проверки статуса платформы (доступ по статусам серверов и признаки юзера).</summary>
internal sealed record GameStatus(bool Authenticated, bool Tester, ServerAccess Access);
