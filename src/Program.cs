using System;
using System.Linq;
using System.Windows;

namespace MultistreamSetup
{
    static class Program
    {
        // The silent path uses no window type, so it runs where the window can't.
        [STAThread]
        static int Main(string[] args)
        {
            Setup.TrimLog();
            if (args.Contains("/S"))
            {
                // As with other installers, /D= comes last and takes the rest of the line,
                // spaces and all.
                string dir = string.Join(" ", args.SkipWhile(a => !a.StartsWith("/D=")));
                return Setup.InstallSilently(dir.Length > 0 ? dir.Substring(3) : null);
            }
            int shot = Array.IndexOf(args, "--screenshot");
            if (shot >= 0 && shot + 2 < args.Length)
            {
                Screenshot(args[shot + 1], args[shot + 2]);
                return 0;
            }
            return ShowWindow();
        }

        static void Screenshot(string screen, string file) => new MainWindow().SaveScreenshot(screen, file);

        static int ShowWindow() => new Application().Run(new MainWindow());
    }
}
