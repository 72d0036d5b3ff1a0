namespace DeskPet.Linux;

public static class AppConfig
{
    public const string releaseFeedURL = "https://downloads.lanrodex.example/updates/linux";
    /// <summary>
    /// Updates come from the release feed; both names hold one address.
    /// </summary>
    public const string updateFeedURL = releaseFeedURL;
    /// <summary>
    /// Polar's API, whose customer-portal licence-key endpoints need no token in the program.
    /// DESKPET_LICENSE_API, when set, replaces it (the stand-in in stubs/).
    /// </summary>
    public const string licenseAPIURL = "https://api.polar.sh";
    /// <summary>
    /// The selling organization on Polar; every licence-key request names it beside the key.
    /// A made-up placeholder: replace it with the seller's organization id on Polar before release.
    /// </summary>
    public const string licenseOrganizationID = "3f6b8c1e-9a4d-4e27-b5c3-7d2e1f0a9b64";
}
