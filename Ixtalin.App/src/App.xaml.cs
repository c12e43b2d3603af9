/*
 * Composition root. OnStartup creates every service once and hands the shared ones on: the three
 * editor processors to the single-file engine's chain (in OfflineEditorRenderer's order), the
 * analysis feed and the view model alike; one VST effect factory to the multitrack engine, the view
 * model and the main window; one analysis feed and one meter feed to the view model and the window.
 * The default theme is already in merged-dictionary slot 0 from App.xaml. OnExit disposes the feed,
 * the frequency analyzer and both engines after the window has saved its settings.
 */
using System.Windows;
using Ixtalin.Analysis.Pitch;
using Ixtalin.Analysis.Spectrum;
using Ixtalin.App.Services;
using Ixtalin.App.ViewModels;
using Ixtalin.AudioEngine.Editing;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Effects;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Integrations.FFmpeg;
using Ixtalin.Integrations.Processes;
using Ixtalin.Waveform.Services;

namespace Ixtalin.App;

public partial class App : Application
{
    private GpuAnalysisFeed? _analysisFeed;
    private FrequencyAnalyzer? _frequencyAnalyzer;
    private NAudioPlaybackEngine? _playback;
    private NAudioMultitrackPlaybackEngine? _multitrackPlayback;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var toolLocator = new FfmpegLocator();
        var processRunner = new ExternalProcessRunner();
        var settings = new AppSettingsService();
        var audioEdit = new AudioEditProcessor();
        var amplitude = new AmplitudeProcessor();
        var equalizer = new EqualizerProcessor();
        _playback = new NAudioPlaybackEngine(new RealtimeSampleProcessorChain(audioEdit, equalizer, amplitude));
        var vstEffects = new VstTrackEffectFactory(settings);
        _multitrackPlayback = new NAudioMultitrackPlaybackEngine(vstEffects);
        var meterFeed = new GpuMasterMeterFeed(_playback, _multitrackPlayback);
        _frequencyAnalyzer = new FrequencyAnalyzer();
        _analysisFeed = new GpuAnalysisFeed(_playback, _frequencyAnalyzer, amplitude, equalizer);
        var viewModel = new MainWindowViewModel(
            toolLocator,
            new FfprobeAudioFileProbe(toolLocator, processRunner),
            new AudioFileDialogService(),
            _playback,
            _multitrackPlayback,
            meterFeed,
            new ThemeService(),
            new WaveformPeakReader(),
            new SpectrogramAnalyzer(),
            new AudioSelectionReader(),
            audioEdit,
            amplitude,
            equalizer,
            new WaveformEditPreviewService(),
            new WaveformAmplitudePreviewService(),
            new WaveformEqualizerPreviewService(),
            _analysisFeed,
            settings,
            new MultitrackMediaCache(toolLocator, processRunner))
        {
            VstEffects = vstEffects
        };
        MainWindow = new MainWindow(viewModel, _analysisFeed, meterFeed, settings, vstEffects);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The feed's worker reads the analyzer and the engine, so it stops first.
        _analysisFeed?.Dispose();
        _frequencyAnalyzer?.Dispose();
        _playback?.Dispose();
        _multitrackPlayback?.Dispose();
        base.OnExit(e);
    }
}
