namespace DeskPet.Shell;

public sealed class LicenseService
{
    public LicenseService(ILicenseStorage storage, string machineName) => throw new NotImplementedException();
    public string? revokedNote => throw new NotImplementedException();
    public event Action? stateChanged;
    public event Action? onChange;
    public bool busy => throw new NotImplementedException();
    public LicenseRecord? record => throw new NotImplementedException();
    public bool isActivated => throw new NotImplementedException();
    public string? message => throw new NotImplementedException();
    public bool isUnlocked => throw new NotImplementedException();
    public Task<bool> activate(string key) => throw new NotImplementedException();
    public Task deactivate() => throw new NotImplementedException();
    public void dropStaleDemo() => throw new NotImplementedException();
    public void revalidateIfDue() => throw new NotImplementedException();
}
