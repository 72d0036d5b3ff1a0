namespace DeskPet.Tests;

/// A throwaway home: XDG config, data and runtime folders under one temporary directory.
public sealed class TempHome : IDisposable
{
    public readonly string root = Directory.CreateTempSubdirectory("deskpet-test-").FullName;
    public string config => Path.Combine(root, "config");
    public string data => Path.Combine(root, "data");
    public string runtime => Path.Combine(root, "run");

    public TempHome() { Directory.CreateDirectory(runtime); }

    public void apply(IDictionary<string, string?> env)
    {
        env["XDG_CONFIG_HOME"] = config;
        env["XDG_DATA_HOME"] = data;
        env["XDG_RUNTIME_DIR"] = runtime;
    }

    /// For code that runs in this process; AppPaths reads the variables on each use.
    public void applyToProcess()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch { } }
}
