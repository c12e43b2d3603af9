/*
 * Describes one equalizer edit: a time range, a channel target, 31 band gains in dB and a loudness
 * switch. It is identified by a Guid, which the processor uses to keep filter state across edits.
 * Create normalizes the input before building the record.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.DSP.Equalizer;

public sealed record EqualizerOperation(
    Guid Id,
    TimeSpan Start,
    TimeSpan End,
    AudioChannelTarget ChannelTarget,
    double[] BandGainsDb,
    bool LoudnessEnabled,
    string DisplayName)
{
    /// <summary>
    /// Must equal the length of CenterFrequenciesHz, because band loops index that table by band
    /// number.
    /// </summary>
    public const int BandCount = 31;

    /// <summary>
    /// Internationally standardized frequencies for the 31-band graphic EQ
    /// (one-third-octave centers from 20 Hz to 20 kHz).
    /// </summary>
    public static readonly double[] CenterFrequenciesHz =
    {
        20,
        25,
        31.5,
        40, 50, 63, 80,
        100, 125, 160, 200, 250, 315, 400, 500, 630, 800,
        1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000,
        10000, 12500, 16000,
        20000
    };

    /// <summary>
    /// Gains within 0.0001 dB of zero count as flat; the processor drops neutral operations.
    /// </summary>
    public bool IsNeutral => !LoudnessEnabled && BandGainsDb.All(gain => Math.Abs(gain) < 0.0001);

    /// <summary>
    /// Swaps a reversed range, copies at most 31 gains clamped to ±18 dB, leaves missing bands at 0
    /// dB and always assigns a fresh Id. With 10 gains supplied, bands 10 to 30 stay at 0 dB.
    /// </summary>
    public static EqualizerOperation Create(
        TimeSpan start,
        TimeSpan end,
        AudioChannelTarget channelTarget,
        IReadOnlyList<double>? bandGainsDb = null,
        bool loudnessEnabled = false,
        string displayName = "31-Band Graphic EQ")
    {
        if (end < start)
        {
            (start, end) = (end, start);
        }

        var gains = new double[BandCount];

        if (bandGainsDb is not null)
        {
            var count = Math.Min(BandCount, bandGainsDb.Count);

            for (var i = 0; i < count; i++)
            {
                gains[i] = Math.Clamp(bandGainsDb[i], -18, 18);
            }
        }

        return new EqualizerOperation(
            Guid.NewGuid(),
            start,
            end,
            channelTarget,
            gains,
            loudnessEnabled,
            displayName);
    }
}
