/*
 * Contract for computing an analysis result of a caller-chosen type from an audio buffer,
 * asynchronously.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Core.Interfaces;


public interface IAudioAnalyzer<TAnalysis>
{
    Task<TAnalysis> AnalyzeAsync(AudioBuffer buffer, CancellationToken cancellationToken = default);
}
