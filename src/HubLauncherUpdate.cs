/*
 * Keeps an installed hub's launcher in step with the copy bundled beside the running app.
 * StartInBackground waits a few seconds, then calls TryUpdate and logs anything it throws.
 * TryUpdate compares the two files byte for byte. When they differ, it writes and rereads a staged
 * copy, swaps it in, and notifies the shell. Called directly, TryUpdate throws its IO errors to
 * the caller.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Hub;

// Bring the installed launcher up to the one shipped in this folder.
internal static class HubLauncherUpdate
{
    public const string FolderName = "launcher";

    /// <summary>
    /// Shell notification event ids, and flags that say whether the items are wide path strings or
    /// ID lists. The two overloads let the first call pass a path and the second pass nulls.
    /// </summary>
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0000;
    private const uint SHCNF_PATHW = 0x0005;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    // Only an installed Hub needs fixing. The delay keeps this off the
    // window's own startup.
    public static void StartInBackground()
    {
        if (!HubInstall.IsInstalled) return;
        // Fire and forget; the catch inside keeps the task from faulting.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            try { TryUpdate(); } catch (Exception e) { HubLog.Write("launcher update: " + e.Message); }
        });
    }

    // Returns true when the installed exe was replaced with ours.
    internal static bool TryUpdate()
    {
        var stable = HubInstall.Root;
        if (stable == null) return false;

        var fromPath = Path.Combine(AppContext.BaseDirectory, FolderName, "Hub.exe");
        var toPath = Path.Combine(stable, "Hub.exe");
        if (!File.Exists(fromPath) || !File.Exists(toPath)) return false;

        var ours = File.ReadAllBytes(fromPath);
        // Identical files return false without writing, so repeated starts change nothing.
        if (ours.AsSpan().SequenceEqual(File.ReadAllBytes(toPath))) return false;

        // Stage and verify the copy first, then swap it in, so an interrupted
        // write never leaves a broken exe in place.
        var staged = toPath + ".new";
        var old = toPath + ".old";

        File.WriteAllBytes(staged, ours);
        if (!ours.AsSpan().SequenceEqual(File.ReadAllBytes(staged)))
        {
            File.Delete(staged);
            throw new IOException("copy check failed");
        }

        // Moves the installed exe to the .old backup and puts the staged file in its place. On
        // failure the staged file is removed and the exception goes to the caller.
        try { File.Replace(staged, toPath, old, true); }
        catch
        {
            try { File.Delete(staged); } catch { }
            throw;
        }
        // Failing to delete the backup is ignored, since the swap has already succeeded.
        try { File.Delete(old); } catch { }

        HubLog.Write("launcher update: " + toPath + " replaced");

        // Tell Explorer the file changed so it redraws the icon.
        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, toPath, IntPtr.Zero);
        // Passes no item, so the shell refreshes associations and icons as a whole.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        return true;
    }
}
