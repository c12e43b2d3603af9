/*
 * Checks that EqualizerProcessor boosts and cuts the 1 kHz band of a sine by the set gain, leaves a
 * tone far from the band alone, and works only inside the operation's range.
 */
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.Tests.Libraries;

public sealed class EqualizerProcessorTests
{
    private const int Rate = 48000;

    // Runs one second of a stereo sine through the processor in 10 ms blocks and returns the level
    // change in dB over the second half.
    private static double GainDb(double frequency, double bandGainDb, TimeSpan end)
    {
        var gains = new double[EqualizerOperation.BandCount];
        gains[Array.IndexOf(EqualizerOperation.CenterFrequenciesHz, 1000.0)] = bandGainDb;
        var processor = new EqualizerProcessor();
        processor.ReplaceOperations([EqualizerOperation.Create(TimeSpan.Zero, end, AudioChannelTarget.Stereo, gains)]);
        var input = Enumerable.Range(0, 2 * Rate).Select(i => TestAudio.Sine(frequency, 0.25, Rate)(i / 2, 0)).ToArray();
        var output = (float[])input.Clone();
        for (int block = 0; block < 100; block++)
            processor.Process(output, block * 960, 960, Rate, 2, TimeSpan.FromSeconds(block * 0.01));

        double Rms(float[] samples) => Math.Sqrt(samples.Skip(Rate).Average(sample => sample * sample));
        return 20 * Math.Log10(Rms(output) / Rms(input));
    }

    [Fact]
    public void Process_BoostsAndCutsTheBandInsideTheRange()
    {
        Assert.InRange(GainDb(1000, 12, TimeSpan.FromSeconds(1)), 11.5, 12.5);
        Assert.InRange(GainDb(1000, -12, TimeSpan.FromSeconds(1)), -12.5, -11.5);
        Assert.InRange(GainDb(100, 12, TimeSpan.FromSeconds(1)), -0.2, 0.2);
        Assert.Equal(0, GainDb(1000, 12, TimeSpan.FromSeconds(0.4)), 6);
    }
}
