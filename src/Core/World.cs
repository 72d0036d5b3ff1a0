namespace DeskPet;

public sealed class World
{
    public World(IDesktop desktop) => throw new NotImplementedException();
    public IReadOnlyList<ScreenInfo> screens => throw new NotImplementedException();
    public double lastPerchMove => throw new NotImplementedException();
    public void update(double now, bool forceFresh, uint? keepPerch = null, bool stable = false) => throw new NotImplementedException();
}
