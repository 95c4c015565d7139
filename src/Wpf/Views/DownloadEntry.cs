using System;
using System.Collections.Generic;
using Hub.Core;

namespace Hub.Wpf.Views;

// A row in the downloads list: a transfer, its progress and the actions it offers.
internal sealed record DownloadEntry(string Key, string Title, DownloadEntryKind Kind, string Detail,
    long Received, long? Total, double Speed, TimeSpan? Eta, IReadOnlyList<string> Actions, DateTime? At = null);

/// <summary>
/// What a row shows: a running transfer, a paused one, an available update, or a finished or failed
/// transfer from the history.
/// </summary>
internal enum DownloadEntryKind
{
    Active,
    Partial,
    Update,
    Done,
    Failed,
}
