/*
 * Launches the built program as a separate dotnet process with DISPLAY removed, and expects exit
 * code 1, the reason on standard error and a line about it in the log file under the temporary
 * home.
 */
using System.Diagnostics;

namespace DeskPet.Tests;

public class ProgramTests
{
    [Fact]
    public void refusesWithoutDisplay()
    {
        using var home = new TempHome();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Deskfloof.dll"));
        home.apply(info.Environment);
        info.Environment.Remove("DISPLAY");
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("DISPLAY is not set", err);
        Assert.Contains("no DISPLAY", File.ReadAllText(Path.Combine(home.data, "deskfloof", "deskfloof.log")));
    }
}
