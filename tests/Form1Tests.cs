/*
 * Tests the mcrobot program by running it, or calling Form1's public static methods, and then
 * checking two things: the command lines recorded in calls.log, and which files are left behind.
 * The static constructor points WINDIR, PATH and the XDG folders at folders beside the test
 * assembly, so the program and everything it starts resolve paths there. Each instance starts with
 * no log and with empty config, data and System32/config folders. Dispose removes the shared
 * Microsoft folder under CommonApplicationData only if that instance found it missing.
 * Command-line jobs run synchronously through mono, while the in-process calls are polled through
 * WaitForCalls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using mcrobot;
using Xunit;

// Each job runs against the stand-ins in windir/ beside this assembly; all tests share that folder,
// the registry key and CommonApplicationData, and being in one class they never run in parallel.
public class Form1Tests : IDisposable
{
    /// <summary>
    /// Root that becomes WINDIR; its System32 folder is put first on PATH, and calls.log directly
    /// under it holds one started command per line.
    /// </summary>
    static readonly string WinDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windir");
    static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
    static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    static readonly string Log = WinDir + "/calls.log";
    static readonly string ErrorLog = WinDir + "/System32/config/Media Ce.evt";
    /// <summary>
    /// Machine-wide folder that the eHome and epg tests expect the program to use.
    /// </summary>
    static readonly string Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Microsoft";
    static readonly string EHome = Shared + "/eHome";
    /// <summary>
    /// The two kill commands expected before each job; KillsAndShell adds the plain shell start
    /// that ends most jobs.
    /// </summary>
    static readonly string[] Kills = { "taskkill.exe /f /im ehshell.exe", "taskkill.exe /f /im ehtray.exe" };
    static readonly string[] KillsAndShell = Kills.Concat(new[] { "ehshell.exe" }).ToArray();
    /// <summary>
    /// Field initializers run before the constructor body on every new instance, so this records
    /// whether the folder existed before this test.
    /// </summary>
    readonly bool madeShared = !Directory.Exists(Shared);

    static Form1Tests()
    {
        // Runs once, before the first test, and child processes inherit these variables; PATH uses
        // the Unix colon separator.
        Environment.SetEnvironmentVariable("WINDIR", WinDir);
        Environment.SetEnvironmentVariable("PATH", WinDir + "/System32:" + Environment.GetEnvironmentVariable("PATH"));
        // The tests expect per-user files under these two folders, for example
        // config/Microsoft/eHome/ehshell.config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    }

    public Form1Tests()
    {
        // Starting from no log means Calls() sees only this test's commands.
        File.Delete(Log);
        Clear(Config);
        Clear(Data);
        Clear(WinDir + "/System32/config");
    }

    public void Dispose()
    {
        // A folder that existed before the tests is left alone.
        if (madeShared) Clear(Shared);
    }

    static void Clear(string folder)
    {
        // Recursive delete; a missing folder is skipped rather than raising an error.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    static void Make(params string[] files)
    {
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Only the file's existence matters to the jobs, not its content.
            File.WriteAllText(file, "data");
        }
    }

    // Runs the program as users do; reading its output to the end waits for every stand-in it started.
    static int Run(params string[] args)
    {
        // Arguments are joined with spaces and not quoted; only the assembly path is quoted.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (Process process = Process.Start(start))
        {
            process.StandardOutput.ReadToEnd();
            // Waiting here after the read makes ExitCode available.
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static string[] Calls()
    {
        // TrimEnd drops trailing whitespace such as a carriage return; a missing log yields an
        // empty array, so "nothing started" reads as no calls.
        return File.Exists(Log) ? File.ReadAllLines(Log).Select(line => line.TrimEnd()).ToArray() : new string[0];
    }

    // The public calls start the stand-ins from this process without waiting for them.
    static string[] WaitForCalls(int count)
    {
        // Polls up to 100 times, 100 ms apart (about 10 s), and stops once count lines exist; on
        // timeout it returns the partial list so the assertion shows the mismatch.
        for (int i = 0; i < 100 && Calls().Length < count; i++) Thread.Sleep(100);
        return Calls();
    }

    static void AssertCallsInAnyOrder(string[] calls, params string[] expected)
    {
        // Sorting both sides compares them as multisets, so a missing or duplicated command still
        // fails.
        Assert.Equal(expected.OrderBy(line => line), calls.OrderBy(line => line));
    }

    static string[] Reinstalls()
    {
        // Keeps log order, which lets tests check the order the reinstalls ran in.
        return Calls().Where(line => line.StartsWith("medctrro.exe")).ToArray();
    }

    [Fact]
    public void ResetCurrentMCEConfiguration_DeletesBothConfigsAndStartsShellOnWelcomePage()
    {
        // One machine-wide and one per-user copy; both must go.
        string machine = EHome + "/ehshell.config", user = Config + "/Microsoft/eHome/ehshell.config";
        Make(machine, user);

        Run("ResetCurrentMCEConfiguration");

        // Here the shell starts with the welcome-page arguments instead of plainly.
        AssertCallsInAnyOrder(Calls(), Kills.Concat(new[] { "ehshell.exe /HOMEPAGE:FR.WELCOME.XML /PUSHSTARTPAGE:TRUE" }).ToArray());
        Assert.False(File.Exists(machine));
        Assert.False(File.Exists(user));
    }

    [Fact]
    public void ReinstallNotCorrectWorkingMCEComponents_ReinstallsNamedSectionsThenStartsShell()
    {
        // Section names follow the command name directly, with no separator.
        Run("ReinstallNotCorrectWorkingMCEComponentsmusicdvd");

        AssertCallsInAnyOrder(Calls(), KillsAndShell.Concat(new[] { "medctrro.exe music:reinstall", "medctrro.exe dvd:reinstall" }).ToArray());
        Assert.Equal(new[] { "medctrro.exe music:reinstall", "medctrro.exe dvd:reinstall" }, Reinstalls());
    }

    [Fact]
    public void ReinstallNotCorrectWorkingMCEComponents_UsesFixedOrderAndMatchesCase()
    {
        // Given as website, dvd, tv but run as tv, dvd, website, so the program fixes the order,
        // not the argument.
        Run("ReinstallNotCorrectWorkingMCEComponentswebsitedvdtv");
        Assert.Equal(new[] { "medctrro.exe tv:reinstall", "medctrro.exe dvd:reinstall", "medctrro.exe website:reinstall" }, Reinstalls());

        File.Delete(Log);
        // Upper-case TV matches no section, leaving only the kills and the shell.
        Run("ReinstallNotCorrectWorkingMCEComponentsTV");
        AssertCallsInAnyOrder(Calls(), KillsAndShell);
    }

    [Fact]
    public void ResetEPGData_DeletesTopFilesAndPrefsOnlyThenStartsShell()
    {
        string epg = EHome + "/epg";
        // Top-level files and prefs/epg.xml are expected to go; prefs/other.xml and everything in
        // cache stay.
        Make(epg + "/guide.dat", epg + "/listings.dat", epg + "/prefs/epg.xml", epg + "/prefs/other.xml", epg + "/cache/keep.dat");

        Run("ResetEPGData");

        AssertCallsInAnyOrder(Calls(), KillsAndShell);
        Assert.Equal(new[] { epg + "/cache/keep.dat", epg + "/prefs/other.xml" },
            Directory.GetFiles(epg, "*", SearchOption.AllDirectories).OrderBy(file => file));

        // Linux deletes a file that is held open, so an immutable one stands in for it.
        File.Delete(Log);
        Make(epg + "/guide.dat", epg + "/listings.dat");
        // With guide.dat undeletable, the job must still exit 0, delete listings.dat and start the
        // shell.
        Process.Start("chattr", "+i \"" + epg + "/guide.dat\"").WaitForExit();
        try
        {
            Assert.Equal(0, Run("ResetEPGData"));
        }
        finally
        {
            // Clearing the flag in finally keeps the folder removable by later cleanup even when
            // the assertion fails.
            Process.Start("chattr", "-i \"" + epg + "/guide.dat\"").WaitForExit();
        }
        AssertCallsInAnyOrder(Calls(), KillsAndShell);
        Assert.False(File.Exists(epg + "/listings.dat"));
    }

    [Fact]
    public void ResetWMPLibrary_DeletesOnlyCurrentDatabaseFilesThenStartsShell()
    {
        string player = Data + "/Microsoft/Media Player";
        // Only the CurrentDatabase_*.wmdb files are expected to be removed, whatever follows the
        // underscore.
        Make(player + "/CurrentDatabase_372.wmdb", player + "/CurrentDatabase_59R.wmdb", player + "/LocalMLS_3.wmdb");

        Run("ResetWMPLibrary");

        AssertCallsInAnyOrder(Calls(), KillsAndShell);
        Assert.Equal(new[] { player + "/LocalMLS_3.wmdb" }, Directory.GetFiles(player));
    }

    [Fact]
    public void ResetMCEErrorLog_DeletesLogThenStartsShell()
    {
        Make(ErrorLog);

        Run("ResetMCEErrorLog");

        AssertCallsInAnyOrder(Calls(), KillsAndShell);
        Assert.False(File.Exists(ErrorLog));
    }

    [Fact]
    public void MissingTargets_NoEpgFolderFailsBeforeShell_NoErrorLogStillStartsShell()
    {
        // With no epg folder the job exits non-zero after the kills and never starts the shell,
        // unlike a missing error log.
        Assert.NotEqual(0, Run("ResetEPGData"));
        AssertCallsInAnyOrder(Calls(), Kills);

        File.Delete(Log);
        Run("ResetMCEErrorLog");
        AssertCallsInAnyOrder(Calls(), KillsAndShell);
    }

    [Fact]
    public void NoOrUnknownArgument_StartsAndDeletesNothing()
    {
        Make(ErrorLog);

        Run();
        // A lower-case job name counts as unknown, so name matching is case-sensitive.
        Run("resetmceerrorlog");

        Assert.Empty(Calls());
        Assert.True(File.Exists(ErrorLog));
    }

    [Fact]
    public void StartMCE_StartsShell()
    {
        // Returns without waiting for the shell, hence the polling.
        Form1.StartMCE();

        Assert.Equal(new[] { "ehshell.exe" }, WaitForCalls(1));
    }

    [Fact]
    public void StartMCECustomizer_StartsShellWithCustomizerFromRegistryPath()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\DalveBex\\MCECustomizer")) key.SetValue("path", "/srv/media customizer");
        try
        {
            Form1.StartMCECustomizer();
        }
        finally
        {
            // The key is deleted before the wait, so the test relies on the path being read before
            // StartMCECustomizer returns.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\DalveBex");
        }

        // The path is quoted as one argument, so its space and the backslash before the file name stay.
        Assert.Equal(new[] { "ehshell.exe /srv/media customizer\\mcecustomizer.mcl" }, WaitForCalls(1));
    }

    [Fact]
    public void SaveStartMenuItems_ShowsAndHidesSectionsThenStartsShell()
    {
        // Five commands are expected: both kills, tv showicons, video hideicons and the plain
        // shell start.
        Form1.SaveStartMenuItems("ASABHB");

        AssertCallsInAnyOrder(WaitForCalls(5), KillsAndShell.Concat(new[] { "medctrro.exe tv:showicons", "medctrro.exe video:hideicons" }).ToArray());
    }
}
