using Ixtalin.Core.Audio;

namespace Ixtalin.AudioEngine.Playback;

/// <summary>
/// Describes one clip played back within a summed multi-track session.
/// </summary>
public sealed record MultitrackPlaybackClip(
    string FilePath,
    TimeSpan TimelineStart,
    TimeSpan SourceOffset,
    TimeSpan SourceDuration,
    double StretchRatio,
    double GainDb,
    double Pan,
    TimeSpan FadeIn,
    TimeSpan FadeOut,
    IReadOnlyList<AutomationPoint>? VolumeAutomation = null,
    IReadOnlyList<AutomationPoint>? PanAutomation = null,
    Guid TrackId = default,
    double TrackGainDb = 0,
    IReadOnlyList<VstEffectSetting>? Effects = null);
