using System.Diagnostics;
using System.Runtime.CompilerServices;
using DeskPet.Linux;

namespace DeskPet.Tests;

/// A test's own buses (a session one and one that stands for the system bus) with the desktop's
/// stand-in on them. Session and DBus read the environment once per process, so the checks run in a
/// child run of the same test.
internal static class Desk
{
    static readonly string? child = Environment.GetEnvironmentVariable("DESKPET_TEST_CHILD");

    /// In the parent: runs the test in a child on fresh buses and returns true once it passed.
    public static bool run<T>(string session, string desktop, string stub = "", [CallerMemberName] string test = "")
    {
        string name = $"{typeof(T).FullName}.{test}";
        if (child == name) return false;
        using var home = new TempHome();
        var procs = new List<Process>();
        try
        {
            string bus() => start(procs, "dbus-daemon", ["--session", "--nofork", "--print-address"]).StandardOutput.ReadLine()!;
            var env = new Dictionary<string, string?> {
                ["DBUS_SESSION_BUS_ADDRESS"] = bus(), ["DBUS_SYSTEM_BUS_ADDRESS"] = bus(),
                ["DESKPET_STUB_LOG"] = Path.Combine(home.root, "calls"), ["DESKPET_TEST_CHILD"] = name,
                ["XDG_SESSION_TYPE"] = session, ["XDG_CURRENT_DESKTOP"] = desktop, ["WAYLAND_DISPLAY"] = null };
            home.apply(env);
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/desktop-services.py"))) dir = Path.GetDirectoryName(dir)!;
            start(procs, "/bin/sh", ["-c", $"exec /usr/bin/python3 '{dir}/stubs/desktop-services.py' {stub} >\"$DESKPET_STUB_LOG\""], env);
            Assert.True(waitFor(() => File.Exists(env["DESKPET_STUB_LOG"]) && File.ReadAllText(env["DESKPET_STUB_LOG"]!).StartsWith("ready")));
            var run = start(procs, "dotnet", [Path.Combine(AppContext.BaseDirectory, "DeskPet.Tests.dll"), "-method", name], env);
            var output = run.StandardOutput.ReadToEndAsync();
            Assert.True(run.WaitForExit(90_000), "child hung");
            Assert.True(run.ExitCode == 0 && output.Result.Contains("Failed: 0") && !output.Result.Contains("Total: 0"),
                output.Result);
            return true;
        }
        finally { foreach (var p in procs) { try { p.Kill(); p.WaitForExit(); } catch { } } }
    }

    static Process start(List<Process> procs, string file, string[] args, IDictionary<string, string?>? env = null)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        foreach (var (k, v) in env ?? new Dictionary<string, string?>())
            if (v == null) info.Environment.Remove(k); else info.Environment[k] = v;
        var p = Process.Start(info)!;
        procs.Add(p);
        return p;
    }

    /// The calls the stand-in has seen, one a line.
    public static string calls => File.ReadAllText(Environment.GetEnvironmentVariable("DESKPET_STUB_LOG")!);

    public static bool waitFor(Func<bool> done, double seconds = 10)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(50))
            if (DateTime.UtcNow > until) return false;
        return true;
    }

    public static bool gdbus(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("gdbus", ["call", "--timeout", "2", .. args])
            { RedirectStandardOutput = true })!;
        p.StandardOutput.ReadToEnd();
        return p.WaitForExit(5000) && p.ExitCode == 0;
    }

    /// A report as KWin's script sends it: one string (quoted, or gdbus reads "[5,6]" as an array).
    public static bool bridge(string member, string json) => gdbus("--session", "--dest", KWinBridge.serviceName,
        "--object-path", KWinBridge.objectPath, "--method", $"{KWinBridge.interfaceName}.{member}", $"'{json}'");
}
