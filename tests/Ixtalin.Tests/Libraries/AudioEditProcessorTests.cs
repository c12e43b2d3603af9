/*
 * Checks AudioEditProcessor's mute and paste-overwrite edits on the left side, the right side and
 * both, on a buffer that starts later than time zero.
 */
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Editing;

namespace Ixtalin.Tests.Libraries;

public sealed class AudioEditProcessorTests
{
    private const int Rate = 1000;

    // One second of stereo at 1000 Hz: left 0.5, right -0.25.
    private static float[] Buffer() => Enumerable.Range(0, 2 * Rate).Select(i => i % 2 == 0 ? 0.5f : -0.25f).ToArray();

    [Theory]
    [InlineData(AudioChannelTarget.Left, true, false)]
    [InlineData(AudioChannelTarget.Right, false, true)]
    [InlineData(AudioChannelTarget.Stereo, true, true)]
    public void Mute_SilencesTheTargetInsideTheRangeOnly(AudioChannelTarget target, bool left, bool right)
    {
        var processor = new AudioEditProcessor();
        processor.ReplaceOperations([AudioEditOperation.Mute(TimeSpan.FromSeconds(0.3), TimeSpan.FromSeconds(0.5), target)]);
        var samples = Buffer();

        // The buffer starts at 0.1 s, so 0.3 s is frame 200 and 0.5 s is frame 400.
        processor.Process(samples, 0, samples.Length, Rate, 2, TimeSpan.FromSeconds(0.1));

        foreach (int frame in new[] { 200, 399 })
        {
            Assert.Equal(left ? 0f : 0.5f, samples[2 * frame]);
            Assert.Equal(right ? 0f : -0.25f, samples[2 * frame + 1]);
        }
        Assert.Equal(Buffer()[398..400], samples[398..400]);
        Assert.Equal(Buffer()[800..802], samples[800..802]);
    }

    [Theory]
    [InlineData(AudioChannelTarget.Left, AudioChannelTarget.Stereo, true, false)]
    [InlineData(AudioChannelTarget.Right, AudioChannelTarget.Stereo, false, true)]
    [InlineData(AudioChannelTarget.Stereo, AudioChannelTarget.Stereo, true, true)]
    [InlineData(AudioChannelTarget.Right, AudioChannelTarget.Left, false, true)]
    public void Paste_OverwritesTheTargetWithTheClipFrameByFrame(AudioChannelTarget target, AudioChannelTarget source, bool left, bool right)
    {
        // 0.1 s clip: left counts up from 0.1, right counts down from -0.1.
        var clipSamples = Enumerable.Range(0, 200).Select(i => i % 2 == 0 ? 0.1f + i / 2 * 0.001f : -0.1f - i / 2 * 0.001f).ToArray();
        var clip = new AudioClipboardClip(clipSamples, Rate, 2, source, "quelle.wav", TimeSpan.Zero, TimeSpan.FromSeconds(0.1));
        var processor = new AudioEditProcessor();
        processor.ReplaceOperations([AudioEditOperation.Paste(TimeSpan.FromSeconds(0.5), clip, target)]);
        var samples = Buffer();

        processor.Process(samples, 0, samples.Length, Rate, 2, TimeSpan.FromSeconds(0.1));

        // Frame 415 is 0.515 s, clip frame 15. A clip copied from the left side yields its left side.
        float clipRight = source == AudioChannelTarget.Left ? 0.115f : -0.115f;
        Assert.Equal(left ? 0.115f : 0.5f, samples[830], 5);
        Assert.Equal(right ? clipRight : -0.25f, samples[831], 5);
        Assert.Equal(Buffer()[798..800], samples[798..800]);
        Assert.Equal(Buffer()[1000..1002], samples[1000..1002]);
    }
}
