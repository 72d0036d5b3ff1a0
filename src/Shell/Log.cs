namespace DeskPet.Shell;

/// Timestamped lines to stderr and to deskfloof.log in the data folder.
public static class Log
{
    private static readonly object gate = new();

    public static void info(string message) => write("info", message);
    public static void error(string message, Exception e) => write("error", $"{message}: {e.GetType().Name}: {e.Message}");

    private static void write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        lock (gate)
        {
            Console.Error.WriteLine(line);
            // A log that can't be written never stops the app.
            try { File.AppendAllText(Path.Combine(AppPaths.dataFolder, "deskfloof.log"), line + "\n"); }
            catch { }
        }
    }
}
