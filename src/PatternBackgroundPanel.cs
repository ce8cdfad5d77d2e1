using System.Drawing;
using System.Windows.Forms;

namespace BelvaVik {
/// <summary>
/// Paints a plain grid over its BackColor, one line every spacing pixels in both directions.
/// Transparent children show it through.
/// </summary>
internal sealed class PatternBackgroundPanel : Panel {
    private readonly int spacing;
    internal PatternBackgroundPanel(int spacing) {
        this.spacing = spacing;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
    protected override void OnPaintBackground(PaintEventArgs args) {
        base.OnPaintBackground(args);
        using (Pen pen = new Pen(Color.FromArgb(24, Color.White))) {
            for (int x = 0; x < ClientSize.Width; x += spacing) args.Graphics.DrawLine(pen, x, 0, x, ClientSize.Height);
            for (int y = 0; y < ClientSize.Height; y += spacing) args.Graphics.DrawLine(pen, 0, y, ClientSize.Width, y);
        }
    }
}
}
