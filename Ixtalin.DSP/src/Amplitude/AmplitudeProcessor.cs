/*
 * Scales interleaved sample buffers by the amplitude edits in effect at each frame during
 * playback. As in AudioEditProcessor, the edit list is replaced whole under a lock, and Process
 * takes one array snapshot per buffer. For every frame and channel the factor comes from
 * AmplitudeMath, so a single edit list covers left, right and mono output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.DSP.Amplitude;

public sealed class AmplitudeProcessor : IRealtimeSampleProcessor
{
    private readonly object _sync = new();
    private AmplitudeOperation[] _operations = Array.Empty<AmplitudeOperation>();
    /// <summary>
    /// Volatile so the audio thread sees bypass changes without locking.
    /// </summary>
    private volatile bool _isBypassed;

    public bool IsBypassed
    {
        get => _isBypassed;
        set => _isBypassed = value;
    }

    public IReadOnlyList<AmplitudeOperation> Operations
    {
        get
        {
            lock (_sync)
            {
                return _operations.ToArray();
            }
        }
    }

    public void ReplaceOperations(IEnumerable<AmplitudeOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        lock (_sync)
        {
            _operations = operations.ToArray();
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _operations = Array.Empty<AmplitudeOperation>();
        }
    }

    public void Process(
        float[] samples,
        int offset,
        int count,
        int sampleRate,
        int channels,
        TimeSpan bufferStart)
    {
        if (_isBypassed || count <= 0 || sampleRate <= 0 || channels <= 0)
        {
            return;
        }

        AmplitudeOperation[] operations;
        lock (_sync)
        {
            operations = _operations;
        }

        if (operations.Length == 0)
        {
            return;
        }

        // A trailing partial frame is left unscaled.
        var frames = count / channels;
        var bufferStartSeconds = bufferStart.TotalSeconds;
        var frameDurationSeconds = 1.0 / sampleRate;

        for (var frame = 0; frame < frames; frame++)
        {
            var t = bufferStartSeconds + frame * frameDurationSeconds;
            var pos = offset + frame * channels;

            for (var ch = 0; ch < channels; ch++)
            {
                // Recomputed for every sample by scanning all edits, so the work grows with frames
                // times channels times edits.
                var multiplier = AmplitudeMath.GetMultiplierAt(t, operations, ch, channels);

                // Factors within 1e-7 of 1 skip the write and leave the sample exactly as it was.
                if (Math.Abs(multiplier - 1.0) < 0.0000001)
                {
                    continue;
                }

                samples[pos + ch] = (float)(samples[pos + ch] * multiplier);
            }
        }
    }
}
