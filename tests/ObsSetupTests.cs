/*
 * Tests ObsSetup against real folders under a per-test temp directory, the machine-wide plugin
 * folder and a current-user uninstall key. Portable OBS copies are built on disk and started so
 * they show up as running. Dispose undoes everything a test may have made, so each test starts
 * with no plugin installed and no test uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MultistreamSetup;
using Xunit;

public class ObsSetupTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder; it is
    /// only created when a test needs it, hence the Exists check in Dispose.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "mst-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> started = new List<Process>();

    public void Dispose()
    {
        // Only processes still alive are killed; the close test expects its process to have exited
        // already.
        foreach (var p in started) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MultistreamTest", false);
        // Install writes into the real plugin folder, so it is removed to keep later tests from
        // finding a plugin.
        if (Directory.Exists(ObsSetup.PluginDir)) Directory.Delete(ObsSetup.PluginDir, true);
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
    }

    // A portable OBS whose obs64.exe is a plain program, started so that OBS is running.
    Process StartObs(string root)
    {
        string exe = Path.Combine(root, "bin", "64bit", "obs64.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // /bin/sleep given 60 runs for a minute under the name obs64, which is enough for
        // RunningObs to see it.
        File.Copy("/bin/sleep", exe);
        // FindCopies skips a folder unless it holds both obs64.exe and a portable marker.
        File.WriteAllText(Path.Combine(root, "portable_mode.txt"), "");
        var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        started.Add(p);
        return p;
    }

    [Fact]
    public void InstallAddsThePluginToObsAndToPortableCopies()
    {
        string root = Path.Combine(temp, "OBS portable");
        StartObs(root);
        // The copy is found through the running process, which is also why Open is true.
        var copy = ObsSetup.FindCopies().Single(c => c.Root == root);
        Assert.True(copy.Open);
        Assert.False(copy.HasPlugin);

        var shown = new List<double>();
        ObsSetup.Install((f, s) => shown.Add(f), new List<ObsCopy> { copy });
        Assert.Equal(1, shown.Last());
        Assert.Equal(Setup.Version, ObsSetup.FindExisting().Version);
        // ObsCopy is a snapshot, so the folder is scanned again to see the copied multistream.dll.
        copy = ObsSetup.FindCopies().Single(c => c.Root == root);
        Assert.True(copy.HasPlugin);
        Assert.Equal(Setup.Version, copy.Version);
    }

    [Fact]
    public void AddFromAppRunsTheInstalledApp()
    {
        // With no uninstall entry yet, AddFromApp stops before running anything.
        Assert.Contains("wasn't found", Assert.Throws<SetupException>(() => ObsSetup.AddFromApp()).Message);

        string dir = Path.Combine(temp, "Multistream");
        // The app is installed and registered so AddFromApp can find it and run it with
        // --add-obs-plugin.
        Setup.Install(dir, false, (f, s) => { });
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MultistreamTest"))
        {
            key.SetValue("DisplayName", "Multistream");
            key.SetValue("InstallLocation", dir);
        }
        ObsSetup.AddFromApp();
        Assert.NotNull(ObsSetup.FindExisting());
    }

    [Fact]
    public void OldestPicksThePluginFurthestBehind()
    {
        var installed = new Existing { Dir = ObsSetup.PluginDir, Version = "1.2.0" };
        var copies = new List<ObsCopy>
        {
            new ObsCopy { Root = "a", HasPlugin = false },
            new ObsCopy { Root = "b", HasPlugin = true, Version = "1.1.5" },
        };
        // 1.1.5 sorts before 1.2.0, so copy b is oldest.
        Assert.Equal("b", ObsSetup.Oldest(installed, copies).Dir);
        copies.Add(new ObsCopy { Root = "c", HasPlugin = true, Version = null });
        // A null version becomes 0.0 and sorts first, so c wins.
        Assert.Equal("c", ObsSetup.Oldest(installed, copies).Dir);
        Assert.Same(installed, ObsSetup.Oldest(installed, new List<ObsCopy>()));
        // Only a copy without the plugin and no installed plugin leaves nothing to order, giving
        // null.
        Assert.Null(ObsSetup.Oldest(null, copies.Take(1).ToList()));
    }

    [Fact]
    public void ObsTooOldBelow31Point1()
    {
        Assert.True(ObsSetup.ObsTooOld(new Version(31, 0, 3)));
        // 31.1.0 has build 0 while Needed has none, so it compares above 31.1 and isn't too old.
        Assert.False(ObsSetup.ObsTooOld(new Version(31, 1, 0)));
        // Major 0 means the version is unknown, so it is not treated as too old.
        Assert.False(ObsSetup.ObsTooOld(new Version(0, 0, 0)));
        Assert.False(ObsSetup.ObsTooOld(null));
    }

    [Fact]
    public void RunningObsIsAskedToClose()
    {
        var obs = StartObs(Path.Combine(temp, "obs"));
        Assert.Contains(ObsSetup.RunningObs(), p => p.Id == obs.Id);
        ObsSetup.AskObsToClose();
        Assert.True(obs.WaitForExit(5000));
    }
}
