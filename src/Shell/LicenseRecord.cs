namespace DeskPet.Shell;

public sealed class LicenseRecord
{
    public bool isDemo => throw new NotImplementedException();
    public string maskedKey => throw new NotImplementedException();
    public string instanceName => throw new NotImplementedException();
    public static LicenseRecord? fromJSON(string json) => throw new NotImplementedException();
    public string toJSON() => throw new NotImplementedException();
}
