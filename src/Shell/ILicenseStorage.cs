namespace DeskPet.Shell;

/// Where the licence record is kept between runs.
public interface ILicenseStorage
{
    LicenseRecord? load();
    void save(LicenseRecord? record);
}
