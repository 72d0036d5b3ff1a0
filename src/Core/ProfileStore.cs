using System.Text.Json.Nodes;
using DeskPet.Shell;

namespace DeskPet;

/// The saved profile, as JSON in the data folder. A store made from a profile keeps it in memory only.
public sealed class ProfileStore
{
    private readonly string? path;
    public PetProfile profile { get; private set; }
    /// No profile was saved before this run.
    public bool isFirstLaunch { get; }
    public event Action? changed;

    public ProfileStore()
    {
        path = Path.Combine(AppPaths.dataFolder, "profile.json");
        isFirstLaunch = !File.Exists(path);
        profile = isFirstLaunch ? new() : read(path);
        // Written at once, so the next start is no longer a first launch.
        if (isFirstLaunch) write();
    }

    public ProfileStore(PetProfile profile) => this.profile = profile;

    public void save(PetProfile profile)
    {
        this.profile = profile;
        write();
        changed?.Invoke();
    }

    private static PetProfile read(string path)
    {
        var p = new PetProfile();
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return p;
            if (Enum.TryParse<Species>((string?)o["species"], out var s)) p.switchSpecies(s);
            p.name = (string?)o["name"] ?? "";
            p.size = (double?)o["size"] is double size and > 0 ? size : 1;
        }
        catch (Exception e) { Log.error("profile", e); }
        return p;
    }

    private void write()
    {
        if (path == null) return;
        try
        {
            var o = new JsonObject { ["species"] = profile.species.ToString(), ["breed"] = profile.breed.id, ["name"] = profile.name, ["size"] = profile.size };
            File.WriteAllText(path + ".tmp", o.ToJsonString());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) { Log.error("profile save", e); }
    }
}
