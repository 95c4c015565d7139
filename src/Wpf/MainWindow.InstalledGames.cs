/*
 * Runs the life of a downloadable game from the main window. A Play press checks guards, confirms
 * the catalog entry and the required launcher version, and brings the install up to date. It then
 * gets a launch code through sign-in and starts the executable with that code and a ready-file
 * path in its environment, then watches the process until it exits. Per-key state ties the paths
 * together: `_activeDownloads` blocks launch, verify and uninstall while a transfer runs, and
 * `_installCancels` holds the token that a Downloads row cancels. `_discardOnCancel` turns that
 * cancel into a discard, while `_gameUpdates` and `_installedLatest` feed the update badge. A
 * first start that never writes the ready file is rolled back after exit, and library setup and
 * game-list refresh keep the visible library in line with the catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Hub.Wpf;

public partial class MainWindow : Window
{
    // === Installed game: download / version check / exe launch ===

    private async Task PlayInstalledAsync(ProjectDisplayInfo info,
        Action<bool> setEnabled, Action<string> setStatus)
    {
        var key = info.Key;

        // A running game or an active download for the same key stops here, before the button is
        // disabled, so the status only explains why nothing happened.
        if (Playtime.IsPlaying(key))
        {
            setStatus(Localize("Игра уже запущена", "The game is already running", "游戏已在运行"));
            return;
        }
        if (_activeDownloads.Contains(key))
        {
            setStatus(Localize("Идёт загрузка игры — ход и пауза в «Загрузках»", "The game is downloading — see Downloads", "游戏正在下载 —— 请查看“下载”"));
            return;
        }
        // `Add` returns false when a launch for this key is already in progress, so a double click
        // starts only one launch; finally removes the key again on every exit path.
        if (!_launching.Add(key)) return;

        setEnabled(false);
        try
        {
            // Every early return below still passes through finally, which frees the launch slot
            // and re-enables the button.
            if (!await PrepareLaunchAsync(setStatus)) return;
            // The update check needs `LatestUrl` and the code request needs `LaunchResource`, so
            // both must be present on an installed-kind entry before anything is fetched.
            if (!_projectInfo.TryGetValue(key, out var catalog)
                || !catalog.IsInstalledKind
                || string.IsNullOrWhiteSpace(catalog.LatestUrl)
                || string.IsNullOrWhiteSpace(catalog.LaunchResource))
            {
                setStatus(Localize("Игра пока недоступна", "The game is not available yet", "游戏暂不可用"));
                return;
            }
            // The game may need a newer Hub than this one.
            if (!string.IsNullOrEmpty(catalog.MinHubVersion)
                && System.Version.TryParse(catalog.MinHubVersion, out var needed)
                && Version.TryParse(HubVersion.Current, out var hub)
                && hub < needed)
            {
                // Reached only when the requirement parsed and is newer than the built-in launcher
                // version; a missing or unparsable requirement lets the launch go on.
                setStatus(Localize("Для этой игры обновите Dalratro Hub", "Update Dalratro Hub to play this game", "请更新 Dalratro Hub 以运行此游戏"));
                return;
            }

            // The manifest is read only after this step, because a fresh install or a finished
            // update changes which release is current.
            if (!await EnsureInstalledUpToDateAsync(info, catalog, setStatus)) return;

            var manifest = InstalledGames.CurrentManifest(key);
            if (manifest is null)
            {
                setStatus(Localize("Игра не установлена", "The game is not installed", "游戏未安装"));
                return;
            }

            setStatus(Localize("Подключение к игре…", "Connecting to the game…", "正在连接游戏…"));
            // A null code means the helper has already set a status, so this method only has to
            // stop.
            var code = await GetInstalledLaunchCodeAsync(catalog.LaunchResource!, setStatus);
            if (code is null) return;

            var installDir = InstalledGames.InstallDir(key);
            var state = InstalledGames.LoadState(installDir);
            // `Entrypoint` uses forward slashes; they become native separators under the release
            // folder, so "bin/Game.exe" for release r5 resolves to `VersionDir(installDir,
            // "r5")\bin\Game.exe` on Windows.
            var exe = Path.Combine(InstalledGames.VersionDir(installDir, manifest.ReleaseId),
                manifest.Entrypoint.Replace('/', Path.DirectorySeparatorChar));
            var readyFile = ReadyFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(readyFile)!);
            // A leftover ready file from an earlier run of the same release would look like an
            // instant ready signal to the watcher, so it is removed before the game starts.
            if (File.Exists(readyFile)) File.Delete(readyFile);

            // `UseShellExecute = false` is required for the `Environment` entries below to reach
            // the child process, and the working directory is the exe folder so relative paths
            // resolve from there.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // Null catalog args add nothing.
            foreach (var arg in catalog.Args ?? []) psi.ArgumentList.Add(arg);
            // The game receives the launch code and the path where it signals readiness through
            // environment variables rather than the command line.
            psi.Environment["DALRATRO_HUB_LAUNCH_CODE"] = code;
            psi.Environment["DALRATRO_HUB_READY_FILE"] = readyFile;
            var game = Process.Start(psi);
            if (game is null)
            {
                setStatus(Localize("Не удалось запустить игру", "Could not start the game", "无法启动游戏"));
                return;
            }
            HubLog.Write($"installed {key}: started {manifest.ReleaseId} (pid {game.Id})"
                + (state.PendingReady ? ", first start" : ""));
            HubLocalSettings.SaveLastLaunch(key);
            Playtime.TrackProcess(key, game, Dispatcher);
            // The watcher is not awaited so the button comes back at once; it catches its own
            // exceptions, so the discarded task leaves no unobserved failure.
            _ = WatchInstalledAsync(info, catalog, game, manifest.ReleaseId, state.PendingReady, readyFile, setStatus);
            setStatus("");
        }
        catch (Exception e)
        {
            // Any unexpected failure, including `Process.Start` throwing for a missing exe, ends
            // here with the message shown in the status.
            HubLog.Write($"installed {key}: launch failed", e);
            setStatus(Localize("Ошибка: ", "Error: ", "错误：") + e.Message);
        }
        finally
        {
            _launching.Remove(key);
            setEnabled(true);
        }
    }

    // True when the local copy is current; otherwise downloads the update (first install asks for a folder).
    private async Task<bool> EnsureInstalledUpToDateAsync(ProjectDisplayInfo info,
        LauncherProjectInfo catalog, Action<string> setStatus)
    {
        var key = info.Key;
        var current = InstalledGames.CurrentManifest(key);

        ReleasePointer pointer;
        try
        {
            setStatus(Localize("Проверка обновлений…", "Checking for updates…", "正在检查更新…"));
            // The pointer is cached so `ShowUpdateAvailable` can later attach its release notes.
            pointer = await InstalledGames.FetchLatestAsync(catalog, CancellationToken.None);
            _installedLatest[key] = pointer;
        }
        catch (Exception e)
        {
            HubLog.Write($"installed {key}: latest.json failed: {e.Message}");
            // If the newest-release pointer cannot be fetched, an existing install that is not
            // banned still launches; only a missing or banned install is blocked.
            if (current is not null && !InstalledGames.IsBanned(catalog, InstalledGames.LoadState(InstalledGames.InstallDir(key)), current.ReleaseId)) return true;
            setStatus(Localize("Сервер игры недоступен, попробуйте позже", "The game server is unavailable, try again later", "游戏服务器不可用，请稍后再试"));
            return false;
        }

        var state = InstalledGames.LoadState(InstalledGames.InstallDir(key));
        var currentBanned = current is not null && InstalledGames.IsBanned(catalog, state, current.ReleaseId);
        var pointerBanned = InstalledGames.IsBanned(catalog, state, pointer.ReleaseId);
        // The current install is kept when it is not banned and the newest release is either
        // banned or not newer by `Sequence`. For example, current 7 and pointer 7 returns true,
        // while current 7 and an unbanned pointer 8 goes on to update.
        if (current is not null && !currentBanned && (pointerBanned || pointer.Sequence <= current.Sequence))
            return true;

        // Reaching here means there is no usable install, so a banned newest release leaves
        // nothing to install.
        if (pointerBanned)
        {
            setStatus(Localize("Новая версия игры отозвана, ждём исправления", "The new game version was withdrawn, wait for a fix", "新版本已撤回，请等待修复"));
            return false;
        }

        var manifest = await InstalledGames.FetchManifestAsync(pointer, CancellationToken.None);

        // The folder prompt appears only when there is neither a current manifest nor a saved
        // install folder. `Plan` supplies the download and unpacked byte sizes shown in it.
        if (current is null && !InstalledGames.HasInstallDir(key))
        {
            var (download, unpacked) = InstalledGames.Plan(key, manifest);
            var dir = ChooseInstallDir(info, download, unpacked);
            if (dir is null)
            {
                // A dismissed prompt clears the status and returns false with no message.
                setStatus("");
                return false;
            }
            HubLocalSettings.SaveInstallDir(key, dir);
        }

        // The `update` flag only picks between the "Updated to" and "Game installed" texts.
        var (outcome, detail) = await RunInstallAsync(key, catalog, manifest, current is not null);
        switch (outcome)
        {
            case InstallOutcome.Done: return true;
            case InstallOutcome.Paused:
                setStatus(Localize("Загрузка на паузе — «Играть» или «Загрузки» продолжат", "Download paused — Play or Downloads resumes it", "下载已暂停 —— 点击“开始游戏”或在“下载”中继续"));
                return false;
            case InstallOutcome.Cancelled:
                setStatus(Localize("Загрузка отменена", "Download cancelled", "下载已取消"));
                return false;
            default:
                if (current is not null && !currentBanned) return true; // update failed, old version still launches
                setStatus(Localize("Ошибка загрузки: ", "Download failed: ", "下载失败：") + detail);
                return false;
        }
    }

    // Runs one install or update with a cancel button on the row; a pause is just a pause.
    private async Task<(InstallOutcome outcome, string? detail)> RunInstallAsync(
        string key, LauncherProjectInfo catalog, ReleaseManifest manifest, bool update)
    {
        // The source is registered under the key so the Downloads row can cancel it. The finally
        // below unregisters it before the `using` disposes it at the end of the method.
        using var cancel = new CancellationTokenSource();
        _installCancels[key] = cancel;
        // While the key is in `_activeDownloads`, Play, verify and uninstall refuse to start for
        // this game.
        _activeDownloads.Add(key);
        RefreshDownloadsPage(false);
        try
        {
            // `Progress<T>` captures the UI synchronization context when created, so
            // `UpdateDownload` runs on the UI thread.
            var progress = new Progress<ProjectDownloadProgress>(p => UpdateDownload(key, p));
            await InstalledGames.InstallAsync(key, catalog, manifest, progress, Localize, cancel.Token);
            FinishDownload(key, update
                ? HubText.Format(_currentLocale, "Обновлено до {0}", "Updated to {0}", "已更新至 {0}", manifest.ClientVersion)
                : Localize("Игра установлена", "Game installed", "游戏已安装"), DownloadEnd.Done);
            return (InstallOutcome.Done, null);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // The filter means only this source's cancel lands here; a cancellation from anywhere
            // else falls to the general catch and counts as a failure.
            if (_discardOnCancel.Remove(key)) // chose cancel, not pause: throw the old pieces away
            {
                try { InstalledGames.DiscardPending(key); }
                catch (Exception ce) { HubLog.Write($"installed {key}: discard failed: {ce.Message}"); }
                FinishDownload(key, Localize("Загрузка отменена", "Download cancelled", "下载已取消"), DownloadEnd.Done);
                return (InstallOutcome.Cancelled, null);
            }
            // With no discard request, a cancel is a pause: pending pieces are not discarded, and
            // the next install call is left to pick them up.
            FinishDownload(key, Localize("Загрузка на паузе", "Download paused", "下载已暂停"), DownloadEnd.Paused);
            return (InstallOutcome.Paused, null);
        }
        catch (Exception e)
        {
            HubLog.Write($"installed {key}: install {manifest.ReleaseId} failed", e);
            FinishDownload(key, Localize("Ошибка загрузки: ", "Download failed: ", "下载失败：") + e.Message, DownloadEnd.Failed);
            return (InstallOutcome.Failed, e.Message);
        }
        finally
        {
            // Also cleared here so a discard request made without a matching cancel does not carry
            // over into the next install.
            _discardOnCancel.Remove(key);
            _installCancels.Remove(key);
            _activeDownloads.Remove(key);
            RefreshInstalledView(key);
            RefreshDownloadsPage(false);
        }
    }

    private string? ChooseInstallDir(ProjectDisplayInfo info, long download, long unpacked)
    {
        var defaultDir = Path.Combine(HubDataPaths.Games, info.Key);
        // 1048576 bytes make one MiB, and integer division rounds down, so 1,572,864 bytes is
        // shown as 1 MB and anything under 1 MiB as 0 MB.
        var sizes = Localize(
            $"Скачать: {download / 1048576} МБ, на диске: {unpacked / 1048576} МБ.",
            $"Download: {download / 1048576} MB, on disk: {unpacked / 1048576} MB.",
            $"下载：{download / 1048576} MB，占用磁盘：{unpacked / 1048576} MB。");
        var answer = MessageBox.Show(this,
            Localize(
                $"Установить {info.Title}?\n\n{sizes}\nПапка: {defaultDir}\n\n«Да» — сюда, «Нет» — выбрать другую папку.",
                $"Install {info.Title}?\n\n{sizes}\nFolder: {defaultDir}\n\nYes — here, No — choose another folder.",
                $"安装 {info.Title}？\n\n{sizes}\n文件夹：{defaultDir}\n\n“是”——安装到此处，“否”——选择其他文件夹。"),
            "Dalratro Hub", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        HubLog.Write($"installed {info.Key}: install folder prompt -> {answer}");
        // Cancel returns null, which the caller treats as abandoning the install.
        if (answer == MessageBoxResult.Cancel) return null;
        if (answer == MessageBoxResult.Yes) return defaultDir;

        var dialog = new OpenFolderDialog
        {
            Title = Localize("Папка для " + info.Title, "Folder for " + info.Title, info.Title + " 的文件夹"),
            InitialDirectory = Directory.Exists(HubDataPaths.Games) ? HubDataPaths.Games : ""
        };
        // Closing the folder picker without a choice also abandons the install.
        if (dialog.ShowDialog(this) != true) return null;
        var parent = dialog.FolderName;
        // A folder already named after the key is used as it is; otherwise a key-named subfolder
        // is added, so picking D:\Games for key "x" gives D:\Games\x. `TrimEnd` keeps a trailing
        // separator from making the file name empty.
        return string.Equals(Path.GetFileName(parent.TrimEnd(Path.DirectorySeparatorChar)), info.Key,
                StringComparison.OrdinalIgnoreCase)
            ? parent
            : Path.Combine(parent, info.Key);
    }

    // Gets a launch code for the game, signing in or refreshing the token when needed (at most four tries).
    private async Task<string?> GetInstalledLaunchCodeAsync(string resource, Action<string> setStatus)
    {
        // Each recovery step runs at most once per call. If a token comes back every time after
        // sign-in, the worst case is: sign in, Unauthorized and mark expired, Unauthorized and
        // clear tokens, no token with `signedIn` set, then break.
        var signedIn = false;
        var refreshed = false;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // The sign-in target is read again on each pass, so a login or token store in an
            // earlier pass uses the same account source.
            var sso = _accountSso ?? HubAccount.Desktop;
            var accessToken = await GetAccountAccessTokenAsync();
            if (accessToken is null)
            {
                if (signedIn) break; // just signed in and it still came back empty
                setStatus(Localize("Войдите в Dalratro Hub в браузере…", "Sign in to Dalratro Hub in the browser…", "请在浏览器中登录 Dalratro Hub…"));
                var login = await DalratroAuthClient.LoginAsync(sso);
                signedIn = true;
                if (login is null)
                {
                    setStatus(Localize("Вход отменён", "Sign-in cancelled", "登录已取消"));
                    return null;
                }
                StoreDalratroTokens(sso, login);
                continue;
            }

            var result = await GameLaunchClient.GetCodeAsync(accessToken, resource);
            switch (result.Status)
            {
                case GameLaunchClient.Status.Ok:
                    return result.Code;
                case GameLaunchClient.Status.Unauthorized:
                    if (!refreshed && _dalratroTokens is not null) // maybe just the access token expired: refresh once
                    {
                        // The token record is kept, but its expiry moves to the Unix epoch so it
                        // reads as expired on the next pass; a second Unauthorized clears the
                        // stored tokens instead.
                        refreshed = true;
                        _dalratroTokens = _dalratroTokens with { ExpiresAtUtc = DateTimeOffset.UnixEpoch };
                    }
                    else StoreDalratroTokens(sso, null);
                    // `break` leaves only the switch, so the loop tries again with whatever token
                    // is now stored.
                    break;
                case GameLaunchClient.Status.Unsupported:
                    setStatus(Localize("Вход в игру из Dalratro Hub пока закрыт", "Signing in to this game from Dalratro Hub is not open yet", "暂未开放从 Dalratro Hub 登录此游戏"));
                    return null;
                case GameLaunchClient.Status.Forbidden:
                    setStatus(Localize("Вход в игру запрещён", "Access to the game is denied", "禁止进入游戏"));
                    return null;
                default:
                    setStatus(Localize("Нет связи с Dalratro Hub", "Cannot reach Dalratro Hub", "无法连接 Dalratro Hub"));
                    return null;
            }
        }
        // Reached when the attempts run out or a fresh sign-in still produced no access token.
        setStatus(Localize("Не удалось войти в игру", "Could not sign in to the game", "无法登录游戏"));
        return null;
    }

    private async Task WatchInstalledAsync(ProjectDisplayInfo info, LauncherProjectInfo catalog, Process game,
        string releaseId, bool firstStart, string readyFile,
        Action<string> setStatus)
    {
        var key = info.Key;
        var ready = false;
        // The stopwatch times both the ready signal and the whole session for the log.
        var started = Stopwatch.StartNew();
        var slowLogged = false;
        try
        {
            // Until the game is ready the loop polls about once a second; after that it simply
            // waits for exit.
            while (!game.HasExited)
            {
                // The file content must equal the started release id, so a signal written for
                // another release does not count.
                if (!ready && ReadyMatches(readyFile, releaseId))
                {
                    ready = true;
                    HubLog.Write($"installed {key}: {releaseId} signalled ready after {started.Elapsed.TotalSeconds:0} s");
                    // Only the first start of a release (`PendingReady` at launch) records
                    // readiness.
                    if (firstStart) InstalledGames.MarkReady(key, releaseId);
                    // This runs after each ready signal, but `OfferLegacyUninstall` returns early
                    // once the offer has been made for the game.
                    OfferLegacyUninstall(info, catalog);
                }
                // Passing 120 seconds only adds a log line once; the rollback decision still waits
                // for exit.
                if (!ready && !slowLogged && started.Elapsed > TimeSpan.FromSeconds(120))
                {
                    slowLogged = true; // evidence only: this game may simply be slow to reach the menu
                    HubLog.Write($"installed {key}: no ready signal in 120 s, deciding after exit");
                }
                if (ready) await game.WaitForExitAsync();
                else await Task.WhenAny(game.WaitForExitAsync(), Task.Delay(1000));
            }
            // The game may write the file and exit between two polls, so the file is checked once
            // more after exit.
            if (!ready && ReadyMatches(readyFile, releaseId))
            {
                ready = true;
                if (firstStart) InstalledGames.MarkReady(key, releaseId);
            }
            HubLog.Write($"installed {key}: exited with {game.ExitCode} after {started.Elapsed.TotalSeconds:0} s, ready={ready}");

            // A first start that never signalled ready is rolled back. `RollBack` reports whether
            // an earlier release was restored, which picks the message.
            if (firstStart && !ready)
            {
                var recovered = InstalledGames.RollBack(key, releaseId);
                setStatus(recovered
                    ? Localize("Новая версия игры не запустилась — возвращена предыдущая", "The new game version failed to start — the previous one is back", "新版本无法启动 —— 已恢复上一版本")
                    : Localize("Игра не запустилась. Попробуйте «Проверить файлы»", "The game failed to start. Try Verify files", "游戏无法启动。请尝试“检查文件”"));
                RefreshInstalledView(key);
            }
            else if (game.ExitCode == 3)
            {
                // Exit code 3 from the game is shown as a request for a newer version.
                setStatus(Localize("Нужна новая версия игры — нажмите «Играть»", "A new game version is needed — press Play", "需要新版本 —— 请点击“开始游戏”"));
            }
            // Every finished session triggers an update check, so a release published during play
            // shows up afterwards.
            await CheckInstalledUpdatesAsync();
        }
        catch (Exception e)
        {
            HubLog.Write($"installed {key}: watch failed", e);
        }
        finally
        {
            // Errors while deleting the ready file are ignored, because the next launch deletes it
            // again before starting.
            try { if (File.Exists(readyFile)) File.Delete(readyFile); } catch { }
        }
    }

    private static bool ReadyMatches(string path, string releaseId)
    {
        // `Trim` tolerates a trailing newline. An `IOException`, such as the file still being held
        // by the game, counts as not ready and is retried on the next poll; other exceptions reach
        // the caller's catch.
        try { return File.Exists(path) && File.ReadAllText(path).Trim() == releaseId; }
        catch (IOException) { return false; }
    }

    private void OfferLegacyUninstall(ProjectDisplayInfo info, LauncherProjectInfo catalog)
    {
        // Nothing happens without a legacy app id, or once the offer has been recorded for this
        // game.
        if (string.IsNullOrWhiteSpace(catalog.LegacyAppId) || HubLocalSettings.LegacyOffered(info.Key)) return;
        string? uninstaller = null; // per-user installs live in HKCU, machine-wide ones in HKLM
        foreach (var hiveRoot in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = hiveRoot.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + catalog.LegacyAppId + "_is1");
            // The current-user hive is read first, so its entry wins over a machine-wide one.
            // Surrounding quotes are trimmed so the value can be checked as a file path.
            if (key?.GetValue("UninstallString") is string s && s.Length > 0)
            {
                uninstaller = s.Trim().Trim('"');
                break;
            }
        }
        // If the uninstaller is not found, nothing is recorded, so a later ready signal looks for
        // it again.
        if (uninstaller is null || !File.Exists(uninstaller)) return;
        HubLocalSettings.MarkLegacyOffered(info.Key); // once per game, whatever the answer
        // `BeginInvoke` queues the prompt on the UI thread, so the watcher loop does not block on
        // the message box.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var answer = MessageBox.Show(this, Localize(
                "На компьютере есть прежняя установка " + info.Title + ". Теперь игра стоит в Dalratro Hub — удалить прежнюю? Настройки игры сохранятся.",
                "There is an older " + info.Title + " installation on this computer. The game is now installed by Dalratro Hub — remove the old one? Game settings are kept.",
                "此电脑上有旧版 " + info.Title + " 安装。游戏现已由 Dalratro Hub 安装 —— 是否删除旧版本？游戏设置将保留。"),
                "Dalratro Hub", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                // Shell execution lets Windows apply the uninstaller's own elevation and file
                // handling.
                Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = true });
                HubLog.Write($"installed {info.Key}: legacy uninstaller started");
            }
            catch (Exception e) { HubLog.Write($"installed {info.Key}: legacy uninstaller failed: {e.Message}"); }
        }));
    }

    // One session at a time; a call while it runs sends it through once more with fresh data.
    private async Task CheckInstalledUpdatesAsync()
    {
        // A call made during a run only sets the flag and returns at once, without waiting. Calls
        // B and C arriving during the same pass merge into a single extra pass.
        if (_installedCheckRunning) { _installedCheckAgain = true; return; }
        _installedCheckRunning = true;
        try
        {
            do
            {
                // The flag is cleared before the pass, so a request that arrives during the pass
                // triggers one more.
                _installedCheckAgain = false;
                await CheckInstalledUpdatesOnceAsync();
            }
            while (_installedCheckAgain);
        }
        finally
        {
            // Reset in finally, so a pass that throws does not leave every later check returning
            // early.
            _installedCheckRunning = false;
        }
    }

    private async Task CheckInstalledUpdatesOnceAsync()
    {
        var changed = false;
        foreach (var p in ProjectDisplayInfos)
        {
            // Only catalog entries of installed kind are checked; other projects keep their badge
            // state untouched.
            if (p.Kind != ProjectKind.Installed || !_projectInfo.TryGetValue(p.Key, out var catalog) || !catalog.IsInstalledKind) continue;

            var current = InstalledGames.CurrentManifest(p.Key);
            string? version = null;
            // With no install, `version` stays null and any old badge is removed below.
            if (current is not null)
            {
                try
                {
                    var pointer = await InstalledGames.FetchLatestAsync(catalog, CancellationToken.None);
                    _installedLatest[p.Key] = pointer;
                    var state = InstalledGames.LoadState(InstalledGames.InstallDir(p.Key));
                    // A badge is shown only for a strictly newer `Sequence` that is not banned for
                    // this install.
                    if (pointer.Sequence > current.Sequence && !InstalledGames.IsBanned(catalog, state, pointer.ReleaseId))
                        version = pointer.ClientVersion;
                }
                catch (Exception e)
                {
                    HubLog.Write($"installed {p.Key}: update check failed: {e.Message}");
                    continue; // keep whatever we knew before
                }
            }

            // `Remove` returns true only if a badge existed, and `|=` collects whether anything
            // changed across all games.
            if (version is null) changed |= _gameUpdates.Remove(p.Key);
            else if (!_gameUpdates.TryGetValue(p.Key, out var known) || known != version)
            {
                // Written only when the version is new or differs, so repeated checks do not log
                // or notify again.
                _gameUpdates[p.Key] = version;
                changed = true;
                HubLog.Write("game update available: " + p.Key + " " + version);
            }
            // Refresh the card a user may already be looking at.
            if (_projectViews.TryGetValue(p.Key, out var view))
                ShowUpdateAvailable(p.Key, view);
        }
        // Notifications are recalculated once, after all games, and only if some badge changed.
        if (changed) UpdateNotifications();
    }

    // === Verify files: re-check the install, re-download whatever is bad ===

    private async Task VerifyInstalledAsync(ProjectDisplayInfo info, Views.ProjectView view)
    {
        var key = info.Key;
        // Verification is silently skipped while the game runs, while a transfer is active, or
        // when the catalog has no entry.
        if (Playtime.IsPlaying(key) || _activeDownloads.Contains(key)
            || !_projectInfo.TryGetValue(key, out var catalog)) return;
        var manifest = InstalledGames.CurrentManifest(key);
        if (manifest is null) return;

        // The key is marked as downloading for the whole check, so Play and uninstall stay blocked
        // until finally.
        _activeDownloads.Add(key);
        view.SetPlayEnabled(false);
        // The source is registered for cancelling only once repair begins, so only a cancel during
        // repair reaches the interrupted branch.
        using var cancel = new CancellationTokenSource();
        try
        {
            var transfer = new Progress<ProjectDownloadProgress>(p => UpdateDownload(key, p));
            // The row says what it is doing while the files are checked.
            var bad = await InstalledGames.VerifyAsync(key, transfer,
                Localize("Проверка файлов", "Checking files", "正在检查文件"), cancel.Token);
            // At most five bad file names go into the log line, to keep it short.
            HubLog.Write($"verify {key}: {bad.Count} bad file(s){(bad.Count > 0 ? ": " + string.Join(", ", bad.Take(5)) : "")}");
            if (bad.Count == 0)
            {
                FinishDownload(key, Localize("Файлы игры в порядке", "Game files are OK", "游戏文件完好"),
                    DownloadEnd.Done);
                view.SetStatus(Localize("Файлы игры в порядке", "Game files are OK", "游戏文件完好"));
                return;
            }
            _installCancels[key] = cancel;
            // Repair runs `InstallAsync` again for the same current manifest with the same
            // progress row.
            await InstalledGames.InstallAsync(key, catalog, manifest, transfer, Localize, cancel.Token);
            FinishDownload(key, Localize("Файлы восстановлены", "Files restored", "文件已恢复"),
                DownloadEnd.Done);
            view.SetStatus(Localize("Файлы игры восстановлены", "Game files restored", "游戏文件已恢复"));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // An interrupted repair ends the row as failed and leaves the card status unchanged.
            FinishDownload(key, Localize("Проверка прервана", "Check interrupted", "检查已中断"), DownloadEnd.Failed);
        }
        catch (Exception e)
        {
            HubLog.Write($"verify {key} failed", e);
            FinishDownload(key, Localize("Ошибка проверки", "Check failed", "检查失败"), DownloadEnd.Failed);
            view.SetStatus(Localize("Не удалось восстановить файлы: ", "Could not restore files: ", "无法恢复文件：") + e.Message);
        }
        finally
        {
            _installCancels.Remove(key);
            _activeDownloads.Remove(key);
            view.SetPlayEnabled(true);
            RefreshInstalledView(key);
        }
    }

    // === Uninstall: confirmation, files go, the game stays in Dalratro ===

    private void UninstallInstalled(ProjectDisplayInfo info, Views.ProjectView view)
    {
        var key = info.Key;
        // Uninstall is refused while the game runs or a transfer is active.
        if (Playtime.IsPlaying(key) || _activeDownloads.Contains(key)) return;

        var folder = InstalledGames.InstallDir(key);
        var answer = MessageBox.Show(this, Localize(
            $"Удалить {info.Title} из папки {folder}? Игра останется в библиотеке, настройки игры сохранятся.",
            $"Uninstall {info.Title} from {folder}? The game stays in your library, game settings are kept.",
            $"从 {folder} 卸载 {info.Title}？游戏仍保留在游戏库中，游戏设置将保留。"),
            "Dalratro Hub", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        try
        {
            InstalledGames.Uninstall(key);
            // The update badge goes with the files, since there is no longer an install to update.
            if (_gameUpdates.Remove(key)) UpdateNotifications();
            view.SetStatus(Localize("Игра удалена", "Game uninstalled", "游戏已卸载"));
        }
        catch (Exception e)
        {
            HubLog.Write($"uninstall {key} failed", e);
            view.SetStatus(Localize("Не удалось удалить: ", "Could not remove: ", "无法删除：") + e.Message);
        }
        // The card is refreshed whether removal succeeded or failed.
        RefreshInstalledView(key);
    }

    private void RefreshInstalledView(string key)
    {
        // Only a card that has already been built is refreshed.
        if (!_projectViews.TryGetValue(key, out var view)) return;
        view.SetClientInfo(_projectInfo.GetValueOrDefault(key));
        ShowUpdateAvailable(key, view);
        view.RefreshClient();
    }

    // "vX available", plus the release notes link once the latest release known is that exact version.
    private void ShowUpdateAvailable(string key, Views.ProjectView view)
    {
        var version = _gameUpdates.GetValueOrDefault(key);
        string? notes = null;
        // Notes are attached only when the cached newest release is the same version as the badge,
        // so a link for a different version is never shown.
        if (version is not null && _installedLatest.TryGetValue(key, out var latest)
            && latest.ClientVersion == version) notes = latest.NotesUrl;
        view.SetUpdateAvailable(version is not null, version, notes);
    }

    private void AttachRunningInstalled()
    {
        foreach (var p in ProjectDisplayInfos)
        {
            if (p.Kind != ProjectKind.Installed) continue;
            var current = InstalledGames.CurrentManifest(p.Key);
            if (current is null) continue;
            // The trailing separator makes this a folder prefix, so a sibling such as "versions2"
            // does not match.
            var versions = Path.Combine(InstalledGames.InstallDir(p.Key), "versions") + Path.DirectorySeparatorChar;
            // Candidate processes are found by the entrypoint's file name without its extension.
            foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(current.Entrypoint)))
            {
                var tracked = false;
                try
                {
                    // Reading `MainModule` can throw for processes the user cannot open; the empty
                    // catch skips them.
                    var file = proc.MainModule?.FileName;
                    // One install folder hosts one game, so this process belongs to it.
                    if (file is not null && file.StartsWith(versions, StringComparison.OrdinalIgnoreCase)
                        && !Playtime.IsPlaying(p.Key))
                    {
                        HubLog.Write($"playtime: resumed running {p.Key} (pid {proc.Id})");
                        Playtime.TrackProcess(p.Key, proc, Dispatcher);
                        tracked = true;
                    }
                }
                catch { }
                finally
                {
                    if (!tracked) proc.Dispose();
                }
            }
        }
    }

    private bool IsInLibrary(string key) => _library.Contains(key);

    private void InitLibrary()
    {
        // A null result means no library was ever saved, as opposed to an empty one.
        var saved = HubLocalSettings.LoadLibrary();
        // First start on existing data: a game goes in once it has been launched
        // or already has data on disk from before the library.
        if (saved is null)
        {
            // The first library holds every known game that was launched before or has a folder in
            // either games location.
            saved = KnownProjects.Select(p => p.Key).Where(key =>
                    HubLocalSettings.LastLaunch(key) is not null
                    || Directory.Exists(Path.Combine(HubDataPaths.Games, key))
                    || Directory.Exists(Path.Combine(HubDataPaths.LegacyPublic, key)))
                .ToList();
            HubLocalSettings.SaveLibrary(saved);
        }
        _librarySaved.Clear();
        // Order follows `KnownProjects`, and saved keys that are no longer known are dropped.
        _librarySaved.AddRange(KnownProjects.Select(p => p.Key).Where(saved.Contains));
        SyncVisibleLibrary();
        NavRail.AddGamesRequested += () => ShowHome();
    }

    private void ApplyGameList()
    {
        _homeSection.SetProjects(ProjectDisplayInfos);
        SyncVisibleLibrary();
        _allGamesView?.SetProjects(ProjectDisplayInfos);
        _railLibraryMode = null;
        // An events filter pointing at a game that is no longer shown falls back to all games.
        if (_eventsFilter != AllGamesKey && !HubContent.IsShown(_eventsFilter))
            _eventsFilter = AllGamesKey;
        // The store page key wins; otherwise the current page is used if it names a known game.
        var key = _storePageKey
            ?? (_currentPageKey is { } page && KnownProjects.Any(p => p.Key == page) ? page : null);
        if (key is not null && !HubContent.IsShown(key))
        {
            // If the open page's game is hidden, the view goes home and the layout update below is
            // skipped.
            ShowHome();
            return;
        }
        UpdateDesktopLayout();
    }
}
