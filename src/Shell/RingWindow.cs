using System;
using System.Collections.Generic;
using System.Linq;
using DeskPet.Linux;

namespace DeskPet.Shell
{
    /// <summary>The action-ring window. Inert until opened.</summary>
    public sealed class RingWindow : IDisposable
    {
        private readonly LayeredWindow win = new(300, 300);
        private readonly ActionRingLayout ring = new();
        private readonly Coords coords;
        private int? hovered;
        private int? pressed;
        private bool dirty;
        private bool buttonWasDown;
        private CGPoint center;

        /// <summary>Called when a click outside the ring dismisses it.</summary>
        public Action onDismiss;
        /// <summary>Whether the point is over the pet — a click there is the pet's to handle, so an outside click shouldn't dismiss.</summary>
        public Func<bool> isOverPet;

        public bool isOpen { get => ring.isOpen; }

        public RingWindow(Coords coords)
        {
            this.coords = coords;
            win.onMouseMove = (px, py) => setHovered(indexAt(px, py));
            win.onMouseLeave = () => setHovered(null);
            win.onLeftDown = (px, py) => { pressed = indexAt(px, py); };
            win.onLeftUp = (px, py) =>
            {
                var i = indexAt(px, py);
                var down = pressed;
                // Cleared before the check, so a release with no press on the ring never runs an
                // item.
                pressed = null;
                // A click counts only if it's on the item the press started on — drag off and let go to cancel, like a menu.
                if (i is { } here && down == here && ring.isOpen && here < ring.model.items.Count)
                    ring.model.items[here].action.Invoke();
            };
        }

        private int? indexAt(int px, int py)
        {
            if (!ring.isOpen) return null;
            // Converts screen pixels to window-local points. For example, at scale 2, px 500 with
            // win.x 300 gives 100. The hit test is then made against the square's centre at
            // side/2.
            var point = new CGPoint((px - win.x) / coords.scale, (py - win.y) / coords.scale);
            return ring.model.index(point, new CGPoint(ring.side / 2d, ring.side / 2d));
        }

        private void setHovered(int? i)
        {
            // Leaving the hover unchanged, including null to null, skips a redraw.
            if (i == hovered) return;
            hovered = i;
            dirty = true;
        }

        /// <summary>
        /// Opens the ring around a pet centre, with a centre hole of <paramref name="inner"/>. The window goes relative to <paramref name="below"/>. <paramref name="screens"/> say where the ring can be seen, so it doesn't sprawl off them.
        /// </summary>
        public void open(CGPoint center, double inner, List<RingItem> items, IReadOnlyList<ScreenInfo> screens, LayeredWindow below)
        {
            this.center = center;
            ring.open(center, inner, items, screens, Clock.now());
            hovered = null;
            pressed = null;

            // The window is a square of a whole number of points, rounded up so the disc fits. One bitmap, device pixels.
            var pixels = (int)Math.Ceiling(ring.side * coords.scale);
            win.resize(pixels, pixels);
            place();
            win.setClickThrough(false);
            redraw(Clock.now());
            win.show();
            win.placeBelow(below);

            OS.catchOutsideClicks(win, dismiss);
            // The press that opened the ring may still be down; don't take it for an outside click.
            buttonWasDown = true;
        }

        /// <summary>Move the ring's centre to follow the pet, mid-flight. Only the window moves; no redraw.</summary>
        public void follow(CGPoint center)
        {
            if (ring.isOpen) { this.center = center; place(); }
        }

        private void place()
        {
            var f = ring.frame(center);
            // The window is positioned by the frame's min-x, max-y corner, converted to device
            // pixels.
            var (x, top) = coords.toPixels(new CGPoint(f.minX, f.maxY));
            win.moveTo(x, top);
        }

        /// <summary>Plays the close spin; the window hides when it's lived out.</summary>
        public void close()
        {
            // A second close is a no-op, so outside-click catching is stopped only once.
            if (!ring.isOpen) return;
            ring.close(Clock.now());
            OS.stopCatchingOutsideClicks();
            win.setClickThrough(true);   // clicks and hovers fall through to whatever's there while it spins shut
            hovered = null;
            dirty = true;
        }

        private void dismiss()
        {
            // This guard makes onDismiss fire at most once, even when the OS hook and tick both
            // see the same click.
            if (!ring.isOpen) return;
            close();
            onDismiss?.Invoke();
        }

        /// <summary>Once a frame: notice an outside click, animate, hide when it's shut.</summary>
        public void tick(double now)
        {
            if (ring.isOpen)
            {
                // A right press outside also dismisses.
                var down = Mouse.leftDown || Mouse.rightDown;
                // Only the up-to-down edge counts, so a held button dismisses at most once.
                if (down && !buttonWasDown)
                {
                    var (mx, my) = Mouse.position();
                    // A press on an item is left to onLeftUp.
                    var onItem = indexAt(mx, my) is not null;
                    var overPet = isOverPet?.Invoke() ?? false;
                    if (!onItem && !overPet) dismiss();
                }
                buttonWasDown = down;
            }
            if (!win.isVisible) return;
            // After close the window stays up while the spin plays and is hidden once it is over.
            if (!ring.isOnScreen(now)) { win.hide(); return; }
            if (dirty || ring.isAnimating(now)) redraw(now);
        }

        private void redraw(double now)
        {
            dirty = false;
            var dark = OS.isDarkTheme;
            win.draw(canvas =>
            {
                canvas.Scale((float)coords.scale);
                ActionRingView.draw(new CGContext(canvas), ring, hovered, dark, now);
            });
        }

        /// <summary>Raises the ring's window to the top, if it's showing.</summary>
        public void bringToTop()
        {
            if (win.isVisible) win.bringToTop();
        }

        public void Dispose() => win.Dispose();
    }
}
