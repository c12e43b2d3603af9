/*
 * Describes one volume edit over a time range: a fixed gain or a linear fade-in or fade-out,
 * optionally limited to one side. AmplitudeMath reads Kind, the range, ChannelTarget and
 * LinearGain; GainDb and DisplayName are not used in the math.
 */
using System;
using Ixtalin.Core.Audio;

namespace Ixtalin.DSP.Amplitude;

public enum AmplitudeOperationKind
{
    Gain,
    FadeIn,
    FadeOut
}

public sealed record AmplitudeOperation(
    Guid Id,
    AmplitudeOperationKind Kind,
    TimeSpan Start,
    TimeSpan End,
    double GainDb,
    double LinearGain,
    string DisplayName,
    AudioChannelTarget ChannelTarget = AudioChannelTarget.Stereo)
{
    public TimeSpan Duration => End - Start;

    public static AmplitudeOperation Gain(
        TimeSpan start,
        TimeSpan end,
        double gainDb,
        string? displayName = null,
        AudioChannelTarget channelTarget = AudioChannelTarget.Stereo)
        => new(
            Guid.NewGuid(),
            AmplitudeOperationKind.Gain,
            start,
            end,
            gainDb,
            Math.Pow(10.0, gainDb / 20.0),
            displayName ?? $"Gain {gainDb:+0.0;-0.0;0.0} dB",
            channelTarget);

    public static AmplitudeOperation FadeIn(
        TimeSpan start,
        TimeSpan end,
        AudioChannelTarget channelTarget = AudioChannelTarget.Stereo)
        => new(
            Guid.NewGuid(),
            AmplitudeOperationKind.FadeIn,
            start,
            end,
            0.0,
            1.0,
            "Fade In",
            channelTarget);

    public static AmplitudeOperation FadeOut(
        TimeSpan start,
        TimeSpan end,
        AudioChannelTarget channelTarget = AudioChannelTarget.Stereo)
        => new(
            Guid.NewGuid(),
            AmplitudeOperationKind.FadeOut,
            start,
            end,
            0.0,
            1.0,
            "Fade Out",
            channelTarget);
}
