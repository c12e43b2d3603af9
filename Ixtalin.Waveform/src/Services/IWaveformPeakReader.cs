/*
 * Declares an asynchronous, cancellable read of a file's peaks into WaveformData, capped by
 * maxPeakCount.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixtalin.Waveform.Models;

namespace Ixtalin.Waveform.Services;

public interface IWaveformPeakReader
{
    Task<WaveformData> ReadAsync(string filePath, int maxPeakCount = 262144, CancellationToken cancellationToken = default);
}
