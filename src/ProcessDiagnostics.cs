/*
 * Builds one space-separated line of key=value facts about the current process: its session, its
 * parent's pid and image, and four properties of its access token. Each fact is gathered inside
 * Safe, so a failing query writes "err:<ExceptionType>" in its place and the rest of the line is
 * still built. The token helpers open the process token for query, read it through
 * GetTokenInformation, and release every handle and buffer in finally blocks.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Hub;

/// <summary>
/// Describes this process's session, parent and token, for diagnostics.
/// </summary>
internal static class ProcessDiagnostics
{
    /// <summary>session / parent / appcontainer / restricted token / elevation / integrity level, each best effort.</summary>
    public static string Describe()
    {
        // The order of parts is the order of the output, for example "session=1 parentPid=4321
        // parent=name@path ...".
        var parts = new List<string> { "session=" + Safe(() => Process.GetCurrentProcess().SessionId.ToString()) };
        parts.Add("parentPid=" + Safe(() => ParentProcessId().ToString()));
        // The pid is queried again because Safe only returns text. If the query throws, ppid stays
        // -1, and any value not above 0 skips the parent entry.
        var ppid = -1;
        try
        {
            ppid = ParentProcessId();
        }
        catch { }
        if (ppid > 0)
            try
            {
                // If the parent has exited or cannot be opened, GetProcessById throws and the
                // exception type is recorded. If only MainModule fails, Safe catches that and the
                // name is kept.
                using var parent = Process.GetProcessById(ppid);
                parts.Add("parent=" + parent.ProcessName + "@" + Safe(() => parent.MainModule?.FileName ?? "?"));
            }
            catch (Exception ex)
            {
                parts.Add("parent=? (" + ex.GetType().Name + ")");
            }
        // TokenInt returns the raw DWORD, so these values print as numbers, for example
        // appContainer=0 or 1.
        parts.Add("appContainer=" + Safe(() => TokenInt(TokenIsAppContainer).ToString()));
        parts.Add("restrictedToken=" + Safe(() => TokenInt(TokenHasRestrictions).ToString()));
        parts.Add("elevationType=" + Safe(() => TokenInt(TokenElevationType).ToString()));
        parts.Add("integrity=" + Safe(IntegrityLevel));
        return string.Join(" ", parts);
    }

    private const int TokenHasRestrictions = 21; // TOKEN_INFORMATION_CLASS
    private const int TokenElevationType = 18;
    private const int TokenIntegrityLevel = 25;
    private const int TokenIsAppContainer = 29;
    private const uint TokenQuery = 0x0008;

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint processHandle, int processInformationClass,
        ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass,
        nint tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertSidToStringSid(nint sid, out nint stringSid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint handle);

    /// <summary>
    /// Catches every exception type, so any failure appears as text such as
    /// "err:InvalidOperationException".
    /// </summary>
    private static string Safe(Func<string> get)
    {
        try { return get(); }
        catch (Exception ex) { return "err:" + ex.GetType().Name; }
    }

    /// <summary>Parent PID from NtQueryInformationProcess (no WMI/ManagementObjectSearcher needed).</summary>
    private static int ParentProcessId()
    {
        // Class 0 with this struct's size fills ProcessBasicInformation, and only
        // InheritedFromUniqueProcessId is read from it.
        var pbi = new ProcessBasicInformation();
        var status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref pbi,
            Marshal.SizeOf<ProcessBasicInformation>(), out _);
        if (status != 0) throw new InvalidOperationException("NtQueryInformationProcess status " + status);
        return pbi.InheritedFromUniqueProcessId.ToInt32();
    }

    /// <summary>A DWORD token statistic via GetTokenInformation.</summary>
    private static int TokenInt(int informationClass)
    {
        // Both handles start at zero so that finally frees only what was acquired, whichever step
        // threw.
        nint token = nint.Zero, buffer = nint.Zero;
        try
        {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenQuery, out token))
                throw new InvalidOperationException("OpenProcessToken failed: " + Marshal.GetLastWin32Error());
            buffer = Marshal.AllocHGlobal(sizeof(int));
            Marshal.WriteInt32(buffer, 0);
            // Only classes that return a DWORD fit this 4-byte buffer. A larger class makes the
            // call fail, and the method throws with the Win32 error code.
            if (!GetTokenInformation(token, informationClass, buffer, sizeof(int), out _))
                throw new InvalidOperationException("GetTokenInformation(" + informationClass + ") failed: " +
                    Marshal.GetLastWin32Error());
            return Marshal.ReadInt32(buffer);
        }
        finally
        {
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            if (token != nint.Zero) CloseHandle(token);
        }
    }

    /// <summary>This process's integrity level (well-known SID names where they exist).</summary>
    private static string IntegrityLevel()
    {
        nint token = nint.Zero, buffer = nint.Zero, sidString = nint.Zero;
        try
        {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenQuery, out token))
                throw new InvalidOperationException("OpenProcessToken failed: " + Marshal.GetLastWin32Error());
            // This first call passes no buffer and is only there to learn the needed byte count. A
            // count of 0 or less means the label cannot be read.
            GetTokenInformation(token, TokenIntegrityLevel, nint.Zero, 0, out var needed);
            if (needed <= 0) throw new InvalidOperationException("GetTokenInformation size failed: " +
                Marshal.GetLastWin32Error());
            buffer = Marshal.AllocHGlobal(needed);
            if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, needed, out _))
                throw new InvalidOperationException("GetTokenInformation(integrity) failed: " +
                    Marshal.GetLastWin32Error());
            // TOKEN_MANDATORY_LABEL = { SID_AND_ATTRIBUTES Label }; SID_AND_ATTRIBUTES = { PSID, DWORD }.
            var sid = Marshal.ReadIntPtr(buffer);
            // The SID pointer points into buffer, so buffer must stay allocated until this
            // conversion is done.
            if (!ConvertSidToStringSid(sid, out sidString))
                throw new InvalidOperationException("ConvertSidToStringSid failed: " + Marshal.GetLastWin32Error());
            var sidText = Marshal.PtrToStringUni(sidString) ?? "";
            // Known label SIDs get a name and others get "?", for example "Medium(S-1-16-8192)".
            var name = sidText switch
            {
                "S-1-16-0" => "Untrusted",
                "S-1-16-4096" => "Low",
                "S-1-16-8192" => "Medium",
                "S-1-16-8448" => "MediumPlus",
                "S-1-16-12288" => "High",
                "S-1-16-16384" => "System",
                _ => "?",
            };
            return name + "(" + sidText + ")";
        }
        finally
        {
            // The string SID must be released with LocalFree. The three releases run in reverse
            // order of acquisition.
            if (sidString != nint.Zero) LocalFree(sidString);
            if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            if (token != nint.Zero) CloseHandle(token);
        }
    }

    /// <summary>
    /// The field order and sizes must match what NtQueryInformationProcess writes, because its byte
    /// size is passed as the buffer length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint Reserved1;
        public nint PebBaseAddress;
        public nint Reserved2_0;
        public nint Reserved2_1;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }
}
