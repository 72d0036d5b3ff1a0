namespace DeskPet.Shell;

/// Keeps the record for this process only: headless runs and tests.
public sealed class MemoryLicenseStorage : ILicenseStorage
{
    private LicenseRecord? record;
    public LicenseRecord? load() => record;
    public void save(LicenseRecord? record) => this.record = record;
}
