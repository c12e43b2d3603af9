/*
 * Computes the gain factor that amplitude edits give at one instant. The channel overload
 * multiplies together every edit covering that time on that channel, so edits stack. The index
 * overload maps a buffer channel to a side, and the two-argument overload folds both sides into
 * one value.
 */
using System;
using System.Collections.Generic;
using Ixtalin.Core.Audio;

namespace Ixtalin.DSP.Amplitude;

public static class AmplitudeMath
{
    public static double GetMultiplierAt(double timeSeconds, IReadOnlyList<AmplitudeOperation>? operations)
    {
        var left = GetMultiplierAt(timeSeconds, operations, AudioChannelTarget.Left);
        var right = GetMultiplierAt(timeSeconds, operations, AudioChannelTarget.Right);
        // Root mean square of both sides: left 1.0 and right 0.0 give sqrt(0.5), about 0.707.
        return Math.Sqrt((left * left + right * right) * 0.5);
    }

    public static double GetMultiplierAt(
        double timeSeconds,
        IReadOnlyList<AmplitudeOperation>? operations,
        AudioChannelTarget channel)
    {
        if (operations == null || operations.Count == 0)
        {
            return 1.0;
        }

        var multiplier = 1.0;

        for (var i = 0; i < operations.Count; i++)
        {
            var op = operations[i];

            if (!AppliesTo(op.ChannelTarget, channel))
            {
                continue;
            }

            var start = op.Start.TotalSeconds;
            var end = op.End.TotalSeconds;

            // Both ends are inclusive here, unlike the half-open ranges in AudioEditProcessor.
            if (timeSeconds < start || timeSeconds > end)
            {
                continue;
            }

            switch (op.Kind)
            {
                case AmplitudeOperationKind.Gain:
                    multiplier *= op.LinearGain;
                    break;

                case AmplitudeOperationKind.FadeIn:
                {
                    // The floor avoids division by zero when start equals end; a zero-length
                    // fade-in then gives 0 at its single instant, and a fade-out gives 1.
                    var duration = Math.Max(0.000001, end - start);
                    // Linear ramp: a fade-in from 2 s to 4 s gives 0.5 at 3 s.
                    multiplier *= Math.Clamp((timeSeconds - start) / duration, 0.0, 1.0);
                    break;
                }

                case AmplitudeOperationKind.FadeOut:
                {
                    var duration = Math.Max(0.000001, end - start);
                    multiplier *= 1.0 - Math.Clamp((timeSeconds - start) / duration, 0.0, 1.0);
                    break;
                }
            }
        }

        return multiplier;
    }

    public static double GetMultiplierAt(
        double timeSeconds,
        IReadOnlyList<AmplitudeOperation>? operations,
        int channelIndex,
        int channelCount)
    {
        // A mono buffer asks as Stereo, so edits aimed at either side still apply.
        if (channelCount <= 1)
        {
            return GetMultiplierAt(timeSeconds, operations, AudioChannelTarget.Stereo);
        }

        // Every channel index other than 0 is treated as the right side.
        var channel = channelIndex == 0
            ? AudioChannelTarget.Left
            : AudioChannelTarget.Right;

        return GetMultiplierAt(timeSeconds, operations, channel);
    }

    private static bool AppliesTo(AudioChannelTarget operationTarget, AudioChannelTarget requestedChannel)
    {
        // Stereo on either side matches everything.
        if (operationTarget == AudioChannelTarget.Stereo ||
            requestedChannel == AudioChannelTarget.Stereo)
        {
            return true;
        }

        return operationTarget == requestedChannel;
    }
}
