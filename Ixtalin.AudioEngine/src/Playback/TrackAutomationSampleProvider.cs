/*
 * Applies volume and balance automation, keyed to session time, to a source whose samples are
 * interleaved in pairs. A running count of samples read gives each sample's time as sessionStart
 * plus its frame index divided by the sample rate. Volume automation is evaluated in dB, and
 * balance automation is added to the fixed pan. Even indexes count as left and odd indexes as
 * right.
 */
using Ixtalin.Core.Audio;
using NAudio.Wave;
namespace Ixtalin.AudioEngine.Playback;

public sealed class TrackAutomationSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly double _start;
    private readonly IReadOnlyList<AutomationPoint> _volume;
    private readonly double _pan;
    private readonly IReadOnlyList<AutomationPoint> _balance;
    private long _samplesRead;
    public TrackAutomationSampleProvider(ISampleProvider source, double sessionStart, double pan, IReadOnlyList<AutomationPoint> volume, IReadOnlyList<AutomationPoint> balance)
    { _source = source; _start = sessionStart; _pan = pan; _volume = volume; _balance = balance; }
    public WaveFormat WaveFormat => _source.WaveFormat;
    public int Read(float[] buffer, int offset, int count)
    {
        var n = _source.Read(buffer, offset, count);
        for (var i = 0; i < n; i++)
        {
            var sampleIndex = _samplesRead + i;
            // At 48000 Hz, sample 96001 is frame 48000, so its time is _start + 1.0 s.
            var second = _start + (double)(sampleIndex / 2L) / WaveFormat.SampleRate;
            var gain = Math.Pow(10, AutomationCurve.Evaluate(_volume, second) / 20);
            var pan = Math.Clamp(_pan + AutomationCurve.Evaluate(_balance, second), -1.0, 1.0);
            // Pan 0.5 gives left 0.5 and right 1.0, and pan 0 leaves both channels at full gain.
            var panGain = (sampleIndex & 1L) == 0 ? Math.Min(1.0, 1.0 - pan) : Math.Min(1.0, 1.0 + pan);
            buffer[offset + i] *= (float)(gain * panGain);
        }
        // Advancing by the samples actually returned keeps timing continuous across calls.
        _samplesRead += n; return n;
    }
}
