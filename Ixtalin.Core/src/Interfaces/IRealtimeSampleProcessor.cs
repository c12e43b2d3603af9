/*
 * Contract for processing count samples from offset in a float array, given sample rate, channels
 * and the buffer's start time.
 */
namespace Ixtalin.Core.Interfaces;

public interface IRealtimeSampleProcessor
{
    bool IsBypassed { get; set; }
    void Process(float[] samples, int offset, int count, int sampleRate, int channels, TimeSpan bufferStart);
}
