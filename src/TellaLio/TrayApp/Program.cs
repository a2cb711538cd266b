using System.Diagnostics;

namespace TellaLio.TrayApp;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Either the "showRunning" argument or any running TellaLio process ends this instance
        // before a tray icon is created.
        if ((args != null && args.Contains<string>("showRunning")) || Process.GetProcessesByName("TellaLio").Length >= 1)
        {
            MessageBox.Show("TellaLio is already running!", "TellaLio", MessageBoxButtons.OK);
            Environment.Exit(0);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext());
    }
}
