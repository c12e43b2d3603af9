/*
 * Contract for the single-file engine: load a file path, then play, pause, stop and seek, and read
 * meters in dBFS with peak holds, clip state and a clipped-sample count. It also sets the monitor
 * volume and the output hard-clip switch, and it is disposable because NAudioPlaybackEngine holds
 * an output device and a reader.
 */
using Ixtalin.Core.Interfaces;

namespace Ixtalin.AudioEngine.Playback;

public interface IPlaybackEngine : IDisposable
{
    string? LoadedFile { get; }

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

    void Load(string filePath);

    void Play();
    void Pause();
    void Stop();

    void Seek(TimeSpan position);

    void ResetPeakHold();
}
