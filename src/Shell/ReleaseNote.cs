namespace DeskPet.Shell;

/// One version's release notes; each item may carry a clip that shows it.
public sealed record ReleaseNote(string version, string title, List<ReleaseNote.Item> items,
    string? footer = null, string? footerLink = null, string? footerLinkTitle = null)
{
    public sealed record Item(string emoji, string text, ClipKind? clip = null);
}
