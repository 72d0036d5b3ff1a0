/*
 * Checks the release notes: the About path opens a window titled with this version, the notes show
 * only after a real upgrade, and the clip reel advances with time, loops, and jumps when a row is
 * clicked. The reel test stops time through frozenAt, which a click clears.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using DeskPet.Shell;

namespace DeskPet.Tests;

public class WhatsNewTests
{
    [AvaloniaFact]
    public void aboutOpensThisVersionsNotes()
    {
        var app = (App)Application.Current!;
        app.showWhatsNew();
        // The window is only reachable through the App's private whatsNewWindow field.
        var window = (Window)typeof(App).GetField("whatsNewWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == $"What's new in Deskfloof {AppInfo.version}");
        window.Close();
    }

    [Fact]
    public void showsOnlyAfterAnUpgrade()
    {
        // Only a real upgrade between full three-part versions shows the notes; a first launch, no
        // previous version, a dev build, a two-part version or a downgrade do not.
        Assert.True(WhatsNew.shouldShow("1.1.0", "1.2.0", firstLaunch: false));
        Assert.False(WhatsNew.shouldShow("1.1.0", "1.2.0", firstLaunch: true));
        Assert.False(WhatsNew.shouldShow(null, "1.2.0", false));
        Assert.False(WhatsNew.shouldShow("1.1.0", "dev", false));
        Assert.False(WhatsNew.shouldShow("1.2", "1.2.0", false));
        Assert.False(WhatsNew.shouldShow("1.3.0", "1.2.0", false));
    }

    [AvaloniaFact]
    public void reelFollowsTimeAndClicks()
    {
        // Clips of 5 and 5.5 seconds, with a line without a clip between them.
        var note = new ReleaseNote("9", "t", [new("a", "a", ClipKind.walk), new("b", "b"), new("c", "c", ClipKind.toy)]);
        var window = new WhatsNewWindow(note, new PetProfile());
        window.Show();
        var rows = window.GetLogicalDescendants().OfType<ClickBorder>().ToList();
        var bars = window.GetLogicalDescendants().OfType<Border>().Where(b => b.Height == 3).ToList();
        // The lit row is the first one whose background is not transparent; each clip has a
        // 3-pixel progress bar whose child's width divided by the bar's width gives the fill
        // fraction.
        int lit() => rows.FindIndex(r => r.Background != Brushes.Transparent);
        double filled(int i) => ((Border)bars[i].Child!).Width / bars[i].Bounds.Width;

        // The clips last 5 s and 5.5 s, so at 6 s the first is done and the second (row 2) is 1 s
        // in, filled 1/5.5.
        window.frozenAt = 6;
        Assert.Equal(2, lit());
        Assert.Equal(1, filled(0));
        Assert.Equal(1 / 5.5, filled(1), 3);
        // The whole reel is 10.5 s, so 11.5 s wraps to 1 s into the first clip.
        window.frozenAt = 11.5; // the reel loops: 1 second into the first clip
        Assert.Equal(0, lit());
        // The row without a clip cannot be clicked; clicking row 2 unfreezes the reel and lights
        // that row.
        Assert.Null(rows[1].click);
        rows[2].click!();
        Assert.Null(window.frozenAt);
        Assert.Equal(2, lit());
        window.Close();
    }
}
