using System.Diagnostics;
using System.Text;
using Xunit;

namespace TellaLio.TrayApp.Tests;

/// <summary>
/// Each test runs the tray app in a child process under Mono, with stubs/ first on PATH (the
/// README's test command), and reads what the stand-ins print there.
/// </summary>
public sealed class TrayAppTests : IDisposable
{
    private const string Launcher = "TellaLio.Launcher.exe";
    private const string Runner = "TellaLio.Launcher.Tests.exe";
    private readonly List<Process> _started = new();

    private sealed class Child
    {
        private readonly StringBuilder _output = new();

        public Child(string exe, string args, bool declineElevation)
        {
            Process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {args}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // Without sc.exe on PATH, Process.Start throws as it does when the elevation prompt is declined.
            if (declineElevation)
                Process.StartInfo.EnvironmentVariables["PATH"] = "/usr/bin:/bin";
            // OutputDataReceived fires on a pool thread, so both writes and reads of the buffer
            // take the same lock. The final null Data at end of stream adds an empty line.
            Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.Start();
            // Reading must start after Start; an unread redirected pipe can fill and block the
            // child.
            Process.BeginOutputReadLine();
        }

        public Process Process { get; }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public bool Exited()
        {
            if (!Process.WaitForExit(10000))
                return false;
            // The timed wait does not wait for the asynchronous output handlers to finish; this
            // untimed call does, so Output holds every line once Exited returns true.
            Process.WaitForExit();
            return true;
        }
    }

    private Child Run(string exe, string args = "", bool declineElevation = false)
    {
        var child = new Child(exe, args, declineElevation);
        _started.Add(child.Process);
        return child;
    }

    private static Process[] Services() => Process.GetProcessesByName("TellaLio.6.Service");

    /// <summary>
    /// This polls every 100 ms and returns false after 10 s instead of throwing, so callers assert
    /// on the result.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > 10000)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    private static int StartService()
    {
        // Output is drained before waiting, so a full pipe cannot stall sc.exe.
        var sc = Process.Start(new ProcessStartInfo("sc.exe", "start TellaLio") { UseShellExecute = false, RedirectStandardOutput = true })!;
        sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        Assert.True(WaitFor(() => Services().Length == 1));
        // The pid lets tests match the "stopped TellaLio (pid N)" line and tell an old service
        // from a new one.
        return Services()[0].Id;
    }

    public void Dispose()
    {
        // Services started through sc.exe are not in _started, so they are killed by name here to
        // leave none running for the next test.
        foreach (var process in _started.Concat(Services()))
        {
            if (!process.HasExited)
                process.Kill();
        }
    }

    [Fact]
    public void Start_StartsTheServiceOnlyWhenNoneRuns()
    {
        var first = Run(Launcher);
        Assert.True(WaitFor(() => Services().Length == 1));
        Assert.Contains("started TellaLio", first.Output);
        first.Process.Kill();

        var service = Services()[0].Id;
        var second = Run(Launcher);
        // This gives the second launcher time to start a duplicate service or exit before the
        // checks run.
        Thread.Sleep(2000);
        Assert.False(second.Process.HasExited);
        Assert.DoesNotContain("sc.exe", second.Output);
        Assert.Equal(new[] { service }, Services().Select(p => p.Id));
    }

    [Fact]
    public void Watch_ServiceGoneAfterItWasSeen_StopsItAndExitsWithZero()
    {
        var app = Run(Launcher);
        Assert.True(WaitFor(() => Services().Length == 1));
        // The poller takes the service's absence as a stop only once it has seen the service.
        Thread.Sleep(2000);
        Services()[0].Kill();

        Assert.True(app.Exited());
        Assert.Equal(0, app.Process.ExitCode);
        // Only the last non-blank line counts; Last throws if there is no output.
        Assert.Contains("stop", app.Output.Split('\n').Last(line => line.Trim().Length > 0));
    }

    [Fact]
    public void DeclinedElevation_KeepsRunningAndStillExitsWhenTheServiceGoes()
    {
        var app = Run(Launcher, declineElevation: true);
        Thread.Sleep(2000);
        Assert.False(app.Process.HasExited);

        StartService();
        Thread.Sleep(2000);
        Services()[0].Kill();
        Assert.True(app.Exited());
        Assert.Equal(0, app.Process.ExitCode);
    }

    [Fact]
    public void AlreadyRunning_ShowRunningArgumentOrTellaLioProcess_EndsBeforeAnyServiceStarts()
    {
        var showRunning = Run(Runner, "showRunning");
        Assert.True(showRunning.Exited());
        Assert.Equal(0, showRunning.Process.ExitCode);

        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tellalio-tests")).FullName;
        var copy = Path.Combine(folder, "TellaLio");
        // A copy of sleep named TellaLio leaves a process by that name running for 60 seconds.
        File.Copy("/bin/sleep", copy, true);
        _started.Add(Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false })!);
        Assert.True(WaitFor(() => Process.GetProcessesByName("TellaLio").Length == 1));
        var second = Run(Runner);
        Assert.True(second.Exited());
        Assert.Equal(0, second.Process.ExitCode);

        Assert.Empty(Services());
        Assert.DoesNotContain("sc.exe", showRunning.Output + second.Output);
    }

    [Fact]
    public void Restart_StopsAndStartsANewServiceAndKeepsRunning()
    {
        var old = StartService();
        var app = Run(Runner, "click Restart");

        Assert.True(WaitFor(() => app.Output.Contains("started TellaLio")));
        Assert.Contains($"stopped TellaLio (pid {old})", app.Output);
        Thread.Sleep(1000);
        Assert.False(app.Process.HasExited);
        Assert.NotEqual(old, Assert.Single(Services()).Id);
    }

    [Fact]
    public void Shutdown_StopsTheServiceAndExitsWithZero()
    {
        var service = StartService();
        var app = Run(Runner, "click Shutdown");

        Assert.True(app.Exited());
        Assert.Equal(0, app.Process.ExitCode);
        Assert.Contains($"stopped TellaLio (pid {service})", app.Output);
        Assert.Empty(Services());
    }

    [Fact]
    public void Logs_AsksExplorerToOpenTheLogFolder()
    {
        var app = Run(Runner, "click Logs");

        Assert.True(WaitFor(() => app.Output.Contains("explorer.exe")));
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        Assert.Contains($"opening {common}/Example Vendor", app.Output);
        Assert.Contains("TellaLio_6", app.Output);
    }
}
