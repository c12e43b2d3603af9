/*
 * Builds a preview waveform that already shows muted ranges as silence and pasted clips as copies
 * of other audio. Build copies all ten point arrays, turns each operation's start and end time
 * into an index range, and applies the operations in list order, so a later operation overwrites
 * what an earlier one drew in the same range. Pasted points are always read from the unedited
 * source arrays, so a paste shows the original audio even where an earlier mute cleared it.
 */
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Editing;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

/// <summary>
/// Zeichnet Stille und eingefügte Clips bereits im Wellenformobjekt.
/// </summary>
public sealed class WaveformEditPreviewService : IWaveformEditPreviewService
{
    /// <summary>
    /// Floor for durations used as divisors, which keeps a zero or negative duration from dividing
    /// by zero.
    /// </summary>
    private const double MinimumSeconds = 0.000001;

    public WaveformData Build(
        WaveformData source,
        IReadOnlyList<AudioEditOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(operations);

        // With no operations, the source instance is returned unchanged.
        if (operations.Count == 0)
            return source;

        // These are working copies; the source arrays stay unmodified for the paste lookups.
        var leftMinimums = source.LeftMinimums.ToArray();
        var leftMaximums = source.LeftMaximums.ToArray();
        var rightMinimums = source.RightMinimums.ToArray();
        var rightMaximums = source.RightMaximums.ToArray();
        var leftBass = source.LeftBass.ToArray();
        var leftMid = source.LeftMid.ToArray();
        var leftHigh = source.LeftHigh.ToArray();
        var rightBass = source.RightBass.ToArray();
        var rightMid = source.RightMid.ToArray();
        var rightHigh = source.RightHigh.ToArray();

        foreach (var operation in operations)
        {
            var startIndex = TimeToIndex(source, operation.Start, floor: true);
            var endIndex = TimeToIndex(source, operation.End, floor: false);
            // Zero-length or reversed ranges, and ranges whose ends both clamp to the same edge,
            // draw nothing.
            if (endIndex <= startIndex)
                continue;

            if (operation.Kind == AudioEditOperationKind.Mute)
            {
                ApplyMute(
                    operation.ChannelTarget,
                    startIndex, endIndex,
                    leftMinimums, leftMaximums, rightMinimums, rightMaximums,
                    leftBass, leftMid, leftHigh, rightBass, rightMid, rightHigh);
                continue;
            }

            // Kinds other than Mute and Paste, and a paste without a clip, are ignored.
            if (operation.Kind != AudioEditOperationKind.PasteOverwrite || operation.Clip is null)
                continue;

            ApplyPaste(
                source, operation, startIndex, endIndex,
                leftMinimums, leftMaximums, rightMinimums, rightMaximums,
                leftBass, leftMid, leftHigh, rightBass, rightMid, rightHigh);
        }

        return new WaveformData(
            source.Duration,
            leftMinimums, leftMaximums, rightMinimums, rightMaximums,
            leftBass, leftMid, leftHigh, rightBass, rightMid, rightHigh);
    }

    /// <summary>
    /// Zeroes the minimum, maximum and three band values of the targeted channels at every index in
    /// the end-exclusive range; a target other than Stereo, Left or Right clears nothing.
    /// </summary>
    private static void ApplyMute(
        AudioChannelTarget target,
        int startIndex,
        int endIndex,
        float[] leftMinimums,
        float[] leftMaximums,
        float[] rightMinimums,
        float[] rightMaximums,
        float[] leftBass,
        float[] leftMid,
        float[] leftHigh,
        float[] rightBass,
        float[] rightMid,
        float[] rightHigh)
    {
        for (var index = startIndex; index < endIndex; index++)
        {
            if (target is AudioChannelTarget.Stereo or AudioChannelTarget.Left)
            {
                ClearChannel(index,
                    leftMinimums, leftMaximums, leftBass, leftMid, leftHigh);
            }
            if (target is AudioChannelTarget.Stereo or AudioChannelTarget.Right)
            {
                ClearChannel(index,
                    rightMinimums, rightMaximums, rightBass, rightMid, rightHigh);
            }
        }
    }

    /// <summary>
    /// Fills the range by mapping each point back into the clip. With 101 points over 10 s, a paste
    /// at 2 s and a 1 s clip starting at 6 s, index 25 lies at 2.5 s, halfway into the clip, so it
    /// reads source time 6.5 s, which maps to index 65.
    /// </summary>
    private static void ApplyPaste(
        WaveformData source,
        AudioEditOperation operation,
        int startIndex,
        int endIndex,
        float[] leftMinimums,
        float[] leftMaximums,
        float[] rightMinimums,
        float[] rightMaximums,
        float[] leftBass,
        float[] leftMid,
        float[] leftHigh,
        float[] rightBass,
        float[] rightMid,
        float[] rightHigh)
    {
        var clip = operation.Clip!;
        var clipSeconds = Math.Max(MinimumSeconds, clip.Duration.TotalSeconds);
        var totalSeconds = Math.Max(MinimumSeconds, source.Duration.TotalSeconds);

        for (var index = startIndex; index < endIndex; index++)
        {
            var outputSeconds = index / (double)Math.Max(1, source.Count - 1) * totalSeconds;
            // Clamping pins points that lie beyond the clip's length to its first or last moment.
            var normalized = Math.Clamp(
                (outputSeconds - operation.Start.TotalSeconds) / clipSeconds,
                0.0,
                1.0);
            var sourceSeconds = clip.SourceStart.TotalSeconds + normalized * clipSeconds;
            var sourceIndex = Math.Clamp(
                (int)Math.Round(sourceSeconds / totalSeconds * (source.Count - 1)),
                0,
                source.Count - 1);

            if (operation.ChannelTarget is AudioChannelTarget.Stereo or AudioChannelTarget.Left)
            {
                // A destination channel reads the opposite source channel only when the clip names
                // that channel, so a clip from Left fills both sides from the left arrays.
                var sourceIsLeft = clip.SourceTarget != AudioChannelTarget.Right;
                CopyChannel(index, sourceIndex,
                    sourceIsLeft ? source.LeftMinimums : source.RightMinimums,
                    sourceIsLeft ? source.LeftMaximums : source.RightMaximums,
                    sourceIsLeft ? source.LeftBass : source.RightBass,
                    sourceIsLeft ? source.LeftMid : source.RightMid,
                    sourceIsLeft ? source.LeftHigh : source.RightHigh,
                    leftMinimums, leftMaximums, leftBass, leftMid, leftHigh);
            }
            if (operation.ChannelTarget is AudioChannelTarget.Stereo or AudioChannelTarget.Right)
            {
                var sourceIsRight = clip.SourceTarget != AudioChannelTarget.Left;
                CopyChannel(index, sourceIndex,
                    sourceIsRight ? source.RightMinimums : source.LeftMinimums,
                    sourceIsRight ? source.RightMaximums : source.LeftMaximums,
                    sourceIsRight ? source.RightBass : source.LeftBass,
                    sourceIsRight ? source.RightMid : source.LeftMid,
                    sourceIsRight ? source.RightHigh : source.LeftHigh,
                    rightMinimums, rightMaximums, rightBass, rightMid, rightHigh);
            }
        }
    }

    /// <summary>
    /// Converts a time to a point index scaled by Count, using the floor for starts and the ceiling
    /// for ends, clamped to 0..Count so the result works as an exclusive end. With 100 points over
    /// 10 s, 2.34 s gives 23 as a start and 5.01 s gives 51 as an end.
    /// </summary>
    private static int TimeToIndex(WaveformData source, TimeSpan time, bool floor)
    {
        var totalSeconds = Math.Max(MinimumSeconds, source.Duration.TotalSeconds);
        var raw = Math.Clamp(time.TotalSeconds / totalSeconds, 0.0, 1.0) * source.Count;
        return Math.Clamp((int)(floor ? Math.Floor(raw) : Math.Ceiling(raw)), 0, source.Count);
    }

    /// <summary>
    /// Sets the value at one index to 0 in each array given.
    /// </summary>
    private static void ClearChannel(int index, params float[][] arrays)
    {
        foreach (var array in arrays)
            array[index] = 0;
    }

    /// <summary>
    /// Copies one point across all five arrays of a channel.
    /// </summary>
    private static void CopyChannel(
        int destinationIndex,
        int sourceIndex,
        float[] sourceMinimums,
        float[] sourceMaximums,
        float[] sourceBass,
        float[] sourceMid,
        float[] sourceHigh,
        float[] destinationMinimums,
        float[] destinationMaximums,
        float[] destinationBass,
        float[] destinationMid,
        float[] destinationHigh)
    {
        destinationMinimums[destinationIndex] = sourceMinimums[sourceIndex];
        destinationMaximums[destinationIndex] = sourceMaximums[sourceIndex];
        destinationBass[destinationIndex] = sourceBass[sourceIndex];
        destinationMid[destinationIndex] = sourceMid[sourceIndex];
        destinationHigh[destinationIndex] = sourceHigh[sourceIndex];
    }
}
