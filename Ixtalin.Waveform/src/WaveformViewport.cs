/*
 * Mutable visible time range and zoom, defaulting to 0 to 30 seconds at 1.0.
 */
namespace Ixtalin.Waveform;

public sealed class WaveformViewport
{
    public TimeSpan VisibleStart { get; set; } = TimeSpan.Zero;
    public TimeSpan VisibleEnd { get; set; } = TimeSpan.FromSeconds(30);
    public double Zoom { get; set; } = 1.0;
}
