/*
 * Starts the Linux app. Main first makes Xlib thread-safe, then runs the Velopack hook and claims
 * the single-instance socket. After that it loads preferences, requires DISPLAY, installs desktop
 * integration and runs Avalonia until an explicit shutdown. Finally it stops the KWin bridge.
 */
using Avalonia;
using DeskPet.Shell;

namespace DeskPet.Linux;

internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
        // Xlib has to be made thread-safe before anything else calls it.
        try { X11.XInitThreads(); } catch { }
        Velopack.VelopackApp.Build().Run();
        // A second launch exits with 0 once it has asked the running copy to show itself.
        if (!SingleInstance.claim()) return 0;
        try {
            Prefs.store = new FilePrefs(AppPaths.prefsFile);
            Log.info($"start {AppInfo.version} ({AppInfo.build}) linux, {Session.describe}");
            // This check comes after preferences and logging are set up, so the failure is
            // recorded in the log.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) {
                Log.info("no DISPLAY: X11 or XWayland is required");
                Console.Error.WriteLine("Deskfloof needs X11 or XWayland, but DISPLAY is not set.");
                return 1;
            }
            DesktopIntegration.install();
            var code = BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
            KWinBridge.stop();
            return code;
        } catch (Exception e) {
            Log.error("fatal", e);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
