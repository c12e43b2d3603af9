/*
 * Checks the two chains: RealtimeSampleProcessorChain runs the editor's processors in the order
 * the program joins them (edit, equalizer, amplitude) and honours both bypass levels; EffectChain
 * runs its effects in insertion order and skips bypassed ones.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Effects;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.Tests.Libraries;

public sealed class ProcessorChainTests
{
    [Fact]
    public void RealtimeChain_AppliesGainAfterPasteAndHonoursBypass()
    {
        // A one-frame stereo clip of 0.2 at 100 Hz, pasted over both sides from time zero.
        var clip = new AudioClipboardClip([0.2f, 0.2f], 100, 2, AudioChannelTarget.Stereo, "quelle.wav", TimeSpan.Zero, TimeSpan.FromSeconds(1));
        var editor = new AudioEditProcessor();
        editor.ReplaceOperations([AudioEditOperation.Paste(TimeSpan.Zero, clip, AudioChannelTarget.Stereo)]);
        var amplitude = new AmplitudeProcessor();
        amplitude.ReplaceOperations([AmplitudeOperation.Gain(TimeSpan.Zero, TimeSpan.FromSeconds(1), 20 * Math.Log10(2))]);
        var chain = new RealtimeSampleProcessorChain(editor, new EqualizerProcessor(), null!, amplitude);

        // Run builds a fresh buffer on each call, so every assertion sees one pass over 0.5 and
        // nothing carries over from the previous call.
        float[] Run()
        {
            float[] samples = [0.5f, 0.5f];
            chain.Process(samples, 0, 2, 100, 2, TimeSpan.Zero);
            return samples;
        }

        // The paste turns 0.5 into 0.2, then a gain of 20·log10(2) dB doubles it to 0.4. Had the
        // gain run before the paste, the result would be 0.2.
        Assert.Equal(0.4f, Run()[0], 5);
        editor.IsBypassed = true;
        // With only the editor bypassed, the gain still doubles 0.5 to 1.0; bypassing the whole
        // chain leaves the buffer untouched.
        Assert.Equal(1.0f, Run()[0], 5);
        chain.IsBypassed = true;
        Assert.Equal(0.5f, Run()[0]);
    }

    /// <summary>
    /// A test effect that applies the given function to every sample of the buffer and exposes its
    /// id as its display name.
    /// </summary>
    private sealed class Effect(string id, Func<float, float> apply) : IAudioEffect
    {
        public string Id => id;
        public string DisplayName => id;
        public bool IsBypassed { get; set; }
        public void Reset() { }
        public void Process(AudioBuffer buffer)
        {
            for (int i = 0; i < buffer.Samples.Length; i++) buffer.Samples[i] = apply(buffer.Samples[i]);
        }
    }

    [Fact]
    public void EffectChain_RunsEffectsInOrderAndSkipsBypassed()
    {
        var add = new Effect("add", sample => sample + 1);
        var twice = new Effect("twice", sample => sample * 2);
        var chain = new EffectChain();
        chain.Add(add);
        chain.Add(twice);
        var buffer = new AudioBuffer([0.25f, -0.5f], 48000, 1);

        // Add runs first and twice second: (0.25 + 1) × 2 = 2.5 and (-0.5 + 1) × 2 = 1.
        chain.Process(buffer);
        Assert.Equal([2.5f, 1f], buffer.Samples);

        add.IsBypassed = true;
        // The same buffer runs again with add bypassed, so only the doubling applies: 2.5 becomes
        // 5 and 1 becomes 2.
        chain.Process(buffer);
        Assert.Equal([5f, 2f], buffer.Samples);

        // Remove reports true when the effect was in the chain and false once it is gone.
        Assert.True(chain.Remove(twice));
        Assert.False(chain.Remove(twice));
        Assert.Throws<ArgumentNullException>(() => chain.Add(null!));
    }
}
