using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

internal static class PrinterBroker
{
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version,
        out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int session, out IntPtr token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [StructLayout(LayoutKind.Sequential)]
    private struct SessionInfo { public int Id; public IntPtr Station; public int State; }

    private static readonly ManualResetEvent stopping = new ManualResetEvent(false);
    private static Thread worker;

    public static string Root
    {
        get
        {
            string data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(data, PrinterService.Name);
        }
    }

    public static void PrepareSpoolParent()
    {
        Directory.CreateDirectory(Root);
        DirectorySecurity acl = new DirectorySecurity();
        // Protected ACL with no entry for users: a user reaches only its own folder below, by its
        // full path.
        acl.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
        Directory.SetAccessControl(Root, acl);
    }

    public static void Start()
    {
        stopping.Reset();
        // A background thread, so a worker stuck in cleanup does not keep the process alive.
        worker = new Thread(Work);
        worker.IsBackground = true;
        worker.Start();
    }

    public static void Stop()
    {
        stopping.Set();
        // 30 seconds stays inside the 40 that OnStop asks Windows for.
        if (!worker.Join(30000)) throw new TimeoutException("Printer cleanup timed out");
    }

    public static bool RecoverAbandonedLeases()
    {
        if (!Directory.Exists(Root)) return true;
        bool recovered = true;
        foreach (string owned in Directory.GetDirectories(Root))
            foreach (string folder in Directory.GetDirectories(owned))
                recovered &= Release(folder);
        return recovered;
    }

    private static void Work()
    {
        try { RecoverAbandonedLeases(); }
        catch (Exception ex) { Program.ReportFailure("Printer recovery failed: " + ex.Message); }
        // Each signed-in SID maps to its lease folder. A lease whose printer could not be made is
        // marked broken and released on the next pass before a new one is tried, so a failing
        // lease does not leave a new folder behind on every pass.
        Dictionary<string, string> leases = new Dictionary<string, string>();
        HashSet<string> broken = new HashSet<string>();
        while (!stopping.WaitOne(0))
        {
            try
            {
                HashSet<string> users = SignedIn();
                foreach (string sid in new List<string>(leases.Keys))
                    if ((!users.Contains(sid) || broken.Contains(sid)) && Release(leases[sid]))
                    {
                        leases.Remove(sid);
                        broken.Remove(sid);
                    }
                foreach (string sid in users)
                {
                    if (leases.ContainsKey(sid)) continue;
                    leases[sid] = Path.Combine(Root, sid, Guid.NewGuid().ToString("N"));
                    try { Lease(sid, leases[sid]); }
                    catch (Exception ex)
                    {
                        broken.Add(sid);
                        Program.ReportFailure("Printer lease failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex) { Program.ReportFailure("Windows sessions could not be listed: " + ex.Message); }
            stopping.WaitOne(2000);
        }
        // A lease that cannot be released keeps its folder, the journal that recovery finds.
        foreach (string folder in leases.Values) Release(folder);
    }

    private static HashSet<string> SignedIn()
    {
        IntPtr sessions;
        int count;
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "List Windows sessions");
        HashSet<string> users = new HashSet<string>();
        try
        {
            int size = Marshal.SizeOf(typeof(SessionInfo));
            for (int i = 0; i < count; i++)
            {
                SessionInfo session = (SessionInfo)Marshal.PtrToStructure(
                    new IntPtr(sessions.ToInt64() + i * size), typeof(SessionInfo));
                IntPtr token;
                // A session without a signed-in user, such as the services session, has no token.
                if (!WTSQueryUserToken(session.Id, out token)) continue;
                try { using (WindowsIdentity id = new WindowsIdentity(token)) users.Add(id.User.Value); }
                finally { CloseHandle(token); }
            }
        }
        finally { WTSFreeMemory(sessions); }
        return users;
    }

    private static void Lease(string sid, string folder)
    {
        string owned = Path.GetDirectoryName(folder);
        Directory.CreateDirectory(owned);
        DirectorySecurity acl = new DirectorySecurity();
        // Protected ACL: the user may list and traverse its lease folders and read and write the
        // spool files in them, but may create nothing here; nobody else but SYSTEM and
        // Administrators has access.
        acl.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;CI;FRFX;;;" + sid +
            ")(A;OIIO;FRFW;;;" + sid + ")");
        Directory.SetAccessControl(owned, acl);
        // The lease folder is the journal: it exists before the port and the printer and is
        // deleted only after both, so whatever a crash leaves is found again.
        Directory.CreateDirectory(folder);
        string spool = Path.Combine(folder, "printer.txt");
        // The spool exists at once, since a helper stops when it is missing.
        File.Create(spool).Dispose();
        // Only the user may print; SYSTEM and Administrators manage the printer and all jobs, and
        // the user manages its own jobs as their creator.
        string permissions = "D:P(A;;LCSWSDRCWDWO;;;SY)(A;OIIO;RPWPSDRCWDWO;;;SY)(A;;LCSWSDRCWDWO;;;BA)" +
            "(A;OIIO;RPWPSDRCWDWO;;;BA)(A;;SWRC;;;" + sid + ")(A;OIIO;RPWPSDRCWDWO;;;CO)";
        PowerShell("Add-PrinterPort -Name '" + spool + "'; Add-Printer -Name '" + PrinterName(folder) +
            "' -DriverName 'Microsoft Print To PDF' -PortName '" + spool + "' -PermissionSDDL '" + permissions + "'");
    }

    private static bool Release(string folder)
    {
        try
        {
            // Listing every printer and port fails when the spooler does not answer, so a printer
            // or port counts as removed only when the spooler says it is missing.
            PowerShell("Get-Printer | Where-Object Name -eq '" + PrinterName(folder) + "' | Remove-Printer; " +
                "Get-PrinterPort | Where-Object Name -eq '" + Path.Combine(folder, "printer.txt") +
                "' | Remove-PrinterPort");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return true;
        }
        catch (Exception ex)
        {
            Program.ReportFailure("Printer lease " + Path.GetFileName(folder) + " was kept: " + ex.Message);
            return false;
        }
    }

    private static string PrinterName(string folder)
    {
        return PrinterService.Name + " " + Path.GetFileName(folder);
    }

    private static void PowerShell(string script)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
            // Stop turns a failing cmdlet into a terminating error, which makes powershell.exe exit 1.
            "-NoProfile -NonInteractive -Command \"$ErrorActionPreference = 'Stop'; " + script + "\"");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using (Process p = Process.Start(info))
        {
            if (!p.WaitForExit(20000)) { p.Kill(); throw new TimeoutException("Printer configuration timed out"); }
            if (p.ExitCode != 0) throw new System.ComponentModel.Win32Exception(p.ExitCode, "Printer configuration failed");
        }
    }
}
