using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PelteTix.UI.Rendering;

/// <summary>
/// A control that shows one 2D drawing and fills its space.
///
/// The bitmap is drawn stretched to fill the whole control; its proportions are deliberately
/// not kept.
/// </summary>
public sealed class BitmapViewport : Control
{
    /// <summary>
    /// Because this is a styled property, Bitmap can be set through bindings and styles.
    /// </summary>
    public static readonly StyledProperty<Bitmap?> BitmapProperty =
        AvaloniaProperty.Register<BitmapViewport, Bitmap?>(nameof(Bitmap));

    /// <summary>What to show. Left null, nothing is drawn.</summary>
    public Bitmap? Bitmap
    {
        get => GetValue(BitmapProperty);
        set => SetValue(BitmapProperty, value);
    }

    static BitmapViewport()
    {
        // Assigning a new Bitmap repaints.
        AffectsRender<BitmapViewport>(BitmapProperty);
    }

    public override void Render(DrawingContext context)
    {
        var bitmap = Bitmap;
        if (bitmap == null) return;

        // Render draws in the control's own coordinates, so the target starts at 0,0 instead of
        // Bounds.Position.
        var bounds = new Rect(Bounds.Size);
        // A control with zero size draws nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // Stretched to fill, nonuniformly and without keeping proportions.
        context.DrawImage(bitmap, new Rect(bitmap.Size), bounds);
    }
}
