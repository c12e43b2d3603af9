/*
 * Turns the playback positions reported on each poll into a smooth display position that runs a
 * fixed delay behind real time. Update stamps each new position with a Stopwatch timestamp, then
 * interpolates between the two samples around the delayed moment, or holds or briefly extrapolates
 * when no pair brackets it. Pausing, resuming and seeking all restart the history through Reset,
 * so the output snaps to the source instead of gliding.
 */
using System.Diagnostics;

namespace Ixtalin.Core.Timing;

/// <summary>
/// Smooths irregular media clock positions by interpolating between them with a short delay.
/// </summary>
public sealed class BufferedPresentationClock
{
    private readonly long _delayTicks;
    private readonly List<ClockSample> _samples = new(24);
    private double _lastSourceSeconds = double.NaN;
    private bool _wasPlaying;

    public BufferedPresentationClock(double delayMilliseconds = 100)
    {
        // The delay is kept between 20 and 250 ms; for example, 100 ms on a 10 MHz Stopwatch
        // becomes 1,000,000 ticks.
        delayMilliseconds = Math.Clamp(delayMilliseconds, 20, 250);
        _delayTicks = (long)Math.Round(delayMilliseconds / 1000d * Stopwatch.Frequency);
    }

    public double Update(double sourceSeconds, bool isPlaying, double durationSeconds)
    {
        long now = Stopwatch.GetTimestamp();
        sourceSeconds = ClampToDuration(sourceSeconds, durationSeconds);

        if (!isPlaying)
        {
            Reset(sourceSeconds, now);
            _wasPlaying = false;
            return sourceSeconds;
        }

        if (!_wasPlaying || _samples.Count == 0)
        {
            Reset(sourceSeconds, now);
            _wasPlaying = true;
            return sourceSeconds;
        }

        // A step back of more than 20 ms, or a jump of more than 300 ms either way, counts as a
        // seek, so the history restarts instead of interpolating across the gap.
        if (sourceSeconds < _lastSourceSeconds - 0.02 || Math.Abs(sourceSeconds - _lastSourceSeconds) > 0.30)
        {
            Reset(sourceSeconds, now);
            _wasPlaying = true;
            return sourceSeconds;
        }

        // Identical positions are not stored, so the list grows only when the source moves.
        if (Math.Abs(sourceSeconds - _lastSourceSeconds) > 0.000001)
        {
            _samples.Add(new ClockSample(now, sourceSeconds));
            _lastSourceSeconds = sourceSeconds;
        }

        long playbackTimestamp = now - _delayTicks;
        // Drops samples the delayed moment has passed but keeps at least two, so the first pair
        // can still bracket it.
        while (_samples.Count >= 3 && _samples[1].Timestamp <= playbackTimestamp)
            _samples.RemoveAt(0);

        if (_samples.Count >= 2)
        {
            ClockSample first = _samples[0];
            ClockSample second = _samples[1];
            if (playbackTimestamp >= first.Timestamp && playbackTimestamp <= second.Timestamp && second.Timestamp > first.Timestamp)
            {
                double fraction = (double)(playbackTimestamp - first.Timestamp) / (second.Timestamp - first.Timestamp);
                return ClampToDuration(first.PositionSeconds + ((second.PositionSeconds - first.PositionSeconds) * fraction), durationSeconds);
            }
        }

        ClockSample oldest = _samples[0];
        if (playbackTimestamp <= oldest.Timestamp)
            return ClampToDuration(oldest.PositionSeconds, durationSeconds);

        ClockSample newest = _samples[^1];
        // Past the newest sample, the position advances at the real-time rate by at most 0.15 s,
        // so a stalled source can't run far ahead.
        double extrapolatedSeconds = Math.Clamp((double)(playbackTimestamp - newest.Timestamp) / Stopwatch.Frequency, 0, 0.15);
        return ClampToDuration(newest.PositionSeconds + extrapolatedSeconds, durationSeconds);
    }

    public void Reset(double sourceSeconds = 0)
    {
        Reset(sourceSeconds, Stopwatch.GetTimestamp());
    }

    private void Reset(double sourceSeconds, long timestamp)
    {
        _samples.Clear();
        _samples.Add(new ClockSample(timestamp, sourceSeconds));
        _lastSourceSeconds = sourceSeconds;
    }

    private static double ClampToDuration(double value, double durationSeconds)
    {
        if (!double.IsFinite(value))
            return 0;

        // A zero, negative or NaN duration is treated as unknown, so only the lower bound applies.
        if (!(durationSeconds > 0))
            return Math.Max(0, value);

        return Math.Clamp(value, 0, durationSeconds);
    }

    private readonly record struct ClockSample(long Timestamp, double PositionSeconds);
}
