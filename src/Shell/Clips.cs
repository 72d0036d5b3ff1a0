namespace DeskPet.Shell;

public static class Clips
{
    public static CGColor accentColor;
    public static double duration(ClipKind kind) => throw new NotImplementedException();
    public static void draw(ClipKind kind, CGContext ctx, CGSize size, double at, PetProfile profile) => throw new NotImplementedException();
}
