namespace DeskPet;

public static class CatRenderer
{
    public static void draw(CGContext ctx, PetProfile profile, CatRenderState state) => throw new NotImplementedException();
    public static void drawToy(CGContext ctx, CGRect bounds, CGPoint center, double scale) => throw new NotImplementedException();
    public static void drawCensor(CGContext ctx, CGRect bounds, double cell, double alpha, string did, int seed, (PetProfile profile, CatRenderState state, CGPoint feet, double scale) pet) => throw new NotImplementedException();
    public static void drawMark(CGContext ctx, GagMark mark, CGPoint at, double scale, double time) => throw new NotImplementedException();
    public static void drawHeart(CGContext ctx, CGPoint at, double scale, double alpha) => throw new NotImplementedException();
}
