/*
 * Computes log-spaced average spectra of audio files in two ways. AnalyzeAsync reads the whole
 * file on a worker thread with its own reader and measures every fourth 4096-frame block of every
 * channel, while AnalyzeAt seeks a cached reader to one window centred on a playback position.
 * Both use CreateFrequencies for band centres, pass each channel's zero-padded samples to
 * AccumulateInterpolatedDisplayPower together with one shared power array, and finish in
 * BuildSpectrum, which averages, converts to dB and smooths. The live reader and its buffers are
 * shared state guarded by _liveSync, reused while the same path is requested and released by
 * Dispose.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace Ixtalin.Analysis.Spectrum;

public sealed partial class FrequencyAnalyzer : IFrequencyAnalyzer, IDisposable
{
    /// <summary>
    /// Each power constant equals log2 of its length (2^12 = 4096), so a length and its power must
    /// change together.
    /// </summary>
    private const int LiveFftLength = 4096;
    private const int LiveFftPower = 12;
    private const int OfflineFftLength = 4096;
    private const int OfflineFftPower = 12;
    /// <summary>
    /// Band centres run on a log scale from 20 Hz up to 20 kHz or the Nyquist frequency, whichever
    /// is lower; a 16 kHz file stops at 8 kHz.
    /// </summary>
    private const double MinimumFrequency = 20.0;
    private const double MaximumDisplayFrequency = 20000.0;

    /// <summary>
    /// Serialises AnalyzeAt and Dispose, because every live call moves the shared reader's position
    /// and overwrites the live buffers.
    /// </summary>
    private readonly object _liveSync = new();

    /// <summary>
    /// Kept open between live calls; _liveFilePath lets EnsureLiveReader decide whether it can be
    /// reused, and the three buffers below are sized for its channel count.
    /// </summary>
    private AudioFileReader? _liveReader;
    private string? _liveFilePath;
    private float[]? _liveReadBuffer;
    private float[]? _liveChannelSamples;
    private Complex[]? _liveFft;
    private bool _disposed;

    public Task<FrequencySpectrum> AnalyzeAsync(
        string filePath,
        int displayBins = 96,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the task starts, so an empty path or missing file throws
        // synchronously here, and displayBins may already be clamped.
        Validate(filePath, ref displayBins);

        return Task.Run(
            () => AnalyzeWholeFile(filePath, displayBins, cancellationToken),
            cancellationToken);
    }

    public Task<FrequencySpectrum> AnalyzeAtAsync(
        string filePath,
        TimeSpan position,
        int displayBins = 96,
        CancellationToken cancellationToken = default)
    {
        // Nothing is checked before the task starts; AnalyzeAt validates on the worker thread, so
        // argument and file errors arrive through the returned task.
        return Task.Run(
            () => AnalyzeAt(filePath, position, displayBins, cancellationToken),
            cancellationToken);
    }

    public FrequencySpectrum AnalyzeAt(
        string filePath,
        TimeSpan position,
        int displayBins = 96,
        CancellationToken cancellationToken = default)
    {
        Validate(filePath, ref displayBins);

        lock (_liveSync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureLiveReader(filePath);
            return AnalyzeLiveWindow(position, displayBins, cancellationToken);
        }
    }

    private void EnsureLiveReader(string filePath)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(FrequencyAnalyzer));

        // The path comparison ignores case, so the same file named with different casing keeps the
        // open reader.
        if (_liveReader is not null && string.Equals(_liveFilePath, filePath, StringComparison.OrdinalIgnoreCase))
            return;

        // The old reader is disposed before the new file opens, and the buffers are reallocated
        // because the new file can have a different channel count.
        _liveReader?.Dispose();
        _liveReader = new AudioFileReader(filePath);
        _liveFilePath = filePath;

        int channels = Math.Max(1, _liveReader.WaveFormat.Channels);
        // Holds one interleaved window of 4096 frames times channels, e.g. 8192 floats for stereo.
        _liveReadBuffer = new float[LiveFftLength * channels];
        _liveChannelSamples = new float[LiveFftLength];
        _liveFft = new Complex[LiveFftLength];
    }

    private FrequencySpectrum AnalyzeLiveWindow(
        TimeSpan position,
        int displayBins,
        CancellationToken cancellationToken)
    {
        var reader = _liveReader ?? throw new InvalidOperationException("Live-Analyzer ist nicht initialisiert.");
        var readBuffer = _liveReadBuffer ?? throw new InvalidOperationException("Live-Analysebuffer fehlt.");
        var channelSamples = _liveChannelSamples ?? throw new InvalidOperationException("Live-Kanalbuffer fehlt.");
        var fft = _liveFft ?? throw new InvalidOperationException("Live-FFT-Buffer fehlt.");

        int channels = Math.Max(1, reader.WaveFormat.Channels);
        int sampleRate = Math.Max(1, reader.WaveFormat.SampleRate);
        double maximumFrequency = Math.Min(MaximumDisplayFrequency, sampleRate / 2.0);
        double logRange = Math.Log(maximumFrequency / MinimumFrequency);
        // Window length in seconds, e.g. 4096 / 44100 ≈ 0.093 s.
        double frameDuration = LiveFftLength / (double)sampleRate;

        // The window is centred on position and clamped into the file: at 44.1 kHz a request for
        // 10 s starts at about 9.954 s, one for 0.02 s starts at 0, and one past the end starts a
        // full window before the end. A file shorter than one window starts at 0.
        double startSeconds = Math.Max(0.0, position.TotalSeconds - frameDuration * 0.5);
        double maximumStart = Math.Max(0.0, reader.TotalTime.TotalSeconds - frameDuration);
        reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(startSeconds, maximumStart));
        // Clearing first means a short read leaves zeros, so the FFT input is zero-padded instead
        // of holding the previous call's samples.
        Array.Clear(readBuffer, 0, readBuffer.Length);

        cancellationToken.ThrowIfCancellationRequested();
        int sampleValuesRead = reader.Read(readBuffer, 0, readBuffer.Length);
        // Read counts float values, not frames, so the count is divided by channels; this and the
        // 4096 cap keep the deinterleave loop inside both buffers.
        int frames = Math.Min(LiveFftLength, sampleValuesRead / channels);

        double[] frequencies = CreateFrequencies(displayBins, maximumFrequency, logRange);
        var accumulatedDisplayPower = new double[displayBins];
        int processedChannels = 0;

        // Each channel is deinterleaved into its own cleared buffer and transformed separately, so
        // a stereo window counts as two measurements.
        for (int channel = 0; channel < channels; channel++)
        {
            Array.Clear(channelSamples, 0, channelSamples.Length);
            for (int frame = 0; frame < frames; frame++)
                channelSamples[frame] = readBuffer[frame * channels + channel];

            AccumulateInterpolatedDisplayPower(
                channelSamples,
                fft,
                LiveFftLength,
                LiveFftPower,
                sampleRate,
                frequencies,
                maximumFrequency,
                accumulatedDisplayPower);

            processedChannels++;
        }

        return BuildSpectrum(
            frequencies,
            accumulatedDisplayPower,
            Math.Max(1, processedChannels));
    }

    /// <summary>
    /// Rejects empty paths and missing files and clamps the band count into 32..256, so 10 becomes
    /// 32 and 1000 becomes 256; through ref the caller continues with the clamped value.
    /// </summary>
    private static void Validate(string filePath, ref int displayBins)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Es wurde keine Audiodatei angegeben.", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("Die Audiodatei wurde nicht gefunden.", filePath);

        displayBins = Math.Clamp(displayBins, 32, 256);
    }

    private static FrequencySpectrum AnalyzeWholeFile(
        string filePath,
        int displayBins,
        CancellationToken cancellationToken)
    {
        // Opens its own reader, independent of the live reader, its lock and the disposed flag.
        using var reader = new AudioFileReader(filePath);
        int channels = Math.Max(1, reader.WaveFormat.Channels);
        int sampleRate = Math.Max(1, reader.WaveFormat.SampleRate);
        double maximumFrequency = Math.Min(MaximumDisplayFrequency, sampleRate / 2.0);
        double logRange = Math.Log(maximumFrequency / MinimumFrequency);

        double[] frequencies = CreateFrequencies(displayBins, maximumFrequency, logRange);
        var accumulatedDisplayPower = new double[displayBins];

        var fft = new Complex[OfflineFftLength];
        var channelSamples = new float[OfflineFftLength];
        var readBuffer = new float[OfflineFftLength * channels];

        int readIteration = 0;
        int processedChannels = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int sampleValuesRead = reader.Read(readBuffer, 0, readBuffer.Length);
            if (sampleValuesRead <= 0)
                break;

            // Only blocks 0, 4, 8 and so on are transformed; the others are still read so the loop
            // moves through the file. At 44.1 kHz each block lasts about 93 ms, so one block is
            // measured roughly every 372 ms.
            if (readIteration++ % 4 != 0)
                continue;

            // The final block may be short; the cleared channel buffer zero-pads it.
            int frames = Math.Min(OfflineFftLength, sampleValuesRead / channels);

            for (int channel = 0; channel < channels; channel++)
            {
                Array.Clear(channelSamples, 0, channelSamples.Length);
                for (int frame = 0; frame < frames; frame++)
                    channelSamples[frame] = readBuffer[frame * channels + channel];

                AccumulateInterpolatedDisplayPower(
                    channelSamples,
                    fft,
                    OfflineFftLength,
                    OfflineFftPower,
                    sampleRate,
                    frequencies,
                    maximumFrequency,
                    accumulatedDisplayPower);

                // Counts analysed channel-blocks, so a stereo file with 50 measured blocks is
                // averaged over 100 measurements.
                processedChannels++;
            }
        }

        // Math.Max keeps an empty file from dividing by zero; its bands then sit at the -110 dB
        // floor.
        return BuildSpectrum(
            frequencies,
            accumulatedDisplayPower,
            Math.Max(1, processedChannels));
    }

    /// <summary>
    /// Each centre sits at the midpoint of an equal log slot, so the range ends are never hit
    /// exactly: 96 bins up to 20 kHz give about 20.7 Hz for the first and about 19.3 kHz for the
    /// last.
    /// </summary>
    private static double[] CreateFrequencies(int displayBins, double maxFrequency, double logRange)
    {
        var frequencies = new double[displayBins];
        for (int bin = 0; bin < displayBins; bin++)
        {
            double normalized = (bin + 0.5) / displayBins;
            frequencies[bin] = MinimumFrequency * Math.Exp(logRange * normalized);
        }

        return frequencies;
    }

    private static FrequencySpectrum BuildSpectrum(
        double[] frequencies,
        double[] accumulatedDisplayPower,
        int measurementCount)
    {
        var magnitudesDb = new double[accumulatedDisplayPower.Length];
        for (int bin = 0; bin < magnitudesDb.Length; bin++)
        {
            // Power is averaged over measurements and turned into dB; the 1e-12 floor avoids the
            // log of zero and the result is clamped to -110..3 dB, e.g. an average power of 0.01
            // gives -20 dB.
            double averagePower = accumulatedDisplayPower[bin] / measurementCount;
            magnitudesDb[bin] = Math.Clamp(10.0 * Math.Log10(Math.Max(averagePower, 1e-12)), -110.0, 3.0);
        }

        // Smooths in dB with a 1-2-6-2-1 kernel over 12, narrowing to 1-4-1 over 6 and 3-1 over 4
        // at the edges; each weight set sums to its divisor, so a flat spectrum stays flat. With
        // the 32-bin minimum from Validate this branch always runs.
        if (magnitudesDb.Length >= 5)
        {
            var smoothed = new double[magnitudesDb.Length];
            smoothed[0] = (magnitudesDb[0] * 3.0 + magnitudesDb[1]) / 4.0;
            smoothed[1] = (magnitudesDb[0] + magnitudesDb[1] * 4.0 + magnitudesDb[2]) / 6.0;
            for (int bin = 2; bin < magnitudesDb.Length - 2; bin++)
            {
                smoothed[bin] = (
                    magnitudesDb[bin - 2] +
                    magnitudesDb[bin - 1] * 2.0 +
                    magnitudesDb[bin] * 6.0 +
                    magnitudesDb[bin + 1] * 2.0 +
                    magnitudesDb[bin + 2]) / 12.0;
            }

            smoothed[^2] = (magnitudesDb[^3] + magnitudesDb[^2] * 4.0 + magnitudesDb[^1]) / 6.0;
            smoothed[^1] = (magnitudesDb[^2] + magnitudesDb[^1] * 3.0) / 4.0;
            magnitudesDb = smoothed;
        }

        return new FrequencySpectrum(frequencies, magnitudesDb);
    }

    public void Dispose()
    {
        // Runs under the same lock as AnalyzeAt, so it never frees the reader during a live read;
        // a second call returns at once, and later live calls throw ObjectDisposedException from
        // EnsureLiveReader.
        lock (_liveSync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _liveReader?.Dispose();
            _liveReader = null;
            _liveFilePath = null;
            _liveReadBuffer = null;
            _liveChannelSamples = null;
            _liveFft = null;
        }
    }
}
