/*
 * Pairs decoded float samples with a sample rate and channel count; the constructor rejects a null
 * array and a rate or channel count below one, and stores the array as given.
 */
namespace Ixtalin.Core.Audio;

public sealed class AudioBuffer
{
    public AudioBuffer(float[] samples, int sampleRate, int channels)
    {
        Samples = samples ?? throw new ArgumentNullException(nameof(samples));
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        SampleRate = sampleRate;
        Channels = channels;
    }

    public float[] Samples { get; }
    public int SampleRate { get; }
    public int Channels { get; }
}
