/*
 * Draws a geometry given in 24 × 24 units as a rounded outline in the control's foreground, scaled
 * to fill the control's bounds. A change to either the geometry or the foreground triggers a
 * redraw.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Bravibex.App.Controls;

/// <summary>An icon drawn as a stroke: its <see cref="Data"/> geometry, in a 24 × 24 box, outlined in <c>Foreground</c>.</summary>
public sealed class StrokeIcon : TemplatedControl
{
    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<StrokeIcon, Geometry?>(nameof(Data));

    static StrokeIcon()
    {
        // Without this line, changing the geometry or the foreground would not cause a redraw.
        AffectsRender<StrokeIcon>(DataProperty, ForegroundProperty);
    }

    public Geometry? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (Data is null || Foreground is null) return;
        // The width of 2 is in the 24-unit box, so it scales too. Drawn at 48 × 48, the line is 4
        // pixels wide.
        var pen = new Pen(Foreground, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // The scale stretches the 24 box to the bounds. A 48 × 24 control gets a scale of 2 by 1,
        // which distorts the shape.
        using (context.PushTransform(Matrix.CreateScale(Bounds.Width / 24, Bounds.Height / 24)))
            context.DrawGeometry(null, pen, Data);
    }
}
