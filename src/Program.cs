/*
 * Entry point: enables per-process DPI awareness on NT, and with two arguments it can render a
 * menu or game preview bitmap to a file and exit. Otherwise it runs the game form. Any exception
 * ends in an error message box.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ixvolin
{
    internal static class Program
    {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // This must run before any window is created so that forms are not bitmap-scaled
                // by the system.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // RenderPreview(false) renders the menu and RenderPreview(true) renders the game.
                // The bitmap is saved to args[1].
                if (args.Length == 2 && args[0] == "--render-menu") { using (GameForm f = new GameForm()) using (Bitmap b = f.RenderPreview(false)) b.Save(args[1]); return; }
                if (args.Length == 2 && args[0] == "--render-game") { using (GameForm f = new GameForm()) using (Bitmap b = f.RenderPreview(true)) b.Save(args[1]); return; }
                Application.Run(new GameForm());
            }
            catch (Exception)
            {
                MessageBox.Show("A játék váratlan hibába ütközött. Indítsd újra a Kontár Költöztetőket.", "Kontár Költöztetők", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
