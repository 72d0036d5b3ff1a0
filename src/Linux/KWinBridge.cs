/*
 * Runs a bridge that, on KDE Wayland sessions, loads a KWin script which keeps pushing window,
 * screen and cursor reports over D-Bus to an object this program serves. start() fires off
 * startAsync, which opens its own session bus connection, registers Handler, claims the service
 * name, writes the script to a file and asks KWin to unload any old copy, then load and run it.
 * Handler routes "windows" and "cursor" calls into receiveWindows and receiveCursor, which parse
 * the JSON and swap shared fields under gate. Readers such as windows, frame, frontPID and
 * cursorPixels copy that state under the lock, return nothing while reports are stale, and map
 * KWin logical coordinates onto monitor pixels through mapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DeskPet.Shell;
using Tmds.DBus.Protocol;

namespace DeskPet.Linux;

/// <summary>На Wayland приложение не может спросить у композитора позиции чужих окон и куда
/// подведён курсор. KWin умеет и то и другое: маленький скрипт шлёт на наш мост список окон,
/// экранов и курсор.</summary>
internal static class KWinBridge
{
    /// <summary>
    /// These three names must match SERVICE, PATH and IFACE inside the script, because the script's
    /// callDBus targets exactly them.
    /// </summary>
    public const string serviceName = "com.deskfloof.App";
    public const string objectPath = "/KWinBridge";
    public const string interfaceName = "com.deskfloof.KWinBridge";
    /// <summary>
    /// The same plugin name is used for loadScript and both unloadScript calls, so a copy left by
    /// an earlier run can be found and replaced.
    /// </summary>
    private const string pluginName = "deskfloof";

    /// <summary>Скрипт для KWin: докладывает окна текущего рабочего стола, экраны и курсор
    /// в логических пикселях KWin.</summary>
    public const string script = """
        // Deskfloof: сообщает приложению, где окна и курсор (на Wayland программы сами этого не видят).
        var SERVICE = "com.deskfloof.App", PATH = "/KWinBridge", IFACE = "com.deskfloof.KWinBridge";
        function windowList() { return workspace.stackingOrder || workspace.clientList(); }
        function activeWindow() { return workspace.activeWindow || workspace.activeClient; }
        function onCurrentDesktop(w) {
            if (w.onAllDesktops) return true;
            if (w.desktops !== undefined) {
                var cur = workspace.currentDesktop;
                for (var i = 0; i < w.desktops.length; i++) if (w.desktops[i] === cur || (cur && w.desktops[i] && w.desktops[i].id === cur.id)) return true;
                return false;
            }
            return w.desktop === workspace.currentDesktop;
        }
        function screens() {
            var out = [];
            if (workspace.screens) {
                for (var i = 0; i < workspace.screens.length; i++) { var g = workspace.screens[i].geometry; out.push([g.x, g.y, g.width, g.height]); }
            } else {
                for (var j = 0; j < workspace.numScreens; j++) { var a = workspace.clientArea(KWin.ScreenArea, j, workspace.currentDesktop); out.push([a.x, a.y, a.width, a.height]); }
            }
            return out;
        }
        var dirty = true;
        function markDirty() { dirty = true; }
        function report() {
            if (!dirty) return;
            dirty = false;
            var list = windowList(), act = activeWindow(), out = [];
            for (var i = list.length - 1; i >= 0; i--) {
                var w = list[i];
                if (!w || w.deleted) continue;
                if (!(w.normalWindow || (w.dialog && !w.transient))) continue;
                if (w.minimized || !onCurrentDesktop(w)) continue;
                var g = w.frameGeometry || w.geometry;
                if (!g || g.width <= 0 || g.height <= 0) continue;
                out.push({ id: String(w.internalId), x: g.x, y: g.y, w: g.width, h: g.height, pid: w.pid || 0,
                           cls: String(w.resourceClass || ""), active: w === act });
            }
            callDBus(SERVICE, PATH, IFACE, "windows", JSON.stringify({ windows: out, screens: screens() }));
        }
        var lastX = -1e9, lastY = -1e9;
        function reportCursor() {
            var p = workspace.cursorPos;
            if (!p || (p.x === lastX && p.y === lastY)) return;
            lastX = p.x; lastY = p.y;
            callDBus(SERVICE, PATH, IFACE, "cursor", JSON.stringify([p.x, p.y]));
        }
        function watch(w) {
            if (!w) return;
            try { w.frameGeometryChanged.connect(markDirty); } catch (e) {}
            try { w.minimizedChanged.connect(markDirty); } catch (e) {}
            try { (w.desktopsChanged || w.desktopChanged).connect(markDirty); } catch (e) {}
        }
        var initial = windowList();
        for (var k = 0; k < initial.length; k++) watch(initial[k]);
        (workspace.windowAdded || workspace.clientAdded).connect(function (w) { watch(w); markDirty(); });
        (workspace.windowRemoved || workspace.clientRemoved).connect(markDirty);
        (workspace.windowActivated || workspace.clientActivated).connect(markDirty);
        workspace.currentDesktopChanged.connect(markDirty);
        try { workspace.stackingOrderChanged.connect(markDirty); } catch (e) {}
        try { workspace.screensChanged.connect(markDirty); } catch (e) {}
        var fast = new QTimer();
        fast.interval = 33;
        fast.timeout.connect(function () { report(); reportCursor(); });
        fast.start();
        var slow = new QTimer();
        slow.interval = 2000;
        slow.timeout.connect(markDirty);
        slow.start();
        """;

    /// <summary>Жив ли мост: последний доклад от KWin пришёл не позже 5 секунд назад.</summary>
    public static bool isRunning
    {
        get
        {
            lock (gate)
            {
                // lastReport starts at -100, so before the first window report this difference
                // exceeds 5 and the bridge counts as not running.
                return Clock.now() - lastReport < 5;
            }
        }
    }

    /// <summary>Словили ошибку — докладов так и не будет: не ждём их вечно.</summary>
    public static bool failed
    {
        get
        {
            lock (gate)
            {
                // The initial lastReport of -100 marks that no report has arrived, so a started
                // bridge that stays silent for more than 10 after startedAt is treated as failed.
                return startFailed || (started && lastReport < 0 && Clock.now() - startedAt > 10);
            }
        }
    }

    /// <summary>
    /// gate guards latest, kwinScreens, lastReport and cursorLogical.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// The list is replaced as a whole in receiveWindows and never edited, so a reference taken
    /// under gate stays one complete report after the lock is released.
    /// </summary>
    private static List<Win> latest = new();
    private static List<(double x, double y, double w, double h)> kwinScreens = new();
    /// <summary>
    /// Maps a window's KWin internalId string to a small id handed out from nextID, starting at 1;
    /// entries are never removed, so a key keeps its id for the whole run.
    /// </summary>
    private static readonly Dictionary<string, uint> ids = new();
    private static uint nextID = 1;
    private static double lastReport = -100;
    private static (double x, double y)? cursorLogical;
    private static bool started;
    private static double startedAt;
    private static bool startFailed;
    /// <summary>
    /// Holds the dedicated connection that serves the bridge object.
    /// </summary>
    private static DBusConnection? host;

    public static void start()
    {
        // Repeated calls do nothing, and the bridge only starts on a KDE Wayland session.
        if (started || !Session.isWayland || !Session.isKDE)
        {
            return;
        }
        started = true;
        startedAt = Clock.now();
        // The task is not awaited; startAsync reports failure through startFailed rather than by
        // throwing.
        startAsync();
    }

    private static async Task startAsync()
    {
        // Serving the bridge's object needs a connection of its own: AutoConnect ones, as DBus.session is,
        // refuse method handlers.
        var bus = DBusAddress.Session is { } address ? host = new DBusConnection(address) : null;
        // Without a session bus address there is nothing to connect to, so failed turns true at
        // once instead of after the timeout.
        if (bus == null)
        {
            startFailed = true;
            return;
        }
        try
        {
            await bus.ConnectAsync().ConfigureAwait(false);
            bus.AddMethodHandler(new Handler());
            // ReplaceExisting takes the name from an earlier owner that allows replacement, and
            // AllowReplacement lets a later instance take it from this one in turn.
            await bus.RequestNameAsync(serviceName, RequestNameOptions.ReplaceExisting | RequestNameOptions.AllowReplacement).ConfigureAwait(false);
            string path = scriptPath();
            // loadScript takes a file path, so the script text is written out first.
            File.WriteAllText(path, script);
            // Прошлый запуск мог умереть, оставив свой скрипт: выгружаем его, чтобы загрузить заново под тем же именем.
            await DBus.call<bool>(bus, "org.kde.KWin", "/Scripting", "org.kde.kwin.Scripting", "unloadScript",
                "s", (ref MessageWriter w) => w.WriteString(pluginName), (m, _) => m.GetBodyReader().ReadBool()).ConfigureAwait(false);
            // KWin answers loadScript with the new script's number; a missing or negative number
            // means it was not loaded.
            int? id = await DBus.call<int?>(bus, "org.kde.KWin", "/Scripting",
                "org.kde.kwin.Scripting", "loadScript", "ss",
                (ref MessageWriter w) => { w.WriteString(path); w.WriteString(pluginName); },
                (m, _) => m.GetBodyReader().ReadInt32()).ConfigureAwait(false);
            // For example an answer of -1 ends the start here with startFailed set.
            if (id is not { } n || n < 0)
            {
                startFailed = true;
                Log.info("kwin: script not loaded");
                return;
            }
            // На KDE 6 объект скрипта сидит в /id (а не /Scripting/id, как на KDE 5) — пробуем оба,
            // а если не вышло ни там, ни там — запускаем все загруженные скрипты.
            bool ran = await DBus.call(bus, "org.kde.KWin", $"/Scripting/Script{n}", "org.kde.kwin.Script", "run").ConfigureAwait(false)
                || await DBus.call(bus, "org.kde.KWin", $"/{n}", "org.kde.kwin.Script", "run").ConfigureAwait(false);
            // Neither object path accepted run, so KWin is asked to start all loaded scripts
            // instead.
            if (!ran)
            {
                await DBus.call(bus, "org.kde.KWin", "/Scripting", "org.kde.kwin.Scripting", "start").ConfigureAwait(false);
            }
            Log.info($"kwin: script {n}{(ran ? " running" : " started")}");
        }
        catch (Exception e)
        {
            // Any exception during start marks failure immediately, so callers checking failed
            // stop waiting for reports.
            startFailed = true;
            Log.error("kwin bridge", e);
        }
    }

    /// <summary>
    /// Only a started bridge has a script to unload.
    /// </summary>
    public static void stop()
    {
        if (!started)
        {
            return;
        }
        try
        {
            // Uses the shared DBus.session connection, waits at most 1000 for the unload, and
            // swallows any error from it.
            DBus.call<bool>(DBus.session, "org.kde.KWin", "/Scripting", "org.kde.kwin.Scripting", "unloadScript",
                "s", (ref MessageWriter w) => w.WriteString(pluginName), (m, _) => m.GetBodyReader().ReadBool()).Wait(1000);
        }
        catch
        {
        }
    }

    private static string scriptPath()
    {
        // Falls back to the temp directory when XDG_RUNTIME_DIR is unset or missing; the fixed
        // file name means each run overwrites the same file.
        string? runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrEmpty(runtime) || !Directory.Exists(runtime))
        {
            runtime = Path.GetTempPath();
        }
        return Path.Combine(runtime, "deskfloof-kwin.js");
    }

    /// <summary>Окно из доклада KWin в его логических пикселях; ключ — internalId окна.</summary>
    internal sealed record Win(string key, double x, double y, double w, double h, int pid, string owner, bool active);

    /// <summary>
    /// Returns the current list references as a pair; since both lists are replaced rather than
    /// edited, the pair stays unchanged for the caller.
    /// </summary>
    internal static (List<Win> windows, List<(double x, double y, double w, double h)> screens) snapshot
    {
        get
        {
            lock (gate)
            {
                return (latest, kwinScreens);
            }
        }
    }

    /// <summary>
    /// A missing property or wrong JSON type throws, which drops the whole report and keeps the
    /// previous windows, screens and lastReport.
    /// </summary>
    public static void receiveWindows(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var win = new List<Win>();
            foreach (var w in doc.RootElement.GetProperty("windows").EnumerateArray())
            {
                // The property names match the object the script builds for each window: id, x, y,
                // w, h, pid, cls and active.
                win.Add(new Win(w.GetProperty("id").GetString() ?? "",
                    w.GetProperty("x").GetDouble(), w.GetProperty("y").GetDouble(),
                    w.GetProperty("w").GetDouble(), w.GetProperty("h").GetDouble(),
                    w.GetProperty("pid").GetInt32(), w.GetProperty("cls").GetString() ?? "",
                    w.GetProperty("active").GetBoolean()));
            }
            var scr = new List<(double x, double y, double w, double h)>();
            foreach (var s in doc.RootElement.GetProperty("screens").EnumerateArray())
            {
                var r = s.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                // A screen entry without exactly four numbers or with no positive size is skipped,
                // e.g. [0, 0, 0, 1080].
                if (r.Length == 4 && r[2] > 0 && r[3] > 0)
                {
                    scr.Add((r[0], r[1], r[2], r[3]));
                }
            }
            lock (gate)
            {
                latest = win;
                // An empty screen list keeps the previous screens, so mapper does not drop to the
                // identity mapping.
                if (scr.Count > 0)
                {
                    kwinScreens = scr;
                }
                // Only a parsed window report refreshes lastReport; cursor reports never keep the
                // bridge alive on their own.
                lastReport = Clock.now();
            }
        }
        catch (Exception e)
        {
            Log.error("kwin report", e);
        }
    }

    public static void receiveCursor(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var a = doc.RootElement.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            // The script sends the cursor as a two-number array [x, y]; anything else is ignored.
            if (a.Length != 2)
            {
                return;
            }
            lock (gate)
            {
                cursorLogical = (a[0], a[1]);
            }
        }
        catch
        {
            // одно сообщение, пропущенное здесь, прилетит следующим
        }
    }

    /// <summary>Переводит логические пиксели KWin в пиксели наших мониторов: охватывающий
    /// прямоугольник экранов KWin линейно отображается на охватывающий прямоугольник мониторов.</summary>
    private static Func<double, double, (double x, double y)> mapper()
    {
        List<(double x, double y, double w, double h)> scr;
        lock (gate)
        {
            // Takes the current screen list under the lock, then builds the mapping outside it.
            scr = kwinScreens;
        }
        return mapper(scr, XDisplay.monitors());
    }

    internal static Func<double, double, (double x, double y)> mapper(
        List<(double x, double y, double w, double h)> scr, List<XDisplay.Monitor> mons)
    {
        // With no KWin screens or no monitors, coordinates pass through unchanged.
        if (scr.Count == 0 || mons.Count == 0)
        {
            return (x, y) => (x, y);
        }

        // Охватывающие прямоугольники раскладки KWin и наших мониторов.
        double kx0 = scr.Min(s => s.x), ky0 = scr.Min(s => s.y);
        double kx1 = scr.Max(s => s.x + s.w), ky1 = scr.Max(s => s.y + s.h);
        double xx0 = mons.Min(m => m.x), xy0 = mons.Min(m => m.y);
        double xx1 = mons.Max(m => m.x + m.width), xy1 = mons.Max(m => m.y + m.height);
        // The scale is per axis: KWin screens spanning 0 to 1920 and monitors spanning 0 to 3840
        // give sx = 2, so x = 960 maps to 1920; Math.Max keeps a zero-wide layout from dividing by
        // zero.
        double sx = (xx1 - xx0) / Math.Max(1, kx1 - kx0);
        double sy = (xy1 - xy0) / Math.Max(1, ky1 - ky0);
        // The left and top of KWin's bounding box land on the left and top of the monitors'
        // bounding box.
        return (x, y) => (xx0 + (x - kx0) * sx, xy0 + (y - ky0) * sy);
    }

    private static uint idFor(string key)
    {
        if (!ids.TryGetValue(key, out uint id))
        {
            // The counter gives each new key the next id in turn.
            id = nextID++;
            ids[key] = id;
        }
        return id;
    }

    /// <summary>Если KWin не сообщил pid окна, даём ему стабильный подставной pid по его ключу.</summary>
    private static int pidOf(Win w)
    {
        return w.pid > 0 ? w.pid : 2_000_000_000 + (int)(idFor(w.key) & 0x00FFFFFF);
    }

    private static CGRect toWorld(Win w, Coords coords, Func<double, double, (double x, double y)> map)
    {
        (double lx, double ly) = map(w.x, w.y);
        (double rx, double ry) = map(w.x + w.w, w.y + w.h);
        // Both corners are rounded and the size is taken from the rounded corners, e.g. lx 10.4
        // and rx 110.6 give left 10 and width 101, so windows sharing an edge also share a pixel
        // edge.
        int l = (int)Math.Round(lx), t = (int)Math.Round(ly);
        return coords.toWorld(l, t, (int)Math.Round(rx) - l, (int)Math.Round(ry) - t);
    }

    /// <summary>
    /// Windows come back in the order the script sent them, which walks windowList() from its last
    /// element backwards.
    /// </summary>
    public static IReadOnlyList<TrackedWindow> windows(Coords coords)
    {
        // Stale or absent reports yield an empty list rather than outdated positions.
        if (!isRunning)
        {
            return Array.Empty<TrackedWindow>();
        }
        List<Win> snapshot;
        lock (gate)
        {
            snapshot = latest;
        }
        // One mapping is built per call and shared by every window.
        var map = mapper();
        return snapshot.Select(w => new TrackedWindow(idFor(w.key), toWorld(w, coords, map), w.owner, pidOf(w))).ToList();
    }

    /// <summary>
    /// Finds the window by scanning for the id idFor gives its key, and builds a mapping only for
    /// the match.
    /// </summary>
    public static CGRect? frame(uint id, Coords coords)
    {
        if (!isRunning)
        {
            return null;
        }
        List<Win> snapshot;
        lock (gate)
        {
            snapshot = latest;
        }
        foreach (var w in snapshot)
        {
            if (idFor(w.key) == id)
            {
                return toWorld(w, coords, mapper());
            }
        }
        return null;
    }

    public static int? frontPID
    {
        get
        {
            if (!isRunning)
            {
                return null;
            }
            List<Win> snapshot;
            lock (gate)
            {
                snapshot = latest;
            }
            // The script marks at most one window active, by comparing each with its active
            // window.
            var a = snapshot.FirstOrDefault(w => w.active);
            return a == null ? null : pidOf(a);
        }
    }

    public static (int x, int y)? cursorPixels()
    {
        if (!isRunning)
        {
            return null;
        }
        (double x, double y)? logical;
        lock (gate)
        {
            logical = cursorLogical;
        }
        // cursorLogical stays null until the first cursor report; after that the last position is
        // kept while window reports stay fresh.
        if (logical is not (var rx, var ry))
        {
            return null;
        }
        var (x, y) = mapper()(rx, ry);
        return ((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>
    /// Serves calls on objectPath only, not on paths below it.
    /// </summary>
    private sealed class Handler : IPathMethodHandler
    {
        public string Path => objectPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var msg = context.Request;
            // Calls on another interface, or not carrying a single string, get an unknown-method
            // error.
            if (msg.InterfaceAsString != interfaceName || msg.SignatureAsString != "s")
            {
                context.ReplyUnknownMethodError();
                return ValueTask.CompletedTask;
            }
            var reader = msg.GetBodyReader();
            string json = reader.ReadString();
            // A matching call with any other member name is still accepted and answered with an
            // empty reply.
            switch (msg.MemberAsString)
            {
                case "windows":
                    receiveWindows(json);
                    break;
                case "cursor":
                    receiveCursor(json);
                    break;
            }
            // The empty reply is sent only when the caller asked for one.
            if (!context.NoReplyExpected)
            {
                using var writer = context.CreateReplyWriter(null);
                context.Reply(writer.CreateMessage());
            }
            return ValueTask.CompletedTask;
        }
    }
}
