/*
 * Runs the installer's single window through five pages: welcome, waiting for a running copy to
 * close, installing, done and error. At start it looks for an existing install (in plugin mode
 * also portable OBS copies), picks the install mode from it and rewords the welcome page to match;
 * Back repeats that search. Install checks the folder, sends the user to the waiting page while a
 * copy is running, then runs the work on a background thread and feeds progress back through the
 * dispatcher. The installing flag is shared by every handler, so nothing can close the window or
 * start a second install part-way through. SaveScreenshot drives the same pages off-screen and
 * renders one to a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
namespace MultistreamSetup
{
	/// <summary>
	/// The installer's only window. Installs or updates Multistream (its own folder),
	/// or adds it to OBS as a plugin.
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Read once; it chooses between plugin mode and app mode in every method below.
		/// </summary>
		readonly bool obs = Setup.Obs;
		/// <summary>
		/// The install found on this PC, or null when there is none; the mode and the welcome text
		/// are worked out from it.
		/// </summary>
		Existing existing;
		// The OBS copies on this PC. Each one gets the plugin on Install, so they are
		// found and counted before anything is asked of the user.
		List<ObsCopy> copies = new List<ObsCopy>();
		/// <summary>
		/// Set by Prepare from existing, and read again by RunInstall for the page titles.
		/// </summary>
		Setup.Mode mode;
		/// <summary>
		/// The target folder. In plugin mode it is always the plugin folder. In app mode the user
		/// can change it, but only on a fresh install.
		/// </summary>
		string dir;
		/// <summary>
		/// True from the start of RunInstall until its finally block. While set, Escape, the close
		/// button and window closing are all refused, and the OBS watch won't start a second
		/// install.
		/// </summary>
		bool installing;
		/// <summary>
		/// Kept for Copy details; Open_Click also sets it when launching fails.
		/// </summary>
		Exception lastError;
		/// <summary>
		/// The page now shown. MainButton, CloseObs and the watch timer use it to tell whether the
		/// user is still where they expect.
		/// </summary>
		FrameworkElement page;
		bool shooting;                 // the screenshot tool is driving the window
		string obsExe;                 // obs64.exe, if this PC has OBS
		DispatcherTimer obsWatch;      // waits for OBS to close before continuing
		bool offerPlugin;              // show the optional "also add it to OBS" row

		const string ObsDoneText = "Open OBS: the Multistream dock and the Vertical docks show up on their " +
			"own. Closed one? It's under Docks, at the top of OBS.";

		public MainWindow()
		{
			InitializeComponent();
			if (obs) Title = "Multistream for OBS Setup";
			if (obs) copies = ObsSetup.FindCopies();
			// In plugin mode the existing record comes from ObsSetup.Oldest, given the installed
			// plugin and the portable copies, so the mode is worked out from that choice.
			existing = obs ? ObsSetup.Oldest(ObsSetup.FindExisting(), copies) : Setup.FindExisting();
			// The conditional binds looser than ??, so in app mode this is the existing install's
			// folder, or the default folder when nothing was found.
			dir = obs ? ObsSetup.PluginDir : existing?.Dir ?? Setup.DefaultDir;
			// Prepare needs existing and dir in place before it runs.
			Prepare();
			ShowPage(PageWelcome, animate: false);
			PreviewKeyDown += OnKey;
			// A cancelled close leaves the window open; the finally block in RunInstall clears the
			// flag again.
			Closing += (s, e) =>
			{
				// Don't let an install end half-way because it was closed.
				if (installing) e.Cancel = true;
			};
			// Stops the watch timer, so a tick can't start an install after the window is gone.
			Closed += (s, e) => { if (obsWatch != null) obsWatch.Stop(); };
		}

		// Tell the user what this window is doing for them.
		void Prepare()
		{
			var version = Setup.Version;
			// Fresh, Update, Same or Older. The switch below sets the text for each one.
			mode = Setup.ModeFor(existing);

			VersionChip.Text = Setup.HasPayload ? "Version " + version : "Test build";
			var size = Setup.SizeText(Setup.InstalledBytes);
			// An empty size text hides the whole chip rather than showing a bare " on disk".
			SizeChip.Text = size.Length > 0 ? size + " on disk" : "";
			SizeChipBox.Visibility = size.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

			var have = existing?.Version ?? "(unknown)";
			switch (mode)
			{
				case Setup.Mode.Fresh:
					WelcomeTitle.Text = "Install Multistream";
					WelcomeSub.Text = "Chat, alerts and overlays for all your platforms, and one stream from OBS to all of them.";
					InstallLabel.Text = "Install"; break;
				case Setup.Mode.Update:
					WelcomeTitle.Text = "Update Multistream";
					WelcomeSub.Text = $"You have version {have}. Updating to {version} keeps your " +
						"settings, accounts and overlays.";
					InstallLabel.Text = "Update"; break;
				case Setup.Mode.Same:
					WelcomeTitle.Text = "Reinstall Multistream";
					WelcomeSub.Text = $"Version {version} is already installed. Reinstalling keeps your settings, " +
						"accounts and overlays.";
					InstallLabel.Text = "Reinstall"; break;
				case Setup.Mode.Older:
					WelcomeTitle.Text = $"Go back to version {version}?";
					WelcomeSub.Text = $"You have version {have}, which is newer than this installer. " +
						$"Installing {version} keeps your settings, but the app will update itself again.";
					InstallLabel.Text = "Install " + version; break;
			}

			if (obs)
				PrepareObs(have);
			else
				PreparePlugin();
			AutomationProperties.SetName(InstallBtn, InstallLabel.Text);
			// The folder can only be changed on a fresh app install. An update stays in the folder
			// it already has.
			ChangeBtn.Visibility = existing == null && !obs ? Visibility.Visible : Visibility.Collapsed;
			// The switch starts out matching whether the current install already has a desktop
			// shortcut.
			if (existing != null && !obs) DesktopSwitch.IsChecked = Setup.HasDesktopShortcut(existing.Dir);
			DirText.Text = dir;
			RunningSub.Text = obs
				? "OBS is open, and the plugin can only go in while it's closed. If you're live, end your stream first. " +
				  "Setup carries on by itself as soon as OBS closes."
				: "Multistream is open, and it has to close first. If you're live, finish your stream before you continue.";
			// Clearing first brings the terms line back, in case a warning from an earlier pass is
			// still showing.
			Warn(null);
			if (obs && obsExe != null && ObsSetup.ObsTooOld(ObsSetup.ObsVersion(obsExe)))
				Warn("The plugin needs OBS 31.1 or newer. Update OBS (Help, then Check " +
					"For Updates), then install this.");
		}

		// The optional extra in the app build: also add the plugin to OBS. It only
		// appears when there's an OBS here, new enough, that doesn't have the plugin yet.
		void PreparePlugin()
		{
			var exe = ObsSetup.ObsExe();
			// && binds tighter than ||, so the command-line flag shows the row whatever the OBS
			// checks say.
			offerPlugin = exe != null && ObsSetup.FindExisting() == null && !ObsSetup.ObsTooOld(ObsSetup.ObsVersion(exe))
				|| Environment.GetCommandLineArgs().Contains("--offer-plugin");
			PluginRow.Visibility = offerPlugin ? Visibility.Visible : Visibility.Collapsed;
			if (offerPlugin)
			{
				// An extra row: the window needs the room and the clip to show it.
				Height = 542;
				// The window and its clip grow together. If only the height changed, the extra row
				// would still be cut off.
				RootClip.Rect = new Rect(0, 0, 604, 506);
			}
		}

		// The same setup window, reworded for OBS: the plugin can only go in while
		// OBS is shut.
		void PrepareObs(string have)
		{
			var version = Setup.Version;
			HeaderChip.Text = "for OBS";
			switch (mode)
			{
				case Setup.Mode.Fresh:
					WelcomeTitle.Text = "Add Multistream to OBS";
					WelcomeSub.Text = "A dock in OBS that checks everything before you go live, then goes live on all " +
						"your platforms with one button. Plus vertical scenes for TikTok and Shorts."; break;
				case Setup.Mode.Update:
					WelcomeTitle.Text = "Update Multistream for OBS";
					WelcomeSub.Text = $"You have version {have}. Updating to {version} keeps your docks, vertical scenes and settings."; break;
				case Setup.Mode.Same:
					WelcomeTitle.Text = "Reinstall Multistream for OBS";
					WelcomeSub.Text = $"Version {version} is already in OBS. Reinstalling keeps your docks, vertical scenes and settings."; break;
				case Setup.Mode.Older:
					// In this case no title is set here, so the "Go back to version" title set by
					// Prepare stays.
					WelcomeSub.Text = $"You have version {have}, which is newer than this installer. Installing {version} keeps your vertical scenes and settings."; break;
			}
			SizeChip.Text = "OBS 31.1 or newer";
			SizeChipBox.Visibility = Visibility.Visible;
			DirLabel.Text = "Goes into OBS";
			// No desktop shortcut for a plugin.
			ShortcutRow.Visibility = Visibility.Collapsed;
			// Say whether OBS was found.
			ObsRow.Visibility = Visibility.Visible;
			var exe = ObsSetup.ObsExe();
			// An open portable copy counts first; with no installed OBS, the first
			// portable one found.
			var main = copies.FirstOrDefault(c => c.Open) ?? (exe == null ? copies.FirstOrDefault() : null);
			obsExe = main?.Exe ?? exe;
			var v = obsExe == null ? null : ObsSetup.ObsVersion(obsExe);
			// Example: one copy plus installed OBS gives ", and portable OBS in <root>". Two
			// copies and no installed OBS gives ": 2 portable OBS folders". No copies gives
			// nothing.
			var more = copies.Count == 0 ? "" : (exe != null ? ", and " : ": ") + (copies.Count == 1
				? "portable OBS in " + copies[0].Root
				: $"{copies.Count} portable OBS folders");
			ObsRowText.Text = obsExe == null ? "Not found on this PC. Install OBS first, then this."
				: ObsSetup.ObsTooOld(v) ? $"Version {v.Major}.{v.Minor} found: it needs 31.1 or newer"
				: (v != null && v.Major > 0 ? $"Version {v.Major}.{v.Minor}.{v.Build} found" : "Found") + more;
			ObsRowText.ToolTip = copies.Count == 0 ? null
				: "The plugin also goes into:\n" + string.Join("\n", copies.Select(c => c.Root + (c.HasPlugin ? " (has " + c.Version + ")" : "")));
			GetObsBtn.Visibility = obsExe == null ? Visibility.Visible : Visibility.Collapsed;
			RunningTitle.Text = "Close OBS first";
			WaitingLine.Visibility = Visibility.Visible;
			CloseAppLabel.Text = "Close OBS for me";
			AutomationProperties.SetName(CloseAppBtn, "Close OBS for me");
			InstallSub.Text = "This takes a few seconds. Windows asks for permission first: click Yes.";
			OpenLabel.Text = "Open OBS";
			AutomationProperties.SetName(OpenBtn, "Open OBS");
		}

		// ------------------------------------------------------------- pages

		void ShowPage(FrameworkElement next, bool animate = true)
		{
			// The watch runs only while the waiting page is up. Moving to any other page stops it.
			if (obs) WatchObs(next == PageRunning);
			foreach (var p in new FrameworkElement[] { PageWelcome, PageRunning, PageInstalling, PageDone, PageError })
				p.Visibility = p == next ? Visibility.Visible : Visibility.Collapsed;
			page = next;
			// Deferred to Input priority, so focus is set after the visibility change has gone
			// through. The installing and error pages have no main button, so nothing gets focus
			// there.
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				// Focus the button so Space/Enter work and it gets its focus ring.
				// Skipped while shooting.
				if (!shooting) MainButton()?.Focus();
			}));
			// The first page and screenshots appear at once. Only later page changes fade in.
			if (!animate) return;

			// A small fade + rise on the new page, nothing flashy.
			var shift = new TranslateTransform(0, 10);
			next.RenderTransform = shift;
			var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
			next.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
			shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
		}

		Button MainButton() => page == PageWelcome ? InstallBtn :
			page == PageRunning ? CloseAppBtn : page == PageDone ? OpenBtn : null;

		// ------------------------------------------------------------ events

		void OnKey(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape && !installing) { Close(); e.Handled = true; }
		}

		void SetProgress(double f, string status, bool animate)
		{
			// Clamped to 0..1. Example: with a 524-wide track, 0.5 gives "50%" and a fill of (524
			// - 2) × 0.5 = 261.
			f = Math.Max(0, Math.Min(1, f));
			StatusText.Text = status;
			PercentText.Text = $"{Math.Round(f * 100)}%";
			// Before layout has measured the track its ActualWidth is 0, so 524 is used instead.
			var full = Math.Max(0, (TrackBorder.ActualWidth > 0 ? TrackBorder.ActualWidth : 524) - 2);
			var target = full * f;
			if (animate)
				Fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(220)));
			else
			{
				// A running animation would hold Width at its own value. Removing it lets the
				// direct assignment show.
				Fill.BeginAnimation(FrameworkElement.WidthProperty, null);
				Fill.Width = target;
			}
			Taskbar.ProgressState = TaskbarItemProgressState.Normal;
			Taskbar.ProgressValue = f;
		}

		void Warn(string text)
		{
			// Null or empty hides the warning box and shows the terms line in its place. The two
			// never show together.
			var show = !string.IsNullOrEmpty(text);
			WelcomeWarn.Text = text ?? "";
			WelcomeWarnBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			TermsLine.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
		}

		async void Install_Click(object sender, RoutedEventArgs e)
		{
			// Plugin mode skips the folder check, since its folder is fixed.
			Warn(null);
			// Check the folder before anything else.
			if (!obs)
			try
			{
				Setup.CheckFolder(dir);
			}
			catch (SetupException ex)
			{
				Warn(ex.Message);
				return;
			}

			// A live copy has open files, so the install can't replace them. Ask the
			// user to close it first; the install continues from there.
			if (obs ? ObsSetup.RunningObs().Length > 0 : Setup.RunningCopies(dir).Count > 0) { ShowPage(PageRunning); return; }

			await RunInstall();
		}

		async Task RunInstall()
		{
			installing = true;
			CloseBtn.IsEnabled = false;
			// Plugin mode has its own title only for Update. Every other mode there reads "Adding
			// Multistream to OBS".
			InstallTitle.Text = obs ? (mode == Setup.Mode.Update ? "Updating the plugin" : "Adding Multistream to OBS")
				: mode == Setup.Mode.Update ? "Updating Multistream" :
				mode == Setup.Mode.Same ? "Reinstalling Multistream" : "Installing Multistream";
			InstallWhere.Text = obs && copies.Count > 0 ? "Into " + dir + ", and portable OBS" : "Into " + dir;
			ShowPage(PageInstalling);
			SetProgress(0, "Getting ready", animate: false);
			var desktop = DesktopSwitch.IsChecked == true;
			// The OBS extra only runs in app mode, and only when the row was offered and its
			// switch is on.
			var plugin = !obs && offerPlugin && PluginSwitch.IsChecked == true;
			if (plugin)
				InstallSub.Text = "This takes about a minute. Windows asks once for permission to add the " +
					"plugin to OBS: click Yes.";
			string pluginError = null;
			// Taken into locals before Task.Run, so a later change to dir or copies doesn't reach
			// the work already running.
			var folder = dir;
			var into = copies;
			try
			{
				await Task.Run(() =>
				{
					// Progress comes back on the worker thread, so each update is posted to the
					// dispatcher before it touches the window.
					if (obs) { ObsSetup.Install((f, s) => Dispatcher.BeginInvoke(new Action(() => SetProgress(f, s, animate: true))), into); return; }
					Setup.Install(folder, desktop, (f, s) =>
					    Dispatcher.BeginInvoke(new Action(() => SetProgress(plugin ? f * 0.85 : f, s, animate: true))));
				});
				if (plugin)
				{
					SetProgress(0.88, "Adding Multistream to OBS", animate: true);
					try
					{
						await Task.Run(() => ObsSetup.AddFromApp());
					}
					catch (Exception ex) { Setup.Log("adding the plugin: " + ex); pluginError = ex is SetupException ? ex.Message : "The plugin didn't go in. The app's setup adds it in one click."; }
				}
				SetProgress(1, "Done", animate: true);
				// Gives the full bar a moment on screen before the done page replaces it.
				await Task.Delay(400);
				if (obs)
				{
					DoneTitle.Text = mode == Setup.Mode.Update ? "The plugin is updated" : "Multistream is in OBS";
					DoneSub.Text = ObsDoneText;
					// With no OBS executable found, there is nothing to open, so the button is
					// hidden.
					OpenBtn.Visibility = obsExe != null ? Visibility.Visible : Visibility.Collapsed;
				}
				else
				{
					DoneTitle.Text = mode == Setup.Mode.Update ? "Multistream is updated" : mode == Setup.Mode.Same ? "Multistream is reinstalled" : "Multistream is ready";
					DoneSub.Text = (desktop ? "You'll find it in the Start menu and on your desktop. "
						: "You'll find it in the Start menu. ")
						+ "When it opens, it walks you through connecting your platforms."
						+ (plugin && pluginError == null ? " Multistream is in OBS too: open OBS once to sign in." : "")
						+ (pluginError != null ? " " + pluginError : "");
				}
				Taskbar.ProgressState = TaskbarItemProgressState.None;
				ShowPage(PageDone);
				var pop = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
				DoneScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
				DoneScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
			}
			catch (Exception ex)
			{
				Setup.Log("install failed: " + ex);
				lastError = ex;
				// Setup errors show their own message. A Smart App Control block gets its own
				// explanation. Anything else is prefixed with its raw message.
				ErrorText.Text = ex is SetupException ? ex.Message
					: Setup.BlockedByWindows(ex) ? "Windows' Smart App Control blocked part of Multistream, because this " +
						"version isn't signed yet. A signed version is on the way: download Multistream again in a few days."
					: "Something unexpected went wrong: " + ex.Message;
				Taskbar.ProgressState = TaskbarItemProgressState.Error;
				ShowPage(PageError);
			}
			finally
			{
				installing = false;
				CloseBtn.IsEnabled = true;
			}
		}

		async void CloseApp_Click(object sender, RoutedEventArgs e)
		{
			// In plugin mode, closing is handed to CloseObs, and the watch starts the install.
			if (obs) { CloseObs(); return; }
			CloseAppBtn.IsEnabled = false;
			CloseAppLabel.Text = "Closing Multistream…";
			var folder = dir;
			await Task.Run(() => Setup.CloseRunningCopies(folder));
			CloseAppBtn.IsEnabled = true;
			CloseAppLabel.Text = "Close it and continue";
			// Checked again, because asking the copies to close doesn't prove they did. The
			// install only starts once none are left.
			if (Setup.RunningCopies(dir).Count > 0)
			{
				RunningSub.Text = "Multistream didn't close. Close all its windows (its chat and VR overlay windows too), " +
					"or end it in Task Manager, then click the button again.";
				return;
			}
			await RunInstall();
		}

		void Change_Click(object sender, RoutedEventArgs e)
		{
			// Start where they are now, so a click moves them on rather than back,
			// and pass it through the same name rule before writing it down.
			var seed = Directory.Exists(dir) ? dir : Path.GetDirectoryName(dir);
			var path = FolderPicker.Pick(this, seed);
			if (string.IsNullOrEmpty(path)) return;
			// Any failure here gets the same plain warning, and dir keeps its old value.
			try { dir = Setup.InstallDirFor(path); }
			catch { Warn("That isn't a folder Windows can use. Pick another one."); return; }
			DirText.Text = dir;
			// The new folder is checked at once, so a problem shows before Install is clicked.
			try { Setup.CheckFolder(dir); Warn(null); }
			catch (SetupException ex) { Warn(ex.Message); }
		}

		// Ask OBS to close; the watch carries on by itself once it's gone. If it's
		// still open after a while, say what may be holding it up.
		async void CloseObs()
		{
			CloseAppBtn.IsEnabled = false;
			CloseAppLabel.Text = "Closing OBS…";
			ObsSetup.AskObsToClose();
			// If OBS closes within these 8 seconds, the watch has already moved on. The check
			// below then leaves the page alone.
			await Task.Delay(8000);
			if (page != PageRunning || installing) return;
			CloseAppBtn.IsEnabled = true;
			CloseAppLabel.Text = "Close OBS for me";
			RunningSub.Text = "OBS is still open. If it asked whether to stop streaming or recording, answer it in " +
				"OBS. Or close OBS yourself: Setup carries on by itself.";
		}

		// Waits for OBS to close, so the user doesn't have to come back and click.
		void WatchObs(bool on)
		{
			// Turning off also removes the pulsing dot animation.
			if (!on) { if (obsWatch != null) obsWatch.Stop(); WaitingDot.BeginAnimation(OpacityProperty, null); return; }
			WaitingText.Text = "Waiting for OBS to close";
			// While shooting, no animation and no timer are started, so a screenshot can't set off
			// an install.
			if (shooting) return;
			WaitingDot.BeginAnimation(OpacityProperty,
				new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(800)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
			// Made once and then restarted. Adding the tick handler on every visit would run it
			// more than once per tick.
			if (obsWatch == null)
			{
				obsWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
				obsWatch.Tick += async (s, e) =>
				{
					// Only acts while the user is still on the waiting page, no install is running
					// and no OBS process is left.
					if (page != PageRunning || installing || ObsSetup.RunningObs().Length > 0) return;
					obsWatch.Stop();
					WaitingDot.BeginAnimation(OpacityProperty, null);
					WaitingDot.Fill = (Brush)FindResource("Success");
					WaitingText.Text = "OBS closed. Carrying on";
					await Task.Delay(600);
					WaitingDot.Fill = (Brush)FindResource("AccentBright");
					// Checked again after the pause, because the user may have left the page or
					// started the install in the meantime.
					if (page == PageRunning && !installing) await RunInstall();
				};
			}
			obsWatch.Start();
		}

		void GetObs_Click(object sender, RoutedEventArgs e) => Setup.OpenUrl("https://obsproject.com/download");

		void Open_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The window closes only once OBS or the app has been launched. A failure falls
				// through to the error page instead.
				if (obs) { ObsSetup.OpenObs(obsExe); Close(); return; }
				Setup.Launch(dir);
				Close();
			}
			catch (Exception ex)
			{
				Setup.Log("opening: " + ex);
				// Wrapped as a SetupException so Copy details has a message to work with, even
				// though the install itself worked.
				lastError = new SetupException(obs
					? "The plugin is in OBS, but Windows wouldn't open OBS (" + ex.Message + "). Open OBS from the Start menu."
					: "Multistream is installed, but Windows wouldn't open it (" + ex.Message + "). Open it from the Start menu.");
				ErrorText.Text = lastError.Message;
				ShowPage(PageError);
			}
		}

		async void Copy_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// With no error recorded, a placeholder exception is passed, so there is always
				// something to copy.
				Clipboard.SetText(Setup.Details(lastError ?? new Exception("(no error)")));
				CopyLabel.Text = "Copied";
			}
			catch { CopyLabel.Text = "Couldn't copy"; }
			// The label goes back to "Copy details" after two seconds, whether the copy worked or
			// not.
			await Task.Delay(2000);
			CopyLabel.Text = "Copy details";
		}

		void Back_Click(object sender, RoutedEventArgs e)
		{
			Taskbar.ProgressState = TaskbarItemProgressState.None;
			// Search once more before offering to install again, keeping the copies
			// found before.
			if (obs) { var again = ObsSetup.FindCopies(); again.AddRange(copies.Where(c => !again.Any(a => string.Equals(a.Root, c.Root, StringComparison.OrdinalIgnoreCase)))); copies = again; }
			existing = obs ? ObsSetup.Oldest(ObsSetup.FindExisting(), copies) : Setup.FindExisting();
			// In app mode the folder follows a found install. With none found, the user's own
			// choice is kept.
			if (existing != null && !obs) dir = existing.Dir;
			Prepare();
			ShowPage(PageWelcome);
		}

		void Terms_Click(object sender, RoutedEventArgs e) => Setup.OpenSite("/terms");
		void Help_Click(object sender, RoutedEventArgs e) => Setup.OpenSite("/contact");
		void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
		void Close_Click(object sender, RoutedEventArgs e) { if (!installing) Close(); }

		void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove only works while the left button is held. Any exception it throws is
			// ignored, so a drag can't crash the window.
			if (e.ButtonState == MouseButtonState.Pressed)
				try { DragMove(); }
				catch { }
		}

		public void SaveScreenshot(string screen, string file)
		{
			shooting = true;
			// For the website: a fresh install into a generic folder, without the chips.
			if (screen.StartsWith("site-")) { screen = screen.Substring(5); existing = null; copies = new List<ObsCopy>(); if (!obs) dir = @"C:\Users\you\AppData\Local\Programs\Multistream"; Prepare(); ((FrameworkElement)VersionChip.Parent).Visibility = Visibility.Collapsed; SizeChipBox.Visibility = Visibility.Collapsed; ShowPage(PageWelcome, false); }
			switch (screen)
			{
				case "update":
					// The existing record is replaced so Prepare writes the Update wording.
					existing = new Existing { Dir = obs ? ObsSetup.PluginDir : Setup.DefaultDir, Version = "0.0.9" };
					Prepare(); ShowPage(PageWelcome, false); break;
				case "warn":
					Warn("Multistream needs about 950 MB on C:, and only 410 MB is free. Free up some space, or pick another drive.");
					break;
				case "running":
					ShowPage(PageRunning, false); break;
				case "installing":
					if (obs) InstallTitle.Text = "Adding Multistream to OBS";
					InstallWhere.Text = "Into " + dir; ShowPage(PageInstalling, false); break;
				case "done":
					if (obs) DoneTitle.Text = "Multistream is in OBS";
					DoneSub.Text = obs ? ObsDoneText : "You'll find it in the Start menu and on your desktop. When it opens, it walks you through connecting your platforms.";
					ShowPage(PageDone, false); break;
				case "error":
					ErrorText.Text = obs ? "Windows asked for permission to add the plugin to OBS, and it wasn't given. Try again, and click Yes when Windows asks."
						: "The old version's files were still in use. Close Multistream, and any other Multistream Setup window, then try again.";
					ShowPage(PageError, false); break;
			}
			ShowActivated = false;                  // don't steal focus while shooting
			WindowStartupLocation = WindowStartupLocation.Manual;
			// Far off-screen but still shown, so WPF lays it out and renders it.
			Left = -20000; Top = -20000;            // off-screen, but still rendered
			Show();
			UpdateLayout();
			// Set after UpdateLayout, so the track has a measured width for the fill.
			if (screen == "installing") SetProgress(0.62, obs ? "Adding the plugin to OBS" : "Copying files", animate: false);
			// Waits until the dispatcher is idle, so pending layout and render work finishes
			// before the capture.
			Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));

			// Twice the window size at 192 DPI, which is double the 96 DPI default, for a sharper
			// image.
			var bmp = new RenderTargetBitmap((int)(ActualWidth * 2), (int)(ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
			bmp.Render(Root);
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(bmp));
			using (var fs = File.Create(file)) enc.Save(fs);
			// The window exists only to be captured, so it closes once the PNG is saved.
			Close();
		}
	}
}
