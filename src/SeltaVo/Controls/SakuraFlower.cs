/*
 * Paints a five-petal flower sized to the smaller side of the control, and draws nothing when no
 * brush resource is found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SeltaVo.Controls;

/// <summary>SakuraBrush ile çizilen beş yapraklı küçük bir sakura çiçeği.</summary>
public class SakuraFlower : Control
{
    public override void Render(DrawingContext context)
    {
        if (!this.TryFindResource("SakuraBrush", out var resource) || resource is not IBrush brush)
            return;

        // Bounds is in parent coordinates, so subtracting its position gives the center in the
        // control's own drawing space; bounds (10,10,40,40) give (30,30) minus (10,10) = (20,20).
        var center = Bounds.Center - Bounds.Position;
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2;
        for (var i = 0; i < 5; i++)
        {
            var turn = Matrix.CreateRotation(i * 2 * Math.PI / 5) * Matrix.CreateTranslation(center.X, center.Y);
            using (context.PushTransform(turn))
                context.DrawEllipse(brush, null, new Point(0, -radius * 0.5), radius * 0.32, radius * 0.5);
        }
        context.DrawEllipse(Brushes.White, null, center, radius * 0.14, radius * 0.14);
    }
}
