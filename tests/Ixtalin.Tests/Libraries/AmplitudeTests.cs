/*
 * Checks the amplitude edits: AmplitudeMath's gain, fades, side targeting and folding, and
 * AmplitudeProcessor scaling a buffer, including a normalize-style gain that lifts a 0.5 peak to
 * -1 dBFS as the editor's Normalize computes it.
 */
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Amplitude;

namespace Ixtalin.Tests.Libraries;

public sealed class AmplitudeTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void GetMultiplierAt_StacksGainAndFadesPerSide()
    {
        AmplitudeOperation[] operations =
        [
            AmplitudeOperation.FadeIn(S(0), S(2)),
            AmplitudeOperation.Gain(S(1), S(3), 6, channelTarget: AudioChannelTarget.Left),
            AmplitudeOperation.FadeOut(S(2), S(4), AudioChannelTarget.Right),
        ];
        double boost = Math.Pow(10, 6 / 20.0);

        Assert.Equal(0.25, AmplitudeMath.GetMultiplierAt(0.5, operations, AudioChannelTarget.Right), 9);
        Assert.Equal(0.75 * boost, AmplitudeMath.GetMultiplierAt(1.5, operations, AudioChannelTarget.Left), 9);
        Assert.Equal(0.75, AmplitudeMath.GetMultiplierAt(1.5, operations, AudioChannelTarget.Right), 9);
        Assert.Equal(0.125, AmplitudeMath.GetMultiplierAt(3.75, operations, 1, 2), 9);
        Assert.Equal(1.0, AmplitudeMath.GetMultiplierAt(3.75, operations, 0, 2), 9);
        // Mono asks as Stereo, so the left-only gain and the right-only fade both apply.
        Assert.Equal(boost * 0.5, AmplitudeMath.GetMultiplierAt(3, operations, 0, 1), 9);
        Assert.Equal(Math.Sqrt((boost * boost + 0.75 * 0.75) / 2), AmplitudeMath.GetMultiplierAt(2.5, operations), 9);
        Assert.Equal(1.0, AmplitudeMath.GetMultiplierAt(5, operations), 9);
    }

    [Fact]
    public void Process_ScalesEachFrameByItsTimeAndSide()
    {
        // Two seconds of stereo 0.5 at 100 Hz, starting at 1 s.
        const int rate = 100;
        var samples = Enumerable.Repeat(0.5f, 2 * 2 * rate).ToArray();
        var processor = new AmplitudeProcessor();
        double normalizeDb = -1 - 20 * Math.Log10(0.5);
        processor.ReplaceOperations([AmplitudeOperation.Gain(S(1), S(1.5), normalizeDb), AmplitudeOperation.FadeOut(S(2), S(3), AudioChannelTarget.Right)]);

        processor.Process(samples, 0, samples.Length, rate, 2, S(1));

        float minusOneDbfs = (float)Math.Pow(10, -1 / 20.0);
        Assert.Equal([minusOneDbfs, minusOneDbfs], samples[0..2]);
        Assert.Equal([minusOneDbfs, minusOneDbfs], samples[50..52]);
        Assert.Equal([0.5f, 0.5f], samples[120..122]);
        Assert.Equal([0.5f, 0.25f], samples[300..302]);
    }
}
