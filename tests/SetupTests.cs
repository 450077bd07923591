/*
 * Tests Setup through its methods and through the built MultistreamSetup.exe run as a separate
 * process. Each test gets a fresh temp folder made in the constructor. Dispose deletes that folder
 * and the test uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MultistreamSetup;
using Xunit;

// Processes, the registry and OBS's plugin folder are shared, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests : IDisposable
{
    /// <summary>
    /// Tests add a MultistreamTest subkey here under HKEY_CURRENT_USER, so no admin rights are
    /// needed.
    /// </summary>
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    readonly string temp = Path.Combine(Path.GetTempPath(), "mst-" + Guid.NewGuid().ToString("N"));

    public SetupTests() { Directory.CreateDirectory(temp); }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\MultistreamTest", false);
        Directory.Delete(temp, true);
    }

    /// <summary>
    /// Runs the real setup program so Main's argument parsing and its exit code are tested, and
    /// waits for it to finish.
    /// </summary>
    static int Start(string args)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MultistreamSetup.exe");
        using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void InstallRunsThePayloadIntoANewFolder()
    {
        string dir = Path.Combine(temp, "Multistream");
        var shown = new List<double>();
        Setup.Install(dir, false, (f, s) => shown.Add(f));
        Assert.True(File.Exists(Path.Combine(dir, Setup.ExeName)));
        // Progress must never go backwards and must end at exactly 1.
        Assert.Equal(shown.OrderBy(f => f), shown);
        Assert.Equal(1, shown.Last());
    }

    [Fact]
    public void SilentStartInstallsAndSaysWhenItCant()
    {
        string dir = Path.Combine(temp, "silent dir");
        // The quotes keep "silent dir" in one argument; Main strips "/D=" and installs there,
        // expecting exit code 0.
        Assert.Equal(0, Start("/S \"/D=" + dir + "\""));
        Assert.True(File.Exists(Path.Combine(dir, Setup.ExeName)));
        // A whole drive is refused, which the silent path reports as exit code 1.
        Assert.Equal(1, Start("/S /D=" + Path.GetPathRoot(temp)));
    }

    [Fact]
    public void InstallDirForGivesAFolderOfItsOwn()
    {
        // The existing but empty temp folder still gets a Multistream subfolder.
        Assert.Equal(Path.Combine(temp, "Multistream"), Setup.InstallDirFor(temp));
        string own = Path.Combine(temp, "Multistream");
        // A folder named Multistream is used as it is: when missing, when empty, and when it holds
        // only the app.
        Assert.Equal(own, Setup.InstallDirFor(own));
        Directory.CreateDirectory(own);
        Assert.Equal(own, Setup.InstallDirFor(own));
        File.WriteAllText(Path.Combine(own, Setup.ExeName), "");
        Assert.Equal(own, Setup.InstallDirFor(own));
        File.Delete(Path.Combine(own, Setup.ExeName));
        File.WriteAllText(Path.Combine(own, "notes.txt"), "");
        // Once it holds some other file, a Multistream subfolder is made inside it.
        Assert.Equal(Path.Combine(own, "Multistream"), Setup.InstallDirFor(own));
    }

    [Fact]
    public void CheckFolderRefusesUnsafeFoldersAndLeavesNoneBehind()
    {
        string Refusal(string dir) => Assert.Throws<SetupException>(() => Setup.CheckFolder(dir)).Message;
        Assert.Contains("not a whole drive", Refusal(Path.GetPathRoot(temp)));
        // A relative name is refused with the same message as a drive root.
        Assert.Contains("not a whole drive", Refusal("Multistream"));
        Assert.Contains("keeps your settings", Refusal(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Multistream")));
        File.WriteAllText(Path.Combine(temp, "notes.txt"), "");
        Assert.Contains("already has other files", Refusal(temp));

        string fresh = Path.Combine(temp, "new");
        Setup.CheckFolder(fresh);
        // CheckFolder may accept a folder that doesn't exist yet, but it must not create it.
        Assert.False(Directory.Exists(fresh));
    }

    [Fact]
    public void FindExistingReadsTheUninstallEntry()
    {
        string dir = Path.Combine(temp, "app");
        using (var key = Registry.CurrentUser.CreateSubKey(Uninstall + @"\MultistreamTest"))
        {
            key.SetValue("DisplayName", "Multistream");
            key.SetValue("DisplayVersion", "0.9.1");
            key.SetValue("InstallLocation", dir);
            // The entry points at a folder without the app, so nothing is found.
            Assert.Null(Setup.FindExisting());

            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, Setup.ExeName), "");
            var found = Setup.FindExisting();
            Assert.Equal(dir, found.Dir);
            Assert.Equal("0.9.1", found.Version);

            key.DeleteValue("InstallLocation");
            key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall Multistream.exe") + "\" /currentuser");
            // Without InstallLocation, the folder comes from the quoted path in UninstallString.
            Assert.Equal(dir, Setup.FindExisting().Dir);
        }
    }

    [Fact]
    public void ModeForComparesVersions()
    {
        Assert.Equal(Setup.Mode.Fresh, Setup.ModeFor(null));
        Assert.Equal(Setup.Mode.Same, Setup.ModeFor(new Existing { Version = Setup.Version }));
        // An older prerelease string still reads as older than this setup, so it counts as an
        // update.
        Assert.Equal(Setup.Mode.Update, Setup.ModeFor(new Existing { Version = "0.9.2a0-11" }));
        // A newer installed version gives Older, meaning this setup is behind.
        Assert.Equal(Setup.Mode.Older, Setup.ModeFor(new Existing { Version = "99.1" }));
        // An unreadable version is treated as one to update.
        Assert.Equal(Setup.Mode.Update, Setup.ModeFor(new Existing { Version = "beta" }));
    }

    [Fact]
    public void FilesInUseAreSaidPlainly()
    {
        // An earlier install whose files can't be replaced.
        File.WriteAllText(Path.Combine(temp, "Uninstall Multistream.exe"), "");
        // A plain file named bin stops the bin folder from being made, so the payload can't write
        // its files.
        File.WriteAllText(Path.Combine(temp, "bin"), "");
        var e = Assert.Throws<SetupException>(() => Setup.Install(temp, false, (f, s) => { }));
        Assert.Contains("still in use", e.Message);
    }

    [Fact]
    public void DetailsKeepTheMessageAndTheLog()
    {
        Setup.Log("a line for the details");
        try { throw new SetupException("Something the user can read."); }
        catch (SetupException e)
        {
            string details = Setup.Details(e);
            Assert.Contains("Something the user can read.", details);
            // The part before the log must show the message without stack trace lines.
            Assert.DoesNotContain(" at ", details.Substring(0, details.IndexOf("--- log ---")));
            Assert.Contains("a line for the details", details);
        }
    }
}
