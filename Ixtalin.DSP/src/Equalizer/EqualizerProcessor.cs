/*
 * Applies the equalizer operations in place to interleaved float audio. ReplaceOperations and
 * Clear swap the operation list under a lock and keep one FilterRuntime per operation Id. Process
 * takes the same lock for each block, resets filter state when the block does not follow on from
 * the previous one, and then runs each runtime. A FilterRuntime owns one ChannelFilterChain per
 * channel, each a cascade of up to 31 BiquadState filters, and it crossfades filtered signal into
 * dry signal only inside its operation's range. Runtimes run one after another, so overlapping
 * operations stack.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.DSP.Equalizer;

/// <summary>
/// Playback/export processor. Transforms the stream only inside the operation's Start..End range
/// through 31 peaking biquad filters.
/// </summary>
public sealed class EqualizerProcessor : IRealtimeSampleProcessor
{
    /// <summary>
    /// Guards _operations, _runtimes and _expectedNextBufferStart. The audio thread holds it for a
    /// whole block, so edits wait until that block ends.
    /// </summary>
    private readonly object _sync = new();

    private EqualizerOperation[] _operations = Array.Empty<EqualizerOperation>();
    private FilterRuntime[] _runtimes = Array.Empty<FilterRuntime>();
    /// <summary>
    /// Volatile because Process reads it before taking the lock.
    /// </summary>
    private volatile bool _isBypassed;

    // NaN = filter state discontinuity: forces a full reset on the next block,
    // so old biquad tails are not carried over after the transport jumped.
    private double _expectedNextBufferStart = double.NaN;

    public bool IsBypassed
    {
        get => _isBypassed;
        set
        {
            if (_isBypassed == value)
            {
                return;
            }

            // Toggling bypass clears filter memory and marks the next block as discontinuous, so
            // no tail from before the switch is carried into later audio.
            _isBypassed = value;
            ResetStates();
        }
    }

    public IReadOnlyList<EqualizerOperation> Operations
    {
        get
        {
            lock (_sync)
            {
                // Returns a copy, so callers never receive the live array.
                return _operations.ToArray();
            }
        }
    }

    public void ReplaceOperations(IEnumerable<EqualizerOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        // Neutral operations and empty ranges get no runtime and cost nothing per sample.
        var nextOperations = operations
            .Where(operation => !operation.IsNeutral && operation.End > operation.Start)
            .ToArray();

        lock (_sync)
        {
            // Matching by Id lets an edited operation keep its biquad history and only receive new
            // coefficients, instead of restarting from silence. A runtime whose Id is no longer
            // present is discarded.
            var oldRuntimes = _runtimes.ToDictionary(runtime => runtime.Id);
            var nextRuntimes = new FilterRuntime[nextOperations.Length];

            for (var i = 0; i < nextOperations.Length; i++)
            {
                if (oldRuntimes.TryGetValue(nextOperations[i].Id, out var existing))
                {
                    existing.UpdateOperation(nextOperations[i]);
                    nextRuntimes[i] = existing;
                }
                else
                {
                    nextRuntimes[i] = new FilterRuntime(nextOperations[i]);
                }
            }

            _operations = nextOperations;
            _runtimes = nextRuntimes;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _operations = Array.Empty<EqualizerOperation>();
            _runtimes = Array.Empty<FilterRuntime>();
            _expectedNextBufferStart = double.NaN;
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

        lock (_sync)
        {
            if (_runtimes.Length == 0)
            {
                return;
            }

            var start = bufferStart.TotalSeconds;
            // Integer division: any trailing partial frame is left untouched.
            var frameCount = count / channels;
            var blockSeconds = (double)frameCount / sampleRate;

            // Scrub/seek: biquad buffers hold state of old audio; reset before processing.
            if (!double.IsFinite(_expectedNextBufferStart) ||
                Math.Abs(start - _expectedNextBufferStart) > 0.08)
            {
                foreach (var runtime in _runtimes)
                {
                    runtime.Reset();
                }
            }

            _expectedNextBufferStart = start + blockSeconds;

            foreach (var runtime in _runtimes)
            {
                // Rebuilds the channel chains, dropping their state, whenever the sample rate or
                // channel count differs from the last block.
                runtime.EnsureConfigured(sampleRate, channels);
                runtime.Process(samples, offset, frameCount, sampleRate, channels, start);
            }
        }
    }

    private void ResetStates()
    {
        lock (_sync)
        {
            foreach (var runtime in _runtimes)
            {
                runtime.Reset();
            }

            _expectedNextBufferStart = double.NaN;
        }
    }

    /// <summary>
    /// Filter state for one operation. ReplaceOperations only hands it a new operation with the
    /// same Id, so Id stays stable for its lifetime.
    /// </summary>
    private sealed class FilterRuntime
    {
        private EqualizerOperation _operation;
        private int _sampleRate;
        private ChannelFilterChain[] _channels = Array.Empty<ChannelFilterChain>();

        public FilterRuntime(EqualizerOperation operation)
        {
            _operation = operation;
        }

        public Guid Id => _operation.Id;

        public void UpdateOperation(EqualizerOperation operation)
        {
            _operation = operation;

            // Before the first EnsureConfigured there are no chains yet; they are later built from
            // _operation. Once configured, only the coefficients change and each filter's z1/z2
            // state is kept.
            if (_sampleRate > 0)
            {
                foreach (var channel in _channels)
                {
                    channel.Update(operation, _sampleRate);
                }
            }
        }

        public void EnsureConfigured(int sampleRate, int channels)
        {
            if (_sampleRate == sampleRate && _channels.Length == channels)
            {
                return;
            }

            _sampleRate = sampleRate;

            // Every channel gets its own chain, even channels the target excludes.
            _channels = Enumerable
                .Range(0, channels)
                .Select(_ => new ChannelFilterChain(_operation, sampleRate))
                .ToArray();
        }

        public void Reset()
        {
            foreach (var channel in _channels)
            {
                channel.Reset();
            }
        }

        public void Process(
            float[] samples,
            int offset,
            int frameCount,
            int sampleRate,
            int channels,
            double startSeconds)
        {
            var operationStart = _operation.Start.TotalSeconds;
            var operationEnd = _operation.End.TotalSeconds;
            var sampleDuration = 1.0 / sampleRate;

            for (var frame = 0; frame < frameCount; frame++)
            {
                // Each frame's time is derived from the block start, so the range test is exact to
                // the sample within the block.
                var sampleTime = startSeconds + (frame * sampleDuration);
                var wet = RegionWetMix(sampleTime, operationStart, operationEnd);

                var sampleOffset = offset + (frame * channels);

                // Outside the range the filters do not run at all, so their state stays frozen
                // until the next frame inside the range.
                if (wet <= 0)
                {
                    continue;
                }

                for (var channel = 0; channel < channels; channel++)
                {
                    if (!ChannelMatches(_operation.ChannelTarget, channel, channels))
                    {
                        continue;
                    }

                    var dry = samples[sampleOffset + channel];
                    var processed = _channels[channel].Process(dry);

                    // Linear crossfade: a wet value of 0.25 gives 75% dry plus 25% filtered.
                    samples[sampleOffset + channel] = (float)(
                        dry + ((processed - dry) * wet));
                }
            }
        }

        private static double RegionWetMix(double time, double start, double end)
        {
            if (time < start || time >= end)
            {
                return 0;
            }

            var length = end - start;
            // The fade is half the range length, limited to between 0.1 ms and 4 ms. A 2 ms range
            // fades over 1 ms at each edge, so 0.5 ms after Start the mix is 0.5; long ranges fade
            // over 4 ms.
            var fadeSeconds = Math.Min(0.004, Math.Max(0.0001, length * 0.5));

            var fadeIn = Math.Clamp((time - start) / fadeSeconds, 0, 1);
            var fadeOut = Math.Clamp((end - time) / fadeSeconds, 0, 1);

            return Math.Min(fadeIn, fadeOut);
        }

        private static bool ChannelMatches(
            AudioChannelTarget target,
            int channel,
            int channels)
        {
            // Mono audio is processed whatever the target. Otherwise Left maps to channel 0, while
            // Right and any other non-Stereo value map to channel 1. Channels above 1 are processed
            // only for Stereo.
            if (channels <= 1 || target == AudioChannelTarget.Stereo)
            {
                return true;
            }

            return target switch
            {
                AudioChannelTarget.Left => channel == 0,
                AudioChannelTarget.Right => channel == 1,
                _ => channel == 1
            };
        }
    }

    private sealed class ChannelFilterChain
    {
        /// <summary>
        /// One slot per band. Null slots are skipped, so a flat band adds neither work nor
        /// rounding.
        /// </summary>
        private readonly BiquadState?[] _bands = new BiquadState?[EqualizerOperation.BandCount];

        public ChannelFilterChain(EqualizerOperation operation, int sampleRate)
        {
            Update(operation, sampleRate);
        }

        public void Update(EqualizerOperation operation, int sampleRate)
        {
            for (var i = 0; i < _bands.Length; i++)
            {
                var gain = EqualizerMath.GetEffectiveBandGainDb(operation, i);

                // Dropping a band this way discards its state, so a band that is later restored
                // starts again from zero.
                if (Math.Abs(gain) < 0.015)
                {
                    // Neutral band: no filter is needed, leave the slot empty.
                    _bands[i] = null;
                    continue;
                }

                var c = BiquadCoefficients.Peaking(
                    EqualizerOperation.CenterFrequenciesHz[i],
                    EqualizerMath.GetGraphicBandQ(),
                    gain,
                    sampleRate);

                // An existing state keeps its z1/z2 and only takes the new coefficients.
                if (_bands[i] is null)
                {
                    _bands[i] = new BiquadState(c);
                }
                else
                {
                    _bands[i]!.UpdateCoefficients(c);
                }
            }
        }

        public float Process(float sample)
        {
            var x = sample;

            // Bands run in series from the lowest center to the highest, so where they overlap
            // their dB gains add.
            for (var i = 0; i < _bands.Length; i++)
            {
                var band = _bands[i];
                if (band is null)
                {
                    continue;
                }

                x = band.Process(x);
            }

            return x;
        }

        public void Reset()
        {
            foreach (var band in _bands)
            {
                band?.Reset();
            }
        }
    }

    /// <summary>
    /// One biquad in transposed direct form II. State is kept in double precision and only the
    /// output is rounded to float.
    /// </summary>
    private sealed class BiquadState
    {
        private BiquadCoefficients _c;
        private double _z1;
        private double _z2;

        public BiquadState(BiquadCoefficients coefficients)
        {
            _c = coefficients;
        }

        public void UpdateCoefficients(BiquadCoefficients coefficients)
        {
            _c = coefficients;
        }

        public float Process(float input)
        {
            var output = (_c.B0 * input) + _z1;

            _z1 = (_c.B1 * input) - (_c.A1 * output) + _z2;
            _z2 = (_c.B2 * input) - (_c.A2 * output);

            return (float)output;
        }

        public void Reset()
        {
            _z1 = 0;
            _z2 = 0;
        }
    }
}
