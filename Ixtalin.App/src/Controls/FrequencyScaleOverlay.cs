/*
 * Draws frequency captions along the bottom edge, with no gridlines, on the same 20 Hz to 20 kHz
 * logarithmic axis the other controls use.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Ixtalin.App.Controls;

/// <summary>
/// Renders frequency labels directly into the lane so they scale crisply with the displayed range.
/// </summary>
public sealed class FrequencyScaleOverlay : FrameworkElement
{
    /// <summary>
    /// Marks run from 50 to 10k, leaving the 20 Hz and 20 kHz edges unlabeled.
    /// </summary>
    private static readonly (double Frequency, string Label)[] Marks =
    [
        (50, "50"), (100, "100"), (200, "200"), (500, "500"), (1_000, "1k"), (2_000, "2k"), (5_000, "5k"), (10_000, "10k")
    ];

    public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(
        nameof(TextBrush), typeof(Brush), typeof(FrequencyScaleOverlay), new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Nothing is drawn when the control is 20 px wide or less, or 10 px high or less.
        if (ActualWidth <= 20 || ActualHeight <= 10) return;

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach ((double frequency, string label) in Marks)
        {
            double x = FrequencyToX(frequency, ActualWidth);
            FormattedText text = new(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, TextBrush, pixelsPerDip);
            // Each label is centered on its x but clamped one pixel inside both edges. At width
            // 400 the 1k mark sits near 226 px, so its left edge is about 226 minus half the text
            // width.
            double left = Math.Clamp(x - (text.Width / 2), 1, Math.Max(1, ActualWidth - text.Width - 1));
            double top = Math.Max(0, ActualHeight - text.Height - 1);
            drawingContext.DrawText(text, new Point(left, top));
        }
    }

    private static double FrequencyToX(double frequency, double width)
    {
        return Math.Log(Math.Clamp(frequency, 20, 20_000) / 20d) / Math.Log(1000) * width;
    }
}
