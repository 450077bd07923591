/*
 * Installs a per-user copy of an app that is embedded as the payload.exe resource. Metadata such
 * as version, size and product comes from the key=value resource payload.txt. An earlier install
 * is found through the current user's Uninstall registry entries, and ModeFor classifies the run
 * as fresh, update, same or older. Installing takes these steps: CheckFolder validates the target
 * and free space, CloseRunningCopies stops copies running from that folder, and Install extracts
 * the payload to a temp work folder, runs it silently, reports progress, checks the result and
 * adjusts the desktop shortcut. InstallSilently chains the same steps without UI, and failures for
 * the user travel as SetupException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

// Installs the app carried inside this installer as a resource (payload.exe),
// checks the folder first, and keeps the desktop shortcut in step.

namespace MultistreamSetup
{
    public static class Setup
    {
        /// <summary>
        /// Used to detect an install, to launch the app and as the shortcut target, so all of these
        /// look for the same file name.
        /// </summary>
        public const string ExeName = "Multistream.exe";
        public const string Site = "https://streaming-app.example";
        /// <summary>
        /// Shared by Log, TrimLog and Details, and kept in the temp folder rather than the install
        /// folder.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "MultistreamSetup.log");

        /// <summary>
        /// Filled once on the first Info call and kept for the process. If payload.txt is missing,
        /// it stays empty and every key returns null.
        /// </summary>
        static Dictionary<string, string> info;
        static string Info(string key)
        {
            if (info == null)
            {
                info = new Dictionary<string, string>();
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.txt"))
                    if (s != null)
                        foreach (var line in new StreamReader(s).ReadToEnd().Split('\n'))
                        {
                            // Splits at the first '=' only, so "version = 2.3" gives key "version"
                            // and value "2.3". Lines with no '=' or a leading '=' are skipped, a
                            // repeated key keeps its last value, and Trim also removes the '\r'
                            // left by CRLF files.
                            int c = line.IndexOf('=');
                            if (c > 0) info[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
                        }
            }
            return info.TryGetValue(key, out var v) ? v : null;
        }
        public static string Version => Info("version") ?? "test build";
        /// <summary>
        /// Zero means unknown: missing or unparsable text gives 0, and callers then fall back to
        /// 400 MB.
        /// </summary>
        public static long InstalledBytes => long.TryParse(Info("bytes"), out var n) ? n : 0;
        /// <summary>
        /// Checks only that the resource exists, without opening it.
        /// </summary>
        public static bool HasPayload => Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.exe") != null;
        /// <summary>
        /// True from either the payload metadata or the command line. Here it only changes the
        /// product name in Details.
        /// </summary>
        public static bool Obs => Info("product") == "obs" || Environment.GetCommandLineArgs().Contains("--obs");
        public static string DefaultDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Multistream");

        // --- sizes ----------------------------------------------------------

        public static string SizeText(long bytes)
        {
            // Non-positive sizes give an empty string.
            if (bytes <= 0) return "";
            // Rounds up to the next 10 MB: 123,456,789 bytes is 117.7 MB, 11.77 tens round up to
            // 12, so the text is "120 MB". From 1 GiB up, one decimal is shown, so 1.5 GiB gives
            // "1.5 GB".
            if (bytes < 1024L * 1024 * 1024) return string.Format("{0:0} MB", Math.Ceiling(bytes / (1024.0 * 1024) / 10) * 10);
            return string.Format("{0:0.0} GB", bytes / (1024.0 * 1024 * 1024));
        }

        // --- log ------------------------------------------------------------

        public static void Log(string line)
        {
            // Every failure is swallowed, so logging can never break an install. Times are local.
            try { File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, line)); }
            catch { }
        }

        public static void TrimLog()
        {
            try
            {
                // Trims only once the file reaches 256 KiB, and then keeps the last 300 lines.
                if (!File.Exists(LogFile) || new FileInfo(LogFile).Length < 256 * 1024) return;
                var lines = File.ReadAllLines(LogFile);
                File.WriteAllLines(LogFile, lines.Skip(Math.Max(0, lines.Length - 300)));
            }
            catch { }
        }

        // --- what to do -----------------------------------------------------

        public enum Mode { Fresh, Update, Same, Older }

        // Compares this installer's version with the one already installed.
        public static Mode ModeFor(Existing existing)
        {
            // No earlier install means a fresh one, whatever this installer's version is.
            if (existing == null) return Mode.Fresh;
            var current = ParseVersion(Version);
            var old = ParseVersion(existing.Version);
            // When either side doesn't parse, for example the "test build" fallback or a missing
            // DisplayVersion, only identical strings count as Same and everything else counts as
            // Update.
            if (current == null || old == null)
                return existing.Version == Version ? Mode.Same : Mode.Update;
            int cmp = current.CompareTo(old);
            return cmp > 0 ? Mode.Update : (cmp == 0 ? Mode.Same : Mode.Older);
        }

        // Reads the leading digits and dots, so "2.3a0-11" reads as 2.3
        internal static Version ParseVersion(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            // Stops at the first character that is not a digit or a dot, so "v2.3" yields an empty
            // core and returns null. Trimming dots turns "2.3." into "2.3".
            var core = new string(v.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).Trim('.');
            // A bare number gets ".0" appended, because System.Version needs at least two parts:
            // "12" parses as 12.0. Five parts such as "1.2.3.4.5" fail and return null.
            return System.Version.TryParse(core.Contains(".") ? core : core + ".0", out var parsed) ? parsed : null;
        }

        // --- finding an earlier install -------------------------------------

        public static Existing FindExisting()
        {
            try
            {
                // Only per-user entries under HKCU are searched.
                using (var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (root == null) return null;
                    foreach (var name in root.GetSubKeyNames())
                    {
                        using (var key = root.OpenSubKey(name))
                        {
                            var title = key?.GetValue("DisplayName") as string;
                            // Accepts "Multistream" exactly or a name starting with "Multistream "
                            // (with the space), so "MultistreamX" is skipped.
                            if (title == null || (title != "Multistream" && !title.StartsWith("Multistream ", StringComparison.Ordinal)))
                                continue;
                            var dir = key.GetValue("InstallLocation") as string;
                            if (string.IsNullOrEmpty(dir))
                            {
                                // Falls back to the uninstaller's folder.
                                // "\"C:\\x\\Uninstall.exe\" /S" is cut to C:\x\Uninstall.exe and
                                // gives C:\x. With no closing quote, IndexOf returns -1, the
                                // length clamps to 0 and dir becomes null.
                                var u = (key.GetValue("UninstallString") as string ?? "").Trim();
                                if (u.StartsWith("\"")) u = u.Substring(1, Math.Max(0, u.IndexOf('"', 1) - 1));
                                dir = u.Length > 0 ? Path.GetDirectoryName(u) : null;
                            }
                            // An entry counts only if the exe is really in its folder, and the
                            // first such subkey wins.
                            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, ExeName)))
                                return new Existing { Dir = dir.TrimEnd('\\'), Version = key.GetValue("DisplayVersion") as string };
                        }
                    }
                }
            }
            catch (Exception e) { Log("finding an earlier install: " + e.Message); }
            return null;
        }

        // The folder to put Multistream in: a folder of its own, so uninstalling
        // never removes other files.
        public static string InstallDirFor(string picked)
        {
            // "D:" becomes "D:\", so GetFullPath resolves to the drive root and not to that
            // drive's current directory.
            string full = Path.GetFullPath(picked.EndsWith(":") ? picked + @"\" : picked);
            string root = Path.GetPathRoot(full);
            // Trailing backslashes are removed, except from a bare root such as "C:\".
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) full = full.TrimEnd('\\');
            // Appends Multistream unless the path already ends in a folder of that name that is
            // absent, empty or already holds an install. So "C:\Apps" becomes
            // "C:\Apps\Multistream", "D:\" becomes "D:\Multistream", and a Multistream folder
            // holding unrelated files gets a Multistream folder inside it.
            return !string.Equals(Path.GetFileName(full), "Multistream", StringComparison.OrdinalIgnoreCase)
                || (Directory.Exists(full) && !IsEmpty(full) && !LooksInstalled(full))
                    ? Path.Combine(full, "Multistream")
                    : full;
        }

        static bool IsEmpty(string dir)
        {
            // A folder that can't be read counts as not empty, so it is neither reused nor
            // accepted.
            try { return !Directory.EnumerateFileSystemEntries(dir).Any(); }
            catch { return false; }
        }

        /// <summary>
        /// Any one of the three files marks the folder as an earlier install, which allows
        /// installing over it.
        /// </summary>
        static bool LooksInstalled(string dir) =>
            File.Exists(Path.Combine(dir, ExeName))
            || File.Exists(Path.Combine(dir, "Uninstall Multistream.exe"))
            || File.Exists(Path.Combine(dir, "resources", "app.asar"));

        // --- copies already running -----------------------------------------

        // Copies in this session only; a copy whose path can't be read is
        // assumed to be ours.
        internal static string ExePath(Process p)
        {
            // Reading another process's module can throw, and then the result is null.
            try { return p.MainModule?.FileName; }
            catch { return null; }
        }

        public static List<Process> RunningCopies(string dir)
        {
            try
            {
                // Limits matches to the current session, so copies run by other users are left
                // alone.
                int session = Process.GetCurrentProcess().SessionId;
                // The trailing backslash keeps C:\A\Multistream2 from matching dir
                // C:\A\Multistream.
                string prefix = dir.TrimEnd('\\') + "\\";
                // Matches by process name without ".exe". Any failure yields an empty list, and
                // CloseRunningCopies then returns at once.
                return Process.GetProcessesByName("Multistream")
                    .Where(p => { try { return p.SessionId == session; } catch { return false; } })
                    .Where(p => { var f = ExePath(p); return f == null || f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); })
                    .ToList();
            }
            catch { return new List<Process>(); }
        }

        static bool WaitAll(List<Process> ps, int ms)
        {
            // One deadline is shared across all processes, so the total wait stays under ms, not
            // ms per process. A process that throws is treated as gone.
            var deadline = DateTime.UtcNow.AddMilliseconds(ms);
            foreach (var p in ps)
                try { int left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds); if (!p.WaitForExit(left)) return false; }
                catch { }
            return true;
        }

        // Ask the app to quit, then close its windows, and end it only as a last resort.
        public static void CloseRunningCopies(string dir)
        {
            // The list is taken once, so copies started after this point are not handled. In the
            // worst case the stages add up to about 23 seconds.
            var running = RunningCopies(dir);
            if (running.Count == 0) return;
            try
            {
                string exe = Path.Combine(dir, ExeName);
                if (File.Exists(exe))
                {
                    var psi = new ProcessStartInfo(exe, "--quit-for-update") { UseShellExecute = false, CreateNoWindow = true };
                    // Waits up to 5 s for the helper launched with --quit-for-update itself to
                    // return, before the 8 s wait for the running copies.
                    using (var p = Process.Start(psi)) p?.WaitForExit(5000);
                }
            }
            catch (Exception e) { Log("asking Multistream to quit: " + e.Message); }

            if (WaitAll(running, 8000)) return;

            // Only copies that have a main window get the close request.
            foreach (var p in running) try { if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
            if (WaitAll(running, 5000)) return;

            foreach (var p in running)
                try { if (!p.HasExited) p.Kill(); }
                catch (Exception e) { Log("ending Multistream: " + e.Message); }
            // The result is ignored, and the install goes ahead even if some copy survived.
            WaitAll(running, 5000);
        }

        // --- shortcut ---------------------------------------------------------

        public static bool HasDesktopShortcut(string dir)
        {
            // Looks only at Multistream.lnk on the user's own desktop folder.
            string t = ShortcutTarget(DesktopShortcut);
            // The target must lie inside dir, so a shortcut into a sibling folder sharing the prefix
            // doesn't count.
            return t != null && Inside(t, dir);
        }

        static string DesktopShortcut => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Multistream.lnk");

        // Reads a shortcut through the Shell's scripting object, late bound.
        static string ShortcutTarget(string lnk)
        {
            if (!File.Exists(lnk)) return null;
            try
            {
                // A missing .lnk, or any COM failure, gives null, which callers read as having no
                // shortcut.
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return s.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, s, null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Has no catch, so Install catches and logs its errors. Saving replaces any
        /// Multistream.lnk already on the desktop, and ",0" takes the first icon in the exe.
        /// </summary>
        static void CreateDesktopShortcut(string dir)
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { DesktopShortcut });
            var st = s.GetType();
            string exe = Path.Combine(dir, ExeName);
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { exe });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { dir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { exe + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { "Multistream" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
        }

        // --- pick a folder safely -------------------------------------------

        static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Multistream");

        /// <summary>
        /// A backslash is added to both paths, so a folder counts as inside itself, and C:\Apps
        /// does not count as inside C:\App.
        /// </summary>
        static bool Inside(string dir, string parent) =>
            (dir.TrimEnd('\\') + "\\").StartsWith(parent.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Throws only when the drive is ready and short of space. Any other error, such as an
        /// unusable root, is ignored, so a failed check never blocks the install by itself.
        /// </summary>
        static void NeedSpace(string root, long need, string what)
        {
            try
            {
                var d = new DriveInfo(root);
                if (d.IsReady && d.AvailableFreeSpace < need)
                    throw new SetupException(what + " about " + SizeText(need) + " on " + root.TrimEnd('\\') +
                        ", and only " + SizeText(d.AvailableFreeSpace) + " is free. Free up some space, or pick another drive.");
            }
            catch (SetupException) { throw; }
            catch { }
        }

        /// <summary>
        /// The length of the embedded installer, or 0 when it is absent or can't be read.
        /// </summary>
        static long PayloadBytes()
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                    return s != null ? s.Length : 0;
            }
            catch { return 0; }
        }

        public static void CheckFolder(string dir)
        {
            string full, root;
            // Invalid characters or formats make GetFullPath throw, and that becomes a message for
            // the user.
            try { full = Path.GetFullPath(dir).TrimEnd('\\'); root = Path.GetPathRoot(full); }
            catch { throw new SetupException("That isn't a folder Windows can use. Pick another one."); }

            // Relative paths are rejected. For "C:\" the trimmed full path "C:" is no longer than
            // its root, so whole drives are refused.
            if (!Path.IsPathRooted(dir) || full.Length <= root.TrimEnd('\\').Length)
                throw new SetupException("Pick a folder, not a whole drive.");
            // Rejects the roaming settings folder and anything below it.
            if (Inside(full, SettingsDir))
                throw new SetupException("That's where Multistream keeps your settings. Pick another folder.");
            if (Directory.Exists(full) && !IsEmpty(full) && !LooksInstalled(full))
                throw new SetupException(full + " already has other files in it. Pick an empty folder, so uninstalling never removes your files.");

            // With no size in the metadata: 400 MB × 1.2 = 480 MB, plus 100 MB, needs 580 MB.
            long need = (long)((InstalledBytes > 0 ? InstalledBytes : 400L * 1024 * 1024) * 1.2) + 100L * 1024 * 1024;
            string work = Path.GetPathRoot(Path.GetTempPath());
            // Room for the extracted payload plus what it unpacks, for example max(150 MB, 180 MB)
            // × 2 = 360 MB. On a shared drive the two add up to 940 MB.
            long temp = Math.Max(PayloadBytes(), 180L * 1024 * 1024) * 2;
            if (string.Equals(work, root, StringComparison.OrdinalIgnoreCase))
                NeedSpace(root, need + temp, "Multistream needs");
            else { NeedSpace(root, need, "Multistream needs"); NeedSpace(work, temp, "The installer also needs"); }

            // Remembers whether the folder is new, so the check leaves no empty folder behind.
            // Only the last folder is removed, and any parents created along the way stay.
            bool created = !Directory.Exists(full);
            try
            {
                Directory.CreateDirectory(full);
                // Writing and deleting a real file proves write access that CreateDirectory alone
                // doesn't.
                string probe = Path.Combine(full, ".multistream-setup-check");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception e)
            {
                Log("can't write to " + full + ": " + e.Message);
                throw new SetupException("Windows won't let the installer write there. Pick a folder inside your user folder, like the one it suggests.");
            }
            finally
            {
                if (created) try { Directory.Delete(full); } catch { }
            }
        }

        // --- install --------------------------------------------------------

        static long FolderBytes(string dir)
        {
            // Files that can't be read, or a missing folder, count as 0 bytes.
            long n = 0;
            try
            {
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                    try { n += f.Length; } catch { }
            }
            catch { }
            return n;
        }

        public static void Install(string dir, bool desktopShortcut, Action<double, string> report)
        {
            Log("installing " + Version + " to " + dir);
            // Checked before anything touches the disk.
            if (!HasPayload) throw new SetupException("This installer has no app inside it (it's a test build). Download Multistream again from streaming-app.example.");

            report(0.01, "Getting ready");
            // Validation runs here as well, so callers need not call CheckFolder first, and a bad
            // folder fails before extraction.
            CheckFolder(dir);

            // The app's own installer is written to a work folder and run silently.
            string work = Path.Combine(Path.GetTempPath(), "MultistreamSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A random eight-hex-digit suffix keeps parallel runs from sharing a work folder.
            Directory.CreateDirectory(work);
            string coreExe = Path.Combine(work, "Multistream-Core.exe");
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
                using (var o = File.Create(coreExe))
                {
                    byte[] b = new byte[1024 * 1024];
                    long copied = 0;
                    for (int n; (n = s.Read(b, 0, b.Length)) > 0;)
                    {
                        o.Write(b, 0, n);
                        copied += n;
                        // Extraction fills 0.01 to 0.08 of the bar: at half copied it reports
                        // 0.045.
                        report(0.01 + 0.07 * copied / Math.Max(1, s.Length), "Getting ready");
                    }
                }

                // The bar follows the bytes in the folder while it fills from near empty,
                // and otherwise the time elapsed.
                long installed = InstalledBytes > 0 ? InstalledBytes : 400L * 1024 * 1024;
                // For 400 MB the threshold is 120 MB. A mostly full folder starts in time mode,
                // because its byte count says nothing about progress.
                bool writesInPlace = FolderBytes(dir) < installed * 0.3;
                var start = DateTime.UtcNow;
                double shown = 0;
                var psi = new ProcessStartInfo(coreExe, "/S /D=" + dir) { UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    while (!p.WaitForExit(200))
                    {
                        // An earlier install being cleared out first switches the bar to bytes.
                        long files = FolderBytes(dir);
                        // Once bytes mode is chosen it stays on, even if the folder grows past the
                        // threshold later.
                        if (files < installed * 0.3) writesInPlace = true;

                        // Approaches 0.95 and never reaches it: after 14 s it is 0.95 × (1 − e⁻¹)
                        // ≈ 0.60.
                        double time = 0.95 * (1 - Math.Exp(-(DateTime.UtcNow - start).TotalSeconds / 14));
                        // Capped at 0.97, so bytes mode never claims to be finished while the
                        // installer is still running.
                        double partial = writesInPlace ? Math.Min(0.97, (double)files / installed) : time;
                        // Keeping the maximum stops the bar from moving backwards while old files
                        // are being deleted.
                        shown = Math.Max(shown, partial);
                        // Maps progress into 0.08 to 0.94 and switches the label at 0.9.
                        report(0.08 + 0.86 * shown,
                            shown < 0.9 ? "Copying files" : "Adding shortcuts");
                    }
                    Log(string.Format("app installer exit code {0}", p.ExitCode));
                    // Code 2 gets the files-in-use message, and any other non-zero code is shown
                    // as a number.
                    if (p.ExitCode != 0)
                        throw new SetupException(p.ExitCode == 2
                            ? "The old version's files were still in use. Close Multistream, and any other Multistream Setup window, then try again."
                            : string.Format("Windows stopped the install (code {0}). If Multistream is open, close it, then try again.", p.ExitCode));
                }

                // A zero exit code alone is not trusted. The exe has to be present in the folder.
                if (!File.Exists(Path.Combine(dir, ExeName)))
                    throw new SetupException("The install finished, but Multistream.exe isn't in the folder. Your antivirus may have moved it: check its quarantine, then try again.");

                report(0.96, "Finishing up");
                // A shortcut is removed only when it points into this folder, so one aimed at
                // another install stays. Shortcut errors are logged and never fail the install.
                if (!desktopShortcut && HasDesktopShortcut(dir))
                {
                    try { File.Delete(DesktopShortcut); } catch (Exception e) { Log("removing the desktop shortcut: " + e.Message); }
                }
                else if (desktopShortcut && !HasDesktopShortcut(dir))
                {
                    try { CreateDesktopShortcut(dir); } catch (Exception e) { Log("adding the desktop shortcut: " + e.Message); }
                }
                report(1, "Done");
                Log("installed");
            }
            finally { try { Directory.Delete(work, true); } catch { } }
        }

        public static void Launch(string dir)
        {
            // Has no catch, so start failures reach the caller.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, ExeName)) { UseShellExecute = true, WorkingDirectory = dir });
        }

        /// <summary>
        /// The path is appended to Site as it is, so it should begin with "/".
        /// </summary>
        public static void OpenSite(string path) { OpenUrl(Site + path); }
        public static void OpenUrl(string url)
        {
            // Failures to open a browser are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // Installs without a window: into the given folder, else the existing install's
        // folder, else the default one, keeping the shortcut as it was. Returns 0 on
        // success and 1 on failure.
        public static int InstallSilently(string dir)
        {
            try
            {
                var existing = FindExisting();
                // A folder passed in keeps its exact form, with surrounding quotes removed, and
                // does not go through InstallDirFor.
                string chosen = string.IsNullOrWhiteSpace(dir)
                    ? existing?.Dir ?? DefaultDir
                    : Path.GetFullPath(dir.Trim().Trim('"'));
                CloseRunningCopies(chosen);
                // A fresh install gets a shortcut. An update keeps one only if the old desktop
                // shortcut pointed into the old folder. Progress reports are thrown away.
                Install(chosen, existing == null || HasDesktopShortcut(existing.Dir), (f, s) => { });
                return 0;
            }
            catch (Exception e) { Log("silent install failed: " + e); return 1; }
        }

        // True when Windows' application control policy refused to start a program.
        public static bool BlockedByWindows(Exception e)
        {
            // Walks the whole InnerException chain and matches either of two native error codes or
            // the policy wording in the message.
            for (var c = e; c != null; c = c.InnerException)
                if (c is Win32Exception w && (w.NativeErrorCode == 4550 || w.NativeErrorCode == 4551
                    || w.Message.Contains("Application Control policy")))
                    return true;
            return false;
        }

        public static string Details(Exception e)
        {
            var r = new System.Text.StringBuilder();
            r.AppendLine((Obs ? "Multistream for OBS Setup " : "Multistream Setup ") + Version);
            r.AppendLine(string.Format("Windows {0}", Environment.OSVersion.Version));
            // Messages for the user are shown bare, while other exceptions include type and stack
            // trace. The last 20 log lines follow.
            r.AppendLine(e is SetupException ? e.Message : e.ToString());
            try
            {
                if (File.Exists(LogFile))
                {
                    var lines = File.ReadAllLines(LogFile);
                    r.AppendLine("--- log ---");
                    foreach (var l in lines.Skip(Math.Max(0, lines.Length - 20))) r.AppendLine(l);
                }
            }
            catch { }
            return r.ToString();
        }
    }

    // An install already on this PC: its folder and the version it says it is.
    public class Existing
    {
        /// <summary>
        /// FindExisting stores this without a trailing backslash.
        /// </summary>
        public string Dir { get; set; }
        /// <summary>
        /// May be null, which ModeFor handles as an unparsable version.
        /// </summary>
        public string Version { get; set; }
    }

    // A failure whose message is meant for the user.
    public class SetupException : Exception
    {
        /// <summary>
        /// Install and CheckFolder throw this for user-facing failures. Other exceptions pass
        /// through unchanged.
        /// </summary>
        public SetupException(string message) : base(message) { }
    }
}
