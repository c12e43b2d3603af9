/*
 * Plays one audio file through a chain that each Load builds afresh: the file reader feeds
 * ProcessingSampleProvider, which gets the optional realtime processor and the shared
 * MasterOutputStage; a VolumeSampleProvider for monitor volume follows, then a WaveOutEvent
 * device. The master stage lives as long as the engine and is reused across loads, and its linear
 * readings become dBFS through ToDbfs for the meter properties. Play and Seek need a successful
 * Load first and throw InvalidOperationException otherwise, while Pause and Stop do nothing when
 * nothing is loaded. Loading another file disposes the previous reader and device and clears all
 * peak readings.
 */
using System.IO;
using Ixtalin.Core.Interfaces;
using Ixtalin.AudioEngine.Output;
using Ixtalin.AudioEngine.Processing;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Ixtalin.AudioEngine.Playback;

public sealed class NAudioPlaybackEngine : IPlaybackEngine
{
    private readonly IRealtimeSampleProcessor? _processor;
    /// <summary>
    /// Created once and handed to every chain Load builds, so the hard-clip setting carries over
    /// from one file to the next.
    /// </summary>
    private readonly MasterOutputStage _masterOutputStage = new();

    private WaveOutEvent? _output;
    private AudioFileReader? _reader;
    private VolumeSampleProvider? _monitorVolumeProvider;
    /// <summary>
    /// Kept here so a Volume set before any Load is applied to the next VolumeSampleProvider.
    /// </summary>
    private float _volume = 1.0f;

    public NAudioPlaybackEngine(IRealtimeSampleProcessor? processor = null)
    {
        _processor = processor;
    }

    public string? LoadedFile { get; private set;
    }

    public TimeSpan Position => _reader?.CurrentTime ?? TimeSpan.Zero;
    public TimeSpan Duration => _reader?.TotalTime ?? TimeSpan.Zero;
    public bool IsLoaded => _reader is not null;
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public bool OutputClipEnabled
    {
        get
            => _masterOutputStage.HardClipEnabled;
        set
            => _masterOutputStage.HardClipEnabled = value;
    }

    public double CurrentEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentEstimatedTruePeakLinear);

    public double PeakHoldDbfs => ToDbfs(_masterOutputStage.PeakHoldLinear);

    public double CurrentLeftEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentLeftEstimatedTruePeakLinear);
    public double CurrentRightEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentRightEstimatedTruePeakLinear);
    public double LeftPeakHoldDbfs => ToDbfs(_masterOutputStage.LeftPeakHoldLinear);
    public double RightPeakHoldDbfs => ToDbfs(_masterOutputStage.RightPeakHoldLinear);
    public bool IsClipping => _masterOutputStage.IsClipping;
    public long ClippedSampleCount => _masterOutputStage.ClippedSampleCount;

    public float Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0..1, so 1.5 becomes 1.0 and -0.2 becomes 0.0; monitor volume can only
            // attenuate.
            _volume = Math.Clamp(value, 0.0f, 1.0f);

            if (_monitorVolumeProvider is not null)
            {
                _monitorVolumeProvider.Volume = _volume;
            }
        }
    }

    public void Load(string filePath)
    {
        // Checked before anything is disposed, so a missing path leaves the current file loaded
        // and playable.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Audiodatei wurde nicht gefunden.", filePath);
        }

        DisposePlaybackObjects();

        _reader = new AudioFileReader(filePath);
        _output = new WaveOutEvent();

        var processingProvider = new ProcessingSampleProvider(_reader, _processor, _masterOutputStage);
        // Monitor volume wraps the processing stage, so it scales samples only after they leave
        // ProcessingSampleProvider.
        _monitorVolumeProvider = new VolumeSampleProvider(processingProvider)
        {
            Volume = _volume
        };
        _output.Init(_monitorVolumeProvider.ToWaveProvider());
        _masterOutputStage.ResetPeakHold();

        LoadedFile = filePath;
    }

    public void Play()
    {
        EnsureLoaded();

        // At or within 10 ms of the end, playback restarts from zero. With Duration 3:00.000 and
        // Position 2:59.995, Play rewinds first.
        if (Duration > TimeSpan.Zero && Position >= Duration - TimeSpan.FromMilliseconds(10))
        {
            _reader!.CurrentTime = TimeSpan.Zero;
        }

        _output!.Play();
    }

    public void Pause()
    {
        _output?.Pause();
    }

    public void Stop()
    {
        if (_output is null || _reader is null)
        {
            return;
        }

        _output.Stop();
        // Stop rewinds to the start, while Pause keeps the position.
        _reader.CurrentTime = TimeSpan.Zero;
    }

    public void Seek(TimeSpan position)
    {
        EnsureLoaded();

        // Clamped to the range 0 to Duration, so -2 s seeks to 0 and Duration plus 5 s seeks to
        // the end.
        _reader!.CurrentTime = position < TimeSpan.Zero
            ? TimeSpan.Zero
            : position > Duration
                ? Duration
                : position;
    }

    public void ResetPeakHold()
    {
        _masterOutputStage.ResetPeakHold();
    }

    public void Dispose()
    {
        DisposePlaybackObjects();
        GC.SuppressFinalize(this);
    }

    private void EnsureLoaded()
    {
        if (_reader is null || _output is null)
        {
            throw new InvalidOperationException("Es wurde noch keine Audiodatei in den Player geladen.");
        }
    }

    private void DisposePlaybackObjects()
    {
        // The device is stopped before the reader it pulls from is disposed.
        _output?.Stop();
        _output?.Dispose();
        _reader?.Dispose();

        _output = null;
        _reader = null;
        _monitorVolumeProvider = null;
        LoadedFile = null;
        _masterOutputStage.ResetPeakHold();
    }

    private static double ToDbfs(double linear)
    {
        // 1e-10 corresponds to -200 dBFS. Values at or below it, including the 0 left after a
        // reset, give negative infinity; 0.5 gives about -6.02 and 1.0 gives 0.
        if (linear <= 0.0000000001)
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(linear);
    }
}
