/*
 * Holds an integer rectangle by origin and size; a zero or negative width or height counts as
 * empty.
 */
namespace DeskPet.Shell
{
    public readonly record struct PixelRect(int x, int y, int width, int height)
    {
        public static readonly PixelRect empty = new(0, 0, 0, 0);
        public bool isEmpty => width <= 0 || height <= 0;
    }
}
