/*
 * Checks NAudioMultitrackPlaybackEngine.RenderMixAsync: two clips on two tracks, with gain, pan,
 * fades, a source offset and a timeline offset, mixed into a WAV that matches the expected mix
 * sample by sample. No audio device is needed for rendering.
 */
using Ixtalin.AudioEngine.Playback;

namespace Ixtalin.Tests.Libraries;

public sealed class MultitrackRenderTests
{
    [Fact]
    public async Task RenderMix_SumsClipsWithGainPanFadesAndOffsets()
    {
        string folder = TestAudio.NewDirectory();
        // A: stereo, left counts seconds, right 0.5. B: mono 0.25.
        string a = TestAudio.WriteWave(Path.Combine(folder, "a.wav"), 1.0, (frame, channel) => channel == 0 ? frame / 48000f : 0.5f, sampleRate: 48000);
        string b = TestAudio.WriteWave(Path.Combine(folder, "b.wav"), 1.0, (_, _) => 0.25f, sampleRate: 48000, channels: 1);
        MultitrackPlaybackClip[] clips =
        [
            new(a, TimeSpan.FromSeconds(0.25), TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.5), 1, 20 * Math.Log10(0.5), -0.5,
                TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.1), TrackId: Guid.NewGuid()),
            new(b, TimeSpan.FromSeconds(0.5), TimeSpan.Zero, TimeSpan.FromSeconds(0.5), 1, 0, 0.5, TimeSpan.Zero, TimeSpan.Zero, TrackId: Guid.NewGuid()),
        ];
        string mix = Path.Combine(folder, "mix.wav");

        using var engine = new NAudioMultitrackPlaybackEngine();
        await engine.RenderMixAsync(mix, clips, TimeSpan.FromSeconds(1.2), false, CancellationToken.None);
        var samples = TestAudio.ReadAll(mix, out var format);

        Assert.Equal((48000, 2), (format.SampleRate, format.Channels));
        Assert.InRange(samples.Length / 2, 57599, 57601);
        for (int frame = 0; frame < 57599; frame++)
        {
            double left = 0, right = 0;
            double t = frame / 48000.0;
            if (t >= 0.25 && t < 0.75)
            {
                // Clip A from 0.1 s of its source, halved, pan -0.5 halves the right side.
                double local = (frame - 12000) / 48000.0;
                double fade = Math.Min(local / 0.1, 1) * (local > 0.4 ? (0.5 - local) / 0.1 : 1);
                left += (0.1 + local) * 0.5 * fade;
                right += 0.5 * 0.5 * 0.5 * fade;
            }
            if (t >= 0.5 && t < 1.0)
            {
                // Clip B, pan 0.5 halves the left side.
                left += 0.25 * 0.5;
                right += 0.25;
            }
            Assert.Equal(left, samples[2 * frame], 1e-5);
            Assert.Equal(right, samples[2 * frame + 1], 1e-5);
        }
    }
}
