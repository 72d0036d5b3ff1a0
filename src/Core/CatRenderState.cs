namespace DeskPet;

/// What the renderer needs of one frame of the pet.
public struct CatRenderState
{
    public CatPose pose;
    public double time;
    /// Where the eyes look, each axis in -1..1.
    public CGVector look;
    public bool facingRight;

    public CatRenderState() { }
}
