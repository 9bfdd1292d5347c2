/*
 * Runs as a Windows service, as its own installer and uninstaller, or as a watcher that turns one
 * user's spool file into PDF files, chosen by the command-line arguments in Main. Watch polls the
 * spool every 100 ms, and Capture copies each pending job into a new PDF under a temporary
 * ".partial" name before emptying the spool. Each captured path is written to standard output.
 * Install copies the running executable into a Program Files folder and registers the service
 * through sc.exe. Uninstall deletes nothing until PrinterBroker.RecoverAbandonedLeases returns
 * true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

internal static class PrinterCapture
{
    /// <summary>
    /// Returns null when the spool is empty, otherwise the path of the new PDF; the spool is
    /// truncated only after the PDF has its final name.
    /// </summary>
    public static string Capture(FileStream input, string destination)
    {
        if (input.Length == 0) return null;
        string final = Path.Combine(destination, Guid.NewGuid().ToString("N") + ".pdf");
        string partial = final + ".partial";
        string captured = null;
        try
        {
            // CreateNew throws instead of overwriting if the name already exists; the random GUID
            // makes that unlikely.
            using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            // The rename happens after the output stream is closed, so the .pdf name only ever
            // refers to a complete copy.
            File.Move(partial, final);
            // If truncation throws, captured stays null and the finally block removes the PDF, so
            // the job is not both kept in the spool and reported.
            input.SetLength(0);
            captured = final;
        }
        finally
        {
            // Runs on success and failure alike; after a successful move the partial name no
            // longer exists, so only an abandoned copy is removed. A PDF whose spool could not be
            // truncated is removed too, as the job stays in the spool and is captured again.
            if (File.Exists(partial)) File.Delete(partial);
            if (captured == null && File.Exists(final)) File.Delete(final);
        }
        return captured;
    }

    /// <summary>
    /// Runs until the spool file or its folder disappears. The port must resolve to
    /// Root\&lt;current user SID&gt;\&lt;32 lowercase hex&gt;\printer.txt; for example
    /// Root\S-1-5-21-…\0123…ef\printer.txt leaves "0123…ef\printer.txt", which matches.
    /// </summary>
    public static void Watch(string port, string destination)
    {
        // UTF-8 without a byte order mark, so the first path a reader gets has no leading marker
        // bytes.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        string account;
        using (WindowsIdentity id = WindowsIdentity.GetCurrent()) account = id.User.Value;
        string owned = Path.Combine(PrinterBroker.Root, account) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(port);
        // GetFullPath collapses ".." segments before the prefix test. A path outside the user's
        // folder yields a remainder the regex cannot match. The prefix test ignores case, but the
        // regex does not, so uppercase hex is rejected.
        string spool = path.StartsWith(owned, StringComparison.OrdinalIgnoreCase) ? path.Substring(owned.Length) : "";
        if (!System.Text.RegularExpressions.Regex.IsMatch(spool, @"^[0-9a-f]{32}\\printer\.txt$"))
            throw new UnauthorizedAccessException("The spool does not belong to this Windows user");
        Directory.CreateDirectory(destination);
        while (true)
        {
            string captured = null;
            try
            {
                // Exclusive open: while another process holds the spool, this throws a sharing or
                // lock violation, which the handler below treats as "try again".
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    captured = Capture(input, destination);
            }
            catch (FileNotFoundException) { break; }
            catch (DirectoryNotFoundException) { break; }
            catch (IOException ex)
            {
                // captured is non-null here only when closing the spool failed after Capture
                // returned; that PDF is deleted and never printed.
                if (captured != null) { File.Delete(captured); captured = null; }
                // The low 16 bits of the HResult carry the Win32 error; 32 and 33 are the sharing
                // and lock violations, which are retried after the sleep. Any other IO error goes
                // up to Main, which exits with 1.
                int code = ex.HResult & 0xffff;
                if (code != 32 && code != 33) throw;
            }
            // Flushing makes each path visible at once to a process reading this output through a
            // pipe.
            if (captured != null) { Console.WriteLine(captured); Console.Out.Flush(); }
            System.Threading.Thread.Sleep(100);
        }
    }
}

/// <summary>
/// Service host that hands start to PrinterBroker.Start, and both stop and system shutdown to
/// PrinterBroker.Stop.
/// </summary>
internal sealed class PrinterService : System.ServiceProcess.ServiceBase
{
    public const string Name = "DrasanixPrinter";
    public PrinterService()
    {
        ServiceName = Name;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args) { PrinterBroker.Start(); }

    /// <summary>
    /// A timeout during cleanup is logged and swallowed so the service can still finish stopping;
    /// other exceptions propagate.
    /// </summary>
    private void StopBroker()
    {
        try { PrinterBroker.Stop(); }
        catch (TimeoutException) { Program.ReportFailure("Printer cleanup timed out; journals were preserved"); }
    }

    protected override void OnStop()
    {
        // Asks the service control manager for 40 more seconds before the stop is treated as hung;
        // the shutdown path makes no such request.
        RequestAdditionalTime(40000);
        StopBroker();
    }

    protected override void OnShutdown() { StopBroker(); }
}

internal static class Program
{
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivilege { public uint Count; public Luid Id; public uint Attributes; }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool all,
        ref TokenPrivilege state, uint length, IntPtr previous, IntPtr returned);
    private static void EnableRestorePrivilege()
    {
        IntPtr token;
        // Token access is TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out token))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Open uninstall token");
        try
        {
            Luid luid;
            if (!LookupPrivilegeValue(null, "SeRestorePrivilege", out luid))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Find uninstall ownership privilege");
            TokenPrivilege state = new TokenPrivilege();
            state.Count = 1;
            state.Id = luid;
            // SE_PRIVILEGE_ENABLED.
            state.Attributes = 0x00000002;
            bool ok = AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
            // AdjustTokenPrivileges can return true yet set ERROR_NOT_ALL_ASSIGNED when the token
            // lacks the privilege, so the last error is checked as well.
            int error = Marshal.GetLastWin32Error();
            if (!ok || error != 0)
                throw new System.ComponentModel.Win32Exception(error,
                    "Windows must allow SeRestorePrivilege to remove the Drasanix printer service");
        }
        finally { CloseHandle(token); }
    }
    private static string InstallDirectory
    {
        get
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programs, "DrasanixPrinter");
        }
    }
    /// <summary>
    /// A non-elevated administrator under UAC fails this check, because the filtered token does not
    /// carry the Administrators role.
    /// </summary>
    private static void AdminOnly()
    {
        using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("Administrator installation is required");
    }
    /// <summary>
    /// Runs sc.exe from the system folder with a 15-second limit. On timeout the process is killed;
    /// a non-zero exit code is raised as a Win32Exception carrying that code.
    /// </summary>
    private static void Sc(string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using (Process p = Process.Start(info))
        {
            if (!p.WaitForExit(15000)) { p.Kill(); throw new TimeoutException("Service configuration timed out"); }
            if (p.ExitCode != 0) throw new System.ComponentModel.Win32Exception(p.ExitCode, "Service configuration failed");
        }
    }
    /// <summary>
    /// Returns false only when the service is not installed (error 1060). Otherwise it stops the
    /// service, waits up to 60 seconds, and returns true; a wait that runs out throws.
    /// </summary>
    private static bool StopInstalled()
    {
        using (System.ServiceProcess.ServiceController c = new System.ServiceProcess.ServiceController(PrinterService.Name))
        {
            try
            {
                if (c.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    c.Stop();
                    c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
                return true;
            }
            catch (InvalidOperationException ex)
            {
                System.ComponentModel.Win32Exception native = ex.InnerException as System.ComponentModel.Win32Exception;
                if (native != null && native.NativeErrorCode == 1060) return false;
                throw;
            }
        }
    }
    private static void Install()
    {
        AdminOnly();
        PrinterBroker.PrepareSpoolParent();
        // The old service is stopped first so its executable is no longer running when File.Copy
        // overwrites it.
        bool existed = StopInstalled();
        string directory = InstallDirectory;
        // An existing junction or symbolic link at the install path is refused rather than
        // followed.
        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Reparse installation directory rejected");
        Directory.CreateDirectory(directory);
        DirectorySecurity acl = new DirectorySecurity();
        // Protected DACL that ignores inherited entries: SYSTEM and Administrators get full
        // control, Users get read and execute, all inherited by child files and folders.
        acl.SetSecurityDescriptorSddlForm(
            "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;GRGX;;;BU)");
        Directory.SetAccessControl(directory, acl);
        string installed = Path.Combine(directory, "drasanix-printer-service.exe");
        File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, installed, true);
        // The escaped inner quotes keep a binPath containing spaces as one path; an existing
        // service is reconfigured rather than created again.
        if (existed)
            Sc("config DrasanixPrinter binPath= \"\\\"" + installed + "\\\"\" start= auto obj= LocalSystem");
        else
            Sc("create DrasanixPrinter binPath= \"\\\"" + installed + "\\\"\" start= auto obj= LocalSystem DisplayName= \"Drasanix Printer\"");
        Sc("description DrasanixPrinter \"Creates private Drasanix printers for signed-in Windows users.\"");
        // Restarts after 5, 30 and 60 seconds; the failure count resets after 86400 seconds (one
        // day).
        Sc("failure DrasanixPrinter reset= 86400 actions= restart/5000/restart/30000/restart/60000");
        Sc("start DrasanixPrinter");
        using (System.ServiceProcess.ServiceController c = new System.ServiceProcess.ServiceController(PrinterService.Name))
            c.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }
    private static void Uninstall()
    {
        AdminOnly();
        EnableRestorePrivilege();
        bool existed = StopInstalled();
        // A false result stops the uninstall before the service entry or any folder is removed,
        // leaving everything in place.
        if (!PrinterBroker.RecoverAbandonedLeases())
            throw new InvalidOperationException("Printer cleanup is pending; installation was preserved");
        if (existed) Sc("delete DrasanixPrinter");
        if (Directory.Exists(PrinterBroker.Root))
            Directory.Delete(PrinterBroker.Root, true);
        if (Directory.Exists(InstallDirectory))
            Directory.Delete(InstallDirectory, true);
    }

    /// <summary>
    /// Any failure while writing the event log is ignored, so reporting cannot replace the error
    /// being reported.
    /// </summary>
    internal static void ReportFailure(string message)
    {
        try { System.Diagnostics.EventLog.WriteEntry(PrinterService.Name, message,
            System.Diagnostics.EventLogEntryType.Error); }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns 0 on success and 1 on any exception. Install and uninstall failures also reach the
    /// event log, with the Windows error code when there is one.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--install") Install();
            else if (args.Length == 1 && args[0] == "--uninstall") Uninstall();
            else if (args.Length == 3 && args[0] == "--watch") PrinterCapture.Watch(args[1], args[2]);
            else if (args.Length == 0) System.ServiceProcess.ServiceBase.Run(new PrinterService());
            else throw new ArgumentException("Invalid printer helper command");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
            if (args.Length == 1 && (args[0] == "--install" || args[0] == "--uninstall"))
            {
                System.ComponentModel.Win32Exception native = ex as System.ComponentModel.Win32Exception;
                ReportFailure("Printer service " + args[0] + " failed: " + ex.GetType().Name +
                    (native == null ? "" : " Windows error " + native.NativeErrorCode));
            }
            return 1;
        }
    }
}
