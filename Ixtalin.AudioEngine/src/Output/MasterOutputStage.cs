/*
 * Meters each block of interleaved float samples passed to Process and publishes the results for
 * other threads: current and held peaks for left, right and overall, a running clipped-sample
 * count and the time of the last clip. Each channel's peak is the larger of its raw sample peak
 * and a four-times Catmull-Rom estimate between samples. Readings are written through Volatile and
 * Interlocked, so readers need no lock. With hard clip on, samples are clamped to ±1 only after
 * metering, so readings and counts reflect the signal before the clamp.
 */
using System.Diagnostics;

namespace Ixtalin.AudioEngine.Output;

/// <summary>
/// Reports peaks of the output path and optionally applies a final hard clip.
/// </summary>
internal sealed class MasterOutputStage
{
    /// <summary>
    /// IsClipping stays true for 0.35 s after the last block that clipped, so a brief overload
    /// remains visible.
    /// </summary>
    private const double ClipLatchSeconds = 0.35;

    /// <summary>
    /// Volatile, so a change made on another thread is seen by the next Process call.
    /// </summary>
    private volatile bool _hardClipEnabled;

    private double _currentPeakLinear;
    private double _peakHoldLinear;

    private double _currentLeftPeakLinear;
    private double _currentRightPeakLinear;
    private double _leftPeakHoldLinear;
    private double _rightPeakHoldLinear;

    private long _clippedSampleCount;
    private long _lastClipTimestamp;

    public bool HardClipEnabled
    {
        get => _hardClipEnabled;
        set => _hardClipEnabled = value;
    }

    public double CurrentEstimatedTruePeakLinear => Volatile.Read(ref _currentPeakLinear);

    public double PeakHoldLinear => Volatile.Read(ref _peakHoldLinear);

    public double CurrentLeftEstimatedTruePeakLinear => Volatile.Read(ref _currentLeftPeakLinear);
    public double CurrentRightEstimatedTruePeakLinear => Volatile.Read(ref _currentRightPeakLinear);
    public double LeftPeakHoldLinear => Volatile.Read(ref _leftPeakHoldLinear);
    public double RightPeakHoldLinear => Volatile.Read(ref _rightPeakHoldLinear);

    public long ClippedSampleCount => Interlocked.Read(ref _clippedSampleCount);

    public bool IsClipping
    {
        get
        {
            var lastClip = Interlocked.Read(ref _lastClipTimestamp);
            // Zero is the reset value, so no clip since the last reset reads as false.
            if (lastClip <= 0)
            {
                return false;
            }

            var elapsedSeconds = (double)(Stopwatch.GetTimestamp() - lastClip) / Stopwatch.Frequency;
            return elapsedSeconds <= ClipLatchSeconds;
        }
    }

    public void Process(float[]? samples, int offset, int count, int channels)
    {
        // Empty or invalid input clears the current readings but keeps holds and the clip count.
        if (samples is null || count <= 0 || channels <= 0)
        {
            ClearCurrentPeaks();
            return;
        }

        // Clamped to the array: with length 100, offset 90 and count 20, only 10 samples are
        // processed.
        var safeOffset = Math.Clamp(offset, 0, samples.Length);
        var safeCount = Math.Clamp(count, 0, samples.Length - safeOffset);

        if (safeCount <= 0)
        {
            ClearCurrentPeaks();
            return;
        }

        double samplePeak = 0.0;
        double leftPeak = 0.0;
        double rightPeak = 0.0;
        var clippedSamples = 0L;

        var end = safeOffset + safeCount;

        for (var i = safeOffset; i < end; i++)
        {
            var rawAbs = Math.Abs(samples[i]);

            if (rawAbs > samplePeak)
            {
                samplePeak = rawAbs;
            }

            // Only values strictly above full scale count, so exactly 1.0 is not clipped.
            if (rawAbs > 1.0)
            {
                clippedSamples++;
            }

            // Channel 0 is left and channel 1 is right. Further channels add only to the overall
            // peak and the clip count.
            var channel = (i - safeOffset) % channels;
            if (channel == 0 && rawAbs > leftPeak)
            {
                leftPeak = rawAbs;
            }
            else if (channel == 1 && rawAbs > rightPeak)
            {
                rightPeak = rawAbs;
            }
        }

        if (channels == 1)
        {
            // For mono, right mirrors left.
            rightPeak = leftPeak;
        }

        // The interpolated estimate can raise a reading but never lower it below the raw sample
        // peak.
        var leftEstimatedTruePeak = Math.Max(leftPeak, EstimateFourTimesPeakForChannel(samples, safeOffset, safeCount, channels, channel: 0));
        var rightChannel = channels > 1 ? 1 : 0;
        var rightEstimatedTruePeak = Math.Max(rightPeak, EstimateFourTimesPeakForChannel(samples, safeOffset, safeCount, channels, rightChannel));

        // samplePeak is included so that channels beyond the second still reach the overall peak.
        var estimatedTruePeak = Math.Max(Math.Max(leftEstimatedTruePeak, rightEstimatedTruePeak), samplePeak);

        Volatile.Write(ref _currentLeftPeakLinear, leftEstimatedTruePeak);
        Volatile.Write(ref _currentRightPeakLinear, rightEstimatedTruePeak);
        Volatile.Write(ref _currentPeakLinear, estimatedTruePeak);

        UpdatePeakHold(ref _leftPeakHoldLinear, leftEstimatedTruePeak);
        UpdatePeakHold(ref _rightPeakHoldLinear, rightEstimatedTruePeak);
        UpdatePeakHold(ref _peakHoldLinear, estimatedTruePeak);

        // An interpolated peak above 1.0 marks the block as clipping even when no sample exceeds
        // 1.0, but only real samples above 1.0 add to the count.
        if (estimatedTruePeak > 1.0 || clippedSamples > 0)
        {
            Interlocked.Exchange(ref _lastClipTimestamp, Stopwatch.GetTimestamp());

            if (clippedSamples > 0)
            {
                Interlocked.Add(ref _clippedSampleCount, clippedSamples);
            }
        }

        if (!_hardClipEnabled)
        {
            return;
        }

        for (var i = safeOffset; i < end; i++)
        {
            samples[i] = Math.Clamp(samples[i], -1.0f, 1.0f);
        }
    }

    /// <summary>
    /// Also clears the count and the clip timestamp, so IsClipping reads false at once.
    /// </summary>
    public void ResetPeakHold()
    {
        ClearCurrentPeaks();
        Volatile.Write(ref _peakHoldLinear, 0.0);
        Volatile.Write(ref _leftPeakHoldLinear, 0.0);
        Volatile.Write(ref _rightPeakHoldLinear, 0.0);
        Interlocked.Exchange(ref _clippedSampleCount, 0);
        Interlocked.Exchange(ref _lastClipTimestamp, 0);
    }

    private void ClearCurrentPeaks()
    {
        Volatile.Write(ref _currentPeakLinear, 0.0);
        Volatile.Write(ref _currentLeftPeakLinear, 0.0);
        Volatile.Write(ref _currentRightPeakLinear, 0.0);
    }

    private static void UpdatePeakHold(ref double peakHold, double peak)
    {
        // A lock-free maximum: the compare-exchange is retried if another thread changed the hold
        // between the read and the write.
        while (true)
        {
            var current = Volatile.Read(ref peakHold);
            if (peak <= current)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref peakHold, peak, current) == current)
            {
                return;
            }
        }
    }

    private static double EstimateFourTimesPeakForChannel(float[] samples, int offset, int count, int channels, int channel)
    {
        if (channels <= 0 || channel < 0 || channel >= channels)
        {
            return 0.0;
        }

        const double increment = 0.25;

        var frameCount = count / channels;
        // Fewer than four frames leave no window, and the 0 returned lets the raw sample peak
        // stand.
        if (frameCount < 4)
        {
            return 0.0;
        }

        var maxSingleSampleEstimate = 0.0;

        // Each frame from 1 to frameCount-3 acts as p1, with one frame before it and two after.
        // With 6 frames, the segments 1-2, 2-3 and 3-4 are interpolated, while 0-1 and 4-5 are
        // not.
        for (var frame = 1; frame < frameCount - 2; frame++)
        {
            var i0 = offset + (frame - 1) * channels + channel;
            var i1 = offset + frame * channels + channel;
            var i2 = offset + (frame + 1) * channels + channel;
            var i3 = offset + (frame + 2) * channels + channel;

            var p0 = samples[i0];
            var p1 = samples[i1];
            var p2 = samples[i2];
            var p3 = samples[i3];

            // t takes the values 0.25, 0.5 and 0.75. The endpoints are the samples themselves and
            // are already covered by the raw peak.
            for (var subSampleStep = 1; subSampleStep <= 3; subSampleStep++)
            {
                var t = subSampleStep * increment;
                var value = Math.Abs(CatmullRom(p0, p1, p2, p3, t));
                if (value > maxSingleSampleEstimate)
                {
                    maxSingleSampleEstimate = value;
                }
            }
        }

        return maxSingleSampleEstimate;
    }

    /// <summary>
    /// A uniform Catmull-Rom spline that passes through p1 at t=0 and p2 at t=1. For p0..p3 = 0, 1,
    /// 1, 0 at t=0.5 it gives 1.125, above two full-scale samples.
    /// </summary>
    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
    {
        var t2 = t * t;
        var t3 = t2 * t;

        return 0.5 * (
            (2.0 * p1) +
            (-p0 + p2) * t +
            (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t2 +
            (-p0 + 3.0 * p1 - 3.0 * p2 + p3) * t3);
    }
}
