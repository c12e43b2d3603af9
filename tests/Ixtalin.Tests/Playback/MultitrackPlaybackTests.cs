/*
 * Plays a two-clip session through NAudioMultitrackPlaybackEngine on the stand-in audio device
 * (stubs/winmm): transport, meters of the mix, playing to the end, and a failing effect factory
 * that leaves a warning while playback goes on. The bodies run on the thread pool, off xunit's
 * synchronization context, so the device's stop event does not wait for a free test thread.
 * Both playback classes run in the "Playback" collection, after and apart from the other tests, so
 * their real-time checks are not skewed by the CPU load of parallel FFmpeg jobs.
 */
using System.Diagnostics;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.Core.Audio;

namespace Ixtalin.Tests.Playback;

[CollectionDefinition("Playback", DisableParallelization = true)]
public sealed class PlaybackCollection;

[Collection("Playback")]
public sealed class MultitrackPlaybackTests
{
    // One second on two tracks: 0.5 in the middle and 0.25 panned hard right, so the mix reads
    // 0.5 (-6 dBFS) left and 0.75 (-2.5 dBFS) right.
    private static MultitrackPlaybackClip[] MakeSession(IReadOnlyList<VstEffectSetting>? effects = null)
    {
        string folder = TestAudio.NewDirectory();
        string a = TestAudio.WriteWave(Path.Combine(folder, "a.wav"), 1.0, (_, _) => 0.5f, sampleRate: 48000);
        string b = TestAudio.WriteWave(Path.Combine(folder, "b.wav"), 1.0, (_, _) => 0.25f, sampleRate: 48000, channels: 1);
        var second = TimeSpan.FromSeconds(1);
        return
        [
            new(a, TimeSpan.Zero, TimeSpan.Zero, second, 1, 0, 0, TimeSpan.Zero, TimeSpan.Zero, TrackId: Guid.NewGuid(), Effects: effects),
            new(b, TimeSpan.Zero, TimeSpan.Zero, second, 1, 0, 1, TimeSpan.Zero, TimeSpan.Zero, TrackId: Guid.NewGuid()),
        ];
    }

    [Fact]
    public Task Session_PlaysSeeksStopsAndRunsToItsEnd() => Task.Run(async () =>
    {
        using var engine = new NAudioMultitrackPlaybackEngine();
        engine.LoadSession(MakeSession(), TimeSpan.FromSeconds(1));
        var watch = Stopwatch.StartNew();

        engine.Play();
        await Task.Delay(400);
        double position = engine.Position.TotalSeconds;
        Assert.True(engine.IsPlaying);
        Assert.InRange(position / watch.Elapsed.TotalSeconds, 0.8, 1.01);
        Assert.InRange(engine.CurrentLeftEstimatedTruePeakDbfs, -6.1, -5.9);
        Assert.InRange(engine.CurrentRightEstimatedTruePeakDbfs, -2.6, -2.4);

        engine.Seek(TimeSpan.FromSeconds(0.2));
        Assert.True(engine.IsPlaying);
        Assert.InRange(engine.Position.TotalSeconds, 0.2, 0.5);

        engine.Stop();
        Assert.False(engine.IsPlaying);
        Assert.Equal(TimeSpan.Zero, engine.Position);

        engine.Play();
        for (int wait = 0; wait < 60 && (engine.IsPlaying || engine.Position < engine.Duration); wait++)
            await Task.Delay(50);
        Assert.False(engine.IsPlaying);
        Assert.Equal(engine.Duration, engine.Position);
    });

    private sealed class BrokenFactory : IMultitrackEffectFactory
    {
        public IMultitrackEffect? Create(VstEffectSetting setting, int sampleRate, bool offline)
            => throw new InvalidOperationException("Modul fehlt");
    }

    [Fact]
    public Task FailingEffectFactory_WarnsAndPlaybackGoesOn() => Task.Run(async () =>
    {
        using var engine = new NAudioMultitrackPlaybackEngine(new BrokenFactory());
        engine.LoadSession(MakeSession([new VstEffectSetting("Hall", "/vst/hall.vst3", false, [])]), TimeSpan.FromSeconds(1));

        Assert.Equal("VST3 übersprungen – Hall: Modul fehlt", engine.EffectWarning);
        engine.Play();
        await Task.Delay(400);
        Assert.True(engine.IsPlaying);
        Assert.InRange(engine.CurrentLeftEstimatedTruePeakDbfs, -6.1, -5.9);
    });
}
