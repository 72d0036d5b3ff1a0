using System.Linq;
using System.Reflection;

namespace DeskPet.Shell;

/// <summary>The product name and the version information read from the assembly's attributes.</summary>
public static class AppInfo
{
    public const string name = "Deskfloof";

    public static string version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // "dev" is the marker App checks before recording the last seen version.
            if (string.IsNullOrEmpty(v)) return "dev";
            var plus = v.IndexOf('+');
            // Strips build metadata: "1.4.2+abc" gives "1.4.2". A '+' at index 0 leaves the string
            // as is.
            return plus > 0 ? v[..plus] : v;
        }
    }

    /// <summary>The fourth part of the file version, or "0" when there is none.</summary>
    public static string build
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (string.IsNullOrEmpty(v)) return "0";
            var parts = v.Split('.');
            return parts.Length == 4 ? parts[3] : "0";
        }
    }

    /// <summary>Compares dot-separated versions part by part, reading the leading digits of each
    /// part; missing parts count as zero.</summary>
    public static bool isNewer(string a, string than)
    {
        // Examples: "1.10" is newer than "1.9", "2.0-beta" reads as 2.0, and "1.2" equals "1.2.0",
        // which returns false.
        int[] parse(string s) => s.Split('.').Select(p =>
            int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        var x = parse(a); var y = parse(than);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var xi = i < x.Length ? x[i] : 0;
            var yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi > yi;
        }
        return false;
    }
}
