/*
 * Contract for whole-track spectrograms; calls made through this interface default to 64 bands,
 * not the implementation's 96.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixtalin.Analysis.Pitch;

public interface ISpectrogramAnalyzer
{
    Task<SpectrogramData> AnalyzeAsync(
        string filePath,
        int frequencyBands = 64,
        CancellationToken cancellationToken = default);
}
