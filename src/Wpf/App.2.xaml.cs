using System;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace Hub.Wpf
{
    public partial class App : Application
    {
        /// <summary>
        /// Local\ scopes the mutex and the show event to the current session, so another signed-in
        /// user can run a separate instance.
        /// </summary>
        private const string InstanceMutexName = @"Local\DalratroHub.SingleInstance";
        private const string ShowEventName = @"Local\DalratroHub.Show";

        private Mutex? _instanceMutex;
        private EventWaitHandle? _showEvent;

        /// <summary>Запуск из автозагрузки (--tray): окно сразу в трей, без всплытия.</summary>
        public static bool StartInTray { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Второй под-процесс обновления (helper): заменяет exe и перезапускает клиента.
            if (e.Args.Length > 0 && e.Args[0] == "--apply-update")
            {
                // The helper only swaps files and restarts the client; it must return before the
                // single-instance check so it never holds the mutex or opens windows.
                SelfUpdater.RunApplyUpdate(e.Args);
                Shutdown();
                return;
            }

            // A second instance exits here after signalling the running one to come out of the
            // tray.
            if (!AcquireSingleInstance())
            {
                Shutdown();
                return;
            }

            StartInTray = e.Args.Contains("--tray");
            SelfUpdater.CleanupStaleHelpers();
            WindowsAutostart.MigrateLegacyName();
            WindowsAutostart.EnsureOnStartup(); // автозапуск в трей включён по умолчанию
            
            // LoadingWindow is shown first and closes itself, so the default OnLastWindowClose
            // mode would end the app at that moment; shutdown is instead wired to
            // MainWindow.Closed or an explicit call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown; // главное окно — LoadingWindow
           
            var loadingWindow = new LoadingWindow();         
            // Started from autostart: the load still runs, but no window appears until the tray is
            // used.
            if (StartInTray) loadingWindow.StartHidden();
            else loadingWindow.Show();
        }

        private bool AcquireSingleInstance()
        {
            // initiallyOwned is false because ownership is taken through TryOwn, which also
            // handles an abandoned mutex.
            _instanceMutex = new Mutex(false, InstanceMutexName);
            // >0 (например, ждём освобождения под-процессом обновления) — без ожидания просто подняли бы окно уже выходящего ПО
            if (!TryOwn(TimeSpan.Zero) && (SignalRunningInstance() || !TryOwn(TimeSpan.FromSeconds(10))))
                return false;

            // Created only after owning the mutex, so a later instance that finds this event knows
            // a live owner is listening.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            new Thread(() =>
            {
                // AutoReset lets one Set wake exactly one wait; the thread is a background thread,
                // so it does not keep the process alive at exit.
                while (_showEvent.WaitOne())
                    Dispatcher.BeginInvoke(() => Hub.Wpf.MainWindow.Instance?.ShowFromTray());
            })
            { IsBackground = true, Name = "HubShowListener" }.Start();
            return true;
        }

        private bool TryOwn(TimeSpan wait)
        {
            // Must run on the UI thread: OnExit releases the mutex there, and ReleaseMutex throws
            // on a thread that does not own it.
            try { return _instanceMutex!.WaitOne(wait); }
            catch (AbandonedMutexException) { return true; } // старый экземпляр мог не освободить мьютекс при краше
        }

        /// <summary>Сигналит запущенному экземпляру поднять окно из трея (второй экземпляр после этого выходит).</summary>
        private static bool SignalRunningInstance()
        {
            try
            {
                using var showEvent = EventWaitHandle.OpenExisting(ShowEventName);
                showEvent.Set();
                return true;
            }
            catch { return false; } // событие ещё не создано — предыдущий экземпляр только запускается
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Throws if this process never owned the mutex; that is ignored on purpose.
            try { _instanceMutex?.ReleaseMutex(); } catch { }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
