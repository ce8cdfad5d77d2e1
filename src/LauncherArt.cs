using System.Drawing;

namespace BelvaVik {
internal static class LauncherArt {
    /// <summary>
    /// The game's logo art is not part of these sources, so this is a blank, transparent
    /// placeholder.
    /// </summary>
    internal static readonly Image GameLogo = new Bitmap(1, 1);
}
}
