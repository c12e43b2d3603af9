/*
 * Feeds GPU views with a live frequency spectrum of the loaded file at the current playback
 * position, together with transport state, spectrogram data and a preview of master gain and
 * equalizer. Start launches a background worker that polls the playback engine, runs the analyzer,
 * adds the preview gain and equalizer response, and publishes the result. Each publish increments
 * a version counter, so readers can compare versions to detect a new frame. Amplitude and
 * equalizer operations are read from array snapshots, which NotifyProcessingChanged must refresh
 * after edits. Start, Stop and Dispose are serialized by one lock.
 */
using Ixtalin.Analysis.Pitch;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.Analysis.Spectrum;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Gpu.Feeds;
using Ixtalin.Core.Audio;

namespace Ixtalin.App.Services;

/// <summary>
/// Verbindet CPU-Analysen, DSP-Zustand und Transport mit dem GPU-Rendering.
/// </summary>
public sealed class GpuAnalysisFeed : IGpuAnalysisFeed, IDisposable
{
    private readonly IPlaybackEngine _playback;
    private readonly IFrequencyAnalyzer _frequencyAnalyzer;
    private readonly AmplitudeProcessor _amplitudeProcessor;
    private readonly EqualizerProcessor _equalizerProcessor;
    /// <summary>
    /// Written only by the worker and read with Volatile; it is null from Start until the first
    /// analysis completes.
    /// </summary>
    private FrequencySpectrum? _latestSpectrum;
    private SpectrogramData? _spectrogram;
    private CancellationTokenSource? _workerCancellation;
    private Task? _workerTask;
    private string? _filePath;
    /// <summary>
    /// These counters only ever increase. SetMasterPreview and NotifyProcessingChanged bump both
    /// counters, because the preview changes both the spectrum and the spectrogram.
    /// </summary>
    private long _spectrumVersion;
    private long _spectrogramVersion;
    /// <summary>
    /// A value of 1 makes the worker analyze on its next pass even when paused at the same
    /// position. The worker consumes the flag with Interlocked.Exchange, so each request triggers
    /// one refresh.
    /// </summary>
    private int _forceSpectrumRefresh;
    private bool _disposed;
    private readonly object _lifecycleSync = new();
    private volatile bool _masterPreviewEnabled = true;
    /// <summary>
    /// The snapshot arrays are replaced whole and never mutated, so the worker always reads one
    /// consistent set without locking the processors.
    /// </summary>
    private AmplitudeOperation[] _amplitudeOperationSnapshot = Array.Empty<AmplitudeOperation>();
    private EqualizerOperation[] _equalizerOperationSnapshot = Array.Empty<EqualizerOperation>();

    public GpuAnalysisFeed(
        IPlaybackEngine playback,
        IFrequencyAnalyzer frequencyAnalyzer,
        AmplitudeProcessor amplitudeProcessor,
        EqualizerProcessor equalizerProcessor)
    {
        _playback = playback;
        _frequencyAnalyzer = frequencyAnalyzer;
        _amplitudeProcessor = amplitudeProcessor;
        _equalizerProcessor = equalizerProcessor;
        RefreshOperationSnapshot();
    }

    public FrequencySpectrum? LatestSpectrum => Volatile.Read(ref _latestSpectrum);
    public SpectrogramData? Spectrogram => Volatile.Read(ref _spectrogram);
    public long SpectrumVersion => Interlocked.Read(ref _spectrumVersion);
    public long SpectrogramVersion => Interlocked.Read(ref _spectrogramVersion);

    /// <summary>
    /// These return 0 while nothing is loaded.
    /// </summary>
    public double PositionSeconds => _playback.IsLoaded ? _playback.Position.TotalSeconds : 0;
    public double DurationSeconds => _playback.IsLoaded ? _playback.Duration.TotalSeconds : 0;
    public bool IsPlaying => _playback.IsPlaying;

    public void Start(string filePath)
    {
        // A blank or null path is ignored silently, and any running worker keeps running.
        if (string.IsNullOrWhiteSpace(filePath)) return;
        lock (_lifecycleSync)
        {
            ThrowIfDisposed();
            // The previous worker is stopped first, so only one loop ever runs. The spectrum is
            // cleared and the version bumped so views drop the stale frame.
            StopWorkerUnsafe();
            _filePath = filePath;
            Volatile.Write(ref _latestSpectrum, null);
            Interlocked.Increment(ref _spectrumVersion);
            _workerCancellation = new CancellationTokenSource();
            var token = _workerCancellation.Token;
            // StartNew with an async lambda returns a nested task. Unwrap yields the task of the
            // whole loop rather than the outer task, which finishes at the first await.
            _workerTask = Task.Factory.StartNew(() => RunWorkerAsync(filePath, token), token,
                TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }
    }

    public void SetSpectrogram(SpectrogramData data)
    {
        Volatile.Write(ref _spectrogram, data);
        Interlocked.Increment(ref _spectrogramVersion);
    }

    public void SetMasterPreview(bool enabled)
    {
        _masterPreviewEnabled = enabled;
        Interlocked.Exchange(ref _forceSpectrumRefresh, 1);
        Interlocked.Increment(ref _spectrumVersion);
        Interlocked.Increment(ref _spectrogramVersion);
    }

    public void NotifyProcessingChanged()
    {
        RefreshOperationSnapshot();
        Interlocked.Exchange(ref _forceSpectrumRefresh, 1);
        Interlocked.Increment(ref _spectrumVersion);
        Interlocked.Increment(ref _spectrogramVersion);
    }

    /// <summary>
    /// Adds the preview gain at the cell's time and the equalizer response at its frequency. The
    /// sum in dB goes to SpectrogramLevelScale.AddGainDb.
    /// </summary>
    public float AdjustSpectrogramLevel(float originalLevel, double timeSeconds, double frequencyHz)
    {
        var gainDb = GetPreviewGainDb(timeSeconds) + GetPreviewEqualizerDb(timeSeconds, frequencyHz);
        return SpectrogramLevelScale.AddGainDb(originalLevel, gainDb);
    }

    public void Stop()
    {
        lock (_lifecycleSync) StopWorkerUnsafe();
    }

    /// <summary>
    /// lastPausedPosition starts as NaN, so the first pass always analyzes.
    /// </summary>
    private async Task RunWorkerAsync(string filePath, CancellationToken token)
    {
        var lastPausedPosition = double.NaN;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Waits 20 ms while nothing is loaded, or once Stop or Start has replaced
                // _filePath.
                if (!_playback.IsLoaded || !string.Equals(_filePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    await Task.Delay(20, token).ConfigureAwait(false);
                    continue;
                }

                var position = _playback.Position;
                var positionSeconds = position.TotalSeconds;
                var playing = _playback.IsPlaying;
                var forceRefresh = Interlocked.Exchange(ref _forceSpectrumRefresh, 0) == 1;
                // When paused within 0.5 ms of the last analyzed position and no refresh is
                // requested, analysis is skipped and the loop polls every 24 ms.
                if (!playing && !forceRefresh && double.IsFinite(lastPausedPosition) &&
                    Math.Abs(positionSeconds - lastPausedPosition) < 0.0005)
                {
                    await Task.Delay(24, token).ConfigureAwait(false);
                    continue;
                }

                var raw = _frequencyAnalyzer.AnalyzeAt(filePath, position, 192, token);
                var effective = ApplyPreviewProcessing(raw, positionSeconds);
                Volatile.Write(ref _latestSpectrum, effective);
                Interlocked.Increment(ref _spectrumVersion);
                lastPausedPosition = positionSeconds;
                // The loop polls every 6 ms while playing and every 18 ms otherwise.
                await Task.Delay(playing ? 6 : 18, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                await Task.Delay(40, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns the input unchanged when the gain is below 1e-6 dB and the equalizer is off.
    /// Otherwise it builds a new spectrum that shares the frequency array.
    /// </summary>
    private FrequencySpectrum ApplyPreviewProcessing(FrequencySpectrum spectrum, double positionSeconds)
    {
        var gainDb = GetPreviewGainDb(positionSeconds);
        var equalizerOperations = Volatile.Read(ref _equalizerOperationSnapshot);
        var equalizerEnabled = _masterPreviewEnabled && !_equalizerProcessor.IsBypassed && equalizerOperations.Length > 0;
        if (Math.Abs(gainDb) < 0.000001 && !equalizerEnabled) return spectrum;

        var values = new double[spectrum.Count];
        for (var i = 0; i < spectrum.Count; i++)
        {
            var equalizerDb = equalizerEnabled
                ? EqualizerMath.GetCombinedResponseDb(
                    positionSeconds,
                    spectrum.FrequenciesHz[i],
                    equalizerOperations,
                    AudioChannelTarget.Stereo,
                    48000,
                    true)
                : 0;
            // Per bin: a bin at -30 dB with +6 dB gain and -3 dB equalizer gives -27. A bin at
            // -158 with -6 dB gain gives -164, which is clamped to -160.
            values[i] = Math.Clamp(spectrum.MagnitudesDb[i] + gainDb + equalizerDb, -160, 48);
        }

        return new FrequencySpectrum(spectrum.FrequenciesHz, values);
    }

    private double GetPreviewGainDb(double timeSeconds)
    {
        if (!_masterPreviewEnabled || _amplitudeProcessor.IsBypassed) return 0;
        var operations = Volatile.Read(ref _amplitudeOperationSnapshot);
        if (operations.Length == 0) return 0;
        var multiplier = AmplitudeMath.GetMultiplierAt(timeSeconds, operations);
        // The multiplier is converted to dB: 0.5 gives about -6.02 dB. A multiplier of 1e-6 or
        // less maps to -120, which avoids the logarithm of zero.
        return multiplier <= 0.000001 ? -120 : Math.Clamp(20 * Math.Log10(multiplier), -120, 48);
    }

    private double GetPreviewEqualizerDb(double timeSeconds, double frequencyHz)
    {
        if (!_masterPreviewEnabled || _equalizerProcessor.IsBypassed) return 0;
        var operations = Volatile.Read(ref _equalizerOperationSnapshot);
        return operations.Length == 0 ? 0 : EqualizerMath.GetCombinedResponseDb(
            timeSeconds,
            frequencyHz,
            operations,
            AudioChannelTarget.Stereo,
            48000,
            true);
    }

    private void RefreshOperationSnapshot()
    {
        Volatile.Write(ref _amplitudeOperationSnapshot, _amplitudeProcessor.Operations.ToArray());
        Volatile.Write(ref _equalizerOperationSnapshot, _equalizerProcessor.Operations.ToArray());
    }

    /// <summary>
    /// Callers must hold _lifecycleSync. Clearing _filePath makes a still-running worker fail its
    /// path check. The task is not awaited; it ends when it observes the cancelled token.
    /// </summary>
    private void StopWorkerUnsafe()
    {
        var cancellation = _workerCancellation;
        _workerCancellation = null;
        _workerTask = null;
        _filePath = null;
        if (cancellation is null) return;
        try { cancellation.Cancel(); }
        finally { cancellation.Dispose(); }
    }

    public void Dispose()
    {
        lock (_lifecycleSync)
        {
            // Dispose is idempotent. After it, Start throws ObjectDisposedException, while Stop
            // still returns normally.
            if (_disposed) return;
            _disposed = true;
            StopWorkerUnsafe();
            Volatile.Write(ref _latestSpectrum, null);
            Volatile.Write(ref _spectrogram, null);
        }
        GC.SuppressFinalize(this);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(GpuAnalysisFeed));
    }
}
