/*
 * Builds a preview waveform by scaling every stored point of each channel by the amplitude
 * multiplier in effect at that point's time. It leaves the source untouched and returns a new
 * WaveformData with the same duration.
 */
using Ixtalin.DSP.Amplitude;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

/// <summary>
/// Erzeugt deterministische Vorschau-Wellenformen aus der finalen Amplitudenkette.
/// </summary>
public sealed class WaveformAmplitudePreviewService : IWaveformAmplitudePreviewService
{
    public WaveformData Build(
        WaveformData source,
        IReadOnlyList<AmplitudeOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(operations);

        // With no operations, the source instance itself is returned, not a copy.
        if (operations.Count == 0)
            return source;

        var count = source.Count;
        var duration = Math.Max(0, source.Duration.TotalSeconds);
        var leftMinimums = new float[count];
        var leftMaximums = new float[count];
        var rightMinimums = new float[count];
        var rightMaximums = new float[count];
        var leftBass = new float[count];
        var leftMid = new float[count];
        var leftHigh = new float[count];
        var rightBass = new float[count];
        var rightMid = new float[count];
        var rightHigh = new float[count];

        for (var index = 0; index < count; index++)
        {
            // Points are spread evenly from 0 to the duration, with the last one landing exactly
            // on it: 5 points over 2 s sit at 0, 0.5, 1, 1.5 and 2 s. A single point sits at 0,
            // and a negative duration puts every point at 0.
            var time = count == 1
                ? 0
                : index / (double)(count - 1) * duration;

            // Multipliers below zero are clamped to 0, so scaling never flips the sign of a point
            // and a minimum stays at or below its maximum.
            var leftMultiplier = (float)Math.Max(
                0,
                AmplitudeMath.GetMultiplierAt(
                    time,
                    operations,
                    Core.Audio.AudioChannelTarget.Left));
            var rightMultiplier = (float)Math.Max(
                0,
                AmplitudeMath.GetMultiplierAt(
                    time,
                    operations,
                    Core.Audio.AudioChannelTarget.Right));

            // The minimum, maximum and three band arrays of a channel all take that channel's
            // multiplier.
            leftMinimums[index] = source.LeftMinimums[index] * leftMultiplier;
            leftMaximums[index] = source.LeftMaximums[index] * leftMultiplier;
            rightMinimums[index] = source.RightMinimums[index] * rightMultiplier;
            rightMaximums[index] = source.RightMaximums[index] * rightMultiplier;
            leftBass[index] = source.LeftBass[index] * leftMultiplier;
            leftMid[index] = source.LeftMid[index] * leftMultiplier;
            leftHigh[index] = source.LeftHigh[index] * leftMultiplier;
            rightBass[index] = source.RightBass[index] * rightMultiplier;
            rightMid[index] = source.RightMid[index] * rightMultiplier;
            rightHigh[index] = source.RightHigh[index] * rightMultiplier;
        }

        return new WaveformData(
            source.Duration,
            leftMinimums,
            leftMaximums,
            rightMinimums,
            rightMaximums,
            leftBass,
            leftMid,
            leftHigh,
            rightBass,
            rightMid,
            rightHigh);
    }
}
