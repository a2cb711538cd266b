using System.ComponentModel;
using System.Diagnostics;

namespace TellaLio.TrayApp;

public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;

    private volatile bool _restarting;
    private volatile bool _startingHost;


    public TrayContext()
    {
        Application.ApplicationExit += (_, _) => Close();

        // The service is started only when no TellaLio.6.Service process exists; a service
        // that is already running is used as is.
        if (Process.GetProcessesByName("TellaLio.6.Service").Length == 0)
            StartTellaLio();

        _trayIcon = new NotifyIcon()
        {
            Text = "TellaLio",
            Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "ldicon_green.ico")),
            ContextMenuStrip = new ContextMenuStrip
            {
                Items =
                {
                    new ToolStripMenuItem("Portal", null, OpenPortal),
                    new ToolStripMenuItem("Logs", null, OpenLogs),
                    new ToolStripMenuItem("Restart", null, Restart),
                    new ToolStripMenuItem("Shutdown", null, Shutdown)
                }
            },
            Visible = true
        };
        // Polling runs on a pool thread so the Windows Forms message loop stays free for the menu.
        Task.Run(PollHost);
        _trayIcon.ShowBalloonTip(2000, "TellaLio", "TellaLio is running",
            ToolTipIcon.Info);
    }

    private void PollHost()
    {
        while (true)
        {
            // During a restart the service is briefly absent, so polling pauses to keep that gap
            // from triggering Close.
            if (_restarting)
            {
                Thread.Sleep(100);
                continue;
            }

            Thread.Sleep(100);

            Process[] veldelixServiceProcesses = Process.GetProcessesByName("TellaLio.6.Service");

            // After a start request the process may take a while to appear, so its absence is not
            // taken as a stop until it has been seen once.
            if (_startingHost)
            {
                if (veldelixServiceProcesses.Length != 0)
                    _startingHost = false;
            }
            else if (veldelixServiceProcesses.Length == 0)
            {
                // When the service disappears, the tray app stops it and exits.
                Close();
            }
        }
    }

    private void Close()
    {
        _trayIcon.ShowBalloonTip(2000, "TellaLio", "TellaLio is shutting down...",
            ToolTipIcon.Info);
        KillTellaLio();
        _trayIcon.Visible = false;
        // Environment.Exit ends the whole process from any thread, including the polling thread.
        Environment.Exit(0);
    }

    private static void OpenPortal(object? sender, EventArgs args)
    {
        Process.Start(new ProcessStartInfo("https://m.veldelix.example/portal")
        {
            UseShellExecute = true
        });
    }

    private static void OpenLogs(object? sender, EventArgs args)
    {
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Example Vendor\TellaLio_6");
        Process.Start(new ProcessStartInfo("explorer.exe", logPath));
    }

    private void Shutdown(object? sender, EventArgs args)
    {
        _trayIcon.ShowBalloonTip(2000, "TellaLio", "TellaLio is shutting down...",
            ToolTipIcon.Info);
        Close();
    }

    private static Process? KillTellaLio()
    {
        // sc.exe needs elevation; the "runas" verb with shell execute brings up the elevation
        // prompt. When it is declined, Process.Start throws and the service is left as it is.
        try
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "stop TellaLio",
                Verb = "runas",
                UseShellExecute = true
            });
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    private void StartTellaLio()
    {
        // This flag is set before sc.exe is launched, so the poller never sees the missing process
        // without it.
        _startingHost = true;

        // When the elevation prompt is declined, Process.Start throws and no service is started.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "start TellaLio",
                Verb = "runas",
                UseShellExecute = true
            });
        }
        catch (Win32Exception)
        {
        }
    }

    private void Restart(object? sender, EventArgs args)
    {
        _trayIcon.ShowBalloonTip(2000, "TellaLio", "TellaLio is restarting...",
            ToolTipIcon.Info);
        _restarting = true;
        var stop = KillTellaLio();
        Thread.Sleep(1000);
        // sc.exe returns once the stop is requested, so the old service is waited for; else the
        // poller takes it for the new one and closes the app when it ends.
        stop?.WaitForExit();
        if (stop?.ExitCode == 0)
            while (Process.GetProcessesByName("TellaLio.6.Service").Length != 0)
                Thread.Sleep(100);
        StartTellaLio();
        Thread.Sleep(500);
        _restarting = false;
        
    }

}
