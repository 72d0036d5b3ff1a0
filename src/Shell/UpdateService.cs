namespace DeskPet.Shell;

public sealed class UpdateService
{
    public static readonly UpdateService shared = new();
    public void checkInBackgroundIfDue(Func<string, string, Task<bool>> ask) => throw new NotImplementedException();
}
