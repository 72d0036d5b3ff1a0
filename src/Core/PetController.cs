namespace DeskPet;

/// The pet window's fixed geometry, shared by the shell and the renderer.
public static class PetController
{
    /// The pet window in points: room for the pet, its bubble above and its Z's beside it.
    public static readonly CGSize viewSize = new(260, 220);
    /// Where the pet's feet stand inside the view.
    public static readonly CGPoint anchor = new(130, 8);
}
