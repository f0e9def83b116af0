/*
 * Program entry: enables DPI awareness and visual styles, shows the registration dialog when no
 * valid code is stored, and opens the main window only if that dialog returns OK.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DicomTagTool
{
    internal static class Program
    {
        // Opt into system DPI awareness so the UI is crisp (not bitmap-stretched) at >=150% scaling.
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // A failure of the native call is ignored and the program starts without DPI
            // awareness.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!Lic.IsRegistered())
            {
                using (RegisterForm rf = new RegisterForm(Lic.MachineCode))
                {
                    // Cancelling or closing the dialog ends the process before the main form is
                    // created.
                    if (rf.ShowDialog() != DialogResult.OK) return;
                }
            }
            Application.Run(new MainForm());
        }
    }
}
