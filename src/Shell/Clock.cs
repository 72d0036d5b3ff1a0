using System.Diagnostics;

namespace DeskPet.Shell;

/// Monotonic seconds since the process started; wall-clock changes never move it.
public static class Clock
{
    private static readonly Stopwatch watch = Stopwatch.StartNew();

    public static double now() => watch.Elapsed.TotalSeconds;
}
