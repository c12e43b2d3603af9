/*
 * Plays and renders a multitrack mix by building an NAudio sample-provider chain per clip and per
 * track, feeding it into one 48 kHz stereo float mixer. For live playback, RebuildOutput wraps the
 * mixer in a session-length limit, the master meter and the monitor volume, then hands it to a
 * WaveOutEvent. Position is not read from the device. It is a Stopwatch clock made of a base
 * offset plus the time elapsed since the last start. Every transport call runs under _sync and
 * disposes the chain and rebuilds it from the current base position. RenderMixAsync builds the
 * same mixer from zero with its own disposables and writes it to a WAV file.
 */
using System.Diagnostics;
using System.IO;
using Ixtalin.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Ixtalin.AudioEngine.Output;
using Ixtalin.AudioEngine.Processing;

namespace Ixtalin.AudioEngine.Playback;

public sealed class NAudioMultitrackPlaybackEngine : IMultitrackPlaybackEngine
{
    /// <summary>
    /// Every clip, insert chain and mixer is converted to this format, so providers further down
    /// the chain can assume two interleaved channels at 48 kHz.
    /// </summary>
    private static readonly WaveFormat OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    private readonly IMultitrackEffectFactory? _effectFactory;
    /// <summary>
    /// Holds only the first warning raised since the last rebuild: the callback uses
    /// CompareExchange against null, and RebuildOutput clears the field.
    /// </summary>
    private string? _effectWarning;

    private readonly object _sync = new();
    private readonly List<MultitrackPlaybackClip> _clips = new();
    /// <summary>
    /// File readers and effect instances created for the current live chain; DisposeOutput disposes
    /// and clears them together with the output device.
    /// </summary>
    private readonly List<IDisposable> _ownedSources = new();
    private readonly MasterOutputStage _masterOutputStage = new();
    private WaveOutEvent? _output;
    private VolumeSampleProvider? _monitorVolumeProvider;
    private TimeSpan _duration;
    /// <summary>
    /// The playback clock is _basePositionSeconds plus the Stopwatch time elapsed since
    /// _playStartTimestamp, and a timestamp of 0 means the clock is not running.
    /// </summary>
    private double _basePositionSeconds;
    private float _volume = 1f;
    private long _playStartTimestamp;
    /// <summary>
    /// Set while RebuildOutput tears down the old device, so a PlaybackStopped event that arrives
    /// then is not taken for the natural end of the session.
    /// </summary>
    private bool _rebuilding;

    public NAudioMultitrackPlaybackEngine(IMultitrackEffectFactory? effectFactory = null)
    {
        _effectFactory = effectFactory;
    }

    public string? EffectWarning => Volatile.Read(ref _effectWarning);

    public TimeSpan Position
    {
        get
        {
            // Callers that already hold _sync, such as LoadSession, re-enter this lock, which
            // Monitor allows on the same thread.
            lock (_sync)
            {
                var position = _basePositionSeconds;

                if (_playStartTimestamp > 0 &&
                    _output?.PlaybackState == PlaybackState.Playing)
                {
                    position += (Stopwatch.GetTimestamp() - _playStartTimestamp) /
                                (double)Stopwatch.Frequency;
                }

                // The clock runs on wall time and can pass the end of the session, so the result
                // is clamped. For example, base 58 s plus 3 s elapsed on a 60 s session reports 60
                // s.
                return TimeSpan.FromSeconds(Math.Clamp(position, 0, _duration.TotalSeconds));
            }
        }
    }

    public TimeSpan Duration => _duration;
    public bool IsLoaded => _duration > TimeSpan.Zero;
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;

    public float Volume
    {
        get => _volume;
        set
        {
            // Out-of-range values are clamped to 0..1 and kept, so a later rebuild applies the
            // same monitor level.
            _volume = Math.Clamp(value, 0f, 1f);

            if (_monitorVolumeProvider is not null)
            {
                _monitorVolumeProvider.Volume = _volume;
            }
        }
    }

    public bool OutputClipEnabled
    {
        get => _masterOutputStage.HardClipEnabled;
        set => _masterOutputStage.HardClipEnabled = value;
    }

    /// <summary>
    /// These meters read the master stage, which sits before the monitor volume, so changing Volume
    /// does not affect them.
    /// </summary>
    public double CurrentEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentEstimatedTruePeakLinear);
    public double PeakHoldDbfs => ToDbfs(_masterOutputStage.PeakHoldLinear);
    public double CurrentLeftEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentLeftEstimatedTruePeakLinear);
    public double CurrentRightEstimatedTruePeakDbfs => ToDbfs(_masterOutputStage.CurrentRightEstimatedTruePeakLinear);
    public double LeftPeakHoldDbfs => ToDbfs(_masterOutputStage.LeftPeakHoldLinear);
    public double RightPeakHoldDbfs => ToDbfs(_masterOutputStage.RightPeakHoldLinear);
    public bool IsClipping => _masterOutputStage.IsClipping;
    public long ClippedSampleCount => _masterOutputStage.ClippedSampleCount;

    public void LoadSession(
        IEnumerable<MultitrackPlaybackClip> clips,
        TimeSpan duration,
        bool preservePosition = true)
    {
        lock (_sync)
        {
            var wasPlaying = IsPlaying;
            // Reads the position before the clock is folded in and the clips are replaced, so the
            // running time is kept when the session is reloaded during playback.
            var currentPosition = preservePosition ? Position.TotalSeconds : 0;

            CaptureRunningPosition();
            _clips.Clear();
            // Clips with a blank path or a missing file are dropped silently, so a session whose
            // only files are missing still loads and simply has nothing in its mix.
            _clips.AddRange(clips.Where(c =>
                !string.IsNullOrWhiteSpace(c.FilePath) &&
                File.Exists(c.FilePath)));

            _duration = duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
            _basePositionSeconds = Math.Clamp(currentPosition, 0, _duration.TotalSeconds);
            _playStartTimestamp = 0;

            RebuildOutput();

            _masterOutputStage.ResetPeakHold();

            // Playback resumes only when there is still audio left to play. If the preserved
            // position is at or past the new end, the engine stays stopped.
            if (wasPlaying && IsLoaded && _basePositionSeconds < _duration.TotalSeconds)
            {
                StartPlaybackClockAndOutput();
            }
        }
    }

    public void Play()
    {
        lock (_sync)
        {
            if (!IsLoaded)
            {
                throw new InvalidOperationException("Die Mehrspur-Session enthält noch keine abspielbaren Clips.");
            }

            // A position within 5 ms of the end is treated as finished, so Play starts again from
            // zero instead of building an empty chain.
            if (_basePositionSeconds >= _duration.TotalSeconds - 0.005)
            {
                _basePositionSeconds = 0;
                RebuildOutput();
            }

            // RebuildOutput leaves _output null when the position is at the end, so the device is
            // built again here before it is started.
            if (_output is null)
            {
                RebuildOutput();
            }

            StartPlaybackClockAndOutput();
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (_output is null)
            {
                return;
            }

            // The elapsed time is folded into the base before pausing. The device keeps its chain,
            // so a later Play continues from the buffered stream without a rebuild.
            CaptureRunningPosition();
            _output.Pause();
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _output?.Stop();
            _basePositionSeconds = 0;
            _playStartTimestamp = 0;

            if (IsLoaded)
            {
                // The chain is rebuilt at zero so the next Play has a device ready, but playback
                // is not restarted.
                RebuildOutput();
            }
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            var wasPlaying = IsPlaying;

            // Seeking always discards the old chain. The readers are created anew at the target
            // offset instead of being repositioned.
            CaptureRunningPosition();
            _basePositionSeconds = Math.Clamp(position.TotalSeconds, 0, _duration.TotalSeconds);
            _playStartTimestamp = 0;

            if (IsLoaded)
            {
                RebuildOutput();
            }

            if (wasPlaying && _basePositionSeconds < _duration.TotalSeconds)
            {
                StartPlaybackClockAndOutput();
            }
        }
    }

    public void ResetPeakHold()
    {
        _masterOutputStage.ResetPeakHold();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            DisposeOutput();
            _clips.Clear();
            _duration = TimeSpan.Zero;
        }

        // The class has no finalizer, so this call has nothing to suppress.
        GC.SuppressFinalize(this);
    }

    private void StartPlaybackClockAndOutput()
    {
        if (_output is null)
        {
            return;
        }

        // The timestamp is set only on a real start, because the running time has not been folded
        // into the base yet and resetting it would lose that time.
        if (_output.PlaybackState != PlaybackState.Playing)
        {
            _playStartTimestamp = Stopwatch.GetTimestamp();
            _output.Play();
        }
    }

    private void CaptureRunningPosition()
    {
        if (_playStartTimestamp <= 0)
        {
            return;
        }

        // When the device has already stopped or paused, the elapsed time is dropped rather than
        // added. Pause and the PlaybackStopped handler record position themselves.
        if (_output?.PlaybackState == PlaybackState.Playing)
        {
            _basePositionSeconds = Math.Clamp(
                _basePositionSeconds +
                (Stopwatch.GetTimestamp() - _playStartTimestamp) /
                (double)Stopwatch.Frequency,
                0,
                _duration.TotalSeconds);
        }

        _playStartTimestamp = 0;
    }

    private void RebuildOutput()
    {
        _rebuilding = true;

        try
        {
            DisposeOutput();
            Volatile.Write(ref _effectWarning, null);

            // Nothing is built when the session is empty or the position is at the end, so _output
            // stays null until Play or Seek rebuild it.
            if (!IsLoaded || _basePositionSeconds >= _duration.TotalSeconds)
            {
                return;
            }

            // The mixer uses ReadFully, so it produces silence indefinitely. The duration limit,
            // counted from the current position, is what ends the stream and raises
            // PlaybackStopped.
            ISampleProvider provider = new DurationLimitedSampleProvider(
                CreateSessionMixer(_clips, _basePositionSeconds, _ownedSources, CancellationToken.None,
                    warning => Interlocked.CompareExchange(ref _effectWarning, warning, null)),
                TimeSpan.FromSeconds(Math.Max(0, _duration.TotalSeconds - _basePositionSeconds)));

            provider = new MasterMeterSampleProvider(provider, _masterOutputStage);

            _monitorVolumeProvider = new VolumeSampleProvider(provider)
            {
                Volume = _volume
            };

            _output = new WaveOutEvent();
            _output.PlaybackStopped += Output_PlaybackStopped;
            // The meter sits before the monitor volume, so peaks and clip counts show the mix
            // level regardless of the monitor setting.
            _output.Init(_monitorVolumeProvider.ToWaveProvider());
        }
        finally
        {
            _rebuilding = false;
        }
    }

    public Task RenderMixAsync(
        string destination,
        IReadOnlyList<MultitrackPlaybackClip> clips,
        TimeSpan duration,
        bool hardClip,
        CancellationToken token)
    {
        return Task.Run(() =>
        {
            var ownedSources = new List<IDisposable>();
            try
            {
                ISampleProvider provider = new DurationLimitedSampleProvider(
                    CreateSessionMixer(clips, 0, ownedSources, token),
                    duration);

                using var writer = new WaveFileWriter(destination, OutputFormat);
                // 8192 floats is 4096 stereo frames per read.
                var buffer = new float[8192];

                // The duration limit is the only thing that ends this loop, because the mixer
                // never returns 0 on its own. A negative duration gives zero samples and a WAV
                // file with no audio data.
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var read = provider.Read(buffer, 0, buffer.Length);

                    if (read == 0)
                    {
                        break;
                    }

                    if (hardClip)
                    {
                        // Hard clipping here is a plain clamp into ±1 applied before writing. The
                        // master output stage is not used in offline rendering.
                        for (var index = 0; index < read; index++)
                        {
                            buffer[index] = Math.Clamp(buffer[index], -1f, 1f);
                        }
                    }

                    writer.WriteSamples(buffer, 0, read);
                }
            }
            finally
            {
                // Readers and effects are disposed after the writer's using scope has ended, even
                // when the loop was cancelled or threw.
                foreach (var source in ownedSources)
                {
                    source.Dispose();
                }
            }
        }, token);
    }

    private MixingSampleProvider CreateSessionMixer(
        IEnumerable<MultitrackPlaybackClip> clips,
        double start,
        ICollection<IDisposable> sources,
        CancellationToken token,
        Action<string>? onPlaybackWarning = null)
    {
        var mixer = new MixingSampleProvider(OutputFormat)
        {
            ReadFully = true
        };

        // The first clip in each TrackId group supplies the whole track's effects, track gain, pan
        // and automation. Values on the other clips of the group are ignored on the insert path.
        foreach (var group in clips.GroupBy(clip => clip.TrackId))
        {
            token.ThrowIfCancellationRequested();

            var first = group.First();
            // A track without inserts skips the submix: each clip applies its own gain, pan and
            // automation and goes straight into the master mixer.
            if (first.Effects is null or { Count: 0 })
            {
                foreach (var clip in group)
                {
                    var provider = CreateClipProvider(clip, start, sources);
                    if (provider is not null)
                    {
                        mixer.AddMixerInput(provider);
                    }
                }

                continue;
            }

            var insertMixer = new MixingSampleProvider(OutputFormat)
            {
                ReadFully = true
            };

            foreach (var clip in group)
            {
                token.ThrowIfCancellationRequested();

                // On the insert path, TrackGainDb is subtracted from each clip's gain and pan and
                // automation are removed, because the code applies them once, after the effect
                // chain.
                var provider = CreateClipProvider(
                    clip with
                    {
                        GainDb = clip.GainDb - clip.TrackGainDb,
                        Pan = 0,
                        VolumeAutomation = null,
                        PanAutomation = null
                    },
                    start,
                    sources);

                if (provider is not null)
                {
                    insertMixer.AddMixerInput(provider);
                }
            }

            ISampleProvider chain = insertMixer;
            foreach (var descriptor in first.Effects)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // The last argument is true only for offline rendering. A null factory is
                    // handled like a failed creation and goes through the same catch.
                    var effect = _effectFactory?.Create(
                        descriptor,
                        OutputFormat.SampleRate,
                        onPlaybackWarning is null)
                        ?? throw new InvalidOperationException("VST3-Host fehlt.");

                    // Each effect is added to the disposables before it is wired in, so it is
                    // disposed together with the readers even if a later step throws.
                    sources.Add(effect);
                    chain = new InsertSampleProvider(chain, descriptor.Name, effect, onPlaybackWarning);
                }
                catch (Exception ex) when (onPlaybackWarning is not null)
                {
                    onPlaybackWarning($"VST3 übersprungen – {descriptor.Name}: {ex.Message}");
                }
            }

            // Converts dB to linear gain: -6 dB gives 10^(-0.3), about 0.501.
            chain = new VolumeSampleProvider(chain)
            {
                Volume = (float)Math.Pow(10, first.TrackGainDb / 20.0)
            };

            mixer.AddMixerInput(new TrackAutomationSampleProvider(
                chain,
                start,
                first.Pan,
                first.VolumeAutomation,
                first.PanAutomation));
        }

        return mixer;
    }

    private static ISampleProvider? CreateClipProvider(
        MultitrackPlaybackClip clip,
        double sessionStartSeconds,
        ICollection<IDisposable> ownedSources)
    {
        var clipStartSeconds = clip.TimelineStart.TotalSeconds;
        // Timeline length is source length times stretch, with the ratio floored at 0.1 and the
        // result at 1 ms. Example: a 4 s source at ratio 1.5 covers 6 s.
        var durationSeconds = Math.Max(
            0.001,
            clip.SourceDuration.TotalSeconds * Math.Max(0.1, clip.StretchRatio));

        var clipEndSeconds = clipStartSeconds + durationSeconds;

        // Clips that end before the start point return before any file is opened, so they hold no
        // reader.
        if (clipEndSeconds <= sessionStartSeconds + 0.0001)
        {
            return null;
        }

        // Worked example: a clip at 10 s lasting 6 s on the timeline, played from 12 s, gives
        // overlap 2 s and delay 0. The same clip played from 5 s gives overlap 0 and delay 5 s.
        var overlapStartSeconds = Math.Max(0, sessionStartSeconds - clipStartSeconds);
        var delaySeconds = Math.Max(0, clipStartSeconds - sessionStartSeconds);

        // Because source duration is stretched, convert stretched-time overlap
        // back to original source time for reading.
        var sourceStartOffsetSeconds = overlapStartSeconds / Math.Max(0.1, clip.StretchRatio);
        // Continuing the example, a 2 s overlap at ratio 1.5 is 1.333 s of source, leaving 2.667 s
        // of source and 4 s on the timeline.
        var remainingSourceSeconds = Math.Max(
            0,
            clip.SourceDuration.TotalSeconds - sourceStartOffsetSeconds);

        var remainingStretchedSeconds = Math.Max(
            0,
            clipEndSeconds - Math.Max(sessionStartSeconds, clipStartSeconds));

        if (remainingSourceSeconds <= 0.0001 || remainingStretchedSeconds <= 0.0001)
        {
            return null;
        }

        // The reader is registered at once so DisposeOutput or the render's finally closes the
        // file even if a later wrapper throws.
        var reader = new AudioFileReader(clip.FilePath);
        ownedSources.Add(reader);

        reader.CurrentTime = clip.SourceOffset + TimeSpan.FromSeconds(sourceStartOffsetSeconds);

        ISampleProvider provider = reader;

        // Channels are fixed before resampling. Mono is duplicated, formats with more than two
        // channels are downmixed, and stereo passes through unchanged.
        if (provider.WaveFormat.Channels == 1)
        {
            provider = new MonoToStereoSampleProvider(provider);
        }
        else if (provider.WaveFormat.Channels != 2)
        {
            provider = new StereoDownmixSampleProvider(provider);
        }

        if (provider.WaveFormat.SampleRate != OutputFormat.SampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, OutputFormat.SampleRate);
        }

        if (Math.Abs(clip.StretchRatio - 1) > 0.0001)
        {
            // The stretcher receives only the remaining source span, so its input ends exactly
            // where the clip ends in the file.
            provider = new DurationLimitedSampleProvider(
                provider,
                TimeSpan.FromSeconds(remainingSourceSeconds));

            provider = new WsolaSampleProvider(
                provider,
                clip.StretchRatio,
                remainingSourceSeconds);
        }

        // Pan is passed as 0 here because TrackAutomationSampleProvider applies pan next. Fades
        // are measured in timeline seconds from the clip start, beginning at the overlap.
        provider = new ClipGainPanFadeSampleProvider(
            provider,
            clip.GainDb,
            0,
            overlapStartSeconds,
            durationSeconds,
            clip.FadeIn.TotalSeconds,
            clip.FadeOut.TotalSeconds);

        provider = new TrackAutomationSampleProvider(
            provider,
            clipStartSeconds + overlapStartSeconds,
            clip.Pan,
            clip.VolumeAutomation,
            clip.PanAutomation);

        // The take is the smaller of the remaining timeline span and the stretched remaining
        // source. In the example both are 4 s, so 192,000 frames are played after the delay.
        provider = new DelayedTakeSampleProvider(
            provider,
            TimeSpan.FromSeconds(delaySeconds),
            TimeSpan.FromSeconds(Math.Min(remainingStretchedSeconds, remainingSourceSeconds * clip.StretchRatio)));

        return provider;
    }

    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (_sync)
        {
            // Stops caused by DisposeOutput during a rebuild are ignored, so they do not change
            // the position that was just set.
            if (_rebuilding)
            {
                return;
            }

            if (_playStartTimestamp > 0)
            {
                _basePositionSeconds = Math.Clamp(
                    _basePositionSeconds +
                    (Stopwatch.GetTimestamp() - _playStartTimestamp) /
                    (double)Stopwatch.Frequency,
                    0,
                    _duration.TotalSeconds);

                _playStartTimestamp = 0;
            }

            // A stop within 20 ms of the end snaps to the end, so the next Play sees the session
            // as finished and starts again from zero.
            if (_basePositionSeconds >= _duration.TotalSeconds - 0.02)
            {
                _basePositionSeconds = _duration.TotalSeconds;
            }
        }
    }

    private void DisposeOutput()
    {
        if (_output is not null)
        {
            // The handler is detached before Stop, so tearing down the device never calls
            // Output_PlaybackStopped. Errors from Stop are ignored so that Dispose and the cleanup
            // of the sources still run.
            _output.PlaybackStopped -= Output_PlaybackStopped;

            try
            {
                _output.Stop();
            }
            catch
            {
            }

            _output.Dispose();
            _output = null;
        }

        _monitorVolumeProvider = null;

        foreach (var source in _ownedSources)
        {
            source.Dispose();
        }

        _ownedSources.Clear();
    }

    private static double ToDbfs(double linear)
        => linear <= 0.0000000001 ? double.NegativeInfinity : 20.0 * Math.Log10(linear);

    /// <summary>
    /// Runs one effect in place on the audio read from the stage before it. The first failure is
    /// reported once, then the stage passes audio through without processing.
    /// </summary>
    private sealed class InsertSampleProvider : ISampleProvider
    {
        private ISampleProvider source;
        private string name;
        private IMultitrackEffect effect;
        private Action<string>? onPlaybackWarning;
        private bool _failed;
        public InsertSampleProvider(ISampleProvider source, string name, IMultitrackEffect effect, Action<string>? onPlaybackWarning) { this.source = source; this.name = name; this.effect = effect; this.onPlaybackWarning = onPlaybackWarning; }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);

            if (_failed || read == 0)
            {
                return read;
            }

            string? reason = null;
            try
            {
                // The effect writes into the caller's buffer over the samples just read. A false
                // return is treated as a failure, the same as an exception.
                if (effect.Process(buffer, offset, read))
                {
                    return read;
                }
            }
            catch (Exception ex) when (onPlaybackWarning is not null)
            {
                reason = ex.Message;
            }

            var warning = "VST3-Verarbeitung fehlgeschlagen: " + name + (reason is null ? "" : " – " + reason);
            // Without a warning callback (offline rendering), a false return throws here.
            // Exceptions from Process are not caught at all in that case, because the catch filter
            // is false.
            if (onPlaybackWarning is null)
            {
                throw new InvalidOperationException(warning);
            }

            _failed = true;
            onPlaybackWarning(warning);
            return read;
        }
    }

    private sealed class DurationLimitedSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private long _remainingSamples;

        public DurationLimitedSampleProvider(ISampleProvider source, TimeSpan duration)
        {
            _source = source;
            // Counts interleaved samples and rounds up whole frames. 2.5 s at 48 kHz stereo gives
            // 240,000 samples.
            _remainingSamples = Math.Max(
                0,
                (long)Math.Ceiling(duration.TotalSeconds * source.WaveFormat.SampleRate) *
                source.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            if (_remainingSamples <= 0)
            {
                return 0;
            }

            // The cast cannot overflow because the value is never larger than count.
            var requested = (int)Math.Min(count, _remainingSamples);
            var read = _source.Read(buffer, offset, requested);
            _remainingSamples -= read;
            return read;
        }
    }

    private sealed class MasterMeterSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly MasterOutputStage _stage;

        public MasterMeterSampleProvider(ISampleProvider source, MasterOutputStage stage)
        {
            _source = source;
            _stage = stage;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);

            if (read > 0)
            {
                // Meters only the samples actually read, passing the channel count so the stage
                // can treat left and right separately.
                _stage.Process(buffer, offset, read, WaveFormat.Channels);
            }

            return read;
        }
    }

    /// <summary>
    /// Outputs silence for the delay, then at most the take length from the source. After that it
    /// returns short counts, which end this input's part in the mix.
    /// </summary>
    private sealed class DelayedTakeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private long _delaySamples;
        private long _remainingSourceSamples;

        public DelayedTakeSampleProvider(
            ISampleProvider source,
            TimeSpan delay,
            TimeSpan take)
        {
            _source = source;
            _delaySamples = Math.Max(
                0,
                (long)Math.Round(delay.TotalSeconds * source.WaveFormat.SampleRate) *
                source.WaveFormat.Channels);

            _remainingSourceSamples = Math.Max(
                0,
                (long)Math.Round(take.TotalSeconds * source.WaveFormat.SampleRate) *
                source.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var produced = 0;

            if (_delaySamples > 0)
            {
                var silence = (int)Math.Min(count, _delaySamples);
                Array.Clear(buffer, offset, silence);
                _delaySamples -= silence;
                produced += silence;

                // A read that is filled completely with silence returns without touching the
                // source, so no source samples are consumed during the delay.
                if (produced == count)
                {
                    return produced;
                }
            }

            if (_remainingSourceSamples <= 0)
            {
                return produced;
            }

            // The rest of the request after the silence is filled from the source at the offset
            // that follows the silence.
            var requested = (int)Math.Min(count - produced, _remainingSourceSamples);
            var read = _source.Read(buffer, offset + produced, requested);
            _remainingSourceSamples -= read;
            produced += read;

            return produced;
        }
    }

    /// <summary>
    /// Applies clip gain, pan and linear fades frame by frame. It assumes stereo, which holds
    /// because CreateClipProvider has already converted every source to two channels.
    /// </summary>
    private sealed class ClipGainPanFadeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly float _leftGain;
        private readonly float _rightGain;
        private readonly double _initialTime;
        private readonly double _duration;
        private readonly double _fadeIn;
        private readonly double _fadeOut;
        private long _framesRead;

        public ClipGainPanFadeSampleProvider(
            ISampleProvider source,
            double gainDb,
            double pan,
            double initialTime,
            double duration,
            double fadeIn,
            double fadeOut)
        {
            _source = source;

            var gain = Math.Pow(10, gainDb / 20.0);
            pan = Math.Clamp(pan, -1, 1);

            // Linear balance: pan 0.5 leaves left at 0.5 and right at 1, and pan 0 leaves both at
            // full gain.
            var leftPan = pan <= 0 ? 1 : 1 - pan;
            var rightPan = pan >= 0 ? 1 : 1 + pan;

            _leftGain = (float)(gain * leftPan);
            _rightGain = (float)(gain * rightPan);
            _initialTime = Math.Max(0, initialTime);
            _duration = Math.Max(0.001, duration);
            _fadeIn = Math.Max(0, fadeIn);
            _fadeOut = Math.Max(0, fadeOut);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            var frames = read / 2;

            for (var frame = 0; frame < frames; frame++)
            {
                var time =
                    _initialTime + (_framesRead + frame) / (double)WaveFormat.SampleRate;

                var fade = 1.0;
                if (_fadeIn > 0 && time < _fadeIn)
                {
                    // Example: a 0.5 s fade-in at time 0.25 s scales the frame by 0.5.
                    fade *= Math.Clamp(time / _fadeIn, 0, 1);
                }

                if (_fadeOut > 0 && time > _duration - _fadeOut)
                {
                    // Example: a 1 s fade-out on a 6 s clip at time 5.5 s scales by 0.5.
                    // Overlapping fades multiply together.
                    fade *= Math.Clamp((_duration - time) / _fadeOut, 0, 1);
                }

                var leftIndex = offset + frame * 2;
                buffer[leftIndex] *= (float)(fade * _leftGain);
                buffer[leftIndex + 1] *= (float)(fade * _rightGain);
            }

            _framesRead += frames;
            return read;
        }
    }

    private sealed class StereoDownmixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private float[] _sourceBuffer = Array.Empty<float>();

        public StereoDownmixSampleProvider(ISampleProvider source)
        {
            _source = source;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Asks the source for as many frames as stereo frames were requested. An odd count
            // loses its last sample.
            var sourceCount = count / 2 * _source.WaveFormat.Channels;

            if (_sourceBuffer.Length < sourceCount)
            {
                _sourceBuffer = new float[sourceCount];
            }

            var sourceRead = _source.Read(_sourceBuffer, 0, sourceCount);
            var frames = sourceRead / _source.WaveFormat.Channels;

            for (var frame = 0; frame < frames; frame++)
            {
                double left = 0;
                double right = 0;
                var leftCount = 0;
                var rightCount = 0;

                for (var channel = 0; channel < _source.WaveFormat.Channels; channel++)
                {
                    // Even-indexed channels are averaged into left and odd-indexed channels into
                    // right. With six channels, left is the mean of 0, 2 and 4 and right is the
                    // mean of 1, 3 and 5.
                    var sample = _sourceBuffer[frame * _source.WaveFormat.Channels + channel];

                    // Spread channels alternately across left/right instead of mixing all to mono.
                    if ((channel & 1) == 0)
                    {
                        left += sample;
                        leftCount++;
                    }
                    else
                    {
                        right += sample;
                        rightCount++;
                    }
                }

                if (rightCount == 0)
                {
                    right = left;
                    rightCount = Math.Max(1, leftCount);
                }

                buffer[offset + frame * 2] = (float)(left / Math.Max(1, leftCount));
                buffer[offset + frame * 2 + 1] = (float)(right / Math.Max(1, rightCount));
            }

            // Returns whole stereo frames, so a short or partial source read becomes a
            // proportionally short result.
            return frames * 2;
        }
    }
}
