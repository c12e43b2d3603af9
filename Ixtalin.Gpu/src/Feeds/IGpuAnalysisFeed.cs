/*
 * Exposes analysis results and playback state as properties the renderer polls; comparing a
 * version counter with the last value seen tells it whether to re-read data.
 */
using Ixtalin.Analysis.Pitch;
using Ixtalin.Analysis.Spectrum;

namespace Ixtalin.Gpu.Feeds;

/// <summary>
/// Contract between the CPU analysis/multitrack layer and the GPU renderer.
/// Read-only snapshot provider — no allocations, no blocking in query path.
/// </summary>
public interface IGpuAnalysisFeed
{
    /// <summary>
    /// Null until the first analysis of a loaded file completes.
    /// </summary>
    FrequencySpectrum? LatestSpectrum { get; }
    /// <summary>
    /// May be null, so callers must handle its absence.
    /// </summary>
    SpectrogramData? Spectrogram { get; }

    long SpectrumVersion { get; }
    long SpectrogramVersion { get; }

    double PositionSeconds { get; }
    double DurationSeconds { get; }
    bool IsPlaying { get; }

    float AdjustSpectrogramLevel(float originalLevel, double timeSeconds, double frequencyHz);
}
