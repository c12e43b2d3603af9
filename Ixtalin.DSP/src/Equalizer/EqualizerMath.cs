/*
 * Computes the equalizer's display curve from band gains, without running any filters.
 * GetEffectiveBandGainDb gives each band's stored gain plus the optional loudness contour,
 * clamped. GetResponseDb interpolates those band gains in log frequency for one operation.
 * GetCombinedResponseDb sums every operation active at a given time and channel, and
 * GetStrongestGroupResponseDb samples that sum at the band centers inside a range. The processor
 * reuses GetEffectiveBandGainDb and GetGraphicBandQ, so the display and playback read the same
 * per-band gains.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.DSP.Equalizer;

public static class EqualizerMath
{
    /// <summary>
    /// Q of a one-third-octave band.
    /// </summary>
    private const double OneThirdOctaveQ = 4.318473;

    /// <summary>
    /// Returns one operation's gain in dB as a straight line between adjacent band gains on a
    /// log-frequency axis, not the true biquad curve. The input frequency is clamped to between 1
    /// Hz and 49.9% of the sample rate, with that ceiling never below 2 Hz, and the result is
    /// clamped to ±36 dB.
    /// </summary>
    public static double GetResponseDb(
        EqualizerOperation operation,
        double frequencyHz,
        int sampleRate = 48000)
    {
        ArgumentNullException.ThrowIfNull(operation);

        var frequency = Math.Clamp(
            frequencyHz,
            1,
            Math.Max(2, sampleRate * 0.499));

        var centers = EqualizerOperation.CenterFrequenciesHz;

        // Outside the 20 Hz - 20 kHz grid, don't project infinite biquad responses:
        // clamp to the neighbouring constant band.
        if (frequency <= centers[0])
        {
            var g0 = GetEffectiveBandGainDb(operation, 0);
            return Math.Clamp(g0, -36, 36);
        }

        if (frequency >= centers[^1])
        {
            var gN = GetEffectiveBandGainDb(operation, centers.Length - 1);
            return Math.Clamp(gN, -36, 36);
        }

        // Smoothly interpolate between the two nearest bands in log frequency,
        // approximating how overlapping biquads sum in real time.
        var logF = Math.Log(frequency);

        // Starting at 1 is enough because the early returns leave the frequency strictly between
        // the first and last centers. The loop stops at the first center at or above the
        // frequency, so upperIndex ends between 1 and 30 and lowerIndex is the center just below
        // it.
        var upperIndex = 1;
        while (upperIndex < centers.Length && centers[upperIndex] < frequency)
        {
            upperIndex++;
        }

        var lowerIndex = Math.Max(0, upperIndex - 1);
        upperIndex = Math.Min(centers.Length - 1, upperIndex);

        var logLower = Math.Log(centers[lowerIndex]);
        var logUpper = Math.Log(centers[upperIndex]);

        double fraction;

        // Guards the division below against two equal neighbouring centers; the strictly rising
        // center table never triggers it.
        if (logUpper <= logLower)
        {
            fraction = 0;
        }
        else
        {
            // For 1100 Hz between the 1000 and 1250 Hz centers, fraction = ln(1.1)/ln(1.25) ≈
            // 0.43, so band gains of 0 and 6 dB give about 2.6 dB.
            fraction = Math.Clamp((logF - logLower) / (logUpper - logLower), 0, 1);
        }

        var gLower = GetEffectiveBandGainDb(operation, lowerIndex);
        var gUpper = GetEffectiveBandGainDb(operation, upperIndex);
        var value = gLower + ((gUpper - gLower) * fraction);

        return Math.Clamp(value, -36, 36);
    }

    /// <summary>
    /// Sums every operation whose half-open range Start &lt;= t &lt; End contains the time and
    /// whose channel target overlaps the requested one. An empty list gives 0 dB, and the total is
    /// clamped to ±72 dB.
    /// </summary>
    public static double GetCombinedResponseDb(
        double timeSeconds,
        double frequencyHz,
        IReadOnlyList<EqualizerOperation> operations,
        AudioChannelTarget channelTarget,
        int sampleRate = 48000,
        bool averageSingleChannelForStereoView = false)
    {
        var db = 0.0;

        foreach (var operation in operations)
        {
            if (timeSeconds < operation.Start.TotalSeconds || timeSeconds >= operation.End.TotalSeconds)
            {
                continue;
            }

            if (!TargetsOverlap(operation.ChannelTarget, channelTarget))
            {
                continue;
            }

            var operationDb = GetResponseDb(operation, frequencyHz, sampleRate);

            // When the stereo view shows an operation that affects only one channel,
            // display the average of the two channels.
            if (averageSingleChannelForStereoView &&
                channelTarget == AudioChannelTarget.Stereo &&
                operation.ChannelTarget != AudioChannelTarget.Stereo)
            {
                // For example, a +6 dB left-only operation shows as +3 dB in the Stereo view.
                operationDb *= 0.5;
            }

            // Overlapping operations add up in dB.
            db += operationDb;
        }

        return Math.Clamp(db, -72, 72);
    }

    /// <summary>
    /// Returns the combined response with the largest magnitude among the band centers
    /// inside the given frequency range.
    /// </summary>
    public static double GetStrongestGroupResponseDb(
        double timeSeconds,
        IReadOnlyList<EqualizerOperation> operations,
        AudioChannelTarget channelTarget,
        double minimumHz,
        double maximumHz)
    {
        // Starts at 0, so a range containing no band centers returns 0 dB. Only a strictly larger
        // magnitude replaces the pick, so on a tie the lower-frequency band and its sign win.
        var selected = 0.0;

        foreach (var center in EqualizerOperation.CenterFrequenciesHz)
        {
            if (center < minimumHz || center > maximumHz)
            {
                continue;
            }

            // Uses the default 48 kHz rate and no stereo averaging.
            var value = GetCombinedResponseDb(
                timeSeconds,
                center,
                operations,
                channelTarget);

            if (Math.Abs(value) > Math.Abs(selected))
            {
                selected = value;
            }
        }

        return selected;
    }

    /// <summary>
    /// Amplitude ratio, not power: 6 dB gives about 1.995 and -6 dB about 0.501.
    /// </summary>
    public static double DbToLinear(double db)
    {
        return Math.Pow(10, db / 20.0);
    }

    /// <summary>
    /// Stereo on either side matches anything; otherwise the two targets must be equal, so Left and
    /// Right never overlap.
    /// </summary>
    public static bool TargetsOverlap(
        AudioChannelTarget operationTarget,
        AudioChannelTarget requestedTarget)
    {
        if (operationTarget == AudioChannelTarget.Stereo ||
            requestedTarget == AudioChannelTarget.Stereo)
        {
            return true;
        }

        return operationTarget == requestedTarget;
    }

    /// <summary>
    /// An out-of-range index reads as 0 dB stored gain, but loudness still uses the nearest valid
    /// band center because the index is clamped before the lookup. The sum is clamped to ±24 dB, so
    /// a +18 dB stored boost plus 5 dB of loudness gives 23 dB.
    /// </summary>
    internal static double GetEffectiveBandGainDb(
        EqualizerOperation operation,
        int bandIndex)
    {
        var gain = bandIndex >= 0 && bandIndex < operation.BandGainsDb.Length
            ? operation.BandGainsDb[bandIndex]
            : 0;

        // Loudness compensation boosts lows and highs for low-volume listening,
        // leaving the mids untouched.
        if (operation.LoudnessEnabled)
        {
            gain += GetLoudnessGainDb(
                EqualizerOperation.CenterFrequenciesHz[Math.Clamp(bandIndex, 0, EqualizerOperation.BandCount - 1)]);
        }

        return Math.Clamp(gain, -24, 24);
    }

    internal static double GetGraphicBandQ()
    {
        return OneThirdOctaveQ;
    }

    /// <summary>
    /// Loudness contour interpolated in log frequency between fixed points.
    /// </summary>
    private static double GetLoudnessGainDb(double frequencyHz)
    {
        // For 100 Hz, the 63-125 Hz segment gives t = ln(100/63)/ln(125/63) ≈ 0.67, so 4.2 - 1.2 ×
        // 0.67 ≈ 3.4 dB. Frequencies above 500 Hz and up to 3 kHz add nothing.
        var frequency = Math.Clamp(frequencyHz, 20, 20000);

        if (frequency <= 31.5)
        {
            return 5;
        }

        if (frequency <= 63)
        {
            return LerpLog(frequency, 31.5, 63, 5, 4.2);
        }

        if (frequency <= 125)
        {
            return LerpLog(frequency, 63, 125, 4.2, 3.0);
        }

        if (frequency <= 250)
        {
            return LerpLog(frequency, 125, 250, 3.0, 1.4);
        }

        if (frequency <= 500)
        {
            return LerpLog(frequency, 250, 500, 1.4, 0.4);
        }

        if (frequency <= 3000)
        {
            return 0;
        }

        if (frequency <= 8000)
        {
            return LerpLog(frequency, 3000, 8000, 0, 1.4);
        }

        if (frequency <= 16000)
        {
            return LerpLog(frequency, 8000, 16000, 1.4, 2.4);
        }

        return LerpLog(frequency, 16000, 20000, 2.4, 1.8);
    }

    /// <summary>
    /// Interpolates gain linearly in log frequency between (f0, g0) and (f1, g1). Because t is
    /// clamped, a frequency outside the segment takes the nearer endpoint's gain. f0 and f1 must be
    /// positive and different.
    /// </summary>
    private static double LerpLog(
        double frequency,
        double f0,
        double f1,
        double g0,
        double g1)
    {
        var t = Math.Clamp(
            Math.Log(frequency / f0) / Math.Log(f1 / f0),
            0,
            1);

        return g0 + ((g1 - g0) * t);
    }
}
