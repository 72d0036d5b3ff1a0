namespace DeskPet;

public sealed class ActionRingLayout
{
    public sealed class Model
    {
        public List<RingItem> items = [];
        public int? index(CGPoint point, CGPoint center) => throw new NotImplementedException();
    }

    public Model model { get; } = new();
    public bool isOpen { get; private set; }
    public double side => throw new NotImplementedException();

    public void open(CGPoint center, double inner, List<RingItem> items, IReadOnlyList<ScreenInfo> screens, double now) => throw new NotImplementedException();
    public CGRect frame(CGPoint center) => throw new NotImplementedException();
    public void close(double now) => throw new NotImplementedException();
    public bool isOnScreen(double now) => throw new NotImplementedException();
    public bool isAnimating(double now) => throw new NotImplementedException();
}
