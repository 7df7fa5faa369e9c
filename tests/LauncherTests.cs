/*
 * Drives Launcher's private static flow by reflection, after the static constructor points the
 * registry, PATH and PYTHONPATH at copies of the stubs. xUnit builds a new instance for each test,
 * so the constructor clears the server field and the log, and Dispose kills whatever server
 * process the flow left running. Tests judge the outcome from that field, the log file and
 * Launcher's boolean helpers. The environment variables are process-wide, so a test that changes
 * one restores it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// Runs Launcher's own flow, as Main runs it, against the stand-ins in stubs/. The tray is left null,
// so the flow's dialogs return at once. One class: the cases share port 8080 and Launcher's statics.
public class LauncherTests : IDisposable
{
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Passing true makes a missing Launcher type fail class setup instead of yielding null.
    /// </summary>
    private static readonly Type Launcher = Type.GetType("Launcher, Launcher", true);
    private static readonly string DriverKey;

    static LauncherTests() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        string stubs = Path.Combine(dir, "stubs");
        // A fresh GUID-named directory per run lets the driver test rename keys without touching
        // the stub originals.
        string registry = Path.Combine(Path.GetTempPath(), "launcher-tests-registry-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(stubs, "registry", "LocalMachine");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            // Cutting the source prefix plus its separator keeps the relative path, so
            // source/system/x lands at registry/LocalMachine/system/x.
            string target = Path.Combine(registry, "LocalMachine", file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        DriverKey = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", "apple mobile device service");
        // Points Mono's file-backed registry at the copied tree, so Launcher's registry lookups
        // read these files.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        // Stubs go first, so their executables win over real ones of the same name.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PYTHONPATH", stubs);
    }

    public LauncherTests() {
        // Without this reset, a server from an earlier test could break the Assert.Null checks.
        Launcher.GetField("server", Flags).SetValue(null, null);
        File.Delete(LogPath);
    }

    public void Dispose() {
        Process server = Server;
        // A server left running would keep port 8080 bound for the next case.
        if (server != null && !server.HasExited) server.Kill();
    }

    private static object Call(string name) {
        return Launcher.GetMethod(name, Flags).Invoke(null, null);
    }

    private static Process Server {
        get { return (Process)Launcher.GetField("server", Flags).GetValue(null); }
    }

    private static string LogPath {
        get { return (string)Launcher.GetField("LogPath", Flags).GetValue(null); }
    }

    private static string Log() {
        return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
    }

    private static void StartFlow(string phone) {
        // Setting null removes the variable, which gives the ready phone used in the first test.
        Environment.SetEnvironmentVariable("STUB_IPHONE", phone);
        Call("StartFlow");
    }

    [Fact]
    public void ReadyPhoneGetsTheMirroringServerAndQuitEndsIt() {
        StartFlow(null);
        Process server = Server;
        Assert.NotNull(server);
        Assert.False(server.HasExited);
        using (var client = new WebClient()) {
            Assert.Contains("iPhone screen", client.DownloadString("http://127.0.0.1:8080/"));
        }

        Call("Shutdown");
        // The wait is bounded at five seconds, and PortOpen then confirms 8080 was released.
        Assert.True(server.WaitForExit(5000));
        Assert.False((bool)Call("PortOpen"));
    }

    [Fact]
    public void DeveloperModeOffAsksThePhoneToRevealTheSwitchAndStops() {
        StartFlow("developer-mode-off");
        Assert.Null(Server);
        string log = Log();
        Assert.Contains("Developer Mode switch is now shown", log);
        Assert.DoesNotContain("mount", log);
    }

    [Fact]
    public void UnpluggedPhoneStopsAtTheDeveloperModeStatus() {
        StartFlow("unplugged");
        Assert.Null(Server);
        // Single requires exactly one matching log line.
        Assert.Single(Log().Split('\n'), line => line.Contains("No device connected"));
    }

    [Fact]
    public void LockedPhoneStopsWhenTheImageCannotBeMounted() {
        StartFlow("locked");
        Assert.Null(Server);
    }

    [Fact]
    public void TakenPortStopsBeforeTheServerStarts() {
        // Holding 8080 on loopback makes the port look taken, and the finally block frees it for
        // later tests.
        var listener = new TcpListener(IPAddress.Loopback, 8080);
        listener.Start();
        try {
            StartFlow(null);
        } finally {
            listener.Stop();
        }
        Assert.Null(Server);
    }

    [Fact]
    public void PythonIsFoundOnlyWhereThePathHasIt() {
        string path = Environment.GetEnvironmentVariable("PATH");
        string empty = Path.Combine(Path.GetTempPath(), "launcher-tests-empty-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(empty);
        try {
            // An empty directory as the only PATH entry leaves no python to find. PATH is restored
            // before the positive check.
            Environment.SetEnvironmentVariable("PATH", empty);
            Assert.False((bool)Call("FindPython"));
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.True((bool)Call("FindPython"));
    }

    [Fact]
    public void DriverCountsAsInstalledOnlyWhileItsServiceKeyIsThere() {
        Assert.True((bool)Call("AppleDriverInstalled"));
        // Renaming the key's directory hides it from the registry copy, and the finally block
        // moves it back for later tests.
        Directory.Move(DriverKey, DriverKey + ".gone");
        try {
            Assert.False((bool)Call("AppleDriverInstalled"));
        } finally {
            Directory.Move(DriverKey + ".gone", DriverKey);
        }
    }
}
