namespace DeskPet;

public static class ActionRingView
{
    public static void draw(CGContext ctx, ActionRingLayout ring, int? hovered, bool dark, double now) => throw new NotImplementedException();
}
