namespace DeskPet;

public sealed class PetBrain
{
    public enum Mode { chill, playful }
    public readonly record struct Heart(double dx, double dy, double scale, double alpha);
    public readonly record struct Snapshot(double time, CatRenderState cat, double headX, double headHeight, GagMark? mark, double scale, IReadOnlyList<Heart> hearts, string? bubble);
    public readonly record struct Toy(CGPoint bottom);
    public readonly record struct Censor(CGRect rect, double alpha, string did);

    public Func<CGPoint> cursorProvider = () => CGPoint.zero;
    public Func<double> idleProvider = () => 0;
    public Action? onTap;

    public PetBrain(World world, ProfileStore store) => throw new NotImplementedException();

    public bool isAsleep => throw new NotImplementedException();
    public bool isCalm => throw new NotImplementedException();
    public bool isHeld => throw new NotImplementedException();
    public bool isGrounded => throw new NotImplementedException();
    public bool isHungry => throw new NotImplementedException();
    public bool needsLiveWindows => throw new NotImplementedException();
    public bool toyIsGrabbed => throw new NotImplementedException();
    public bool toyGrabbable => throw new NotImplementedException();
    public CGPoint visualPos => throw new NotImplementedException();
    public CGPoint menuCenter => throw new NotImplementedException();
    public CGPoint? toyCenter => throw new NotImplementedException();
    public double scale => throw new NotImplementedException();
    public uint? perchWindowID => throw new NotImplementedException();
    public Mode mode => throw new NotImplementedException();
    public Toy? toyInWorld => throw new NotImplementedException();
    public Censor? censorBox => throw new NotImplementedException();

    public void setMenuOpen(bool open) => throw new NotImplementedException();
    public CGRect hitRect() => throw new NotImplementedException();
    public void mouseDown(CGPoint p) => throw new NotImplementedException();
    public void mouseDragged(CGPoint p) => throw new NotImplementedException();
    public void mouseUp(CGPoint p) => throw new NotImplementedException();
    public void grabToy(CGPoint p) => throw new NotImplementedException();
    public void dragToy(CGPoint p) => throw new NotImplementedException();
    public void releaseToy(CGPoint p, CGVector velocity) => throw new NotImplementedException();
    public void update(double dt, double now) => throw new NotImplementedException();
    public Snapshot snapshot() => throw new NotImplementedException();
    public void chill() => throw new NotImplementedException();
    public void play() => throw new NotImplementedException();
    public void startPetting() => throw new NotImplementedException();
    public void feed() => throw new NotImplementedException();
    public void toggleSleep() => throw new NotImplementedException();
    public void say(string text, double seconds) => throw new NotImplementedException();
}
