using DeskPet.Shell;

namespace DeskPet.Linux;

internal sealed partial class PopupMenu {
    /// <summary>The entry under a screen pixel; null off the body.</summary>
    private int? indexAt(int x, int y) => throw new NotImplementedException();

    private void redraw() => throw new NotImplementedException();
}
