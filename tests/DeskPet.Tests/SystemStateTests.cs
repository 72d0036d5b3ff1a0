using System.Text.RegularExpressions;
using DeskPet.Linux;

namespace DeskPet.Tests;

public class SystemStateTests
{
    static bool setActive(bool on) => Desk.gdbus("--session", "--dest", "org.freedesktop.ScreenSaver",
        "--object-path", "/ScreenSaver", "--method", "org.freedesktop.ScreenSaver.SetActive", on ? "true" : "false");

    [Fact]
    public void lockFollowsTheServiceThatAnswered()
    {
        if (Desk.run<SystemStateTests>("x11", "", "--no-kwin --screensaver-path /ScreenSaver")) return;
        SystemState.start();
        Assert.True(setActive(true));
        Assert.True(Desk.waitFor(OS.isScreenLocked));
        Assert.True(setActive(false));
        Assert.True(Desk.waitFor(() => !OS.isScreenLocked()));
        // The freedesktop path is tried before /ScreenSaver, once: the one that answered is asked from then on.
        var asked = Regex.Matches(Desk.calls, @"^(\S+) org\.freedesktop\.ScreenSaver\.GetActive", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(["/org/freedesktop/ScreenSaver", .. Enumerable.Repeat("/ScreenSaver", asked.Count - 1)], asked);
        Assert.True(asked.Count > 2);
    }

    [Fact]
    public void idleAndPowerProfileFollowTheBus()
    {
        if (Desk.run<SystemStateTests>("wayland", "GNOME", "--no-kwin --idle-ms")) return;
        Assert.True(Desk.gdbus("--system", "--dest", "org.freedesktop.UPower.PowerProfiles", "--object-path",
            "/org/freedesktop/UPower/PowerProfiles", "--method", "org.freedesktop.DBus.Properties.Set",
            "org.freedesktop.UPower.PowerProfiles", "ActiveProfile", "<'power-saver'>"));
        SystemState.start();
        Assert.True(Desk.waitFor(() => OS.isBatterySaverOn() && OS.idleSeconds() > 0));
        // The stand-in counts milliseconds since it started a few seconds ago; read as seconds it would be hours.
        Assert.InRange(OS.idleSeconds(), 0.5, 30);
    }
}
