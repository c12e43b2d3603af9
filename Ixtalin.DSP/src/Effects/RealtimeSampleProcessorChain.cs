/*
 * Combines several real-time sample processors into one by passing the same interleaved buffer to
 * each in turn, so each works on the previous one's output. The list is fixed at construction: a
 * null array becomes empty and null entries are dropped. Bypassing the chain skips every
 * processor; otherwise each processor's own bypass flag is honored.
 */
using Ixtalin.Core.Interfaces;

namespace Ixtalin.DSP.Effects;

public sealed class RealtimeSampleProcessorChain : IRealtimeSampleProcessor
{
    private readonly IRealtimeSampleProcessor[] _processors;

    public RealtimeSampleProcessorChain(params IRealtimeSampleProcessor[] processors)
    {
        _processors = (processors ?? Array.Empty<IRealtimeSampleProcessor>())
            .Where(p => p is not null)
            .ToArray();
    }

    public bool IsBypassed { get; set; }

    public void Process(
        float[] samples,
        int offset,
        int count,
        int sampleRate,
        int channels,
        TimeSpan bufferStart)
    {
        if (IsBypassed)
        {
            return;
        }

        foreach (var processor in _processors)
        {
            if (processor.IsBypassed)
            {
                continue;
            }

            processor.Process(
                samples,
                offset,
                count,
                sampleRate,
                channels,
                bufferStart);
        }
    }
}
