/*
 * Keeps a per-user Windows Run entry that starts the running exe with the tray argument at
 * sign-in. MigrateLegacyName moves a value from the older name to the current one. EnsureOnStartup
 * turns the entry on once, which local settings record. After that it only rewrites an existing
 * entry whose command no longer matches this exe, so an entry the user switched off stays off.
 */
using System;
using Microsoft.Win32;

namespace Hub
{
    internal static class WindowsAutostart
    {
        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Dalratro Hub";
        private const string LegacyValueName = "CalleZo Fenix Hub";
        public const string TrayArgument = "--tray";

        /// <summary>Переносит автозапуск со старого имени на новое.</summary>
        public static void MigrateLegacyName()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                if (key?.GetValue(LegacyValueName) is not string legacyValue) return;
                // A value already under the new name wins, and the legacy value is deleted either
                // way.
                if (key.GetValue(ValueName) is not string) key.SetValue(ValueName, legacyValue);
                key.DeleteValue(LegacyValueName, false);
            }
            catch (Exception) { }
        }

        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            return key?.GetValue(ValueName) is string;
        }

        public static void SetEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key is null) return;
            if (enabled) key.SetValue(ValueName, CommandLine());
            else key.DeleteValue(ValueName, false);
        }

        /// <summary>Включает автозапуск Hub (свернуть в трей) один раз после установки, пока пользователь не сменил настройку вручную.</summary>
        public static void EnsureOnStartup()
        {
            try
            {
                // On the first run the entry is enabled and the flag is saved, so later runs never
                // re-enable an entry the user removed.
                if (!HubLocalSettings.AutostartInitialized)
                {
                    SetEnabled(true);
                    HubLocalSettings.MarkAutostartInitialized();
                    return;
                }

                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                // Only an entry that already exists is refreshed; a missing one means autostart is
                // off.
                if (key?.GetValue(ValueName) is string current && current != CommandLine())
                    key.SetValue(ValueName, CommandLine()); // актуализировать путь после обновления
            }
            catch (Exception) { }
        }

        private static string CommandLine()
        {
            var path = Environment.ProcessPath
                ?? throw new InvalidOperationException("Environment.ProcessPath недоступен.");
            // The path is quoted so that spaces in it keep it one argument before the tray flag.
            return $"\"{path}\" {TrayArgument}";
        }
    }
}
