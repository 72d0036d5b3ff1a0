using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DeskPet.Shell
{
    /// The release notes window. An item may carry a clip: the clips play one after another as a reel on
    /// the pet's own canvas, a strip above it shows the progress, the line whose clip is playing is
    /// highlighted, and clicking a line jumps the reel to it.
    public sealed class WhatsNewWindow : Window
    {
        private readonly ReleaseNote note;
        private readonly PetProfile profile;
        private readonly List<(int item, ClipKind clip)> reel;
        /// Setting it stills the reel on one moment; null lets it play on.
        public double? frozenAt { get => frozen; set { frozen = value; updateChrome(); } }
        private double? frozen;
        private double start = Clock.now();
        private readonly SkiaView clip = new() { Height = 230 };
        private readonly List<Border> bars = [], fills = [], rows = [];
        private readonly DispatcherTimer timer;
        private int shownCurrent = -1;

        public WhatsNewWindow(ReleaseNote note, PetProfile profile)
        {
            (this.note, this.profile) = (note, profile);
            // Each reel entry keeps its item's index among all items, so rows (one per item) and
            // bars (one per clip) can be matched even when some items have no clip.
            reel = [.. note.items.Select((it, i) => (i, it.clip)).Where(e => e.clip is not null).Select(e => (e.i, e.clip!.Value))];
            Title = "What's New";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var root = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
            root.Children.Add(Ui.vstack(3,
                Ui.text($"What's new in Deskfloof {note.version}", 13, brush: Ui.secondaryText),
                Ui.text(note.title, 20, FontWeight.Bold)));

            if (reel.Count > 0)
            {
                // A progress strip, one bar per clip, and under it the canvas in a rounded, clipped stage
                // with a hairline border.
                var strip = new Grid();
                for (var i = 0; i < reel.Count; i++)
                {
                    strip.ColumnDefinitions.Add(new(GridLength.Star));
                    if (i < reel.Count - 1) strip.ColumnDefinitions.Add(new(new GridLength(4)));
                    var fill = new Border { Background = Ui.accentBrush(), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = new(1.5) };
                    var bar = new Border { Height = 3, CornerRadius = new(1.5), Background = Ui.ink(0.12), Child = fill };
                    // Fill widths come from the bar's laid-out width, which is 0 until layout, so
                    // they are recomputed on resize.
                    bar.SizeChanged += (_, _) => updateChrome();
                    // Bars sit in the even columns, because a 4-pixel gap column follows every bar
                    // but the last.
                    Grid.SetColumn(bar, i * 2);
                    strip.Children.Add(bar);
                    bars.Add(bar);
                    fills.Add(fill);
                }
                var accent = Ui.accent;
                // Set on the Clips type before painting, with components scaled from 0..255 to
                // 0..1, e.g. 255 becomes 1.0.
                Clips.accentColor = new(accent.R / 255.0, accent.G / 255.0, accent.B / 255.0, 1);
                clip.painter = (canvas, size) =>
                {
                    var (index, at) = position(elapsed());
                    Clips.draw(reel[index].clip, new(canvas), new(size.Width, size.Height), at, profile);
                };
                clip.animated = true;
                var stage = new Border
                {
                    CornerRadius = new(14),
                    ClipToBounds = true,
                    BorderBrush = Ui.ink(0.10),
                    BorderThickness = new(1),
                    Child = clip,
                };
                root.Children.Add(Ui.vstack(8, strip, stage));
            }

            var list = new StackPanel { Spacing = 4 };
            for (var i = 0; i < note.items.Count; i++)
            {
                var it = note.items[i];
                // A for loop shares one variable across all iterations, so each click closure
                // needs its own copy; capturing i directly would make every row jump to
                // note.items.Count.
                var index = i;
                var emoji = Ui.text(it.emoji, 17);
                var say = Ui.text(it.text, 13, wrap: true);
                var line = new Grid { ColumnDefinitions = new("Auto,*") };
                line.Children.Add(emoji);
                say.Margin = new(10, 2, 0, 0);
                Grid.SetColumn(say, 1);
                line.Children.Add(say);
                var row = new ClickBorder
                {
                    Child = line,
                    Padding = new(8, 5),
                    CornerRadius = new(8),
                    Background = Brushes.Transparent,
                    click = it.clip is null ? null : () => jump(index), // a line without a clip has nowhere to jump
                };
                rows.Add(row);
                list.Children.Add(row);
            }
            root.Children.Add(list);
            // Optional credit footer: a small soft line, with a link under it when the note gives one.
            if (note.footer is { } footer)
            {
                var credit = Ui.text(footer, 12.5, brush: Ui.secondaryText, wrap: true);
                var body = new StackPanel { Spacing = 2, Margin = new(8, 0) };
                body.Children.Add(credit);
                if (note.footerLink is { } link && note.footerLinkTitle is { } title)
                    body.Children.Add(Ui.link(title, () => DeskPet.Linux.OS.openURL(link), 12.5));
                root.Children.Add(body);
            }
            var got = new Button { Content = "Got it!", IsDefault = true, Padding = new(16, 6) };
            got.Classes.Add("accent");
            got.Click += (_, _) => Close();
            // "Click a line to watch it" sits left of the button.
            var foot = new Grid { ColumnDefinitions = new("*,Auto") };
            var hint = Ui.text("Click a line to watch it", 11.5, brush: Ui.secondaryText);
            hint.VerticalAlignment = VerticalAlignment.Center;
            foot.Children.Add(hint);
            Grid.SetColumn(got, 1);
            foot.Children.Add(got);
            root.Children.Add(foot);
            Content = root;

            // The strip and the highlight follow the reel until the window closes.
            timer = new(TimeSpan.FromMilliseconds(33), DispatcherPriority.Background, (_, _) => updateChrome());
            timer.Start();
            // Stops the ticks once the window is gone.
            Closed += (_, _) => timer.Stop();
            updateChrome();
        }

        /// Seconds into the whole reel -- paused by setting frozenAt.
        private double elapsed() => frozen ?? (Clock.now() - start);

        /// Where in the reel (and how deep into that item) the given moment is: walked off the clips'
        /// durations, looping over the whole reel.
        private (int index, double at) position(double elapsed)
        {
            // An empty reel returns (0, 0) before the modulo, which would otherwise divide by a
            // zero total.
            if (reel.Count == 0) return (0, 0);
            var total = reel.Sum(e => Clips.duration(e.clip));
            // Loops the reel. Example: durations 2 and 3 give total 5, and elapsed 7 gives t = 2,
            // which is clip 1 at 0 seconds.
            var t = elapsed % total;
            for (var i = 0; i < reel.Count; i++)
                if (t < Clips.duration(reel[i].clip)) return (i, t);
                else t -= Clips.duration(reel[i].clip);
            // Reached when no clip absorbs t, for instance when zero durations make t NaN.
            return (reel.Count - 1, 0);
        }

        /// Jumps the reel to the start of the given item's clip.
        private void jump(int item)
        {
            var index = reel.FindIndex(e => e.item == item);
            if (index < 0) return;
            // Moves start back by the durations before this clip, so elapsed() lands on its first
            // frame. Example: durations 2, 3, 4, jumping to the third gives start = now - 5.
            start = Clock.now() - reel.Take(index).Sum(e => Clips.duration(e.clip));
            // A jump also lets a frozen reel play on from there.
            frozenAt = null;
        }

        private void updateChrome()
        {
            if (fills.Count == 0 && rows.Count == 0) return;
            var (index, at) = position(elapsed());
            for (var i = 0; i < fills.Count; i++)
                fills[i].Width = Math.Max(0, bars[i].Bounds.Width * (i < index ? 1 : i == index ? at / Clips.duration(reel[i].clip) : 0));
            // shownCurrent starts at -1, so the first call always paints the highlight.
            if (index == shownCurrent) return; // the highlight only moves when the clip changes
            shownCurrent = index;
            for (var i = 0; i < rows.Count; i++)
                rows[i].Background = reel.Count > 0 && reel[index].item == i ? Ui.accentBrush(0.14) : Brushes.Transparent;
        }
    }
}
