/*
 * Contracts for multitrack playback. An effect takes a block of interleaved floats with an offset
 * and count and returns a bool, and a factory builds one from a VstEffectSetting for a given
 * sample rate and for live or offline use, or returns null. The engine has the same transport and
 * metering members as the single-file engine. It also loads a session of clips with a duration and
 * can keep the position across reloads. It exposes an effect warning and renders the mix
 * asynchronously to a destination, with optional hard clip.
 */
using Ixtalin.Core.Audio;
namespace Ixtalin.AudioEngine.Playback;
public interface IMultitrackEffect : IDisposable
{
    bool Process(float[] interleaved, int offset, int count);
}
public interface IMultitrackEffectFactory
{
    IMultitrackEffect? Create(VstEffectSetting setting, int sampleRate, bool offline);
}

public interface IMultitrackPlaybackEngine : IDisposable
{
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    float Volume { get; set; }
    bool IsLoaded { get; }
    bool IsPlaying { get; }
    bool OutputClipEnabled { get; set; }
    double CurrentEstimatedTruePeakDbfs { get; }
    double PeakHoldDbfs { get; }
    double CurrentLeftEstimatedTruePeakDbfs { get; }
    double CurrentRightEstimatedTruePeakDbfs { get; }
    double LeftPeakHoldDbfs { get; }
    double RightPeakHoldDbfs { get; }
    bool IsClipping { get; }
    long ClippedSampleCount { get; }
    void LoadSession(IEnumerable<MultitrackPlaybackClip> clips, TimeSpan duration, bool preservePosition = true);
    string? EffectWarning { get; }
    Task RenderMixAsync(string destination, IReadOnlyList<MultitrackPlaybackClip> clips, TimeSpan duration, bool hardClip, CancellationToken token);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void ResetPeakHold();
}
