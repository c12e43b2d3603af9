/*
 * Draws meter dB labels along the top edge on a linear axis, from -60 dB at the left to +12 dB at
 * the right.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Ixtalin.App.Controls;

/// <summary>
/// Draws dB labels directly into the live meter lane so the scale remains crisp at every zoom level.
/// </summary>
public sealed class MasterMeterScaleOverlay : FrameworkElement
{
    /// <summary>
    /// Labels are denser near 0 dB, and every value lies within the -60..+12 range that DbToX
    /// covers.
    /// </summary>
    private static readonly double[] Labels = [-60, -48, -36, -24, -18, -14, -10, -6, -3, 0, 3, 6, 12];

    public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
        nameof(TextBrush), typeof(Brush), typeof(MasterMeterScaleOverlay), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 4 || ActualHeight <= 4) return;

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Typeface typeface = new("Consolas");
        foreach (double value in Labels)
        {
            double x = DbToX(value, ActualWidth);
            // Positive values get an explicit plus sign, so 3 prints as +3, while 0 and negative
            // values print unchanged.
            FormattedText text = new(value > 0 ? $"+{value:0}" : $"{value:0}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 8, TextBrush, pixelsPerDip);
            double left = Math.Clamp(x - (text.Width / 2), 0, Math.Max(0, ActualWidth - text.Width));
            dc.DrawText(text, new Point(left, 0));
        }
    }

    private static double DbToX(double db, double width)
    {
        double clamped = Math.Clamp(db, -60, 12);
        // The mapping is linear over 72 dB: -6 dB gives 54/72 = 0.75, which is 150 px on a 200 px
        // lane, and 0 dB sits at five sixths of the width.
        return ((clamped - -60) / 72d) * width;
    }
}
