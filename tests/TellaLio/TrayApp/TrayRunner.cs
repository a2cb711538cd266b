using System.Reflection;

namespace TellaLio.TrayApp.Tests;

/// <summary>
/// The child process of the tests. "click ITEM" builds a TrayContext as Program does and clicks
/// that item of its menu; other arguments go to Program.Main, and a message box that it shows is
/// closed after a second.
/// </summary>
static class TrayRunner
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "click")
        {
            var tray = new TrayContext();
            var icon = (NotifyIcon)typeof(TrayContext)
                .GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);
            icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == args[1]).PerformClick();
            Application.Run(tray);
            return;
        }

        var closer = new System.Windows.Forms.Timer { Interval = 1000 };
        closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Close();
        };
        closer.Start();
        typeof(TrayContext).Assembly.EntryPoint!.Invoke(null, new object[] { args });
    }
}
