using Avalonia;
using Avalonia.Headless;
using DeskPet.Shell;

[assembly: AvaloniaTestApplication(typeof(DeskPet.Tests.TestApp))]
// The licence service, the preferences and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskPet.Tests;

/// The real App, headless: no tray, timers or windows of its own; tests build what they need.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        App.headless = true;
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
