using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace MultistreamSetup
{
    // Windows' folder dialog, owned by the setup window.
    public static class FolderPicker
    {
        class Owner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        // The folder picked, starting at seed, or null when cancelled.
        public static string Pick(Window owner, string seed)
        {
            using (var d = new FolderBrowserDialog { SelectedPath = seed ?? "", ShowNewFolderButton = true })
                return d.ShowDialog(new Owner { Handle = new WindowInteropHelper(owner).Handle }) == DialogResult.OK ? d.SelectedPath : null;
        }
    }
}
