namespace DeskPet;

public sealed class ProfileStore
{
    public PetProfile profile { get; private set; }
    public bool isFirstLaunch { get; }
    public event Action? changed;

    public ProfileStore() => throw new NotImplementedException();
    public ProfileStore(PetProfile profile) => this.profile = profile;
}
