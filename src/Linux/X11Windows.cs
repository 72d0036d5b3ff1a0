/*
 * Lists top-level windows front to back for window tracking. windows() walks the root's client
 * list from the last entry down, skipping ineligible or hidden windows. Each window's properties
 * come from info, which is cached for one second per window id. Geometry comes fresh from rect,
 * which adds frame extents and removes GTK shadow extents. Cache entries for windows that have
 * left the list are dropped on each windows() call.
 */
using DeskPet.Shell;

namespace DeskPet.Linux;

/// <summary>The desktop's windows as X can describe them, in front-to-back order, with a one
/// second cache.</summary>
internal sealed class X11Windows {
    private sealed class Info {
        public bool eligible;
        public bool hidden;
        public int pid;
        public double readAt;
        public string owner = "";
        public long[] frame = new long[4];
        public long[] shadow = new long[4];
    }

    private readonly Coords coords;
    private readonly Dictionary<nint, Info> cache = new();

    public X11Windows(Coords coords) {
        this.coords = coords;
    }

    /// <summary>Everything a window can be asked for, with a second's memory.</summary>
    private Info info(nint w) {
        var now = Clock.now();
        // After a second, the same Info object is refreshed in place rather than replaced.
        if (cache.TryGetValue(w, out var c) && now - c.readAt < 1) return c;
        c ??= new Info();
        c.readAt = now;
        var types = XDisplay.longs(w, "_NET_WM_WINDOW_TYPE", 16) ?? Array.Empty<long>();
        var normal = XDisplay.atom("_NET_WM_WINDOW_TYPE_NORMAL");
        var dialog = XDisplay.atom("_NET_WM_WINDOW_TYPE_DIALOG");
        // A window with no type counts as normal. Otherwise only its first listed type is checked.
        var typeOK = types.Length == 0 || types[0] == normal || types[0] == dialog;
        // Windows with a nonzero WM_TRANSIENT_FOR are excluded.
        c.eligible = typeOK && XDisplay.long1(w, "WM_TRANSIENT_FOR") is not ({ } and not 0);
        var states = XDisplay.longs(w, "_NET_WM_STATE", 32) ?? Array.Empty<long>();
        c.hidden = states.Contains(XDisplay.atom("_NET_WM_STATE_HIDDEN"));
        c.pid = (int)(XDisplay.long1(w, "_NET_WM_PID") ?? 0);
        // A window without a PID gets one from its id, offset past 10^9. For example, window
        // 0x4a00003 gives 1000000000 + 77594627 = 1077594627. The largest result is 2073741823,
        // which still fits in an int.
        if (c.pid <= 0) c.pid = 1000000000 + (int)(w & 0x3fffffff);
        var names = XDisplay.strings(w, "WM_CLASS");
        // The last WM_CLASS string is used as the owner.
        c.owner = names.Length > 0 ? names[^1] : "";
        // Both extents arrays are ordered left, right, top, bottom. A missing array, or one of the
        // wrong length, counts as all zeros.
        c.frame = XDisplay.longs(w, "_NET_FRAME_EXTENTS", 4) is { Length: 4 } f ? f : new long[4];
        c.shadow = XDisplay.longs(w, "_GTK_FRAME_EXTENTS", 4) is { Length: 4 } g ? g : new long[4];
        cache[w] = c;
        return c;
    }

    /// <summary>A window's rectangle, frame included, in X's own screen.</summary>
    private WorkAreas.Rect? rect(nint w, Info i) {
        if (X11.XGetWindowAttributes(XDisplay.dpy, w, out var attributes) == 0) return null;
        if (attributes.map_state != (int)X11.MapState.IsViewable) return null;
        // The client area's origin is translated into root coordinates.
        if (!X11.XTranslateCoordinates(XDisplay.dpy, w, XDisplay.root, 0, 0, out var x, out var y, out _)) return null;
        // Frame extents grow the rectangle and GTK shadow extents shrink it. A client-side shadow
        // of 24 with no frame moves x from 100 to 124 and narrows the width by 24.
        var left = i.frame[0] - i.shadow[0];
        var right = i.frame[1] - i.shadow[1];
        var top = i.frame[2] - i.shadow[2];
        var bottom = i.frame[3] - i.shadow[3];
        var r = new WorkAreas.Rect((int)(x - left), (int)(y - top),
                                   (int)(attributes.width + left + right), (int)(attributes.height + top + bottom));
        return r.isEmpty ? null : r;
    }

    public IReadOnlyList<TrackedWindow> windows() {
        var found = new List<TrackedWindow>();
        // The stacking list is used when present; if it is absent, the plain client list is used
        // instead.
        var list = XDisplay.longs(XDisplay.root, "_NET_CLIENT_LIST_STACKING", 4096)
                   ?? XDisplay.longs(XDisplay.root, "_NET_CLIENT_LIST", 4096) ?? Array.Empty<long>();
        var seen = new HashSet<nint>();
        // Walking from the end puts the last-listed window first in the result.
        for (var z = list.Length - 1; z >= 0; z--) {
            var w = (nint)list[z];
            seen.Add(w);
            var i = info(w);
            if (!i.eligible || i.hidden) continue;
            if (rect(w, i) is not { } r) continue;
            found.Add(new TrackedWindow((uint)w, coords.toWorld(r.x, r.y, r.width, r.height), i.owner, i.pid));
        }
        foreach (var gone in cache.Keys.Where(w => !seen.Contains(w)).ToList()) cache.Remove(gone);
        return found;
    }

    /// <summary>
    /// Unlike windows(), this ignores eligibility and returns null only for hidden, unmapped or
    /// empty windows.
    /// </summary>
    public CGRect? frame(uint id) {
        var w = (nint)id;
        var i = info(w);
        if (i.hidden) return null;
        if (rect(w, i) is not { } r) return null;
        return coords.toWorld(r.x, r.y, r.width, r.height);
    }

    public int? frontPID() {
        // With no active window, or an id of 0, the result is null. Otherwise the PID may be a
        // synthesized one.
        if (XDisplay.long1(XDisplay.root, "_NET_ACTIVE_WINDOW") is not ({ } w and not 0)) return null;
        return info((nint)w).pid;
    }
}
