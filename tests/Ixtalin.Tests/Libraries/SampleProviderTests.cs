/*
 * Checks the AudioEngine's file and stream parts that run without a device: AudioSelectionReader
 * reads a span of a file for one side, WsolaSampleProvider stretches to the ratio's length without
 * changing pitch, and TrackAutomationSampleProvider applies volume and balance automation by
 * session time.
 */
using Ixtalin.AudioEngine.Editing;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.AudioEngine.Processing;
using Ixtalin.Core.Audio;
using NAudio.Wave;

namespace Ixtalin.Tests.Libraries;

public sealed class SampleProviderTests
{
    [Fact]
    public async Task SelectionReader_ReadsTheSpanForOneSideAndClampsToTheFile()
    {
        // Left counts frames, right is constant.
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "ramp.wav"), 2.0,
            (frame, channel) => channel == 0 ? frame / 100_000f : -0.5f);
        var reader = new AudioSelectionReader();

        var clip = await reader.ReadAsync(path, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.0), AudioChannelTarget.Left);
        var tail = await reader.ReadAsync(path, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(9), AudioChannelTarget.Right);

        Assert.Equal((2, 44100, 22050), (clip.Channels, clip.SampleRate, clip.FrameCount));
        Assert.Equal(AudioChannelTarget.Left, clip.SourceTarget);
        Assert.Equal(TimeSpan.FromSeconds(0.5), clip.SourceStart);
        Assert.Equal(0.5, clip.Duration.TotalSeconds, 6);
        Assert.Equal([22050 / 100_000f, -0.5f], clip.Samples[0..2]);
        Assert.Equal(44099 / 100_000f, clip.Samples[^2]);
        Assert.Equal(0.5, tail.Duration.TotalSeconds, 6);
        await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ReadAsync(path, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), AudioChannelTarget.Stereo));
    }

    [Theory]
    [InlineData(2.0)]
    [InlineData(0.5)]
    public void Wsola_OutputLengthFollowsTheRatioAndPitchStays(double ratio)
    {
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "sine.wav"), 1.0, TestAudio.Sine(440, 0.5));
        using var source = new AudioFileReader(path);
        var stretched = new WsolaSampleProvider(source, ratio, 1.0);

        var output = new List<float>();
        var buffer = new float[4096];
        int read;
        while ((read = stretched.Read(buffer, 0, buffer.Length)) > 0)
            output.AddRange(buffer.Take(read));

        Assert.Equal((int)Math.Round(44100 * ratio) * 2, output.Count);
        // Rising zero crossings of the left side count the periods: 440 per second of output.
        var left = output.Where((_, index) => index % 2 == 0).ToArray();
        int periods = Enumerable.Range(1, left.Length - 1).Count(i => left[i - 1] < 0 && left[i] >= 0);
        Assert.InRange(periods, 440 * ratio * 0.95, 440 * ratio * 1.05);
    }

    [Fact]
    public void TrackAutomation_AppliesVolumeAndBalanceBySessionTime()
    {
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "flat.wav"), 2.0, (_, _) => 0.5f, sampleRate: 1000);
        using var source = new AudioFileReader(path);
        AutomationPoint[] volume = [new(0, 0), new(2, -20)];
        AutomationPoint[] balance = [new(1, 0), new(2, -1)];
        var automated = new TrackAutomationSampleProvider(source, 1.0, 0.5, volume, balance);

        var first = new float[1000];
        var second = new float[1000];
        automated.Read(first, 0, first.Length);
        automated.Read(second, 0, second.Length);

        // At 1 s (frame 0): -10 dB, pan 0.5 halves the left side.
        double tenDbDown = Math.Pow(10, -10 / 20.0);
        Assert.Equal(0.5 * tenDbDown * 0.5, first[0], 5);
        Assert.Equal(0.5 * tenDbDown, first[1], 5);
        // The second read starts at frame 500, 1.5 s: -15 dB, balance -0.5 moves the pan to 0.
        double fifteenDbDown = Math.Pow(10, -15 / 20.0);
        Assert.Equal(0.5 * fifteenDbDown, second[0], 5);
        Assert.Equal(0.5 * fifteenDbDown, second[1], 5);
    }
}
