namespace DeskPet.Linux;

public static class AppConfig
{
    public const string releaseFeedURL = "https://downloads.lanrodex.example/updates/linux";
    /// <summary>
    /// Updates come from the release feed; both names hold one address.
    /// </summary>
    public const string updateFeedURL = releaseFeedURL;
}
