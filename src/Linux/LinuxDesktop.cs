/*
 * Answers desktop queries on Linux: screens come from the X monitors and their work areas, both
 * converted by Coords into world rectangles, while window lists, window frames and the front
 * process id come from KWinBridge under Wayland and from X11Windows otherwise.
 */
using DeskPet.Shell;

namespace DeskPet.Linux;

public sealed class LinuxDesktop : IDesktop
{
    private readonly Coords coords;
    private readonly X11Windows x11;

    public LinuxDesktop(Coords coords)
    {
        this.coords = coords;
        x11 = new X11Windows(coords);
    }

    public int myPID => Environment.ProcessId;

    public IReadOnlyList<ScreenInfo> screens()
    {
        coords.refresh();
        var mons = XDisplay.monitors();
        // areas is index-aligned with mons, which is why the loop reads both by i.
        var areas = WorkAreas.compute(mons);
        var list = new List<ScreenInfo>(mons.Count);
        for (int i = 0; i < mons.Count; i++)
        {
            var m = mons[i];
            var w = areas[i];
            list.Add(new ScreenInfo(coords.toWorld(m.x, m.y, m.width, m.height), coords.toWorld(w.x, w.y, w.width, w.height)));
        }
        return list;
    }

    public IReadOnlyList<TrackedWindow> windows() =>
        Session.isWayland ? KWinBridge.windows(coords) : x11.windows();

    public CGRect? windowFrame(uint id) =>
        Session.isWayland ? KWinBridge.frame(id, coords) : x11.frame(id);

    // null 表示无法判定。
    public int? frontPID() => Session.isWayland ? KWinBridge.frontPID : x11.frontPID();
}
