/*
 * Produces an equalized copy of waveform display data for preview and never modifies the source.
 * Build copies every array and maps each column to a time. For each channel, ApplyChannel samples
 * the combined equalizer response at three fixed probe frequencies and scales that column's values
 * in place.
 */
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

public sealed class WaveformEqualizerPreviewService : IWaveformEqualizerPreviewService
{
    /// <summary>
    /// Probe frequencies standing in for the bass, mid and high bands; the equalizer response is
    /// evaluated only at these three points.
    /// </summary>
    private const double BassPreviewHz = 110;
    private const double MidPreviewHz = 1000;
    private const double HighPreviewHz = 7500;

    public WaveformData Build(WaveformData source, IReadOnlyList<EqualizerOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(operations);

        // With no operations the source instance itself is returned, so callers may get back the
        // same object rather than a copy.
        if (operations.Count == 0)
        {
            return source;
        }

        int count = source.Count;
        double duration = Math.Max(0, source.Duration.TotalSeconds);
        float[] leftMinimums = source.LeftMinimums.ToArray();
        float[] leftMaximums = source.LeftMaximums.ToArray();
        float[] rightMinimums = source.RightMinimums.ToArray();
        float[] rightMaximums = source.RightMaximums.ToArray();
        float[] leftBass = source.LeftBass.ToArray();
        float[] leftMid = source.LeftMid.ToArray();
        float[] leftHigh = source.LeftHigh.ToArray();
        float[] rightBass = source.RightBass.ToArray();
        float[] rightMid = source.RightMid.ToArray();
        float[] rightHigh = source.RightHigh.ToArray();

        for (int index = 0; index < count; index++)
        {
            // Spreads columns evenly from zero to the full duration: with 5 columns over 2 s,
            // column 2 maps to 2 / 4 * 2 = 1.0 s. A single column sits at time zero, which avoids
            // dividing by zero.
            double time = count <= 1 ? 0 : index / (double)(count - 1) * duration;
            ApplyChannel(index, time, AudioChannelTarget.Left, operations, leftMinimums, leftMaximums, leftBass, leftMid, leftHigh);
            ApplyChannel(index, time, AudioChannelTarget.Right, operations, rightMinimums, rightMaximums, rightBass, rightMid, rightHigh);
        }

        return new WaveformData(source.Duration, leftMinimums, leftMaximums, rightMinimums, rightMaximums, leftBass, leftMid, leftHigh, rightBass, rightMid, rightHigh);
    }

    private static void ApplyChannel(int index, double time, AudioChannelTarget target, IReadOnlyList<EqualizerOperation> operations, float[] minimums, float[] maximums, float[] bass, float[] mid, float[] high)
    {
        double bassLinear = EqualizerMath.DbToLinear(EqualizerMath.GetCombinedResponseDb(time, BassPreviewHz, operations, target, 48000, false));
        double midLinear = EqualizerMath.DbToLinear(EqualizerMath.GetCombinedResponseDb(time, MidPreviewHz, operations, target, 48000, false));
        double highLinear = EqualizerMath.DbToLinear(EqualizerMath.GetCombinedResponseDb(time, HighPreviewHz, operations, target, 48000, false));
        // Outline extrema follow the largest band gain, capped to 0..8. With gains 2.0, 1.0 and
        // 0.5, both min and max double, while each band array is multiplied by its own clamped
        // gain.
        double peakLinear = Math.Clamp(Math.Max(bassLinear, Math.Max(midLinear, highLinear)), 0, 8);

        minimums[index] = (float)(minimums[index] * peakLinear);
        maximums[index] = (float)(maximums[index] * peakLinear);
        bass[index] = (float)(bass[index] * Math.Clamp(bassLinear, 0, 8));
        mid[index] = (float)(mid[index] * Math.Clamp(midLinear, 0, 8));
        high[index] = (float)(high[index] * Math.Clamp(highLinear, 0, 8));
    }
}
