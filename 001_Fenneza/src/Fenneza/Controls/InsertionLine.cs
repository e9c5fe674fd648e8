using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Fenneza;

/// <summary>The line over a list that shows where a dragged item would land, <see cref="At"/>
/// pixels from the list's top; none while <see cref="At"/> is null.</summary>
public sealed class InsertionLine : Adorner
{
    readonly Pen pen;
    double? at;

    public InsertionLine(UIElement list, Brush brush) : base(list)
    {
        IsHitTestVisible = false;
        pen = new Pen(brush, 2);
        pen.Freeze();
    }

    public double? At
    {
        get => at;
        set
        {
            if (at == value) return;
            at = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (at is not { } y) return;
        drawing.DrawLine(pen, new Point(4, y), new Point(AdornedElement.RenderSize.Width - 4, y));
    }
}
