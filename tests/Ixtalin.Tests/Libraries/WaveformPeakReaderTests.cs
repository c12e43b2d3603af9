/*
 * Checks WaveformPeakReader on made files: per-channel peaks and band arrays follow the signal, and
 * a long mono file is folded into at most the requested bucket count with its peak kept in place.
 */
using Ixtalin.Waveform.Services;

namespace Ixtalin.Tests.Libraries;

public sealed class WaveformPeakReaderTests
{
    [Fact]
    public async Task ReadAsync_GivesPeaksAndBandsPerChannel()
    {
        // Left: 100 Hz at 0.8, right: 8 kHz at 0.3.
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "stereo.wav"), 1.0,
            (frame, channel) => channel == 0 ? TestAudio.Sine(100, 0.8)(frame, 0) : TestAudio.Sine(8000, 0.3)(frame, 1));

        var data = await new WaveformPeakReader().ReadAsync(path);

        Assert.Equal(1.0, data.Duration.TotalSeconds, 3);
        Assert.Equal(690, data.Count);
        Assert.InRange(data.LeftMaximums.Max(), 0.79f, 0.8f);
        Assert.InRange(data.LeftMinimums.Min(), -0.8f, -0.79f);
        Assert.InRange(data.RightMaximums.Max(), 0.28f, 0.3f);
        Assert.InRange(data.RightMinimums.Min(), -0.3f, -0.28f);
        Assert.True(data.LeftBass.Max() > 5 * data.LeftHigh.Max());
        Assert.True(data.RightHigh.Max() > 5 * data.RightBass.Max());
    }

    [Fact]
    public async Task ReadAsync_FoldsLongMonoFileAndKeepsPeakInPlace()
    {
        // 13 s of mono at 0.1 with one 0.9 click at 6.5 s: more than twice 4096 buckets of 64 frames.
        const int clickFrame = 286_650;
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "mono.wav"), 13.0,
            (frame, _) => frame == clickFrame ? 0.9f : 0.1f, channels: 1);

        var data = await new WaveformPeakReader().ReadAsync(path, maxPeakCount: 1000);

        Assert.InRange(data.Count, 2048, 4096);
        int peak = Array.IndexOf(data.LeftMaximums, data.LeftMaximums.Max());
        Assert.Equal(0.9f, data.LeftMaximums[peak]);
        Assert.Equal(peak, Array.IndexOf(data.RightMaximums, data.RightMaximums.Max()));
        Assert.InRange(peak * data.Duration.TotalSeconds / data.Count, 6.45, 6.55);
        Assert.Equal(0.1f, data.LeftMinimums.Min());
    }
}
