using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

// Adds Multistream to OBS as a plugin: into OBS's plugin folder, and into every
// portable OBS copy on this PC.

namespace MultistreamSetup
{
    // A portable OBS folder, and the plugin it holds, if any.
    public class ObsCopy
    {
        public string Root { get; set; }
        public string Exe { get; set; }
        public bool Open { get; set; }
        public bool HasPlugin { get; set; }
        public string Version { get; set; }
    }

    public static class ObsSetup
    {
        // OBS 31 loads plugins from here: bin\64bit\multistream.dll, its data in data\.
        public static readonly string PluginDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "obs-studio", "plugins", "multistream");

        static readonly Version Needed = new Version(31, 1);

        static string ProductVersion(string file) => FileVersionInfo.GetVersionInfo(file).ProductVersion;

        // --- finding OBS and the plugin ---------------------------------------

        public static Existing FindExisting()
        {
            string dll = Path.Combine(PluginDir, "bin", "64bit", "multistream.dll");
            return File.Exists(dll) ? new Existing { Dir = PluginDir, Version = ProductVersion(dll) } : null;
        }

        // The installed OBS: its folder from the registry, else the usual one.
        public static string ObsExe()
        {
            string dir = null;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBS Studio"))
                    dir = key?.GetValue(null) as string;
            }
            catch (Exception e) { Setup.Log("finding OBS: " + e.Message); }
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio");
            string exe = Path.Combine(dir, "bin", "64bit", "obs64.exe");
            return File.Exists(exe) ? exe : null;
        }

        // A file without a version gives 0.0.0, which the window shows as "Found".
        public static Version ObsVersion(string exe)
        {
            if (exe == null) return null;
            var v = FileVersionInfo.GetVersionInfo(exe);
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
        }

        // An unknown version (null or 0.x) is given the benefit of the doubt.
        public static bool ObsTooOld(Version v) => v != null && v.Major > 0 && v < Needed;

        // --- portable copies ----------------------------------------------------

        // A portable OBS is a folder with bin\64bit\obs64.exe and OBS's portable
        // marker. They are looked for where running OBS copies live, and one level
        // below the places people unzip them to.
        public static List<ObsCopy> FindCopies()
        {
            var running = RunningObs().Select(Setup.ExePath).Where(f => f != null).ToList();
            var roots = running.Select(f => Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(f)))).ToList();
            var places = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            try { places.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)); }
            catch (Exception e) { Setup.Log("listing drives: " + e.Message); }
            foreach (var place in places.Where(p => !string.IsNullOrEmpty(p)))
                try { roots.AddRange(Directory.EnumerateDirectories(place)); }
                catch { }

            var copies = new List<ObsCopy>();
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string exe = Path.Combine(root, "bin", "64bit", "obs64.exe");
                if (!File.Exists(exe) || !File.Exists(Path.Combine(root, "portable_mode.txt")) && !File.Exists(Path.Combine(root, "obs_portable_mode.txt")))
                    continue;
                string dll = Path.Combine(root, "obs-plugins", "64bit", "multistream.dll");
                bool has = File.Exists(dll);
                copies.Add(new ObsCopy
                {
                    Root = root,
                    Exe = exe,
                    Open = running.Contains(exe, StringComparer.OrdinalIgnoreCase),
                    HasPlugin = has,
                    Version = has ? ProductVersion(dll) : null,
                });
            }
            return copies;
        }

        // The plugin that is furthest behind, so the window offers an update when
        // any copy needs one. A version that can't be read counts as oldest.
        public static Existing Oldest(Existing existing, List<ObsCopy> copies)
        {
            var all = copies.Where(c => c.HasPlugin).Select(c => new Existing { Dir = c.Root, Version = c.Version });
            if (existing != null) all = new[] { existing }.Concat(all);
            return all.OrderBy(e => Setup.ParseVersion(e.Version) ?? new Version()).FirstOrDefault();
        }

        // --- OBS running ----------------------------------------------------------

        public static Process[] RunningObs() =>
            Process.GetProcessesByName("obs64").Concat(Process.GetProcessesByName("obs32")).ToArray();

        // Asks OBS to close as a user would; it may ask about a stream first, and
        // nothing is ended by force.
        public static void AskObsToClose()
        {
            foreach (var p in RunningObs())
                try { p.CloseMainWindow(); }
                catch (Exception e) { Setup.Log("asking OBS to close: " + e.Message); }
        }

        // OBS only finds its files when started from its own folder.
        public static void OpenObs(string exe)
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        // --- install --------------------------------------------------------------

        // Runs a program with administrator rights, which the plugin folder needs,
        // and waits for it.
        static void RunElevated(string exe, string args)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" }))
                {
                    p.WaitForExit();
                    Setup.Log(string.Format("plugin installer exit code {0}", p.ExitCode));
                    if (p.ExitCode != 0)
                        throw new SetupException(string.Format("The plugin didn't go into OBS (code {0}). Close OBS, then try again.", p.ExitCode));
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                throw new SetupException("Windows asked for permission to add the plugin to OBS, and it wasn't given. Try again, and click Yes when Windows asks.");
            }
        }

        static void CopyFolder(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target, true);
            }
        }

        public static void Install(Action<double, string> report, List<ObsCopy> copies)
        {
            Setup.Log("adding the plugin " + Setup.Version + " to " + PluginDir);
            if (!Setup.HasPayload) throw new SetupException("This installer has no app inside it (it's a test build). Download Multistream again from streaming-app.example.");

            report(0.01, "Getting ready");
            // The plugin's own installer is written to a work folder and run from there.
            string work = Path.Combine(Path.GetTempPath(), "MultistreamSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(work);
            string exe = Path.Combine(work, "Multistream-OBS.exe");
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                using (var o = File.Create(exe))
                    s.CopyTo(o);

                report(0.1, "Adding the plugin to OBS");
                RunElevated(exe, "/S /D=" + PluginDir);

                // Each portable copy gets the plugin as OBS lays it out there.
                for (int i = 0; i < copies.Count; i++)
                {
                    var c = copies[i];
                    report(0.6 + 0.35 * i / copies.Count, "Adding the plugin to portable OBS");
                    try
                    {
                        CopyFolder(Path.Combine(PluginDir, "bin", "64bit"), Path.Combine(c.Root, "obs-plugins", "64bit"));
                        CopyFolder(Path.Combine(PluginDir, "data"), Path.Combine(c.Root, "data", "obs-plugins", "multistream"));
                    }
                    catch (Exception e)
                    {
                        Setup.Log("adding the plugin to " + c.Root + ": " + e.Message);
                        throw new SetupException("The plugin couldn't be added to the portable OBS in " + c.Root + ". Close that OBS, then try again.");
                    }
                }
                report(1, "Done");
                Setup.Log("added to OBS");
            }
            finally { try { Directory.Delete(work, true); } catch { } }
        }

        // In the app build: the app just installed adds its own plugin to OBS.
        public static void AddFromApp()
        {
            var app = Setup.FindExisting();
            if (app == null) throw new SetupException("The plugin didn't go in, because Multistream wasn't found after its install. The app's setup adds it in one click.");
            RunElevated(Path.Combine(app.Dir, Setup.ExeName), "--add-obs-plugin /D=" + PluginDir);
        }
    }
}
