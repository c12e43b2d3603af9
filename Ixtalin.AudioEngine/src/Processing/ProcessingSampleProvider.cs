/*
 * Reads float samples from the audio file reader and then, in place on the same block, runs the
 * optional realtime processor and finally the master output stage.
 */
using Ixtalin.AudioEngine.Output;
using Ixtalin.Core.Interfaces;
using NAudio.Wave;

namespace Ixtalin.AudioEngine.Processing;

/// <summary>
/// Reads floats from the source file, applies the realtime plug-in if there is one, then the master output stage.
/// </summary>
internal sealed class ProcessingSampleProvider : ISampleProvider
{
    private readonly AudioFileReader _source;
    private readonly IRealtimeSampleProcessor? _processor;
    private readonly MasterOutputStage _masterOutputStage;

    public ProcessingSampleProvider(AudioFileReader source, IRealtimeSampleProcessor? processor, MasterOutputStage masterOutputStage)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _processor = processor;
        _masterOutputStage = masterOutputStage ?? throw new ArgumentNullException(nameof(masterOutputStage));
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // The time is taken before the read, so the processor gets the source position of the
        // block's first sample.
        var position = _source.CurrentTime;
        var read = _source.Read(buffer, offset, count);
        // At end of file, nothing is processed and the reader's count is passed straight back.
        if (read <= 0)
        {
            return read;
        }

        _processor?.Process(buffer, offset, read, WaveFormat.SampleRate, WaveFormat.Channels, position);
        _masterOutputStage.Process(buffer, offset, read, WaveFormat.Channels);
        return read;
    }
}
