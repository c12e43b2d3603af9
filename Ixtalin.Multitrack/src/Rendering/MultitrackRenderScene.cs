using Ixtalin.Core.Audio;
using Ixtalin.Waveform.Models;

namespace Ixtalin.Multitrack.Rendering;

// The immutable picture of a session's multitrack view that the editor's renderer draws: every
// track, its clips, and the shared playhead, plus the view window the author is looking through.
// Holding each clip's waveform lets the renderer draw without reaching back into the session.
public sealed record MultitrackRenderScene(
    double DurationSeconds,
    double ViewStartSeconds,
    double VisibleDurationSeconds,
    double PlayheadSeconds,
    double VerticalScrollOffsetPixels,
    double TrackHeightPixels,
    IReadOnlyList<MultitrackRenderTrack> Tracks,
    long Version);

// One track as the renderer draws it: its clips, mute and solo state, its colour, and the gain
// and pan shown next to the mix fader and mini automation lines.
public sealed record MultitrackRenderTrack(
    Guid Id,
    string Name,
    bool Muted,
    bool Solo,
    IReadOnlyList<MultitrackRenderClip> Clips,
    uint ColorArgb = 0xFF60CFEA,
    double GainDb = default,
    double Pan = default,
    IReadOnlyList<AutomationPoint>? VolumeAutomation = null,
    IReadOnlyList<AutomationPoint>? PanAutomation = null);

// One clip instance as the multitrack editor sees it: where it sits on the timeline, how much of
// its source it plays, its fades, its waveform peaks, and whether the author has it selected.
public sealed record MultitrackRenderClip(
    Guid Id,
    string Name,
    double StartSeconds,
    double DurationSeconds,
    double SourceOffsetSeconds,
    double SourceDurationSeconds,
    double StretchRatio,
    double FadeInSeconds,
    double FadeOutSeconds,
    bool Selected,
    WaveformData Waveform,
    double GainDb = default);
