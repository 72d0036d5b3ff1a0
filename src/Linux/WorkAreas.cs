/*
 * Derives one usable rectangle per monitor from root-window properties, returned in the order of
 * the input monitors. compute reads the current desktop number and tries each source in turn,
 * returning at the first one present; fromRects and applyStruts do the per-monitor fitting and
 * take plain lists and the root size.
 */
namespace DeskPet.Linux;

// 每台显示器的可用区域(X 屏幕坐标)。
//
// 优先级:
//   1. _GTK_WORKAREAS_D<当前桌面> —— 按显示器给出的可用矩形,取与每台显示器交集最大的那块
//   2. _NET_WM_STRUT(_PARTIAL) —— 逐个停靠窗的条带,对每台显示器分别求交后收缩
//   3. _NET_WORKAREA —— 整个虚拟屏幕一张矩形,按显示器裁剪
// 都没有时直接用显示器本身的区域。
internal static class WorkAreas
{
    public readonly record struct Rect(int x, int y, int width, int height)
    {
        public int maxX => x + width;
        public int maxY => y + height;
        /// <summary>
        /// A zero or negative size is empty; intersect returns default, all zeros, when there is no
        /// overlap.
        /// </summary>
        public bool isEmpty => width <= 0 || height <= 0;

        public Rect intersect(Rect o)
        {
            int nx = Math.Max(x, o.x), ny = Math.Max(y, o.y);
            int mx = Math.Min(maxX, o.maxX), my = Math.Min(maxY, o.maxY);
            // For example (0,0,100,100) with (50,80,100,100) gives (50,80,50,20).
            return mx <= nx || my <= ny ? default : new Rect(nx, ny, mx - nx, my - ny);
        }

        /// <summary>
        /// Computed in long so large rectangles do not overflow int.
        /// </summary>
        public long area => isEmpty ? 0 : (long)width * height;
    }

    public static List<Rect> compute(List<XDisplay.Monitor> mons)
    {
        var monitors = mons.Select(m => new Rect(m.x, m.y, m.width, m.height)).ToList();
        var root = XDisplay.root;
        // Without the property desktop 0 is assumed.
        long desktop = XDisplay.long1(root, "_NET_CURRENT_DESKTOP") ?? 0;

        var gtk = XDisplay.longs(root, $"_GTK_WORKAREAS_D{desktop}", 4096);
        // Needs at least one full rectangle of x, y, width, height; chunks drops trailing values
        // that do not fill a group of four.
        if (gtk != null && gtk.Length >= 4) return fromRects(monitors, chunks(gtk));

        var clients = XDisplay.longs(root, "_NET_CLIENT_LIST", 4096) ?? Array.Empty<long>();
        var struts = new List<long[]>();
        foreach (long w in clients)
        {
            var h = (nint)w;
            var partial = XDisplay.longs(h, "_NET_WM_STRUT_PARTIAL", 12);
            // On one window the 12-value partial form wins over the 4-value one.
            if (partial is { Length: 12 }) struts.Add(partial);
            else if (XDisplay.longs(h, "_NET_WM_STRUT", 4) is { Length: 4 } s)
                // 只有四向宽度:范围取满,视为覆盖整条边
                struts.Add([s[0], s[1], s[2], s[3], 0, int.MaxValue, 0, int.MaxValue, 0, int.MaxValue, 0, int.MaxValue]);
        }
        if (struts.Count > 0)
            return applyStruts(monitors, struts, X11.XDisplayWidth(XDisplay.dpy, XDisplay.screen), X11.XDisplayHeight(XDisplay.dpy, XDisplay.screen));

        // _NET_WORKAREA 是整个虚拟屏幕的一张矩形,按显示器取交才对得上逐屏坐标;
        // 取不到交集的退回该屏本身
        var wa = XDisplay.longs(root, "_NET_WORKAREA", 4096);
        if (wa != null && wa.Length >= 4)
        {
            // The current desktop's rectangle, capped at the last one present: with 8 values and
            // desktop 5, i = min(5, 1) * 4 = 4.
            int i = (int)Math.Min(desktop, wa.Length / 4 - 1) * 4;
            var m = new Rect((int)wa[i], (int)wa[i + 1], (int)wa[i + 2], (int)wa[i + 3]);
            return monitors.Select(mon => { var r = mon.intersect(m); return r.isEmpty ? mon : r; }).ToList();
        }
        return monitors;
    }

    private static List<Rect> chunks(long[] v)
    {
        var list = new List<Rect>();
        for (int i = 0; i + 3 < v.Length; i += 4) list.Add(new Rect((int)v[i], (int)v[i + 1], (int)v[i + 2], (int)v[i + 3]));
        return list;
    }

    public static List<Rect> fromRects(List<Rect> monitors, List<Rect> areas) =>
        monitors.Select(m => areas.Select(m.intersect).OrderByDescending(r => r.area).FirstOrDefault() is { isEmpty: false } r ? r : m).ToList();

    // 索引顺序见 EWMH:left、right、top、bottom、left_start_y、left_end_y、right_start_y、right_end_y、top_start_x、top_end_x、bottom_start_x、bottom_end_x。
    // 每屏独立收缩:只有与该屏相交的条带才会收缩它。
    public static List<Rect> applyStruts(List<Rect> monitors, List<long[]> struts, int rootW, int rootH)
    {
        var list = new List<Rect>();
        foreach (var m in monitors)
        {
            int left = m.x, top = m.y, right = m.maxX, bottom = m.maxY;
            foreach (var s in struts)
            {
                // Widths count from the root edges: a left strut of 30 reserves x below 30, so
                // left becomes at least 30, only on monitors the strip's y range touches.
                if (s[0] > 0 && overlaps(m, new Rect(0, (int)s[4], (int)s[0], span(s[4], s[5])))) left = Math.Max(left, (int)s[0]);
                // For example rootW 3840 with right 40: the strip covers x 3800 to 3839 and right
                // becomes at most 3800.
                if (s[1] > 0 && overlaps(m, new Rect(rootW - (int)s[1], (int)s[6], (int)s[1], span(s[6], s[7])))) right = Math.Min(right, rootW - (int)s[1]);
                if (s[2] > 0 && overlaps(m, new Rect((int)s[8], 0, span(s[8], s[9]), (int)s[2]))) top = Math.Max(top, (int)s[2]);
                if (s[3] > 0 && overlaps(m, new Rect((int)s[10], rootH - (int)s[3], span(s[10], s[11]), (int)s[3]))) bottom = Math.Min(bottom, rootH - (int)s[3]);
            }
            var r = new Rect(left, top, right - left, bottom - top);
            // 收缩成空区域时退回整屏
            list.Add(r.isEmpty ? m : r);
        }
        return list;
    }

    // 条带范围常取满(如 int.MaxValue),长度截到 0 ~ (1<<30)-1,避免转换成 int 后溢出。
    private static int span(long start, long end) => (int)Math.Clamp(end - start + 1, 0, (1 << 30) - 1);

    /// <summary>
    /// Only a non-empty intersection counts, so a strip that merely touches a monitor's edge does
    /// not shrink it.
    /// </summary>
    private static bool overlaps(Rect m, Rect strut) => !m.intersect(strut).isEmpty;
}
