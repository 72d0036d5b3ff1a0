using DeskPet.Shell;

namespace DeskPet.Linux;

public static class Licensing
{
    /// Internal so that a test can stand in a service over a storage it filled itself.
    internal static LicenseService? instance;
    /// <summary>
    /// Created on first use. Headless or non-Linux runs keep the cache only in memory.
    /// </summary>
    public static LicenseService shared => instance ??= new LicenseService(
        App.headless || !OperatingSystem.IsLinux()
            ? new MemoryLicenseStorage()
            : new FileLicenseStorage(Path.Combine(AppPaths.dataFolder, "license.dat")),
        Environment.MachineName);
}
