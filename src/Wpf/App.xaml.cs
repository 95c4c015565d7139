/*
 * Runs startup as a chain of early exits: the packaging self-test, the helper modes for update and
 * migration, a hand-off to another install, and a second start that only signals the running Hub.
 * Whatever survives that chain becomes the session's single instance. It then tidies up after
 * updates, checks the autostart entry and shortcuts, starts the background launcher update, and
 * shows the loading window or keeps it hidden for a tray start. The named mutex is held for the
 * process's lifetime, and a listener thread turns each later start's signal into a call that
 * surfaces the main window.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Hub.Wpf.Views;

namespace Hub.Wpf;

// WPF entry point. Composition logic lives in Hub.Core (UI-agnostic); this file
// only wires it to WPF.
public partial class App : Application
{
    // A single Hub per Windows session (Local\ names). A second start signals
    // the running instance to surface its window and then exits.
    const string InstanceMutexName = @"Local\DalratroHub.SingleInstance";
    const string ShowEventName = @"Local\DalratroHub.Show";

    /// <summary>
    /// Owned from AcquireSingleInstance until OnExit releases it. Other starts see it as taken
    /// while this process lives.
    /// </summary>
    Mutex? _instanceMutex;
    /// <summary>
    /// Auto-reset, so each Set from a later start wakes the listener exactly once.
    /// </summary>
    EventWaitHandle? _showEvent;

    // From an autostart (`--tray`): go straight to the tray, no window.
    public static bool StartInTray { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Self-test for the packaging smoke test: exercises the same resource and
        // font lookups the loading window does, then exits. No window, no log
        // writes.
        if (e.Args.Length > 0 && e.Args[0] == "--self-test")
        {
            int exitCode;
            try
            {
                FindResource("UiFontFamily");
                // Exit code 42 only when the logo decodes wider than one pixel and the display
                // font has typefaces. Any other result or any exception gives 1.
                exitCode = DesktopUi.Art("logo.png").PixelWidth > 1
                    && GameTheme.DisplayFont.GetTypefaces().Count > 0 ? 42 : 1;
            }
            catch (Exception) { exitCode = 1; }
            Shutdown(exitCode);
            return;
        }

        HubLog.InstallGlobalHandlers();
        HubLog.Write("start args=[" + string.Join(' ', e.Args) + "] version=" + HubVersion.Current);
        DispatcherUnhandledException += (_, args) => HubLog.Write("DispatcherUnhandledException", args.Exception);

        // Startup carries on after this message. The Hub still runs, only without storage.
        if (HubLog.Directory == null)
        {
            MessageBox.Show(
                "Hub не может сохранять данные: нет доступа на запись ни в профиль, ни рядом с программой.\n\n"
                + "Вход и загрузка игр работать не будут. Запустите Hub от имени администратора.",
                "Dalratro Hub", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (HubLog.ProfileError != null)
        {
            // profile is not writable but the fallback directory is
            HubLog.Write("profile is NOT writable: " + HubLog.ProfileError
                + "; log fallback: " + HubLog.Directory);
            HubLog.WriteEnvironmentDiagnostics();
            MessageBox.Show(
                "Hub запущен в ограниченной среде: нет прав на запись в свой профиль.\n\n"
                + "Вход и загрузка игр работать не будут. Запустите Hub от имени администратора.",
                "Dalratro Hub", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Helper modes (update, migration): finish and exit before anything
        // touches the single-instance mutex.
        if (e.Args.Length > 0 && e.Args[0] == "--apply-update")
        {
            SelfUpdater.RunApplyUpdate(e.Args);
            Shutdown();
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--finish-update")
        {
            FolderUpdater.RunFinish(e.Args);
            Shutdown();
            return;
        }

        if (e.Args.Length > 0 && e.Args[0] == "--migrate")
        {
            HubMigration.RunMigrate(e.Args);
            Shutdown();
            return;
        }

        // Handled before the mutex: when the hand-off succeeds this process exits without ever
        // claiming the session.
        if (HubMigration.TryHandOff(e.Args))
        {
            Shutdown();
            return;
        }

        if (!AcquireSingleInstance())
        {
            HubLog.Write("second instance: running Hub was signalled, exiting");
            Shutdown();
            return;
        }
        HubLog.Write("single instance acquired");
        HubLog.Write("install: " + (HubInstall.Root ?? "single-file"));
        HubInstall.ApplyTaskbarIdentity();
        FolderUpdater.CleanupOldVersions();

        // Read from any position in the arguments. The helper flags above only count as the first
        // argument.
        StartInTray = e.Args.Contains("--tray");

        SelfUpdater.CleanupStaleHelpers();

        // The autostart entry under the old product name has to be replaced
        // before the new-name entry is checked.
        WindowsAutostart.MigrateLegacyName();

        WindowsAutostart.EnsureOnStartup();
        HubShortcuts.EnsureOnStartup();
        HubLauncherUpdate.StartInBackground();

        // Closing the loading window or the main window no longer ends the process. Only an
        // explicit Shutdown does, which lets the Hub live in the tray.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var loading = new LoadingWindow();
        if (StartInTray) { HubLog.Write("loading window hidden (tray start)"); loading.StartHidden(); }
        else { HubLog.Write("loading window shown"); loading.Show(); }
    }

    // True if this is the first instance. If a Hub is already running, it is
    // asked to surface and false is returned.
    bool AcquireSingleInstance()
    {
        _instanceMutex = new Mutex(false, InstanceMutexName);
        // Trace: a Hub is running and its show event exists, so the signal succeeds and this start
        // returns false. If the event can't be opened yet, or no longer can be, this start waits
        // up to 10 s for the mutex before giving up.
        if (!TryOwn(TimeSpan.Zero))
        {
            // a running instance: hand over (it surfaces its window) instead of
            // replacing it.
            if (SignalRunningInstance() || !TryOwn(TimeSpan.FromSeconds(10)))
                return false;
        }

        // the owner listens, so later starts surface it
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // Background thread, so it never keeps the process alive on exit. It blocks in WaitOne and
        // marshals each signal to the UI dispatcher, because the window may only be touched there.
        var listener = new Thread(() =>
        {
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(() => Wpf.MainWindow.Instance?.ShowFromTray());
        })
        { IsBackground = true, Name = "HubShowListener" };
        listener.Start();
        return true;
    }

    bool TryOwn(TimeSpan wait)
    {
        // A zero wait polls without blocking.
        try { return _instanceMutex!.WaitOne(wait); }
        // the previous owner died without releasing: ownership still passes to us
        catch (AbandonedMutexException) { return true; }
    }

    static bool SignalRunningInstance()
    {
        try
        {
            // Fails when no running instance has created the event, and that makes the caller fall
            // back to waiting for the mutex.
            using var evt = EventWaitHandle.OpenExisting(ShowEventName);
            evt.Set();
            return true;
        }
        catch (Exception) { return false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each step is guarded on its own, so a failure in one never stops the mutex release or
        // base.OnExit.
        try { Playtime.StopAll(); } catch (Exception) { }
        try
        {
            // Throws if this process never owned the mutex, for example after an early helper-mode
            // exit. The exception is swallowed.
            _instanceMutex?.ReleaseMutex();
        }
        catch (Exception) { }
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
