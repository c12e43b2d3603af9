/*
 * Contract for an averaged whole-file spectrum and for the spectrum at a playback position, the
 * latter offered both as a task and synchronously; all default to 96 bins.
 */
namespace Ixtalin.Analysis.Spectrum;

public interface IFrequencyAnalyzer
{
    Task<FrequencySpectrum> AnalyzeAsync(
        string filePath,
        int displayBins = 96,
        CancellationToken cancellationToken = default);

    Task<FrequencySpectrum> AnalyzeAtAsync(
        string filePath,
        TimeSpan position,
        int displayBins = 96,
        CancellationToken cancellationToken = default);

    FrequencySpectrum AnalyzeAt(
        string filePath,
        TimeSpan position,
        int displayBins = 96,
        CancellationToken cancellationToken = default);
}
