/*
 * Stretches an interleaved float source in time by a ratio without changing pitch, using windowed
 * overlap-add. Each Generate call moves a fractional source cursor forward by the analysis hop.
 * Near that point it picks the segment that best matches the previous segment and adds it under a
 * Hann window into an accumulation buffer. It then queues one output hop of normalized samples.
 * Read drains that queue and calls Generate until the precomputed output length is reached. Input
 * frames sit in a list whose first frame number is _inputStart, and frames behind the cursor are
 * trimmed off.
 */
using NAudio.Wave;

namespace Ixtalin.AudioEngine.Processing;

/// <summary>
/// High-quality WSOLA stretcher with constant 2048/512 windows and normalized cross-correlation.
/// Source samples are generated independently from granular time, avoiding recursive cumulative rendering.
/// </summary>
public sealed class WsolaSampleProvider : ISampleProvider
{
    private const int Window = 2048;
    private const int Hop = 512;
    private const int Search = 128;
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly double _analysisHop;
    private readonly long _outputFrames;
    private readonly List<float> _input = [];
    private readonly float[] _readBuffer;
    private readonly float[] _accumulation;
    private readonly float[] _weights = new float[Window];
    private readonly float[] _window = new float[Window];
    private readonly float[] _previous;
    private readonly Queue<float> _ready = new();
    private long _inputStart, _generatedFrames;
    private double _sourceCursor;
    private bool _sourceEnded, _first = true;
    private long _lastStart;

    public WsolaSampleProvider(ISampleProvider source, double ratio, double sourceSeconds)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        // The output hop is fixed at 512 frames, so the source moves 512/ratio frames per output
        // hop. For example, ratio 2 gives 256 source frames per 512 output frames, which doubles
        // the duration.
        _analysisHop = Hop / Math.Clamp(ratio, .25, 4);
        // The same clamped ratio sets the length. For example, 10 s at 44100 Hz with ratio 1.5 gives
        // 661500 output frames.
        _outputFrames = (long)Math.Round(sourceSeconds * source.WaveFormat.SampleRate * Math.Clamp(ratio, .25, 4));
        _readBuffer = new float[4096 * _channels];
        _accumulation = new float[Window * _channels];
        _previous = new float[Window * _channels];
        for (var n = 0; n < Window; n++)
        {
            // Hann window sampled at half-sample offsets, so no coefficient is exactly zero.
            _window[n] = (float)(.5 - .5 * Math.Cos(2 * Math.PI * (n + .5) / Window));
        }
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var written = 0;
        while (written < count)
        {
            if (_ready.Count == 0)
            {
                // Stops only once the queue is empty and every output frame has been generated. In
                // that case Read returns fewer than count.
                if (_generatedFrames >= _outputFrames)
                {
                    break;
                }

                Generate();
            }

            while (written < count && _ready.Count > 0)
            {
                buffer[offset + written++] = _ready.Dequeue();
            }
        }

        return written;
    }

    private float Sample(long frame, int channel)
    {
        // Frames outside the buffered range read as zero, so windows that run past the end of the
        // source are padded with silence.
        var index = (frame - _inputStart) * _channels + channel;
        return index < 0 || index >= _input.Count ? 0 : _input[(int)index];
    }

    private double Score(long candidate)
    {
        double dot = 0, a = 0, b = 0;
        // Compares the candidate with the part of the previous segment that overlaps the new one
        // (frames Hop onward, 1536 frames), checking every 8th frame to lower the cost.
        for (var n = 0; n < Window - Hop; n += 8)
        {
            for (var channel = 0; channel < _channels; channel++)
            {
                var p = _previous[(n + Hop) * _channels + channel];
                var c = Sample(candidate + n, channel);
                dot += p * c; a += p * p; b += c * c;
            }
        }

        // Normalized correlation, in the range -1 to 1. The floor on a*b keeps silent segments
        // from dividing by zero.
        return dot / Math.Sqrt(Math.Max(1e-20, a * b));
    }

    private void Generate()
    {
        var ideal = (long)Math.Round(_sourceCursor);
        var needed = ideal + Search + Window;
        // Reads until the buffer covers ideal+Search+Window frames, so every candidate's full
        // window is present unless the source has ended.
        while (!_sourceEnded && _inputStart + _input.Count / _channels < needed)
        {
            var read = _source.Read(_readBuffer, 0, _readBuffer.Length);
            if (read == 0)
            {
                _sourceEnded = true;
                break;
            }

            for (var n = 0; n < read; n++)
            {
                _input.Add(_readBuffer[n]);
            }
        }

        var selected = ideal;
        if (!_first)
        {
            // Candidates must start after the previous segment's start, so the chosen position
            // never moves backward.
            var first = Math.Max(_lastStart + 1, ideal - Search);
            var last = ideal + Search;
            var best = double.NegativeInfinity;
            for (var candidate = first; candidate <= last; candidate += 8)
            {
                // A small distance penalty breaks ties toward the ideal position. For example, a
                // candidate 100 frames away loses 0.0001.
                var score = Score(candidate) - Math.Abs(candidate - ideal) * 1e-6;
                if (score > best)
                {
                    best = score;
                    selected = candidate;
                }
            }

            // Refines the result frame by frame within ±7 of the coarse winner, staying inside the
            // same search range.
            var coarse = selected;
            for (var candidate = Math.Max(first, coarse - 7); candidate <= Math.Min(last, coarse + 7); candidate++)
            {
                var score = Score(candidate) - Math.Abs(candidate - ideal) * 1e-6;
                if (score > best)
                {
                    best = score;
                    selected = candidate;
                }
            }
        }

        // Window sums are kept alongside the samples, so the output is divided by the actual
        // overlap. This includes the first hops, where fewer windows overlap.
        for (var n = 0; n < Window; n++)
        {
            var w = _window[n];
            _weights[n] += w;
            for (var channel = 0; channel < _channels; channel++)
            {
                var sample = Sample(selected + n, channel);
                _previous[n * _channels + channel] = sample;
                _accumulation[n * _channels + channel] += sample * w;
            }
        }

        // The final hop is cut short so that exactly _outputFrames frames are emitted.
        var emit = (int)Math.Min(Hop, _outputFrames - _generatedFrames);
        for (var n = 0; n < emit; n++)
        {
            for (var channel = 0; channel < _channels; channel++)
            {
                _ready.Enqueue(_accumulation[n * _channels + channel] / Math.Max(1e-9f, _weights[n]));
            }
        }

        // Shifts both buffers by one hop to discard the emitted part. The freed tail is zeroed for
        // the next window.
        Array.Copy(_accumulation, Hop * _channels, _accumulation, 0, (Window - Hop) * _channels);
        Array.Clear(_accumulation, (Window - Hop) * _channels, Hop * _channels);
        Array.Copy(_weights, Hop, _weights, 0, Window - Hop);
        Array.Clear(_weights, Window - Hop, Hop);
        _generatedFrames += emit;
        _sourceCursor += _analysisHop;
        _lastStart = selected; _first = false;
        // Drops input frames that lie more than Search+16 frames before the new cursor, clamped to
        // the frames actually held in the buffer.
        var keep = (int)Math.Clamp((long)_sourceCursor - Search - 16 - _inputStart, 0, _input.Count / _channels);
        if (keep > 0)
        {
            _input.RemoveRange(0, keep * _channels);
            _inputStart += keep;
        }
    }
}
