/*
 * Plays made files through NAudioPlaybackEngine with the editor's realtime chain (edit, equalizer,
 * amplitude, as the program joins them) on the stand-in audio device (stubs/winmm): transport,
 * meters, live gain, volume and the load rules. Timing checks allow one device latency (300 ms)
 * of slack; the device reads ahead by up to one latency. The bodies run on the thread pool, off
 * xunit's synchronization context, so a busy test thread delays neither the clock nor the device.
 */
using System.Diagnostics;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Effects;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.Tests.Playback;

[Collection("Playback")]
public sealed class NAudioPlaybackEngineTests
{
    private readonly AmplitudeProcessor _amplitude = new();

    // Three seconds of 440 Hz, left at 0.5 (-6 dBFS), right at 0.25 (-12 dBFS).
    private static string MakeFile() => TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "ton.wav"), 3.0,
        (frame, channel) => TestAudio.Sine(440, channel == 0 ? 0.5 : 0.25)(frame, channel));

    private NAudioPlaybackEngine NewEngine()
        => new(new RealtimeSampleProcessorChain(new AudioEditProcessor(), new EqualizerProcessor(), _amplitude));

    [Fact]
    public Task Transport_PlaysPausesSeeksAndStops() => Task.Run(async () =>
    {
        using var engine = NewEngine();
        engine.Load(MakeFile());
        var watch = Stopwatch.StartNew();

        engine.Play();
        await Task.Delay(700);
        double elapsed = watch.Elapsed.TotalSeconds;
        Assert.True(engine.IsPlaying);
        Assert.InRange(engine.Position.TotalSeconds, elapsed - 0.3, elapsed + 0.6);

        engine.Pause();
        await Task.Delay(50);
        var held = engine.Position;
        await Task.Delay(400);
        Assert.False(engine.IsPlaying);
        Assert.Equal(held, engine.Position);

        engine.Seek(TimeSpan.FromSeconds(-2));
        Assert.Equal(TimeSpan.Zero, engine.Position);
        engine.Seek(TimeSpan.FromSeconds(99));
        Assert.Equal(engine.Duration, engine.Position);

        // Play at the end starts again from the beginning.
        watch.Restart();
        engine.Play();
        await Task.Delay(100);
        Assert.True(engine.IsPlaying);
        Assert.InRange(engine.Position.TotalSeconds, 0.01, watch.Elapsed.TotalSeconds + 0.6);

        engine.Stop();
        Assert.False(engine.IsPlaying);
        Assert.Equal(TimeSpan.Zero, engine.Position);
    });

    [Fact]
    public Task Meters_ReadTheFileAndFollowLiveGain() => Task.Run(async () =>
    {
        using var engine = NewEngine();
        engine.Load(MakeFile());
        engine.Volume = 1.5f;
        Assert.Equal(1f, engine.Volume);
        // Monitor volume comes after the meters, so silence on the output leaves them reading.
        engine.Volume = -0.2f;
        Assert.Equal(0f, engine.Volume);

        engine.Play();
        await Task.Delay(400);
        Assert.InRange(engine.CurrentLeftEstimatedTruePeakDbfs, -6.3, -5.9);
        Assert.InRange(engine.CurrentRightEstimatedTruePeakDbfs, -12.3, -11.9);
        Assert.InRange(engine.LeftPeakHoldDbfs, -6.3, -5.9);
        Assert.InRange(engine.RightPeakHoldDbfs, -12.3, -11.9);
        Assert.InRange(engine.PeakHoldDbfs, -6.3, -5.9);

        _amplitude.ReplaceOperations([AmplitudeOperation.Gain(TimeSpan.Zero, TimeSpan.FromSeconds(3), -6)]);
        await Task.Delay(700);
        Assert.InRange(engine.CurrentLeftEstimatedTruePeakDbfs, -12.3, -11.9);
        Assert.False(engine.IsClipping);

        // +12 dB lifts the left side to 2.0; the meters read before the output clip.
        engine.OutputClipEnabled = true;
        _amplitude.ReplaceOperations([AmplitudeOperation.Gain(TimeSpan.Zero, TimeSpan.FromSeconds(3), 12)]);
        await Task.Delay(700);
        Assert.InRange(engine.CurrentEstimatedTruePeakDbfs, 5.7, 6.1);
        Assert.True(engine.IsClipping);
        Assert.True(engine.ClippedSampleCount > 0);

        engine.Pause();
        engine.ResetPeakHold();
        Assert.Equal(double.NegativeInfinity, engine.PeakHoldDbfs);
        Assert.Equal(double.NegativeInfinity, engine.LeftPeakHoldDbfs);
        Assert.Equal(0, engine.ClippedSampleCount);
        Assert.False(engine.IsClipping);
    });

    [Fact]
    public void Load_RefusesMissingFileAndKeepsTheLoadedOne()
    {
        using var engine = NewEngine();
        Assert.Throws<InvalidOperationException>(engine.Play);
        Assert.Throws<InvalidOperationException>(() => engine.Seek(TimeSpan.Zero));

        string path = MakeFile();
        engine.Load(path);
        Assert.Throws<FileNotFoundException>(() => engine.Load(Path.Combine(TestAudio.NewDirectory(), "fehlt.wav")));

        Assert.Equal(path, engine.LoadedFile);
        engine.Play();
        Assert.True(engine.IsPlaying);
    }
}
