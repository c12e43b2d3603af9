/*
 * Runs the main window: a single-file editor that layers non-destructive cut, paste, gain, fade
 * and EQ operations over a loaded file, a multitrack workspace handed to
 * MultitrackEditorViewModel, live master metering, and production jobs that render audio and pass
 * it to the job client. Editor edits live in three operation lists. RefreshProcessingState pushes
 * those lists into the real-time processors and the waveform preview, and every mutating action
 * first stores a snapshot of them in the undo history. A 16 ms timer polls whichever playback
 * engine matches the workspace for position and peak levels. An 80 ms timer merges bursts of
 * multitrack session changes into one playback reload. Every long task goes through
 * RunProductionAsync, which owns the busy flag, progress, cancellation and error reporting, so
 * only one job runs at a time and its results arrive through accept callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Ixtalin.App.Controls;
using Ixtalin.App.Infrastructure;
using Ixtalin.App.Services;
using Ixtalin.AI.Mastering;
using Ixtalin.AI.Mixing;
using Ixtalin.AI.Restoration;
using Ixtalin.AI.Runtime;
using Ixtalin.AI.Stems;
using Ixtalin.AI.Vocals;
using Ixtalin.App.Windows;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.Core.Audio;
using Ixtalin.Core.Diagnostics;
using Ixtalin.Core.Interfaces;
using Ixtalin.Analysis.Pitch;
using Ixtalin.Integrations.Processes;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Project.Serialization;
using Ixtalin.Waveform.Models;
using Ixtalin.Waveform.Services;
using Ixtalin.App.ViewModels;

namespace Ixtalin.App.ViewModels;

/// <summary>
/// Holds all state the window's panels bind to. Any change to a backing field must be followed by
/// the matching OnPropertyChanged or RaiseCanExecuteChanged call, or the views show stale values
/// and buttons stay wrongly enabled or disabled.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Dialog filter in the usual label-and-pattern pair form, shared by the save and open dialogs
    /// so both list only .cres files.
    /// </summary>
    private const string ArrangementFilter = "Ixtalin-Arrangement (*.cres)|*.cres";
    /// <summary>
    /// Path of the arrangement last saved or opened. It stays null until then, and
    /// SaveArrangementAsync falls back to a Save As dialog while it is null, blank or points at a
    /// file that no longer exists.
    /// </summary>
    private string? _arrangementPath;
    private readonly IExternalToolLocator _toolLocator;
    private readonly IAudioFileProbe _fileProbe;
    private readonly IFileDialogService _fileDialog;
    private readonly IPlaybackEngine _playback;
    private readonly IMultitrackPlaybackEngine _multitrackPlayback;
    private readonly GpuMasterMeterFeed _gpuMasterMeterFeed;
    private readonly IThemeService _themeService;
    private readonly IWaveformPeakReader _waveformPeakReader;
    private readonly ISpectrogramAnalyzer _spectrogramAnalyzer;
    private readonly IAudioSelectionReader _audioSelectionReader;
    private readonly AudioEditProcessor _audioEditProcessor;
    private readonly AmplitudeProcessor _amplitudeProcessor;
    private readonly EqualizerProcessor _equalizerProcessor;
    private readonly IWaveformEditPreviewService _waveformEditPreviewService;
    private readonly IWaveformAmplitudePreviewService _waveformAmplitudePreviewService;
    private readonly IWaveformEqualizerPreviewService _waveformEqualizerPreviewService;
    private readonly GpuAnalysisFeed _gpuAnalysisFeed;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IMultitrackMediaCache _editorMediaCache;
    /// <summary>
    /// Polls playback every 16 ms, about 60 times a second, at render priority. Each tick calls
    /// RefreshPosition, which also drives selection looping, waveform auto-follow and the master
    /// meters, so all of these stop updating if this timer stops.
    /// </summary>
    private readonly DispatcherTimer _positionTimer;
    /// <summary>
    /// Debounce timer for multitrack reloads. ScheduleMultitrackPlaybackReload restarts it on every
    /// session change, and its tick stops it before reloading, so a burst of edits produces a
    /// single reload 80 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _multitrackReloadTimer;

    public AsyncRelayCommand SaveArrangementCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveArrangementAsCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenArrangementCommand { get; private set; } = null!;
    public AsyncRelayCommand ExportMixCommand { get; private set; } = null!;

    /// <summary>
    /// Passed to the arrangement content and save calls so live plugin state can be captured. It is
    /// null while no VstEffects factory is assigned, and those calls then receive no capture
    /// delegate.
    /// </summary>
    private Func<VstEffectSetting, Task<VstEffectSetting>>? CaptureLiveEffect =>
        VstEffects is null ? null : VstEffects.CaptureAsync;

    /// <summary>
    /// Creates the arrangement commands and records the clean baseline. It is called from
    /// InitializeProduction during construction, after Multitrack exists, because the baseline is
    /// read from Multitrack.
    /// </summary>
    private void InitializeArrangementCommands()
    {
        // Blocks until the current arrangement content is available, so the unsaved-changes check
        // in ConfirmArrangementChangeAsync compares against the session as it was at startup. No
        // capture delegate is passed here.
        _savedArrangementContent = Multitrack.GetArrangementContentAsync().GetAwaiter().GetResult();
        SaveArrangementCommand = new AsyncRelayCommand(() => SaveArrangementAsync(), () => ProductionIdle);
        SaveArrangementAsCommand = new AsyncRelayCommand(() => SaveArrangementAsync(true), () => ProductionIdle);
        OpenArrangementCommand = new AsyncRelayCommand(OpenArrangementAsync, () => ProductionIdle);
        // Always exports the multitrack session, unlike SaveAudioCommand and ExportAudioCommand,
        // which choose the target at run time.
        ExportMixCommand = new AsyncRelayCommand(() => ExportAsync(true), () => CanExport(true));
    }

    /// <summary>
    /// Gate for every arrangement action. It passes only when no job is running, nothing is busy
    /// and no media-pool entry is still loading. Otherwise it leaves a wait message in StatusText
    /// and returns false.
    /// </summary>
    private bool ArrangementReady()
    {
        if (ProductionIdle && !Multitrack.MediaPool.Any(media => media.IsLoading)) return true;
        StatusText = "Bitte warten, bis die aktuelle Verarbeitung abgeschlossen ist.";
        return false;
    }

    /// <summary>
    /// Decides whether the current arrangement may be replaced. It returns the content the user
    /// approved: unchanged, deliberately discarded, or saved. It returns null when the caller must
    /// abort: not ready, dialog cancelled, save failed, content changed again during the save, or
    /// any exception. OpenArrangementAsync keeps the returned string to detect later changes.
    /// </summary>
    internal async Task<string?> ConfirmArrangementChangeAsync()
    {
        if (!ArrangementReady()) return null;
        try
        {
            var current = await Multitrack.GetArrangementContentAsync(CaptureLiveEffect);
            // Content is compared as a plain string against the baseline from the last save or
            // open. Equal content skips the dialog entirely.
            if (current == _savedArrangementContent) return current;
            var choice = MessageBox.Show(System.Windows.Application.Current.MainWindow,
                "Das Mehrspur-Arrangement wurde geändert. Änderungen speichern?\n\nJa = Speichern · Nein = Verwerfen",
                "Ixtalin · Ungespeicherte Änderungen", System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.Yes);
            // Choosing No discards the changes. The current content is returned without saving, so
            // the caller proceeds.
            if (choice == System.Windows.MessageBoxResult.No) return current;
            // Anything other than Yes aborts, including Cancel or closing the dialog. A save that
            // returns false also aborts, for example when its Save As dialog is cancelled.
            if (choice != System.Windows.MessageBoxResult.Yes || !await SaveArrangementAsync()) return null;
            // Reads the content again after the awaited save, because the arrangement can be
            // edited while the save runs. It is approved only if it still equals the new baseline;
            // otherwise a status message is set and null is returned.
            current = await Multitrack.GetArrangementContentAsync(CaptureLiveEffect);
            if (current == _savedArrangementContent) return current;
            StatusText = "Das Arrangement wurde während des Speicherns erneut geändert.";
        }
        catch (Exception ex)
        {
            // Errors from reading content or saving are shown in a dialog and turned into a null
            // result. Callers never see the exception and simply stop.
            MessageBox.Show(System.Windows.Application.Current.MainWindow, ex.Message, "Ixtalin · Arrangement prüfen",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        return null;
    }

    /// <summary>
    /// Saves the arrangement to its known path or asks for one. It returns true only when the save
    /// job actually reached the end of its action, and ConfirmArrangementChangeAsync relies on that
    /// before letting the arrangement be replaced.
    /// </summary>
    private async Task<bool> SaveArrangementAsync(bool saveAs = false)
    {
        if (!ArrangementReady()) return false;
        var path = _arrangementPath;
        // A dialog is needed for Save As, for a never-saved arrangement, and when the remembered
        // file was deleted or moved. Otherwise the existing path is reused silently.
        if (saveAs || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // The dialog opens on the previous file's name and folder when one is known, and on a
            // default name otherwise.
            var dialog = new SaveFileDialog { Title = "Mehrspur-Arrangement speichern unter", Filter = ArrangementFilter,
                DefaultExt = ".cres", AddExtension = true, OverwritePrompt = true,
                FileName = path is null ? "Arrangement" : Path.GetFileName(path),
                InitialDirectory = path is null ? "" : Path.GetDirectoryName(path) ?? "" };
            if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return false;
            path = dialog.FileName;
            // Only .cres is accepted, compared case-insensitively. "Song.CRES" passes, while
            // "Song.txt" is refused with a warning and nothing is written.
            if (!Path.GetExtension(path).Equals(".cres", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    "Dateiendung .cres verwenden.", "Ixtalin · Arrangement speichern",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }
        }
        // RunProductionAsync reports no outcome and swallows errors and cancellation. This flag,
        // set inside the action after the save returns, is the only way to know the file was
        // written.
        var saved = false;
        // Runs the save as a production job so it shares the busy state, progress text and error
        // dialog. No job directory is created and no Python details are reported. Because a
        // completion message is given, a cancel arriving after the save finished still counts as
        // success.
        await RunProductionAsync(async (dir, progress, token) =>
        {
            progress.Report(new(0, "Sichere Arrangement und Projektmedien …", true));
            var content = await Multitrack.SaveArrangementAsync(path, token, CaptureLiveEffect);
            // The content returned by the save becomes the new baseline and the path is
            // remembered, so a later plain Save writes to the same file without a dialog.
            _savedArrangementContent = content;
            _arrangementPath = path;
            saved = true;
            return new AudioJobResult([path], "Arrangement gespeichert: " + path, dir);
        }, title: "Arrangement speichern", usesPython: false, completionMessage: "Arrangement gespeichert: " + path,
        createJobDirectory: false);
        return saved;
    }

    /// <summary>
    /// Order matters: readiness is checked first, then the file is picked, and only then is the
    /// user asked about unsaved changes. Cancelling the file dialog therefore never triggers the
    /// save prompt.
    /// </summary>
    private async Task OpenArrangementAsync()
    {
        if (!ArrangementReady()) return;
        var dialog = new OpenFileDialog { Title = "Mehrspur-Arrangement öffnen",
            Filter = ArrangementFilter, CheckFileExists = true };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return;
        var path = dialog.FileName;
        var approvedContent = await ConfirmArrangementChangeAsync();
        if (approvedContent is null) return;
        await RunProductionAsync(async (dir, progress, token) =>
        {
            progress.Report(new(0, "Lade Arrangement und Wellenformen …", true));
            // Gives the open call a way to ask whether the live arrangement still equals the
            // content approved in the unsaved-changes prompt, captured with the job's cancellation
            // token.
            var content = await Multitrack.OpenArrangementAsync(path, token,
                async () => await Multitrack.GetArrangementContentAsync(CaptureLiveEffect, token)
                    == approvedContent);
            // After a successful open, the loaded content becomes the baseline, so the freshly
            // opened arrangement counts as unmodified.
            _savedArrangementContent = content;
            _arrangementPath = path;
            // The playhead is read before switching workspaces because SelectWorkspace reloads
            // multitrack playback. The seek request afterwards moves the engine back to that
            // position.
            var playhead = Multitrack.PlayheadSeconds;
            SelectWorkspace(WorkspaceKind.Multitrack);
            Multitrack.RequestSeek(playhead);
            return new AudioJobResult([path], "Arrangement geöffnet: " + path, dir);
        }, title: "Arrangement öffnen", usesPython: false, completionMessage: "Arrangement geöffnet: " + path,
        createJobDirectory: false);
    }
    /// <summary>
    /// Baseline arrangement content from the last save, open or startup, compared by string
    /// equality to detect unsaved changes.
    /// </summary>
    private string _savedArrangementContent = string.Empty;
    private string _statusText = "Bereit.";
    private string _toolsStatusText = "Tools werden geprüft ...";
    private string _currentTimeText = "00:00.000";
    private string _durationText = "00:00.000";
    /// <summary>
    /// Volume in percent. The engines receive it divided by 100 and clamped to 0..1.
    /// </summary>
    private double _volume = 100;
    private Ixtalin.Core.Audio.AudioFileInfo? _currentFile;
    /// <summary>
    /// Waveform currently displayed. It is either the original peaks or the master preview,
    /// depending on the A/B switch (see RefreshDisplayedWaveform).
    /// </summary>
    private WaveformData? _waveformData;
    /// <summary>
    /// Peaks read from the loaded file. Edits never modify them; they are the base for rebuilding
    /// the master preview.
    /// </summary>
    private WaveformData? _originalWaveformData;
    /// <summary>
    /// Original peaks with the cut and paste operations applied by the preview service, or the same
    /// instance as the original when there are none. Gain and EQ are not part of it.
    /// </summary>
    private WaveformData? _masterWaveformData;
    private SpectrogramData? _spectrogramData;
    private bool _isBusy;
    private bool _toolsComplete;
    private double _waveformPositionSeconds;
    private double _waveformSelectionStartSeconds;
    private double _waveformSelectionEndSeconds;
    /// <summary>
    /// A value of 1 shows the whole file; WaveformZoom clamps it to 1..256.
    /// </summary>
    private double _waveformZoom = 1.0;
    private double _waveformViewStartSeconds;
    /// <summary>
    /// True while the waveform view scrolls with the playhead. It is changed only through
    /// SetWaveformAutoFollowActive so the bound property is notified.
    /// </summary>
    private bool _waveformAutoFollowActive;
    /// <summary>
    /// Set while UpdateWaveformAutoFollow moves the view, so the WaveformViewStartSeconds setter
    /// can tell a follow step from a manual scroll.
    /// </summary>
    private bool _updatingWaveformAutoFollow;
    private bool _loopSelectionEnabled;
    /// <summary>
    /// Set while RefreshPosition copies the engine position into WaveformPositionSeconds, so that
    /// setter does not seek the engine to where it already is.
    /// </summary>
    private bool _refreshingPositionFromPlayback;
    /// <summary>
    /// True while playing through PlaySelection; RefreshPosition then stops or loops at the
    /// selection end. Play, Stop, ClearSelection and loading clear it.
    /// </summary>
    private bool _selectionPlaybackActive;
    /// <summary>
    /// Runs from PlaySelection's start, and from each loop jump, so the region end is judged by
    /// what has been heard rather than by the reader, which runs ahead by the queued buffers.
    /// </summary>
    private readonly Stopwatch _selectionPlaybackClock = new();
    /// <summary>
    /// Cut and paste operations in the order they are applied. RefreshProcessingState replaces the
    /// edit processor's list with this one as a whole.
    /// </summary>
    private readonly List<AudioEditOperation> _audioEditOperations = [];
    /// <summary>
    /// Cancels the waveform and pitch analysis of the current load. It is replaced on each load and
    /// also cancelled by CancelAllJobs.
    /// </summary>
    private CancellationTokenSource? _analysisCancellation;
    private AudioClipboardClip? _audioClipboard;
    /// <summary>
    /// Undo/redo stack of whole editor snapshots. The multitrack editor keeps its own history.
    /// </summary>
    private readonly UndoRedoHistory<EditHistorySnapshot> _editHistory = new();
    private AudioChannelTarget _waveformSelectionChannel = AudioChannelTarget.Stereo;
    private readonly List<AmplitudeOperation> _amplitudeOperations = [];
    private readonly List<EqualizerOperation> _equalizerOperations = [];
    private double _amplitudeGainDb;
    /// <summary>
    /// Id of the gain operation the slider is currently editing. Null means the next non-zero
    /// slider value adds a new operation.
    /// </summary>
    private Guid? _interactiveGainOperationId;
    /// <summary>
    /// Region and channel the live gain operation was created for; NaN means no region is bound
    /// yet. A slider move on a different region starts a new operation.
    /// </summary>
    private double _interactiveGainStartSeconds = double.NaN;
    private double _interactiveGainEndSeconds = double.NaN;
    private AudioChannelTarget _interactiveGainChannelTarget = AudioChannelTarget.Stereo;
    /// <summary>
    /// Set while ResetInteractiveGainEditor zeroes the slider, so the AmplitudeGainDb setter does
    /// not treat that reset as a user edit.
    /// </summary>
    private bool _suppressInteractiveGain;
    /// <summary>
    /// EQ counterpart of the interactive gain fields: which list entry the EQ editor is bound to,
    /// and for which range and channel.
    /// </summary>
    private Guid? _interactiveEqualizerOperationId;
    private double _interactiveEqualizerStartSeconds = double.NaN;
    private double _interactiveEqualizerEndSeconds = double.NaN;
    private AudioChannelTarget _interactiveEqualizerChannelTarget = AudioChannelTarget.Stereo;
    /// <summary>
    /// User EQ bypass, separate from the A/B switch. The EQ processor is bypassed when either this
    /// is set or the master preview is off.
    /// </summary>
    private bool _equalizerUserBypassed;
    /// <summary>
    /// A/B state: true plays and shows the processed master, false the untouched original.
    /// </summary>
    private bool _masterPreviewEnabled = true;
    private bool _outputClipEnabled;
    private bool _masterMeterPeakMarkersEnabled = true;
    private bool _masterClipping;
    private long _masterClippedSampleCount;
    /// <summary>
    /// Meter values start at negative infinity, which the meter helpers show as an empty bar and
    /// minus-infinity text.
    /// </summary>
    private double _masterPeakDbfs = double.NegativeInfinity;
    private double _masterPeakHoldDbfs = double.NegativeInfinity;
    private double _masterLeftPeakDbfs = double.NegativeInfinity;
    private double _masterRightPeakDbfs = double.NegativeInfinity;
    private double _masterLeftPeakHoldDbfs = double.NegativeInfinity;
    private double _masterRightPeakHoldDbfs = double.NegativeInfinity;
    private WorkspaceKind _selectedWorkspace = WorkspaceKind.Edit;
    /// <summary>
    /// Last multitrack effect warning shown. RefreshPosition writes a warning to the status line
    /// only when it differs from this one.
    /// </summary>
    private string? _lastEffectWarning;
    private readonly AudioJobClient _jobs = new();
    /// <summary>
    /// Non-null exactly while RunProductionAsync runs a job; IsProductionRunning and ProductionIdle
    /// are derived from it.
    /// </summary>
    private CancellationTokenSource? _productionCancellation;
    private string _jobTitle = "Ixtalin verarbeitet Audio";
    private double _jobProgress;
    private bool _jobIndeterminate;
    private bool _systemPanelVisible;
    private string _jobMessage = "Bereit für Audio-Verarbeitung.";
    private string _productionReport = "Ergebnisse und Analysevorschläge erscheinen hier.";
    private string _masterPreset = "Streaming";
    private string _mixPreset = "Balanced";
    private string _stemModel = "6 Stems";
    private string _stemDevice = "Auto";
    private string _exportFormat = "WAV 24-bit";
    private double _masterTarget = -14;
    private double _masterCeiling = -1;
    private double _compressorThreshold = -22;
    private double _compressorRatio = 2;
    private double _stereoWidth = 1;
    private double _repairStrength = 45;
    private bool _repairClick = true, _repairDeclip = true, _repairHum = true, _repairNoise = true, _repairDc = true;
    private bool _stemBacking;
    private bool _stemCrowd;
    private int _exportSampleRate = 48000;
    private double _echoDelay = 180, _echoLevel = 30;
    private bool _repairEcho, _repairReverb;
    private bool _exportMultitrack;
    /// <summary>
    /// Whether the comparison currently shows the pre-render file. CompareRenderAsync flips it, and
    /// RenderCompareLabel reflects it.
    /// </summary>
    private bool _showingBefore;
    /// <summary>
    /// Makes CheckStartupAsync run only once per session unless forced.
    /// </summary>
    private bool _startupChecked;
    /// <summary>
    /// Source file, edit snapshot and rendered result of the last editor render job, used for
    /// before/after comparison. It is cleared when other audio is opened, on undo/redo and after
    /// mix or vocal transfers.
    /// </summary>
    private RenderComparison? _renderComparison;
    public IReadOnlyList<string> MasterPresets { get; } = ["Transparent", "Streaming", "Warm", "Punch", "Voice"];
    public IReadOnlyList<string> MixPresets { get; } = ["Balanced", "Vocal Forward", "Warm", "Punch", "Acoustic"];
    public IReadOnlyList<string> StemModels { get; } = [
        "6 Stems",
        "4 Stems",
        "10 Spuren (Bandaufteilung)",
        "12 Spuren (Lead/Backing/Chor + Bänder)"
    ];
    public IReadOnlyList<string> StemDevices { get; } = ["Auto", "CUDA", "CPU"];
    /// <summary>
    /// Names in the same order as AudioFileExporter.Formats. ExportAsync relies on that order to
    /// map the dialog's filter index back to a format.
    /// </summary>
    public IReadOnlyList<string> ExportFormats { get; } = AudioFileExporter.Formats
        .Select(format => format.Name).ToArray();
    public IReadOnlyList<int> ExportSampleRates { get; } = [44_100, 48_000, 96_000];

    /// <summary>
    /// Wires services, child view models and commands. Equalizer and Multitrack are created before
    /// any command because command predicates and event handlers read them. InitializeProduction
    /// runs after the transport and edit commands and creates the remaining null!-initialized
    /// commands. StartInMultitrack may switch the workspace last, once everything it refreshes
    /// exists.
    /// </summary>
    public MainWindowViewModel(
        IExternalToolLocator toolLocator,
        IAudioFileProbe fileProbe,
        IFileDialogService fileDialog,
        IPlaybackEngine playback,
        IMultitrackPlaybackEngine multitrackPlayback,
        GpuMasterMeterFeed gpuMasterMeterFeed,
        IThemeService themeService,
        IWaveformPeakReader waveformPeakReader,
        ISpectrogramAnalyzer spectrogramAnalyzer,
        IAudioSelectionReader audioSelectionReader,
        AudioEditProcessor audioEditProcessor,
        AmplitudeProcessor amplitudeProcessor,
        EqualizerProcessor equalizerProcessor,
        IWaveformEditPreviewService waveformEditPreviewService,
        IWaveformAmplitudePreviewService waveformAmplitudePreviewService,
        IWaveformEqualizerPreviewService waveformEqualizerPreviewService,
        GpuAnalysisFeed gpuAnalysisFeed,
        IAppSettingsService appSettingsService,
        IMultitrackMediaCache multitrackMediaCache)
    {
        _toolLocator = toolLocator;
        _fileProbe = fileProbe;
        _fileDialog = fileDialog;
        _playback = playback;
        _multitrackPlayback = multitrackPlayback;
        _gpuMasterMeterFeed = gpuMasterMeterFeed;
        _themeService = themeService;
        _waveformPeakReader = waveformPeakReader;
        _spectrogramAnalyzer = spectrogramAnalyzer;
        _audioSelectionReader = audioSelectionReader;
        _audioEditProcessor = audioEditProcessor;
        _amplitudeProcessor = amplitudeProcessor;
        _equalizerProcessor = equalizerProcessor;
        _waveformEditPreviewService = waveformEditPreviewService;
        _waveformAmplitudePreviewService = waveformAmplitudePreviewService;
        _waveformEqualizerPreviewService = waveformEqualizerPreviewService;
        _gpuAnalysisFeed = gpuAnalysisFeed;
        _appSettingsService = appSettingsService;
        _editorMediaCache = multitrackMediaCache;
        // The peak-marker setting is loaded from persisted settings only here; the property setter
        // writes later changes back.
        _masterMeterPeakMarkersEnabled = _appSettingsService.MasterMeterPeakMarkersEnabled;
        // The EQ editor calls back on every change, and the callback turns the editor state into a
        // live EQ operation.
        Equalizer = new(ApplyInteractiveEqualizerFromEditor);
        Multitrack = new(_fileDialog, _waveformPeakReader, multitrackMediaCache);
        // Multitrack selection changes affect whether copy, cut and paste are available.
        Multitrack.SelectionChanged += (_, _) => RefreshEditCommands();
        // Session audio changes go through the debounce timer instead of reloading at once.
        Multitrack.SessionAudioChanged += (_, _) => ScheduleMultitrackPlaybackReload();
        // A seek loads the session on demand when it is not yet loaded and has more than 1 ms of
        // content. The seek reaches the engine only if loading succeeded.
        Multitrack.SeekRequested += seconds =>
        {
            if (!_multitrackPlayback.IsLoaded && Multitrack.SessionContentDurationSeconds > 0.001)
                ReloadMultitrackPlayback(false);
            if (_multitrackPlayback.IsLoaded) _multitrackPlayback.Seek(TimeSpan.FromSeconds(seconds));
        };
        // Only these three property changes re-evaluate the shared edit commands.
        Multitrack.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MultitrackEditorViewModel.CanUndo) or nameof(MultitrackEditorViewModel.CanRedo)
                or nameof(MultitrackEditorViewModel.CanPaste))
                RefreshEditCommands();
        };

        // Opening is blocked while busy, since LoadAudioFileAsync resets all editor state.
        OpenAudioCommand = new AsyncRelayCommand(OpenAudioAsync, () => !IsBusy);
        PlayCommand = new RelayCommand(Play, CanUseTransport);
        PlayPauseCommand = new RelayCommand(PlayPause, CanUseTransport);
        PauseCommand = new RelayCommand(Pause, CanUseTransport);
        StopCommand = new RelayCommand(Stop, CanUseTransport);
        // Selection playback exists only in the single-file editor and needs loaded audio and a
        // selection of at least 5 ms.
        PlaySelectionCommand = new RelayCommand(PlaySelection, () => !IsMultitrackWorkspace && _playback.IsLoaded && HasSelection);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => HasSelection);
        ResetWaveformZoomCommand = new RelayCommand(ResetWaveformZoom, () => WaveformData is not null);
        RefreshToolsCommand = new RelayCommand(RefreshToolStatus);
        UseIxtalinBlueThemeCommand = new RelayCommand(() => ApplyTheme("IxtalinBlue", "Ixtalin Blue"));
        UseStudioGreenThemeCommand = new RelayCommand(() => ApplyTheme("StudioGreen", "Studio Green"));
        UseGraphiteThemeCommand = new RelayCommand(() => ApplyTheme("Graphite", "Graphite"));

        // Normalize also needs waveform data, because it measures the peak from the waveform
        // buckets rather than from the audio.
        NormalizeCommand = new RelayCommand(Normalize, () => _playback.IsLoaded && WaveformData is not null);
        FadeInCommand = new RelayCommand(ApplyFadeIn, () => _playback.IsLoaded);
        FadeOutCommand = new RelayCommand(ApplyFadeOut, () => _playback.IsLoaded);
        ClearAmplitudeCommand = new RelayCommand(ClearAmplitudeOperations, () => _amplitudeOperations.Count > 0);
        ClearEqualizerCommand = new RelayCommand(ClearEqualizerOperations, () => _equalizerOperations.Count > 0);
        CopyCommand = new AsyncRelayCommand(CopySelectionAsync, CanCopy);
        CutCommand = new AsyncRelayCommand(CutSelectionAsync, CanCut);
        PasteCommand = new RelayCommand(PasteClipboard, CanPaste);
        UndoCommand = new AsyncRelayCommand(() => NavigateHistoryAsync(redo: false), CanUndo);
        RedoCommand = new AsyncRelayCommand(() => NavigateHistoryAsync(redo: true), CanRedo);
        ToggleAbCommand = new RelayCommand(ToggleAb, () => _playback.IsLoaded);
        ResetMasterPeakCommand = new RelayCommand(ResetMasterPeak, CanUseTransport);

        SelectEditWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Edit));
        SelectRestorationWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Restoration));
        SelectMasteringWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Mastering));
        SelectStemsAiWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.StemsAi));
        SelectMultitrackWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Multitrack));
        SelectAnalysisWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Analysis));
        SelectExportWorkspaceCommand = new RelayCommand(() => SelectWorkspace(WorkspaceKind.Export));

        // Starts right away, so position text and meters update as soon as any audio is loaded.
        _positionTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _positionTimer.Tick += (_, _) => RefreshPosition();
        _positionTimer.Start();
        _multitrackReloadTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(80) };
        // The tick stops the timer first, so the reload happens once per burst; the reload keeps
        // the current playhead.
        _multitrackReloadTimer.Tick += (_, _) => { _multitrackReloadTimer.Stop(); ReloadMultitrackPlayback(true); };

        // Must follow the commands above. InitializeProduction creates the remaining commands,
        // reads the saved Python path and records the arrangement baseline, and the tool check
        // fills the tools status line.
        InitializeProduction();
        RefreshToolStatus();
        if (StartInMultitrack)
            SelectWorkspace(WorkspaceKind.Multitrack);
    }

    public AsyncRelayCommand OpenAudioCommand { get; }
    public AsyncRelayCommand SaveAudioCommand { get; private set; } = null!;
    public AsyncRelayCommand ExportAudioCommand { get; private set; } = null!;
    public RelayCommand OpenRepairCommand { get; private set; } = null!;
    public RelayCommand VocalAiCommand { get; private set; } = null!;
    public AsyncRelayCommand CheckBackendCommand { get; private set; } = null!;
    public AsyncRelayCommand SetupVocalCommand { get; private set; } = null!;
    public AsyncRelayCommand SetupCudaCommand { get; private set; } = null!;
    public AsyncRelayCommand SetupStemsCommand { get; private set; } = null!;
    public AsyncRelayCommand CompareRenderCommand { get; private set; } = null!;
    public RelayCommand CancelProductionCommand { get; private set; } = null!;
    public RelayCommand ChoosePythonCommand { get; private set; } = null!;
    public RelayCommand SetupBackendCommand { get; private set; } = null!;
    public RelayCommand CleanupResultsCommand { get; private set; } = null!;
    public RelayCommand OpenResultsCommand { get; private set; } = null!;
    public RelayCommand ShowReportCommand { get; private set; } = null!;
    public RelayCommand ToggleSystemPanelCommand { get; private set; } = null!;
    public RelayCommand AboutCommand { get; private set; } = null!;
    public RelayCommand PlayCommand { get; }
    public RelayCommand PlayPauseCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand PlaySelectionCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand ResetWaveformZoomCommand { get; }
    public RelayCommand RefreshToolsCommand { get; }
    public RelayCommand UseIxtalinBlueThemeCommand { get; }
    public RelayCommand UseStudioGreenThemeCommand { get; }
    public RelayCommand UseGraphiteThemeCommand { get; }
    public RelayCommand NormalizeCommand { get; }
    public RelayCommand FadeInCommand { get; }
    public RelayCommand FadeOutCommand { get; }
    public RelayCommand ClearAmplitudeCommand { get; }
    public RelayCommand ClearEqualizerCommand { get; }
    public EqualizerEditorViewModel Equalizer { get; }
    public AsyncRelayCommand CopyCommand { get; }
    public AsyncRelayCommand CutCommand { get; }
    public RelayCommand PasteCommand { get; }
    public AsyncRelayCommand UndoCommand { get; }
    public AsyncRelayCommand RedoCommand { get; }
    public RelayCommand ToggleAbCommand { get; }
    public RelayCommand ResetMasterPeakCommand { get; }
    public IReadOnlyList<AmplitudeOperation> AmplitudeOperations => [.. _amplitudeOperations];
    public IReadOnlyList<EqualizerOperation> EqualizerOperations => [.. _equalizerOperations];
    public RelayCommand SelectEditWorkspaceCommand { get; }
    public RelayCommand SelectRestorationWorkspaceCommand { get; }
    public RelayCommand SelectMasteringWorkspaceCommand { get; }
    public RelayCommand SelectStemsAiWorkspaceCommand { get; }
    public RelayCommand SelectMultitrackWorkspaceCommand { get; }
    public MultitrackEditorViewModel Multitrack { get; }
    public RelayCommand SelectAnalysisWorkspaceCommand { get; }
    public RelayCommand SelectExportWorkspaceCommand { get; }

    /// <summary>
    /// Setting the same workspace again returns early. A real change notifies every derived
    /// workspace flag plus title and description. Callers go through SelectWorkspace, which also
    /// handles playback and meters.
    /// </summary>
    public WorkspaceKind SelectedWorkspace
    {
        get => _selectedWorkspace;
        private set
        {
            if (!SetProperty(ref _selectedWorkspace, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEditWorkspace));
            OnPropertyChanged(nameof(IsRestorationWorkspace));
            OnPropertyChanged(nameof(IsMasteringWorkspace));
            OnPropertyChanged(nameof(IsStemsAiWorkspace));
            OnPropertyChanged(nameof(IsMultitrackWorkspace));
            OnPropertyChanged(nameof(IsAnalysisWorkspace));
            OnPropertyChanged(nameof(IsExportWorkspace));
            OnPropertyChanged(nameof(WorkspaceTitle));
            OnPropertyChanged(nameof(WorkspaceDescription));
        }
    }

    public bool IsEditWorkspace => SelectedWorkspace == WorkspaceKind.Edit;
    public bool IsRestorationWorkspace => SelectedWorkspace == WorkspaceKind.Restoration;
    public bool IsMasteringWorkspace => SelectedWorkspace == WorkspaceKind.Mastering;
    public bool IsStemsAiWorkspace => SelectedWorkspace == WorkspaceKind.StemsAi;
    public bool IsMultitrackWorkspace => SelectedWorkspace == WorkspaceKind.Multitrack;
    public bool IsAnalysisWorkspace => SelectedWorkspace == WorkspaceKind.Analysis;
    public bool IsExportWorkspace => SelectedWorkspace == WorkspaceKind.Export;

    public string WorkspaceTitle =>
        SelectedWorkspace switch
        {
            WorkspaceKind.Edit => "Bearbeiten",
            WorkspaceKind.Restoration => "Wiederherstellen",
            WorkspaceKind.Mastering => "Mastering",
            WorkspaceKind.StemsAi => "Stems / AI",
            WorkspaceKind.Multitrack => "Mehrspur",
            WorkspaceKind.Analysis => "Analyse",
            WorkspaceKind.Export => "Export",
            _ => "Bearbeiten"
        };

    public string WorkspaceDescription =>
        SelectedWorkspace switch
        {
            WorkspaceKind.Edit => "Wave, Regionen, Amplitude und 31-Band-EQ – nicht-destruktiv und live.",
            WorkspaceKind.Restoration => "Restauration für Rauschen, Klicks, Clipping, Brummen und beschädigte Aufnahmen.",
            WorkspaceKind.Mastering => "Loudness, Dynamik, Stereo, Limiter und später Master AI als finale Kette.",
            WorkspaceKind.StemsAi => "CUDA-Stem-Splitting, Stem AI und die vorbereitete Vocal AI für Stimmen und Gesang.",
            WorkspaceKind.Multitrack => "Medien-Pool, GPU-Timeline, Clips, Gruppen und Time-Stretch im eigenen Mehrspur-Editor.",
            WorkspaceKind.Analysis => "Pegel, Frequenz, Tonhöhe, Stereo und Loudness in einem technischen Kontrollbereich.",
            WorkspaceKind.Export => "Finale Ausgabe, Formate, Sample-Rate, Bittiefe und Batch-Rendering.",
            _ => string.Empty
        };

    /// <summary>
    /// Production commands are refreshed because CanProcessEditor and CanExport depend on whether a
    /// file is loaded.
    /// </summary>
    public AudioFileInfo? CurrentFile
    {
        get => _currentFile;
        private set
        {
            if (SetProperty(ref _currentFile, value))
            {
                OnPropertyChanged(nameof(HasFile));
                OnPropertyChanged(nameof(FileTitle));
                OnPropertyChanged(nameof(FilePathText));
                RefreshProductionCommands();
                OnPropertyChanged(nameof(FileDetails));
            }
        }
    }

    /// <summary>
    /// Reset-zoom and normalize availability depend on waveform data being present.
    /// </summary>
    public WaveformData? WaveformData
    {
        get => _waveformData;
        private set
        {
            if (SetProperty(ref _waveformData, value))
            {
                OnPropertyChanged(nameof(HasWaveform));
                ResetWaveformZoomCommand.RaiseCanExecuteChanged();
                NormalizeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public SpectrogramData? SpectrogramData
    {
        get => _spectrogramData;
        private set => SetProperty(ref _spectrogramData, value);
    }

    public bool HasFile => CurrentFile is not null;
    public bool HasWaveform => WaveformData is not null;

    public string FileTitle => CurrentFile?.FileName ?? "Noch keine Audiodatei geladen";

    public string FilePathText => CurrentFile?.FilePath ?? "Datei → Audio öffnen… oder Strg+O";

    /// <summary>
    /// The bit rate is divided by 1000 and shown without decimals, so 320000 becomes 320 kbit/s.
    /// The channel layout and bit-rate parts are left out when absent.
    /// </summary>
    public string FileDetails =>
        CurrentFile is null
            ? "Öffne eine Audiodatei. Ixtalin analysiert sie über FFprobe und lädt sie anschließend in die eigene Playback-Engine."
            : $"{CurrentFile.ContainerFormat} · {CurrentFile.Codec} · {CurrentFile.SampleRate:N0} Hz · {CurrentFile.Channels} Kanal/Kanäle{(string.IsNullOrWhiteSpace(CurrentFile.ChannelLayout) ? string.Empty : " · " + CurrentFile.ChannelLayout)} · {FormatDuration(CurrentFile.Duration)}{(CurrentFile.BitRate is { } bitRate ? $" · {bitRate / 1000.0:N0} kbit/s" : string.Empty)}";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Busy blocks opening, production commands and transport. The setter refreshes all of them, so
    /// callers must set IsBusy rather than the field.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OpenAudioCommand.RaiseCanExecuteChanged();
                RefreshProductionCommands();
                RefreshTransportCommands();
            }
        }
    }

    public bool ToolsComplete
    {
        get => _toolsComplete;
        private set => SetProperty(ref _toolsComplete, value);
    }

    public string ToolsStatusText
    {
        get => _toolsStatusText;
        private set => SetProperty(ref _toolsStatusText, value);
    }


    public string CurrentTimeText
    {
        get => _currentTimeText;
        private set => SetProperty(ref _currentTimeText, value);
    }

    public string DurationText
    {
        get => _durationText;
        private set => SetProperty(ref _durationText, value);
    }

    /// <summary>
    /// Only what the engines receive is clamped, not the stored value: 150 stays 150 here, but both
    /// engines get 1.0, and -10 sends 0. Both engines are updated so a workspace switch keeps the
    /// same level.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            if (SetProperty(ref _volume, value))
            {
                var volume = (float)Math.Clamp(value / 100.0, 0, 1);
                _playback.Volume = volume;
                _multitrackPlayback.Volume = volume;
            }
        }
    }

    /// <summary>
    /// Clamps to the loaded duration, so 130 s on a 120 s file becomes 120; with no duration only
    /// negatives are clamped. A user-driven change seeks the engine and turns off auto-follow.
    /// Changes pushed from RefreshPosition are flagged and do not seek.
    /// </summary>
    public double WaveformPositionSeconds
    {
        get => _waveformPositionSeconds;
        set
        {
            var duration = _playback.Duration.TotalSeconds;
            var clamped = duration > 0 ? Math.Clamp(value, 0, duration) : Math.Max(0, value);
            if (!SetProperty(ref _waveformPositionSeconds, clamped))
            {
                return;
            }

            if (!_refreshingPositionFromPlayback && _playback.IsLoaded)
            {
                SetWaveformAutoFollowActive(false);
                _playback.Seek(TimeSpan.FromSeconds(clamped));
                CurrentTimeText = FormatDuration(_playback.Position);
            }
        }
    }

    /// <summary>
    /// Only negatives are clamped. The start may end up after the end; HasSelection is then false,
    /// and the values are not swapped.
    /// </summary>
    public double WaveformSelectionStartSeconds
    {
        get => _waveformSelectionStartSeconds;
        set
        {
            if (SetProperty(ref _waveformSelectionStartSeconds, Math.Max(0, value)))
            {
                RefreshSelectionState();
            }
        }
    }

    /// <summary>
    /// Same rule as the start: clamped at zero, with no ordering enforced against the start.
    /// </summary>
    public double WaveformSelectionEndSeconds
    {
        get => _waveformSelectionEndSeconds;
        set
        {
            if (SetProperty(ref _waveformSelectionEndSeconds, Math.Max(0, value)))
            {
                RefreshSelectionState();
            }
        }
    }

    public AudioChannelTarget WaveformSelectionChannel
    {
        get => _waveformSelectionChannel;
        set
        {
            if (SetProperty(ref _waveformSelectionChannel, value))
            {
                // A new edit target is a new editing context. Never bake the previous
                // control position into an ambiguous global Gain(0).
                ResetInteractiveGainEditor();
                OnPropertyChanged(nameof(SelectionText));
                OnPropertyChanged(nameof(AmplitudeTargetText));
                OnPropertyChanged(nameof(EqualizerTargetText));
            }
        }
    }

    /// <summary>
    /// A value of 300 is stored as 256 and 0.5 as 1. Auto-follow is switched on only while playing
    /// and actually zoomed in, and the view is then centred on the playhead at once; zooming while
    /// paused, or back to 1×, turns it off.
    /// </summary>
    public double WaveformZoom
    {
        get => _waveformZoom;
        set
        {
            if (SetProperty(ref _waveformZoom, Math.Clamp(value, 1.0, 256.0)))
            {
                SetWaveformAutoFollowActive(_playback.IsPlaying && _waveformZoom > 1.0001);
                if (_waveformAutoFollowActive)
                {
                    UpdateWaveformAutoFollow(_playback.Position.TotalSeconds);
                }
                OnPropertyChanged(nameof(WaveformZoomText));
            }
        }
    }

    /// <summary>
    /// Any change not made by UpdateWaveformAutoFollow counts as a manual scroll and stops
    /// following, so the user's scroll position is kept.
    /// </summary>
    public double WaveformViewStartSeconds
    {
        get => _waveformViewStartSeconds;
        set
        {
            if (!SetProperty(ref _waveformViewStartSeconds, Math.Max(0, value)))
            {
                return;
            }

            if (!_updatingWaveformAutoFollow)
            {
                SetWaveformAutoFollowActive(false);
            }
        }
    }

    public bool WaveformAutoFollowActive => _waveformAutoFollowActive;

    /// <summary>
    /// Reflects whichever engine belongs to the current workspace. RefreshPosition raises it again
    /// every tick, because its value comes from polled engines.
    /// </summary>
    public bool PlaybackIsPlaying
        => IsMultitrackWorkspace ? _multitrackPlayback.IsPlaying : _playback.IsPlaying;

    public bool LoopSelectionEnabled
    {
        get => _loopSelectionEnabled;
        set => SetProperty(ref _loopSelectionEnabled, value);
    }

    /// <summary>
    /// Clamped to ±24 dB. Each accepted change is applied live to the current selection, or to the
    /// whole file without one, unless the change comes from ResetInteractiveGainEditor.
    /// </summary>
    public double AmplitudeGainDb
    {
        get => _amplitudeGainDb;
        set
        {
            if (SetProperty(ref _amplitudeGainDb, Math.Clamp(value, -24.0, 24.0)))
            {
                OnPropertyChanged(nameof(AmplitudeGainText));
                if (!_suppressInteractiveGain)
                {
                    ApplyInteractiveGainFromSlider();
                }
            }
        }
    }

    /// <summary>
    /// Custom sign format: +3.0 dB, -1.5 dB, and 0.0 dB without a sign.
    /// </summary>
    public string AmplitudeGainText => $"{AmplitudeGainDb:+0.0;-0.0;0.0} dB";


    /// <summary>
    /// Turning the master preview off bypasses cut/paste, gain and EQ together and shows the
    /// original waveform. Turning it on restores them, except that EQ stays bypassed while the user
    /// bypass is set. Editing actions set this to true so a new edit is heard immediately.
    /// </summary>
    public bool MasterPreviewEnabled
    {
        get => _masterPreviewEnabled;
        private set
        {
            if (!SetProperty(ref _masterPreviewEnabled, value))
            {
                return;
            }

            _audioEditProcessor.IsBypassed = !value;
            _amplitudeProcessor.IsBypassed = !value;
            _equalizerProcessor.IsBypassed = !value || _equalizerUserBypassed;
            _gpuAnalysisFeed.SetMasterPreview(value);
            RefreshDisplayedWaveform();
            OnPropertyChanged(nameof(AbModeText));
        }
    }

    public string AbModeText => MasterPreviewEnabled ? "A/B: MASTER" : "A/B: ORIGINAL";

    /// <summary>
    /// The effective EQ bypass is recomputed from both flags. The operation list is kept, so
    /// switching the bypass off brings back the same EQ.
    /// </summary>
    public bool EqualizerBypassed
    {
        get => _equalizerUserBypassed;
        set
        {
            if (!SetProperty(ref _equalizerUserBypassed, value))
                return;
            _equalizerProcessor.IsBypassed = !MasterPreviewEnabled || value;
            _gpuAnalysisFeed.NotifyProcessingChanged();
            OnPropertyChanged(nameof(EqualizerOperations));
            OnPropertyChanged(nameof(EqualizerBypassText));
            StatusText = value ? "EQ-Bypass aktiv." : "EQ wieder aktiv.";
        }
    }
    public string EqualizerBypassText => EqualizerBypassed ? "EQ BYPASS" : "EQ AKTIV";
    public int EqualizerOperationCount => _equalizerOperations.Count;
    /// <summary>
    /// Without a selection, EQ edits target the whole file in stereo, matching
    /// ApplyInteractiveEqualizerFromEditor.
    /// </summary>
    public string EqualizerTargetText => HasSelection
        ? $"{ChannelLabel(WaveformSelectionChannel)} · markierte Region"
        : "Stereo · gesamte Datei";
    public string EqualizerSummaryText => _equalizerOperations.Count == 0
        ? "Noch keine EQ-Bearbeitung."
        : $"{_equalizerOperations.Count} EQ-Schritt(e) aktiv";

    /// <summary>
    /// The simulator setting is sent to both engines so it holds in either workspace.
    /// ReloadMultitrackPlayback and LoadAudioFileAsync reapply it to freshly loaded audio.
    /// </summary>
    public bool OutputClipEnabled
    {
        get => _outputClipEnabled;
        set
        {
            if (!SetProperty(ref _outputClipEnabled, value))
            {
                return;
            }

            _playback.OutputClipEnabled = value;
            _multitrackPlayback.OutputClipEnabled = value;
            OnPropertyChanged(nameof(OutputClipText));
            StatusText = value
                ? "Output-Clip-Simulator aktiv: Samples über 0 dBFS werden am Masterausgang hart begrenzt."
                : "Output-Clip-Simulator deaktiviert: interner Float-DSP bleibt oberhalb 0 dBFS unverändert.";
        }
    }

    public string OutputClipText => OutputClipEnabled ? "Output Clip: EIN" : "Output Clip: AUS";

    /// <summary>Persists Multitrack as the default start workspace.</summary>
    public bool StartInMultitrack
    {
        // No backing field: the value lives in the settings service. An unchanged value returns
        // before anything is saved.
        get => _appSettingsService.StartInMultitrack;
        set
        {
            if (_appSettingsService.StartInMultitrack == value) return;
            _appSettingsService.StartInMultitrack = value;
            _appSettingsService.Save();
            OnPropertyChanged(nameof(StartInMultitrack));
        }
    }

    /// <summary>
    /// Changes are saved to settings immediately; setting the same value returns before saving.
    /// </summary>
    public bool MasterMeterPeakMarkersEnabled
    {
        get => _masterMeterPeakMarkersEnabled;
        set
        {
            if (!SetProperty(ref _masterMeterPeakMarkersEnabled, value))
            {
                return;
            }

            _appSettingsService.MasterMeterPeakMarkersEnabled = value;
            _appSettingsService.Save();
            StatusText = value
                ? "Peak-Anzeige im Stereometer aktiv: Peak-Marker halten ca. 1,4 s und fallen anschließend ab."
                : "Peak-Anzeige im Stereometer deaktiviert.";
        }
    }

    /// <summary>
    /// Snapshots copied from the active engine by RefreshMasterMeter on each timer tick.
    /// </summary>
    public double MasterPeakDbfs => _masterPeakDbfs;
    public double MasterPeakHoldDbfs => _masterPeakHoldDbfs;
    public double MasterLeftPeakDbfs => _masterLeftPeakDbfs;
    public double MasterRightPeakDbfs => _masterRightPeakDbfs;
    public double MasterLeftPeakHoldDbfs => _masterLeftPeakHoldDbfs;
    public double MasterRightPeakHoldDbfs => _masterRightPeakHoldDbfs;
    public bool MasterClipping => _masterClipping;
    public long MasterClippedSampleCount => _masterClippedSampleCount;
    /// <summary>
    /// Bar positions on a 0..100 scale, computed by DbToMeterValue.
    /// </summary>
    public double MasterPeakMeterValue => DbToMeterValue(MasterPeakDbfs);
    public double MasterLeftPeakMeterValue => DbToMeterValue(MasterLeftPeakDbfs);
    public double MasterRightPeakMeterValue => DbToMeterValue(MasterRightPeakDbfs);
    public string MasterPeakText => FormatPeak(MasterPeakDbfs);
    public string MasterLeftPeakText => FormatPeak(MasterLeftPeakDbfs);
    public string MasterRightPeakText => FormatPeak(MasterRightPeakDbfs);
    public string MasterPeakHoldText => "Hold " + FormatPeak(MasterPeakHoldDbfs);
    public string MasterStereoHoldText => "L " + FormatPeak(MasterLeftPeakHoldDbfs) + "  ·  R " + FormatPeak(MasterRightPeakHoldDbfs);
    /// <summary>
    /// Three states: clipping now; clipped earlier, with the count still held until ResetMasterPeak
    /// asks the engine to reset it; or no clipped samples.
    /// </summary>
    public string MasterClipText => MasterClipping
        ? $"CLIP · {MasterClippedSampleCount:N0} Samples"
        : MasterClippedSampleCount > 0 ? $"Clip-Hold · {MasterClippedSampleCount:N0} Samples" : "Headroom OK";

    /// <summary>
    /// Without a selection, gain and normalize act on the whole file while fades cover 5 s at the
    /// file's edge, as ApplyFadeIn and ApplyFadeOut do.
    /// </summary>
    public string AmplitudeTargetText => HasSelection
        ? "Ziel: " + ChannelLabel(WaveformSelectionChannel) + " · markierte Region"
        : "Gain/Normalize: ganze Datei · Fade: 5 s am Rand";

    /// <summary>
    /// Lists the four newest operations. With 6 operations the text shows operations 3 to 6 and
    /// appends "+2".
    /// </summary>
    public string AmplitudeSummaryText => _amplitudeOperations.Count == 0
        ? "Noch keine Amplitudenbearbeitung."
        : string.Join("  ·  ", _amplitudeOperations.TakeLast(4).Select(o => DescribeAmplitudeOperation(o))) + (_amplitudeOperations.Count > 4 ? $"  ·  +{_amplitudeOperations.Count - 4} weitere" : string.Empty);
    public int AmplitudeOperationCount => _amplitudeOperations.Count;

    /// <summary>
    /// A selection counts only when it spans at least 5 ms, so 1.000–1.004 s does not. A reversed
    /// range gives a negative span and never counts.
    /// </summary>
    public bool HasSelection => WaveformSelectionEndSeconds - WaveformSelectionStartSeconds >= 0.005;

    public string WaveformZoomText => $"{WaveformZoom:0.0}×";

    public string SelectionText => HasSelection
        ? $"{ChannelLabel(WaveformSelectionChannel)} · {FormatDuration(TimeSpan.FromSeconds(WaveformSelectionStartSeconds))} – {FormatDuration(TimeSpan.FromSeconds(WaveformSelectionEndSeconds))}  ({FormatDuration(TimeSpan.FromSeconds(WaveformSelectionEndSeconds - WaveformSelectionStartSeconds))})"
        : "Keine Region markiert";

    /// <summary>
    /// Pauses the engine of the workspace being left: the single-file engine when entering
    /// Multitrack, the multitrack engine when leaving it. It then sets the GPU meter feed's
    /// multitrack flag and, for Multitrack, reloads the session while keeping the playhead. A
    /// pending multitrack effect warning replaces the workspace name in the status.
    /// </summary>
    private void SelectWorkspace(WorkspaceKind workspace)
    {
        if (IsMultitrackWorkspace && workspace != WorkspaceKind.Multitrack && _multitrackPlayback.IsPlaying)
            _multitrackPlayback.Pause();
        if (workspace == WorkspaceKind.Multitrack && _playback.IsPlaying)
            _playback.Pause();
        SelectedWorkspace = workspace;
        _gpuMasterMeterFeed.UseMultitrack = workspace == WorkspaceKind.Multitrack;
        if (workspace == WorkspaceKind.Multitrack) ReloadMultitrackPlayback(true);
        RefreshTransportCommands();
        RefreshEditCommands();
        RefreshPosition();
        StatusText = (IsMultitrackWorkspace ? _multitrackPlayback.EffectWarning : null)
            ?? "Arbeitsbereich: " + WorkspaceTitle + ".";
    }

    /// <summary>
    /// In Multitrack it imports any number of files into the session; otherwise one file replaces
    /// the editor document. A cancelled dialog changes nothing.
    /// </summary>
    private async Task OpenAudioAsync()
    {
        if (IsMultitrackWorkspace)
        {
            await Multitrack.ImportFilesAsync(_fileDialog.SelectAudioFiles());
            StatusText = Multitrack.StatusText;
            return;
        }

        var path = _fileDialog.SelectAudioFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A manually opened file ends any before/after comparison of an earlier render.
        _renderComparison = null;
        await LoadAudioFileAsync(path);
    }

    /// <summary>
    /// Replaces the editor document. It resets all edit state, probes the file, loads playback and
    /// then reads waveform and pitch data. With resetHistory false, the undo history and clipboard
    /// are kept; undo/redo and generated results load this way. With throwOnError, failures and
    /// cancellation propagate so those callers can roll back. Otherwise a playback failure is
    /// tolerated, and waveform or pitch failures only show up in the status text.
    /// </summary>
    private async Task LoadAudioFileAsync(string file, bool resetHistory = true,
        bool throwOnError = false)
    {
        // Remembers whether a caller already set IsBusy, so the finally block does not clear a
        // busy state it did not create.
        var wasBusy = IsBusy;
        // Cancelling the previous load's token stops its analysis from writing results into the
        // new document.
        _analysisCancellation?.Cancel();
        _analysisCancellation?.Dispose();
        _analysisCancellation = new CancellationTokenSource();
        IsBusy = true;
        // Inside a running job, the job's title and progress mode are left alone; only the message
        // and progress are overwritten.
        if (!IsProductionRunning) { JobTitle = "Audiodatei wird geladen"; JobIndeterminate = true; }
        JobMessage = "Lade Audiodatei, Waveform und Verlauf ..."; JobProgress = 0;
        if (_playback.IsLoaded)
        {
            _playback.Stop();
        }
        _selectionPlaybackActive = false;
        StatusText = "Analysiere Audiodatei ...";
        // All derived views and every edit list are cleared before probing. A failure further down
        // therefore leaves an empty document, not edits belonging to the previous file.
        WaveformData = null;
        _originalWaveformData = null;
        _masterWaveformData = null;
        SpectrogramData = null;
        _gpuAnalysisFeed.Stop();
        _gpuAnalysisFeed.SetSpectrogram(null);
        ResetWaveformState();
        _audioEditOperations.Clear();
        _audioEditProcessor.Clear();
        _amplitudeOperations.Clear();
        _amplitudeProcessor.Clear();
        _equalizerOperations.Clear();
        _equalizerProcessor.Clear();
        // The undo history and clipboard survive only when the caller asks for it.
        if (resetHistory)
        {
            _audioClipboard = null;
            _editHistory.Clear();
        }
        ResetInteractiveGainEditor();
        ResetInteractiveEqualizerEditor();
        // Every document starts in master preview; the setter also syncs processor bypass and the
        // displayed waveform.
        MasterPreviewEnabled = true;
        RefreshProcessingState();

        try
        {
            CurrentFile = await _fileProbe.ProbeAsync(file);
            try
            {
                // Playback and clipboard reads use a file prepared by the media cache. CurrentFile,
                // taken from the probe, is what rendering and history use.
                var playbackFile = await _editorMediaCache.PreparePlaybackFileAsync(file, _analysisCancellation.Token);
                _playback.Load(playbackFile);
                _playback.Volume = (float)Math.Clamp(Volume / 100.0, 0, 1);
                _playback.OutputClipEnabled = OutputClipEnabled;
                _playback.ResetPeakHold();
                // Meters are read right after the peak hold is reset, so peaks from the previous
                // file disappear at once.
                RefreshMasterMeter();
                _gpuAnalysisFeed.Start(playbackFile);
                RefreshTransportCommands();
                RefreshPosition();
            }
            catch (Exception playbackException)
            {
                // Inside a job, or when asked to throw, a playback failure aborts the load.
                // Otherwise the probed details stay visible and analysis is skipped.
                if (IsProductionRunning || throwOnError) throw;
                StatusText = "Datei analysiert; direkte Wiedergabe noch nicht möglich: " + playbackException.Message;
                RefreshTransportCommands();
                RefreshPosition();
                return;
            }

            StatusText = "Erzeuge hochauflösende Waveform und 2-Minuten-Tonhöhenverlauf ...";
            // Falls back to CancellationToken.None when no analysis token source exists.
            var token = _analysisCancellation?.Token ?? CancellationToken.None;
            var waveformSource = await _editorMediaCache.PreparePlaybackFileAsync(file, token);
            // Both reads start before either is awaited, so they run concurrently, and the
            // spectrogram is still awaited when the waveform fails.
            var waveformTask = _waveformPeakReader.ReadAsync(waveformSource, 262_144, token);
            var spectrogramTask = _spectrogramAnalyzer.AnalyzeAsync(waveformSource, 96, token);
            string? waveformErrorText = null;
            string? spectrogramErrorText = null;

            try
            {
                _originalWaveformData = await waveformTask;
                RebuildMasterWaveform();
                RefreshDisplayedWaveform();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Reached only when this load's own token was cancelled, as a newer load or
                // CancelAllJobs does. A cancellation from elsewhere is reported like any other
                // waveform error.
                if (throwOnError) throw;
                return;
            }
            catch (Exception waveformException)
            {
                waveformErrorText = waveformException.Message;
            }

            try
            {
                SpectrogramData = await spectrogramTask;
                _gpuAnalysisFeed.SetSpectrogram(SpectrogramData);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (throwOnError) throw;
                return;
            }
            catch (Exception spectrogramException)
            {
                spectrogramErrorText = spectrogramException.Message;
            }

            // Four outcomes: both ready, both failed, or exactly one failed. Each failure message
            // is included in the status.
            if (waveformErrorText is null && spectrogramErrorText is null)
            {
                StatusText = "Datei geladen. Waveform, Live-Frequenzanalyse und Tonhöhenverlauf bereit.";
            }
            else if (waveformErrorText is not null && spectrogramErrorText is not null)
            {
                StatusText = "Playback bereit; Waveform: " + waveformErrorText + " · Tonhöhenanalyse: " + spectrogramErrorText;
            }
            else if (waveformErrorText is not null)
            {
                StatusText = "Playback und Analyse bereit; Waveform: " + waveformErrorText;
            }
            else
            {
                StatusText = "Playback und Waveform bereit; Tonhöhenanalyse: " + spectrogramErrorText;
            }
            RefreshTransportCommands();
            RefreshPosition();
        }
        catch (Exception ex)
        {
            // Probe and other unexpected errors go to the status line. They are swallowed for
            // interactive loads and rethrown, after the status is set, inside jobs and for callers
            // that can roll back.
            StatusText = "Fehler: " + ex.Message;
            if (IsProductionRunning || throwOnError) throw;
        }
        finally
        {
            // Stays busy if the caller was busy or a job is running. During undo, for example,
            // NavigateHistoryAsync sets IsBusy before this call and clears it itself afterwards.
            IsBusy = wasBusy || IsProductionRunning;
            if (!IsProductionRunning) JobIndeterminate = false;
        }
    }

    /// <summary>
    /// Keeps one live gain operation per selection and channel. The first non-zero slider value
    /// takes an undo snapshot and adds an operation. Later moves on the same region rewrite that
    /// operation in place without new undo entries, and returning to zero removes it. Dragging 0 →
    /// +3 → +6 dB on one region leaves one undo step and one operation with GainDb 6 and LinearGain
    /// 10^(6/20) ≈ 1.995.
    /// </summary>
    private void ApplyInteractiveGainFromSlider()
    {
        if (!_playback.IsLoaded)
        {
            return;
        }

        // Without a selection the gain acts on the whole file in stereo, as the EQ path does.
        var (selectionStart, selectionEnd) = GetAmplitudeTargetRange();
        var channelTarget = HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo;
        if (selectionEnd <= selectionStart)
        {
            return;
        }

        // The region is compared with a 1 ms tolerance. A different region or channel unbinds the
        // previous operation, which stays in the list at its last value.
        if (double.IsNaN(_interactiveGainStartSeconds)
            || Math.Abs(_interactiveGainStartSeconds - selectionStart.TotalSeconds) > 0.001
            || Math.Abs(_interactiveGainEndSeconds - selectionEnd.TotalSeconds) > 0.001
            || _interactiveGainChannelTarget != channelTarget)
        {
            _interactiveGainOperationId = null;
            _interactiveGainStartSeconds = selectionStart.TotalSeconds;
            _interactiveGainEndSeconds = selectionEnd.TotalSeconds;
            _interactiveGainChannelTarget = channelTarget;
        }

        // A slider near 0 dB removes the bound operation instead of storing a neutral gain. With
        // nothing bound, it does nothing.
        if (Math.Abs(AmplitudeGainDb) < 0.0001)
        {
            if (_interactiveGainOperationId is { } removeId)
            {
                _amplitudeOperations.RemoveAll(operation => operation.Id == removeId);
                _interactiveGainOperationId = null;
                RefreshProcessingState();
                OnPropertyChanged(nameof(AmplitudeOperations));
            }
            return;
        }

        if (_interactiveGainOperationId is { } operationId)
        {
            var index = _amplitudeOperations.FindIndex(operation => operation.Id == operationId);
            if (index >= 0)
            {
                // The record copy keeps Id, range and channel, so only the gain values and the
                // label change.
                _amplitudeOperations[index] = _amplitudeOperations[index] with
                {
                    GainDb = AmplitudeGainDb,
                    LinearGain = Math.Pow(10, AmplitudeGainDb / 20.0),
                    DisplayName = $"Gain {AmplitudeGainDb:+0.0;-0.0;0.0} dB"
                };
            }
            else
            {
                // The bound operation is gone, for example after undo or clear, so a fresh one is
                // created below.
                _interactiveGainOperationId = null;
            }
        }

        if (_interactiveGainOperationId is null)
        {
            // The undo snapshot is taken before the add, so one undo removes the whole live edit.
            PushUndoState();
            var operation = AmplitudeOperation.Gain(selectionStart, selectionEnd, AmplitudeGainDb, null, channelTarget);
            _amplitudeOperations.Add(operation);
            _interactiveGainOperationId = operation.Id;
        }

        MasterPreviewEnabled = true;
        RefreshProcessingState();
        StatusText = $"Gain {AmplitudeGainDb:+0.0;-0.0;0.0} dB live auf {ChannelLabel(channelTarget)} angewendet.";
    }

    /// <summary>
    /// Adds a gain operation that raises the measured peak of the target range to -1 dBFS. A peak
    /// of 0.5 is 20·log10(0.5) ≈ -6.02 dBFS, so the gain is -1 - (-6.02) ≈ +5.0 dB; the result is
    /// clamped to ±24 dB.
    /// </summary>
    private void Normalize()
    {
        if (!_playback.IsLoaded || WaveformData is null)
        {
            return;
        }

        var (start, end) = GetAmplitudeTargetRange();
        if (end <= start)
        {
            return;
        }

        // The peak is measured after existing amplitude operations. Normalizing twice therefore
        // adds a second operation of about 0 dB instead of doubling the gain.
        var peak = FindWaveformPeak(start, end, HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo);
        // Peaks at or below 0.000001 (-120 dBFS) count as no usable signal and are refused with a
        // status message.
        if (peak <= 0.000001)
        {
            StatusText = "Normalisierung nicht möglich: Im Zielbereich wurde kein verwertbares Signal gefunden.";
            return;
        }

        var targetDb = -1.0;
        var gainDb = Math.Clamp(targetDb - (20 * Math.Log10(peak)), -24, 24);
        AddAmplitudeOperation(AmplitudeOperation.Gain(start, end, gainDb, $"Normalize {targetDb:0.0} dBFS ({gainDb:+0.0;-0.0;0.0} dB)", HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo));
        StatusText = $"Normalisierung auf {targetDb:0.0} dBFS vorbereitet: {gainDb:+0.0;-0.0;0.0} dB.";
    }

    /// <summary>
    /// Without a selection, it fades over the first 5 s, or over the whole file when that is
    /// shorter: a 3.2 s file gets 0–3.2 s.
    /// </summary>
    private void ApplyFadeIn()
    {
        if (!_playback.IsLoaded)
        {
            return;
        }

        var (start, end) = HasSelection ? GetAmplitudeTargetRange() : (TimeSpan.Zero, TimeSpan.FromSeconds(Math.Min(5, _playback.Duration.TotalSeconds)));
        if (end <= start)
        {
            return;
        }

        AddAmplitudeOperation(AmplitudeOperation.FadeIn(start, end, HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo));
        StatusText = HasSelection ? "Fade In über die markierte Region angewendet." : "Fade In über die ersten " + FormatDuration(end - start) + " angewendet.";
    }

    /// <summary>
    /// Without a selection, it covers the last 5 s: a 60 s file gets 55–60 s, and a 3 s file gets
    /// 0–3 s.
    /// </summary>
    private void ApplyFadeOut()
    {
        if (!_playback.IsLoaded)
        {
            return;
        }

        var (start, end) = HasSelection ? GetAmplitudeTargetRange() : (TimeSpan.FromSeconds(Math.Max(0, _playback.Duration.TotalSeconds - 5)), _playback.Duration);
        if (end <= start)
        {
            return;
        }

        AddAmplitudeOperation(AmplitudeOperation.FadeOut(start, end, HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo));
        StatusText = HasSelection ? "Fade Out über die markierte Region angewendet." : "Fade Out über die letzten " + FormatDuration(end - start) + " angewendet.";
    }

    /// <summary>
    /// One undo step brings back every cleared amplitude operation. The slider is unbound and
    /// zeroed so it cannot update a removed operation.
    /// </summary>
    private void ClearAmplitudeOperations()
    {
        if (_amplitudeOperations.Count == 0)
        {
            return;
        }

        PushUndoState();
        _amplitudeOperations.Clear();
        _amplitudeProcessor.Clear();
        ResetInteractiveGainEditor();
        RefreshProcessingState();
        StatusText = "Amplitudenbearbeitung zurückgesetzt. Das Original blieb unverändert.";
    }

    /// <summary>
    /// Unbinds the slider from any gain operation and returns it to 0 dB. The field is written
    /// directly, with notifications raised by hand, under the suppression flag, so the reset never
    /// runs the live-gain logic.
    /// </summary>
    private void ResetInteractiveGainEditor()
    {
        _interactiveGainOperationId = null;
        _interactiveGainStartSeconds = double.NaN;
        _interactiveGainEndSeconds = double.NaN;
        _interactiveGainChannelTarget = AudioChannelTarget.Stereo;
        if (Math.Abs(_amplitudeGainDb) < 0.0001)
        {
            return;
        }

        _suppressInteractiveGain = true;
        try
        {
            _amplitudeGainDb = 0;
            OnPropertyChanged(nameof(AmplitudeGainDb));
            OnPropertyChanged(nameof(AmplitudeGainText));
        }
        finally
        {
            _suppressInteractiveGain = false;
        }
    }
    /// <summary>
    /// Turns the EQ editor's current curve into a live EQ operation, like the gain slider does for
    /// gain. It targets the selection and its channel, or the whole file in stereo when nothing is
    /// selected. A neutral curve removes the bound operation. The first non-neutral change adds one
    /// after an undo snapshot, and later changes on the same range replace it without new undo
    /// entries.
    /// </summary>
    private void ApplyInteractiveEqualizerFromEditor()
    {
        if (!_playback.IsLoaded)
            return;
        var start = HasSelection ? TimeSpan.FromSeconds(WaveformSelectionStartSeconds) : TimeSpan.Zero;
        var end = HasSelection ? TimeSpan.FromSeconds(WaveformSelectionEndSeconds) : _playback.Duration;
        var channelTarget = HasSelection ? WaveformSelectionChannel : AudioChannelTarget.Stereo;
        if (end <= start)
            return;
        // Again a 1 ms tolerance. Moving the selection starts a new operation and leaves the old
        // one in the list.
        if (double.IsNaN(_interactiveEqualizerStartSeconds)
            || Math.Abs(_interactiveEqualizerStartSeconds - start.TotalSeconds) > 0.001
            || Math.Abs(_interactiveEqualizerEndSeconds - end.TotalSeconds) > 0.001
            || _interactiveEqualizerChannelTarget != channelTarget)
        {
            _interactiveEqualizerOperationId = null;
            _interactiveEqualizerStartSeconds = start.TotalSeconds;
            _interactiveEqualizerEndSeconds = end.TotalSeconds;
            _interactiveEqualizerChannelTarget = channelTarget;
        }
        // Rebuilt from the editor on every change. When replacing, the tracked Id is written back
        // so the next change still finds the same list entry.
        var operation = Equalizer.BuildOperation(start, end, channelTarget);
        if (operation.IsNeutral)
        {
            if (_interactiveEqualizerOperationId is { } removeId)
            {
                var removeIndex = _equalizerOperations.FindIndex(candidate => candidate.Id == removeId);
                if (removeIndex >= 0)
                {
                    // Removal takes an undo snapshot only when the entry still exists.
                    PushUndoState();
                    _equalizerOperations.RemoveAt(removeIndex);
                }
                _interactiveEqualizerOperationId = null;
                // The processor receives the full list again, not just the removal.
                _equalizerProcessor.ReplaceOperations(_equalizerOperations);
                _gpuAnalysisFeed.NotifyProcessingChanged();
                OnPropertyChanged(nameof(EqualizerOperations));
                OnPropertyChanged(nameof(EqualizerOperationCount));
                OnPropertyChanged(nameof(EqualizerSummaryText));
                ClearEqualizerCommand.RaiseCanExecuteChanged();
            }
            return;
        }
        if (_interactiveEqualizerOperationId is { } operationId)
        {
            var index = _equalizerOperations.FindIndex(candidate => candidate.Id == operationId);
            if (index >= 0)
                _equalizerOperations[index] = operation with { Id = operationId };
            else
                _interactiveEqualizerOperationId = null;
        }
        if (_interactiveEqualizerOperationId is null)
        {
            PushUndoState();
            _equalizerOperations.Add(operation);
            _interactiveEqualizerOperationId = operation.Id;
        }
        MasterPreviewEnabled = true;
        _equalizerProcessor.ReplaceOperations(_equalizerOperations);
        _equalizerProcessor.IsBypassed = !MasterPreviewEnabled || _equalizerUserBypassed;
        _gpuAnalysisFeed.NotifyProcessingChanged();
        OnPropertyChanged(nameof(EqualizerOperations));
        OnPropertyChanged(nameof(EqualizerOperationCount));
        OnPropertyChanged(nameof(EqualizerSummaryText));
        ClearEqualizerCommand.RaiseCanExecuteChanged();
        StatusText = "31-Band EQ live auf " + ChannelLabel(channelTarget) + " angewendet.";
    }
    /// <summary>
    /// Mirror of ClearAmplitudeOperations for EQ: one undo step, and the editor is reset and
    /// unbound.
    /// </summary>
    private void ClearEqualizerOperations()
    {
        if (_equalizerOperations.Count == 0)
            return;
        PushUndoState();
        _equalizerOperations.Clear();
        _equalizerProcessor.Clear();
        ResetInteractiveEqualizerEditor();
        RefreshProcessingState();
        StatusText = "EQ-Bearbeitung zurückgesetzt. Das Original blieb unverändert.";
    }
    private void ResetInteractiveEqualizerEditor()
    {
        _interactiveEqualizerOperationId = null;
        _interactiveEqualizerStartSeconds = double.NaN;
        _interactiveEqualizerEndSeconds = double.NaN;
        _interactiveEqualizerChannelTarget = AudioChannelTarget.Stereo;
        Equalizer?.Reset(false);
    }
    /// <summary>
    /// Binds the editor to an existing operation, so the next editor change updates it in place
    /// instead of adding one. RestoreEditState uses this for the newest EQ operation.
    /// </summary>
    private void LoadEqualizerOperationForEditing(EqualizerOperation operation)
    {
        Equalizer.Load(operation);
        _interactiveEqualizerOperationId = operation.Id;
        _interactiveEqualizerStartSeconds = operation.Start.TotalSeconds;
        _interactiveEqualizerEndSeconds = operation.End.TotalSeconds;
        _interactiveEqualizerChannelTarget = operation.ChannelTarget;
    }

    /// <summary>
    /// Multitrack copies clips inside its own view model. The editor copies the selected audio into
    /// the Ixtalin clipboard and leaves the clipboard unchanged if reading fails.
    /// </summary>
    private async Task CopySelectionAsync()
    {
        if (IsMultitrackWorkspace)
        {
            Multitrack.CopySelected();
            StatusText = Multitrack.StatusText;
            RefreshEditCommands();
            return;
        }

        var clip = await ReadSelectionIntoClipboardAsync();
        if (clip is null)
            return;
        _audioClipboard = clip;
        RefreshEditCommands();
        StatusText = ChannelLabel(clip.SourceTarget) + " · " + FormatDuration(clip.Duration)
            + " in die Ixtalin-Zwischenablage kopiert.";
    }

    /// <summary>
    /// Editor cut is non-destructive. The selection is copied first, then a mute operation is added
    /// for the same range and channel, so the timeline keeps its length. If reading the audio
    /// fails, nothing is muted and no undo step is pushed.
    /// </summary>
    private async Task CutSelectionAsync()
    {
        if (IsMultitrackWorkspace)
        {
            Multitrack.CutSelected();
            StatusText = Multitrack.StatusText;
            RefreshEditCommands();
            return;
        }

        var clip = await ReadSelectionIntoClipboardAsync();
        if (clip is null)
            return;
        _audioClipboard = clip;
        PushUndoState();
        _audioEditOperations.Add(AudioEditOperation.Mute(
            TimeSpan.FromSeconds(WaveformSelectionStartSeconds), TimeSpan.FromSeconds(WaveformSelectionEndSeconds),
            WaveformSelectionChannel));
        MasterPreviewEnabled = true;
        RefreshProcessingState();
        StatusText = ChannelLabel(WaveformSelectionChannel)
            + " nicht-destruktiv ausgeschnitten. Die Zeitachse bleibt unverändert.";
    }

    /// <summary>
    /// Reads from the file loaded in the player (the media cache's prepared file) with the
    /// selection bounds and channel; no edit list is passed. Errors become a status message and a
    /// null result.
    /// </summary>
    private async Task<AudioClipboardClip?> ReadSelectionIntoClipboardAsync()
    {
        if (!HasSelection || CurrentFile is null)
            return null;
        try
        {
            return await _audioSelectionReader.ReadAsync(_playback.LoadedFile ?? CurrentFile.FilePath,
                TimeSpan.FromSeconds(WaveformSelectionStartSeconds),
                TimeSpan.FromSeconds(WaveformSelectionEndSeconds), WaveformSelectionChannel);
        }
        catch (Exception ex)
        {
            StatusText = "Zwischenablage-Fehler: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Editor paste overwrites rather than inserts. It starts at the selection start, or at the
    /// playhead without a selection, clamped to the file, and targets the selected channel or the
    /// clip's own channel. The pasted range becomes the new selection, cut at the file end: a 4 s
    /// clip pasted at 8 s into a 10 s file selects 8–10 s.
    /// </summary>
    private void PasteClipboard()
    {
        if (IsMultitrackWorkspace)
        {
            Multitrack.PasteAtPlayhead();
            StatusText = Multitrack.StatusText;
            RefreshEditCommands();
            return;
        }

        if (_audioClipboard is null || !_playback.IsLoaded)
            return;
        var start = TimeSpan.FromSeconds(Math.Clamp(HasSelection ? WaveformSelectionStartSeconds : WaveformPositionSeconds, 0, _playback.Duration.TotalSeconds));
        var channel = HasSelection ? WaveformSelectionChannel : _audioClipboard.SourceTarget;
        PushUndoState();
        var paste = AudioEditOperation.Paste(start, _audioClipboard, channel);
        _audioEditOperations.Add(paste);
        MasterPreviewEnabled = true;
        RefreshProcessingState();
        var end = Math.Min(_playback.Duration.TotalSeconds, paste.End.TotalSeconds);
        WaveformSelectionChannel = channel;
        WaveformSelectionStartSeconds = start.TotalSeconds;
        WaveformSelectionEndSeconds = end;
        StatusText = ChannelLabel(channel) + " ab " + FormatDuration(start) + " eingefügt (überschreibend, Zeitachse unverändert).";
    }

    /// <summary>
    /// Undo/redo for both workspaces; nothing happens while a job runs or while busy. The current
    /// state is captured before restoring and committed as the opposite step only after the restore
    /// succeeds. If restoring fails, the captured state is restored instead, and if that fails too,
    /// both errors are combined.
    /// </summary>
    private async Task NavigateHistoryAsync(bool redo)
    {
        if (!ProductionIdle)
            return;
        if (IsMultitrackWorkspace)
        {
            if (redo) Multitrack.Redo();
            else Multitrack.Undo();
            StatusText = Multitrack.StatusText;
            RefreshEditCommands();
            return;
        }
        if (redo ? !_editHistory.CanRedo : !_editHistory.CanUndo)
            return;
        var current = CaptureEditState();
        var target = redo ? _editHistory.RedoState : _editHistory.UndoState;
        IsBusy = true;
        try
        {
            await RestoreDocumentAsync(target);
            if (redo) _editHistory.CommitRedo(current);
            else _editHistory.CommitUndo(current);
            // A restored state no longer matches the stored render comparison, so comparing is
            // disabled.
            _renderComparison = null;
            StatusText = redo ? "Wiederholt." : "Rückgängig.";
        }
        catch (Exception ex)
        {
            try { await RestoreDocumentAsync(current); }
            catch (Exception restoreException) { ex = new AggregateException(
                "Historie konnte nicht wiederhergestellt werden.", ex, restoreException); }
            PresentProductionError(ex, writeJobLog: false);
        }
        finally
        {
            IsBusy = false;
            RefreshEditCommands();
        }
    }

    /// <summary>
    /// A snapshot may belong to another file, for example the state before a master render. That
    /// file is reloaded first, keeping history and throwing on failure. Loading clears all edit
    /// lists, which RestoreEditState then refills.
    /// </summary>
    private async Task RestoreDocumentAsync(EditHistorySnapshot snapshot)
    {
        if (snapshot.FilePath is not null
            && !string.Equals(CurrentFile?.FilePath, snapshot.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            await LoadAudioFileAsync(snapshot.FilePath, false, true);
        }
        RestoreEditState(snapshot);
    }

    /// <summary>
    /// Called before each mutation, so the pushed snapshot is the state an undo returns to.
    /// </summary>
    private void PushUndoState()
    {
        _editHistory.Push(CaptureEditState());
        RefreshEditCommands();
    }

    /// <summary>
    /// The lists are copied into arrays, so later edits to the live lists do not change stored
    /// history.
    /// </summary>
    private EditHistorySnapshot CaptureEditState()
        => new(CurrentFile?.FilePath, [.. _audioEditOperations], [.. _amplitudeOperations],
            [.. _equalizerOperations], EqualizerBypassed, MasterPreviewEnabled,
            WaveformSelectionStartSeconds, WaveformSelectionEndSeconds, WaveformSelectionChannel);

    /// <summary>
    /// Restores the lists first, then unbinds both live editors and rebinds the EQ editor to the
    /// newest EQ operation. Bypass, A/B and selection are then set through their setters so
    /// processors and bindings update. The final RefreshProcessingState pushes the restored lists
    /// to the processors.
    /// </summary>
    private void RestoreEditState(EditHistorySnapshot snapshot)
    {
        _audioEditOperations.Clear();
        _audioEditOperations.AddRange(snapshot.AudioEdits);
        _amplitudeOperations.Clear();
        _amplitudeOperations.AddRange(snapshot.AmplitudeOperations);
        _equalizerOperations.Clear();
        _equalizerOperations.AddRange(snapshot.EqualizerOperations);
        ResetInteractiveGainEditor();
        ResetInteractiveEqualizerEditor();
        if (_equalizerOperations.Count > 0)
            LoadEqualizerOperationForEditing(_equalizerOperations[^1]);
        EqualizerBypassed = snapshot.EqualizerBypassed;
        MasterPreviewEnabled = snapshot.MasterPreviewEnabled;
        WaveformSelectionChannel = snapshot.SelectionChannel;
        WaveformSelectionStartSeconds = snapshot.SelectionStart;
        WaveformSelectionEndSeconds = snapshot.SelectionEnd;
        RefreshProcessingState();
        RefreshEditCommands();
    }

    /// <summary>
    /// Multitrack uses its own clip selection. The editor needs loaded audio, a selection of at
    /// least 5 ms and a file path to read from.
    /// </summary>
    private bool CanCopy()
        => !IsBusy && (IsMultitrackWorkspace
            ? Multitrack.HasSelection
            : _playback.IsLoaded && HasSelection && CurrentFile is not null);

    private bool CanCut() => CanCopy();

    private bool CanPaste()
        => !IsBusy && (IsMultitrackWorkspace ? Multitrack.CanPaste : _playback.IsLoaded && _audioClipboard is not null);

    private bool CanUndo()
        => !IsBusy && (IsMultitrackWorkspace ? Multitrack.CanUndo : _editHistory.CanUndo);

    private bool CanRedo()
        => !IsBusy && (IsMultitrackWorkspace ? Multitrack.CanRedo : _editHistory.CanRedo);

    private void RefreshEditCommands()
    {
        CopyCommand.RaiseCanExecuteChanged();
        CutCommand.RaiseCanExecuteChanged();
        PasteCommand.RaiseCanExecuteChanged();
        UndoCommand.RaiseCanExecuteChanged();
        RedoCommand.RaiseCanExecuteChanged();
    }

    private void ToggleAb()
    {
        MasterPreviewEnabled = !MasterPreviewEnabled;
        StatusText = MasterPreviewEnabled ? "A/B: bearbeitete Wiedergabe (MASTER)." : "A/B: unbearbeitetes Original.";
    }

    /// <summary>
    /// Resets the peak hold of the engine that matches the current workspace and reads the meters
    /// at once, instead of waiting for the next tick.
    /// </summary>
    private void ResetMasterPeak()
    {
        if (IsMultitrackWorkspace)
            _multitrackPlayback.ResetPeakHold();
        else
            _playback.ResetPeakHold();
        RefreshMasterMeter();
        StatusText = "Master Peak Hold und Clip-Zähler zurückgesetzt.";
    }

    /// <summary>
    /// Takes an undo snapshot, appends, pushes the list to the processor and switches to master
    /// preview so the result is audible. RefreshProcessingState then resyncs everything else.
    /// </summary>
    private void AddAmplitudeOperation(AmplitudeOperation operation)
    {
        PushUndoState();
        _amplitudeOperations.Add(operation);
        _amplitudeProcessor.ReplaceOperations(_amplitudeOperations);
        MasterPreviewEnabled = true;
        RefreshProcessingState();
    }

    /// <summary>
    /// Whole file when nothing is selected.
    /// </summary>
    private (TimeSpan Start, TimeSpan End) GetAmplitudeTargetRange()
        => HasSelection
            ? (TimeSpan.FromSeconds(WaveformSelectionStartSeconds), TimeSpan.FromSeconds(WaveformSelectionEndSeconds))
            : (TimeSpan.Zero, _playback.Duration);

    /// <summary>
    /// Estimates the peak from the waveform's min/max buckets, with existing gain and fades applied
    /// per bucket. The range maps to bucket indices: with 1000 buckets over 10 s, 2.0–3.0 s covers
    /// buckets 200..299. At least one bucket is always read, and the result is capped at 8 (about
    /// +18 dBFS).
    /// </summary>
    private double FindWaveformPeak(TimeSpan start, TimeSpan end, AudioChannelTarget channelTarget)
    {
        // Prefers the master preview so cut and paste edits count, then falls back to the original
        // and then to the displayed data.
        var source = _masterWaveformData ?? _originalWaveformData ?? WaveformData;
        if (source is null || source.Count == 0 || source.Duration <= TimeSpan.Zero)
        {
            return 0;
        }

        var duration = source.Duration.TotalSeconds;
        var startSeconds = Math.Clamp(start.TotalSeconds, 0, duration);
        var endSeconds = Math.Clamp(end.TotalSeconds, startSeconds, duration);
        var startIndex = Math.Clamp((int)Math.Floor(startSeconds / duration * source.Count), 0, source.Count - 1);
        var endIndex = Math.Clamp((int)Math.Ceiling(endSeconds / duration * source.Count), startIndex + 1, source.Count);
        double peak = 0;

        for (var index = startIndex; index < endIndex; index++)
        {
            // Bucket time divides by Count - 1, so index 200 of 1000 over 10 s maps to about 2.002
            // s; a single bucket maps to 0 s.
            var seconds = source.Count <= 1 ? 0 : (double)index / (source.Count - 1) * duration;
            // Stereo reads both channels; Left or Right reads only one, each with its own
            // per-channel multiplier.
            if (channelTarget == AudioChannelTarget.Stereo || channelTarget == AudioChannelTarget.Left)
            {
                var leftMultiplier = AmplitudeMath.GetMultiplierAt(seconds, _amplitudeOperations, AudioChannelTarget.Left);
                peak = Math.Max(peak, Math.Abs(source.LeftMinimums[index]) * leftMultiplier);
                peak = Math.Max(peak, Math.Abs(source.LeftMaximums[index]) * leftMultiplier);
            }

            if (channelTarget == AudioChannelTarget.Stereo || channelTarget == AudioChannelTarget.Right)
            {
                var rightMultiplier = AmplitudeMath.GetMultiplierAt(seconds, _amplitudeOperations, AudioChannelTarget.Right);
                peak = Math.Max(peak, Math.Abs(source.RightMinimums[index]) * rightMultiplier);
                peak = Math.Max(peak, Math.Abs(source.RightMaximums[index]) * rightMultiplier);
            }
        }

        return Math.Clamp(peak, 0, 8);
    }

    /// <summary>
    /// The one sync point between the edit lists and everything that uses them: processors, GPU
    /// feed, waveform preview, summaries and command states. Call it after any change to the lists
    /// or to the A/B state.
    /// </summary>
    private void RefreshProcessingState()
    {
        _audioEditProcessor.ReplaceOperations(_audioEditOperations);
        _amplitudeProcessor.ReplaceOperations(_amplitudeOperations);
        _equalizerProcessor.ReplaceOperations(_equalizerOperations);
        _equalizerProcessor.IsBypassed = !MasterPreviewEnabled || _equalizerUserBypassed;
        _gpuAnalysisFeed.NotifyProcessingChanged();
        RebuildMasterWaveform();
        RefreshDisplayedWaveform();
        OnPropertyChanged(nameof(AmplitudeOperations));
        OnPropertyChanged(nameof(AmplitudeSummaryText));
        OnPropertyChanged(nameof(AmplitudeOperationCount));
        OnPropertyChanged(nameof(AmplitudeTargetText));
        OnPropertyChanged(nameof(EqualizerOperations));
        OnPropertyChanged(nameof(EqualizerOperationCount));
        OnPropertyChanged(nameof(EqualizerSummaryText));
        OnPropertyChanged(nameof(EqualizerTargetText));
        ClearAmplitudeCommand.RaiseCanExecuteChanged();
        ClearEqualizerCommand.RaiseCanExecuteChanged();
        NormalizeCommand.RaiseCanExecuteChanged();
        FadeInCommand.RaiseCanExecuteChanged();
        FadeOutCommand.RaiseCanExecuteChanged();
        ToggleAbCommand.RaiseCanExecuteChanged();
        ResetMasterPeakCommand.RaiseCanExecuteChanged();
        RefreshEditCommands();

    }

    /// <summary>
    /// Only the cut/paste list affects the preview waveform. With no such operations, the original
    /// instance is reused rather than building a copy.
    /// </summary>
    private void RebuildMasterWaveform()
    {
        if (_originalWaveformData is null)
        {
            _masterWaveformData = null;
            return;
        }

        _masterWaveformData = _audioEditOperations.Count == 0
            ? _originalWaveformData
            : _waveformEditPreviewService.Build(_originalWaveformData, _audioEditOperations);
    }

    /// <summary>
    /// The A/B switch decides which waveform is shown; nothing is shown until original peaks exist.
    /// </summary>
    private void RefreshDisplayedWaveform()
    {
        if (_originalWaveformData is null)
        {
            return;
        }

        WaveformData = MasterPreviewEnabled
            ? _masterWaveformData ?? _originalWaveformData
            : _originalWaveformData;
    }

    private static string DescribeAmplitudeOperation(AmplitudeOperation operation)
    {
        var range = FormatDuration(operation.Start) + "–" + FormatDuration(operation.End);
        return $"{operation.DisplayName} {ChannelLabel(operation.ChannelTarget)} [{range}]";
    }


    /// <summary>
    /// Plain play always ends selection playback. In Multitrack the session is loaded first if
    /// needed. Engine errors end up in the status line.
    /// </summary>
    private void Play()
    {
        try
        {
            _selectionPlaybackActive = false;
            if (IsMultitrackWorkspace)
            {
                if (!_multitrackPlayback.IsLoaded)
                    ReloadMultitrackPlayback(true);
                _multitrackPlayback.Play();
                StatusText = "Mehrspur-Wiedergabe.";
            }
            else
            {
                _playback.Play();
                StatusText = "Wiedergabe.";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Playback-Fehler: " + ex.Message;
        }
    }
    /// <summary>
    /// Toggles based on the engine of the current workspace.
    /// </summary>
    private void PlayPause()
    {
        if (IsMultitrackWorkspace ? _multitrackPlayback.IsPlaying : _playback.IsPlaying)
            Pause();
        else
            Play();
    }

    private void Pause()
    {
        if (IsMultitrackWorkspace) _multitrackPlayback.Pause();
        else _playback.Pause();
        StatusText = "Pause.";
    }

    /// <summary>
    /// Stop also ends auto-follow and selection playback. In Multitrack the timeline playhead is
    /// explicitly reset to 0.
    /// </summary>
    private void Stop()
    {
        _selectionPlaybackActive = false;
        SetWaveformAutoFollowActive(false);
        if (IsMultitrackWorkspace)
        {
            _multitrackPlayback.Stop();
            Multitrack.UpdatePlaybackPosition(0);
        }
        else _playback.Stop();
        RefreshPosition();
        StatusText = "Gestoppt.";
    }

    /// <summary>
    /// Seeks to the region start and plays. RefreshPosition then watches for the region end and
    /// loops or stops there, depending on LoopSelectionEnabled.
    /// </summary>
    private void PlaySelection()
    {
        if (!HasSelection || !_playback.IsLoaded)
        {
            return;
        }

        _selectionPlaybackActive = true;
        _playback.Seek(TimeSpan.FromSeconds(WaveformSelectionStartSeconds));
        _playback.Play();
        _selectionPlaybackClock.Restart();
        StatusText = LoopSelectionEnabled
            ? "Region wird als Loop wiedergegeben."
            : "Wiedergabe ab Regionsanfang.";
        RefreshPosition();
    }

    /// <summary>
    /// Zeroing both ends makes HasSelection false, which also unbinds the gain slider through
    /// RefreshSelectionState.
    /// </summary>
    private void ClearSelection()
    {
        _selectionPlaybackActive = false;
        WaveformSelectionStartSeconds = 0;
        WaveformSelectionEndSeconds = 0;
        LoopSelectionEnabled = false;
        StatusText = "Region aufgehoben.";
    }

    private void ResetWaveformZoom()
    {
        SetWaveformAutoFollowActive(false);
        WaveformZoom = 1;
        WaveformViewStartSeconds = 0;
        StatusText = "Waveform-Zoom zurückgesetzt.";
    }

    /// <summary>
    /// Full reset for a new document. The position is set under the playback guard so it does not
    /// seek the engine.
    /// </summary>
    private void ResetWaveformState()
    {
        SetWaveformAutoFollowActive(false);
        WaveformZoom = 1;
        WaveformViewStartSeconds = 0;
        WaveformSelectionStartSeconds = 0;
        WaveformSelectionEndSeconds = 0;
        WaveformSelectionChannel = AudioChannelTarget.Stereo;
        LoopSelectionEnabled = false;
        _refreshingPositionFromPlayback = true;
        try { WaveformPositionSeconds = 0; }
        finally { _refreshingPositionFromPlayback = false; }
    }

    /// <summary>
    /// Looks up the external tools again on each call and lists each one as present or missing.
    /// </summary>
    private void RefreshToolStatus()
    {
        var paths = _toolLocator.Locate();
        ToolsComplete = paths.IsComplete;
        var values = new[]
        {
            "FFmpeg: " + (paths.HasFfmpeg ? "OK" : "fehlt"),
            "FFprobe: " + (paths.HasFfprobe ? "OK" : "fehlt"),
            "FFplay: " + (paths.HasFfplay ? "OK" : "fehlt"),
            "Lizenz: " + (paths.HasLicense ? "OK" : "fehlt")
        };

        ToolsStatusText = string.Join(" · ", values);
    }

    /// <summary>
    /// Runs every 16 ms. In Multitrack it forwards the engine position to the timeline and shows
    /// new effect warnings. In the editor it handles the selection end, mirrors the position into
    /// the waveform without seeking and advances auto-follow. Meters are refreshed in both cases.
    /// </summary>
    private void RefreshPosition()
    {
        if (IsMultitrackWorkspace)
        {
            var warning = _multitrackPlayback.EffectWarning;
            if (warning is not null && warning != _lastEffectWarning)
                StatusText = warning;
            _lastEffectWarning = warning;
            if (_multitrackPlayback.IsLoaded)
            {
                var position = _multitrackPlayback.Position;
                Multitrack.UpdatePlaybackPosition(position.TotalSeconds);
                CurrentTimeText = FormatDuration(position);
                DurationText = FormatDuration(_multitrackPlayback.Duration);
            }
            else
            {
                // Before the session is loaded, the duration comes from the arrangement content
                // instead of the engine.
                CurrentTimeText = "00:00.000";
                DurationText = FormatDuration(TimeSpan.FromSeconds(Multitrack.SessionContentDurationSeconds));
            }
            OnPropertyChanged(nameof(PlaybackIsPlaying));
            RefreshMasterMeter();
            return;
        }
        // The region end is detected 20 ms early, slightly more than one 16 ms tick, so it is not
        // missed between ticks. Looping jumps back to the start when the reader reaches the end,
        // and the queued tail still plays; otherwise playback pauses at the end once the region's
        // length has been heard, and selection playback ends.
        if (_playback.IsLoaded
            && _selectionPlaybackActive
            && HasSelection
            && _playback.IsPlaying
            && (LoopSelectionEnabled
                ? _playback.Position.TotalSeconds
                : WaveformSelectionStartSeconds + _selectionPlaybackClock.Elapsed.TotalSeconds) >= WaveformSelectionEndSeconds - 0.02)
        {
            if (LoopSelectionEnabled)
            {
                _playback.Seek(TimeSpan.FromSeconds(WaveformSelectionStartSeconds));
                _selectionPlaybackClock.Restart();
            }
            else
            {
                _playback.Pause();
                _playback.Seek(TimeSpan.FromSeconds(WaveformSelectionEndSeconds));
                _selectionPlaybackActive = false;
                StatusText = "Region vollständig abgespielt.";
            }
        }

        CurrentTimeText = FormatDuration(_playback.Position);
        DurationText = FormatDuration(_playback.Duration);
        var positionSeconds = _playback.Position.TotalSeconds;
        _refreshingPositionFromPlayback = true;
        try
        {
            WaveformPositionSeconds = positionSeconds;
        }
        finally
        {
            _refreshingPositionFromPlayback = false;
        }

        UpdateWaveformAutoFollow(positionSeconds);
        OnPropertyChanged(nameof(PlaybackIsPlaying));
        RefreshMasterMeter();
    }

    /// <summary>
    /// Keeps the playhead centred once it has reached the middle of the view. At 120 s and zoom 4,
    /// 30 s are visible and view starts range over 0..90. From a 0–30 s view, following begins at
    /// 15 s and the view start is then position minus 15, so at 110 s it is clamped to 90.
    /// </summary>
    private void UpdateWaveformAutoFollow(double positionSeconds)
    {
        var duration = _playback.Duration.TotalSeconds;
        if (duration <= 0 || WaveformZoom <= 1.0001)
        {
            SetWaveformAutoFollowActive(false);
            return;
        }

        // While paused, an active follow stays on but the view does not move.
        if (!_playback.IsPlaying)
        {
            return;
        }

        var visibleDuration = Math.Max(0.001, duration / WaveformZoom);
        var maxStart = Math.Max(0, duration - visibleDuration);
        var viewStart = Math.Clamp(WaveformViewStartSeconds, 0, maxStart);
        var viewEnd = viewStart + visibleDuration;
        var viewCenter = viewStart + (visibleDuration * 0.5);

        // Engage only when playback actually reaches the horizontal center. Crossing
        // the middle while manually scrolling does not change the mode.
        if (!_waveformAutoFollowActive
            && positionSeconds >= viewCenter - 0.002
            && positionSeconds <= viewEnd + 0.002)
        {
            SetWaveformAutoFollowActive(true);
        }

        if (!_waveformAutoFollowActive)
        {
            return;
        }

        var followedStart = Math.Clamp(positionSeconds - (visibleDuration * 0.5), 0, maxStart);
        // Flagged so the setter treats this as a follow step and keeps following on.
        _updatingWaveformAutoFollow = true;
        try
        {
            WaveformViewStartSeconds = followedStart;
        }
        finally
        {
            _updatingWaveformAutoFollow = false;
        }
    }

    private void SetWaveformAutoFollowActive(bool value)
    {
        if (_waveformAutoFollowActive == value)
        {
            return;
        }

        _waveformAutoFollowActive = value;
        OnPropertyChanged(nameof(WaveformAutoFollowActive));
    }

    /// <summary>
    /// Refreshes everything that depends on the selection. Losing the selection also turns off
    /// looping and unbinds the gain slider, so the next selection starts a new operation.
    /// </summary>
    private void RefreshSelectionState()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(AmplitudeTargetText));
        OnPropertyChanged(nameof(EqualizerTargetText));
        PlaySelectionCommand.RaiseCanExecuteChanged();
        ClearSelectionCommand.RaiseCanExecuteChanged();
        CopyCommand.RaiseCanExecuteChanged();
        CutCommand.RaiseCanExecuteChanged();
        PasteCommand.RaiseCanExecuteChanged();
        if (!HasSelection)
        {
            if (LoopSelectionEnabled)
                LoopSelectionEnabled = false;
            ResetInteractiveGainEditor();
        }
    }

    /// <summary>
    /// Multitrack transport is usable with a loaded session or with any content longer than 1 ms,
    /// since Play loads on demand.
    /// </summary>
    private bool CanUseTransport()
        => !IsBusy && (IsMultitrackWorkspace
            ? _multitrackPlayback.IsLoaded || Multitrack.SessionContentDurationSeconds > 0.001
            : _playback.IsLoaded);

    /// <summary>
    /// A reload is scheduled only when some track has an active, non-bypassed effect.
    /// </summary>
    internal void RefreshTrackEffectCatalog()
    {
        if (Multitrack.Tracks.Any(track => track.Model.Effects.Any(effect => !effect.Bypassed)))
            ScheduleMultitrackPlaybackReload();
    }

    /// <summary>
    /// Restarting the timer pushes the reload another 80 ms into the future.
    /// </summary>
    private void ScheduleMultitrackPlaybackReload()
    {
        _multitrackReloadTimer.Stop();
        _multitrackReloadTimer.Start();
        RefreshTransportCommands();
    }
    /// <summary>
    /// Rebuilds the session plan and loads it with the current volume and clip setting. If the
    /// engine was not loaded before, the saved playhead is applied by an explicit seek, but only
    /// when it is past 1 ms.
    /// </summary>
    private void ReloadMultitrackPlayback(bool preservePosition)
    {
        var requestedDuration = TimeSpan.FromSeconds(Multitrack.SessionContentDurationSeconds);
        var wasLoaded = _multitrackPlayback.IsLoaded;
        var position = Multitrack.PlayheadSeconds;
        _multitrackPlayback.Volume = (float)Math.Clamp(Volume / 100, 0, 1);
        _multitrackPlayback.OutputClipEnabled = OutputClipEnabled;
        _multitrackPlayback.LoadSession(Multitrack.BuildPlaybackPlan(), requestedDuration, preservePosition);
        if (preservePosition && !wasLoaded && _multitrackPlayback.IsLoaded && position > 0.001)
            _multitrackPlayback.Seek(TimeSpan.FromSeconds(position));
        RefreshTransportCommands();
    }

    private void RefreshTransportCommands()
    {
        PlayCommand.RaiseCanExecuteChanged();
        PlayPauseCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        PlaySelectionCommand.RaiseCanExecuteChanged();
        NormalizeCommand.RaiseCanExecuteChanged();
        FadeInCommand.RaiseCanExecuteChanged();
        FadeOutCommand.RaiseCanExecuteChanged();
        ToggleAbCommand.RaiseCanExecuteChanged();
        ResetMasterPeakCommand.RaiseCanExecuteChanged();
        RefreshEditCommands();
    }

    /// <summary>
    /// Copies level data from the engine of the active workspace. Each group raises notifications
    /// only when it moved by 0.05 dB or more, so the 60 Hz poll does not re-render the meters while
    /// levels are steady.
    /// </summary>
    private void RefreshMasterMeter()
    {
        var usingMultitrack = IsMultitrackWorkspace;
        var peak = usingMultitrack ? _multitrackPlayback.CurrentEstimatedTruePeakDbfs : _playback.CurrentEstimatedTruePeakDbfs;
        var peakHold = usingMultitrack ? _multitrackPlayback.PeakHoldDbfs : _playback.PeakHoldDbfs;
        var left = usingMultitrack ? _multitrackPlayback.CurrentLeftEstimatedTruePeakDbfs : _playback.CurrentLeftEstimatedTruePeakDbfs;
        var right = usingMultitrack ? _multitrackPlayback.CurrentRightEstimatedTruePeakDbfs : _playback.CurrentRightEstimatedTruePeakDbfs;
        var leftHold = usingMultitrack ? _multitrackPlayback.LeftPeakHoldDbfs : _playback.LeftPeakHoldDbfs;
        var rightHold = usingMultitrack ? _multitrackPlayback.RightPeakHoldDbfs : _playback.RightPeakHoldDbfs;
        var isClipping = usingMultitrack ? _multitrackPlayback.IsClipping : _playback.IsClipping;
        var clippedSamples = usingMultitrack ? _multitrackPlayback.ClippedSampleCount : _playback.ClippedSampleCount;

        if (!SameDb(_masterPeakDbfs, peak))
        {
            _masterPeakDbfs = peak;
            OnPropertyChanged(nameof(MasterPeakDbfs));
            OnPropertyChanged(nameof(MasterPeakMeterValue));
            OnPropertyChanged(nameof(MasterPeakText));
        }

        if (!SameDb(_masterLeftPeakDbfs, left))
        {
            _masterLeftPeakDbfs = left;
            OnPropertyChanged(nameof(MasterLeftPeakDbfs));
            OnPropertyChanged(nameof(MasterLeftPeakMeterValue));
            OnPropertyChanged(nameof(MasterLeftPeakText));
        }

        if (!SameDb(_masterRightPeakDbfs, right))
        {
            _masterRightPeakDbfs = right;
            OnPropertyChanged(nameof(MasterRightPeakDbfs));
            OnPropertyChanged(nameof(MasterRightPeakMeterValue));
            OnPropertyChanged(nameof(MasterRightPeakText));
        }

        if (!SameDb(_masterPeakHoldDbfs, peakHold))
        {
            _masterPeakHoldDbfs = peakHold;
            OnPropertyChanged(nameof(MasterPeakHoldDbfs));
            OnPropertyChanged(nameof(MasterPeakHoldText));
        }

        // Left and right hold are updated together because they share one text.
        if (!SameDb(_masterLeftPeakHoldDbfs, leftHold) || !SameDb(_masterRightPeakHoldDbfs, rightHold))
        {
            _masterLeftPeakHoldDbfs = leftHold;
            _masterRightPeakHoldDbfs = rightHold;
            OnPropertyChanged(nameof(MasterLeftPeakHoldDbfs));
            OnPropertyChanged(nameof(MasterRightPeakHoldDbfs));
            OnPropertyChanged(nameof(MasterStereoHoldText));
        }

        if (_masterClipping != isClipping)
        {
            _masterClipping = isClipping;
            OnPropertyChanged(nameof(MasterClipping));
            OnPropertyChanged(nameof(MasterClipText));
        }

        if (_masterClippedSampleCount != clippedSamples)
        {
            _masterClippedSampleCount = clippedSamples;
            OnPropertyChanged(nameof(MasterClippedSampleCount));
            OnPropertyChanged(nameof(MasterClipText));
        }
    }

    private static string ChannelLabel(AudioChannelTarget target)
        => target switch
        {
            AudioChannelTarget.Left => "L",
            AudioChannelTarget.Right => "R",
            _ => "Stereo"
        };

    /// <summary>
    /// Two silent (negative-infinity) values, or two NaN values, count as equal; a subtraction
    /// would give NaN for both. Otherwise values less than 0.05 dB apart are equal, for example
    /// -3.02 and -3.06.
    /// </summary>
    private static bool SameDb(double a, double b)
    {
        if (double.IsNegativeInfinity(a) && double.IsNegativeInfinity(b)) return true;
        if (double.IsNaN(a) && double.IsNaN(b)) return true;
        return Math.Abs(a - b) < 0.05;
    }

    /// <summary>
    /// Maps -60 dBFS to 0 and +12 dBFS to 100 linearly: -6 dBFS gives 75 and 0 dBFS about 83.3.
    /// Values outside are clamped, and silence or NaN give 0.
    /// </summary>
    private static double DbToMeterValue(double db)
    {
        if (double.IsNegativeInfinity(db) || double.IsNaN(db)) return 0;
        return Math.Clamp((db + 60.0) / 72.0 * 100.0, 0, 100);
    }

    /// <summary>
    /// The sign is always shown for non-zero values, for example -0.3; silence shows minus
    /// infinity.
    /// </summary>
    private static string FormatPeak(double db)
    {
        if (double.IsNegativeInfinity(db) || double.IsNaN(db)) return "−∞ dBTP≈";
        return $"{db:+0.0;-0.0;0.0} dBTP≈";
    }

    /// <summary>
    /// Theme load failures are reported only in the status line.
    /// </summary>
    private void ApplyTheme(string themeKey, string displayName)
    {
        try
        {
            _themeService.ApplyTheme(themeKey);
            StatusText = "Farbstyle: " + displayName;
        }
        catch (Exception ex)
        {
            StatusText = "Farbstyle konnte nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Under an hour shows minutes only, so 75.5 s becomes "01:15.500". From one hour on, hours are
    /// added: 3725.5 s becomes "01:02:05.500".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
        => value.TotalHours >= 1
            ? value.ToString(@"hh\:mm\:ss\.fff")
            : value.ToString(@"mm\:ss\.fff");

    public bool StemBacking { get => _stemBacking; set => SetProperty(ref _stemBacking, value); }
    public bool StemCrowd { get => _stemCrowd; set => SetProperty(ref _stemCrowd, value); }
    /// <summary>
    /// Job directory of the current or last job; PresentProductionError writes Error.txt there.
    /// </summary>
    private string _lastResultDirectory = "";

    public AsyncRelayCommand MasterAiCommand { get; private set; } = null!;
    public AsyncRelayCommand ManualMasterCommand { get; private set; } = null!;
    public AsyncRelayCommand MixAiCommand { get; private set; } = null!;
    public AsyncRelayCommand StemAiCommand { get; private set; } = null!;
    public AsyncRelayCommand RepairAiCommand { get; private set; } = null!;
    public AsyncRelayCommand ManualRepairCommand { get; private set; } = null!;
    public AsyncRelayCommand AnalyzeFileCommand { get; private set; } = null!;
    public string JobTitle { get => _jobTitle; private set => SetProperty(ref _jobTitle, value); }
    public bool JobIndeterminate { get => _jobIndeterminate; private set => SetProperty(ref _jobIndeterminate, value); }
    public bool SystemPanelVisible { get => _systemPanelVisible; private set => SetProperty(ref _systemPanelVisible, value); }
    /// <summary>
    /// ProductionIdle needs both no busy state, which includes file loading, and no running job.
    /// </summary>
    public bool IsProductionRunning => _productionCancellation is not null;
    public bool ProductionIdle => !IsBusy && _productionCancellation is null;
    public double JobProgress { get => _jobProgress; private set => SetProperty(ref _jobProgress, value); }
    public string JobMessage { get => _jobMessage; private set => SetProperty(ref _jobMessage, value); }
    public string ProductionReport { get => _productionReport; private set => SetProperty(ref _productionReport, value); }

    /// <summary>
    /// The value is stored in the job client, not here, and the setter always notifies.
    /// </summary>
    public string PythonPath
    {
        get => _jobs.PythonExecutable;
        set { _jobs.PythonExecutable = value; OnPropertyChanged(); }
    }

    public string RenderCompareLabel => _showingBefore ? "Ergebnis laden" : "Vorher laden";

    public string MasterPreset { get => _masterPreset; set => SetProperty(ref _masterPreset, value); }
    public string MixPreset { get => _mixPreset; set => SetProperty(ref _mixPreset, value); }
    public string StemModel { get => _stemModel; set => SetProperty(ref _stemModel, value); }
    public string StemDevice { get => _stemDevice; set => SetProperty(ref _stemDevice, value); }
    /// <summary>
    /// Numeric options are clamped into their allowed ranges before being stored: a MasterTarget of
    /// -30 is stored as -24, and a CompressorRatio of 10 as 8.
    /// </summary>
    public double MasterTarget { get => _masterTarget; set => SetProperty(ref _masterTarget, Math.Clamp(value, -24, -8)); }
    public double MasterCeiling { get => _masterCeiling; set => SetProperty(ref _masterCeiling, Math.Clamp(value, -3, -0.1)); }
    public double CompressorThreshold { get => _compressorThreshold; set => SetProperty(ref _compressorThreshold, Math.Clamp(value, -40, -6)); }
    public double CompressorRatio { get => _compressorRatio; set => SetProperty(ref _compressorRatio, Math.Clamp(value, 1, 8)); }
    public double StereoWidth { get => _stereoWidth; set => SetProperty(ref _stereoWidth, Math.Clamp(value, 0, 1.5)); }
    /// <summary>
    /// Stored as 0..100 and sent to repair as a fraction, so 45 becomes 0.45.
    /// </summary>
    public double RepairStrength { get => _repairStrength; set => SetProperty(ref _repairStrength, Math.Clamp(value, 0, 100)); }
    public bool RepairClick { get => _repairClick; set => SetProperty(ref _repairClick, value); }
    public bool RepairDeclip { get => _repairDeclip; set => SetProperty(ref _repairDeclip, value); }
    public bool RepairHum { get => _repairHum; set => SetProperty(ref _repairHum, value); }
    public bool RepairNoise { get => _repairNoise; set => SetProperty(ref _repairNoise, value); }
    public bool RepairDc { get => _repairDc; set => SetProperty(ref _repairDc, value); }
    public string ExportFormat { get => _exportFormat; set => SetProperty(ref _exportFormat, value); }
    public int ExportSampleRate { get => _exportSampleRate; set => SetProperty(ref _exportSampleRate, value); }
    /// <summary>
    /// Optional plugin factory. When it is null, arrangement saves get no capture delegate and
    /// exports use the effect settings as stored.
    /// </summary>
    internal VstTrackEffectFactory? VstEffects { get; set; }
    public bool RepairEcho
    {
        get => _repairEcho;
        set => SetProperty(ref _repairEcho, value);
    }

    public bool RepairReverb
    {
        get => _repairReverb;
        set => SetProperty(ref _repairReverb, value);
    }

    /// <summary>
    /// Kept between 20 and 1000 and sent as echoDelayMs. The echo level, 0..75, is divided by 100
    /// into echoGain.
    /// </summary>
    public double RepairEchoDelay
    {
        get => _echoDelay;
        set => SetProperty(ref _echoDelay, Math.Clamp(value, 20, 1000));
    }

    public double RepairEchoLevel
    {
        get => _echoLevel;
        set => SetProperty(ref _echoLevel, Math.Clamp(value, 0, 75));
    }

    /// <summary>
    /// Reads the Python path persisted in python-path.txt under local app data and ignores it
    /// unless that executable exists. Then it creates the production, export, arrangement and
    /// dialog commands. The same settings file is rewritten whenever Python is chosen, installed or
    /// confirmed by a backend check.
    /// </summary>
    private void InitializeProduction()
    {
        var setting = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalin", "python-path.txt");
        if (File.Exists(setting))
        {
            var path = File.ReadAllText(setting).Trim();
            if (File.Exists(path)) PythonPath = path;
        }
        MasterAiCommand = new AsyncRelayCommand(() => ProcessEditorAsync("master", false), CanProcessEditor);
        ManualMasterCommand = new AsyncRelayCommand(() => ProcessEditorAsync("master", true), CanProcessEditor);
        RepairAiCommand = new AsyncRelayCommand(() => ProcessEditorAsync("repair", false), CanProcessEditor);
        ManualRepairCommand = new AsyncRelayCommand(() => ProcessEditorAsync("repair", true), CanProcessEditor);
        StemAiCommand = new AsyncRelayCommand(() => ProcessEditorAsync("stems", false), CanProcessEditor);
        AnalyzeFileCommand = new AsyncRelayCommand(() => ProcessEditorAsync("analyze", false), CanProcessEditor);
        // The plan is rebuilt on every can-execute check, so mixing is enabled only while the
        // session plan has at least one entry.
        MixAiCommand = new AsyncRelayCommand(ProcessMixAsync, () => ProductionIdle && Multitrack.BuildPlaybackPlan().Count > 0);
        // Save targets the session in Multitrack or when no editor file is loaded. The handler
        // below refreshes it on workspace changes because that choice depends on the workspace.
        SaveAudioCommand = new AsyncRelayCommand(() => ExportAsync(UseMultitrackForSave), () => CanExport(UseMultitrackForSave));
        InitializeArrangementCommands();
        ExportAudioCommand = new AsyncRelayCommand(() => ExportAsync(ExportMultitrack), () => CanExport(ExportMultitrack));
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SelectedWorkspace)) SaveAudioCommand.RaiseCanExecuteChanged();
        };
        // Forces the startup check even if it already ran, then shows the report.
        CheckBackendCommand = new AsyncRelayCommand(async () => { await CheckStartupAsync(true); ShowReportCommand.Execute(null); }, () => ProductionIdle);
        SetupVocalCommand = new AsyncRelayCommand(() => SetupSelectedBackendAsync("setup-vocal"), () => ProductionIdle);
        SetupCudaCommand = new AsyncRelayCommand(() => SetupSelectedBackendAsync("setup-cuda"), () => ProductionIdle);
        SetupStemsCommand = new AsyncRelayCommand(() => SetupSelectedBackendAsync("setup-stems"), () => ProductionIdle);
        AboutCommand = new RelayCommand(() => new AboutWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog());
        // Launches Setup_AI.cmd from the backend directory through the shell and, without waiting
        // for it, points PythonPath at a venv python.exe under local app data and saves that path.
        // A missing script is reported through the production error dialog without a log file.
        SetupBackendCommand = new RelayCommand(() =>
        {
            try
            {
                var script = Path.Combine(_jobs.BackendDirectory, "Setup_AI.cmd");
                if (!File.Exists(script))
                    throw new FileNotFoundException(
                        "Tools/AI/Setup_AI.cmd fehlt. Den AI-Studio-Patch vollständig kopieren.", script);
                Process.Start(new ProcessStartInfo(script) { UseShellExecute = true, WorkingDirectory = _jobs.BackendDirectory });
                PythonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Ixtalin", "AI", "venv", "Scripts", "python.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(setting)!);
                File.WriteAllText(setting, PythonPath);
                JobMessage = "Einrichtung geöffnet. Danach 'Backend prüfen' klicken. Stem AI benötigt die optionale Demucs-Installation.";
                StatusText = JobMessage;
            }
            catch (Exception ex) { PresentProductionError(ex, writeJobLog: false); }
        }, () => ProductionIdle);
        // Opens the repair options as a modal dialog bound to this view model, so the options edit
        // the Repair properties directly.
        OpenRepairCommand = new RelayCommand(() =>
        {
            var window = new Window { Title = "Repair AI · Funktionen auswählen", Width = 920, Height = 470 };
            window.Content = new RepairOptionsControl { DataContext = this };
            window.Owner = System.Windows.Application.Current.MainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }, () => ProductionIdle);
        VocalAiCommand = new RelayCommand(OpenVocalWindow, () => ProductionIdle);
        // Enabled whenever busy, so it also cancels a running file analysis, not only jobs.
        CancelProductionCommand = new RelayCommand(CancelAllJobs, () => IsBusy);
        CompareRenderCommand = new AsyncRelayCommand(CompareRenderAsync, () => ProductionIdle && _renderComparison is not null);
        // The chosen executable is applied and saved at once for the next start.
        ChoosePythonCommand = new RelayCommand(() =>
        {
            var dialog = new OpenFileDialog { Title = "Python des Stream-Splitters oder Ixtalin-Backends wählen", Filter = "Python|python.exe;py.exe|Programme|*.exe" };
            if (dialog.ShowDialog() != true) return;
            PythonPath = dialog.FileName;
            Directory.CreateDirectory(Path.GetDirectoryName(setting)!);
            File.WriteAllText(setting, PythonPath);
        }, () => ProductionIdle);
        // Creates the results folder if needed and opens it through the shell.
        OpenResultsCommand = new RelayCommand(() => { Directory.CreateDirectory(_jobs.ResultsRoot); Process.Start(new ProcessStartInfo(_jobs.ResultsRoot) { UseShellExecute = true }); });
        // Blocked under the same conditions as arrangement actions: a running job, a busy state,
        // or media still loading.
        CleanupResultsCommand = new RelayCommand(CleanupResults, () => ProductionIdle && !Multitrack.MediaPool.Any(m => m.IsLoading));
        ShowReportCommand = new RelayCommand(() =>
        {
            var report = new TextBox
            {
                Text = ProductionReport,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(16),
                FontSize = 14
            };
            var window = new Window { Title = "Ixtalin · Verarbeitungsbericht", Width = 760, Height = 560 };
            window.Content = report;
            window.Owner = System.Windows.Application.Current.MainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        });
        ToggleSystemPanelCommand = new RelayCommand(() => SystemPanelVisible = !SystemPanelVisible);
        Multitrack.SessionAudioChanged += (_, _) => RefreshProductionCommands();
    }

    private bool CanProcessEditor() => ProductionIdle && CurrentFile is not null;

    /// <summary>
    /// Raises can-execute for every production-related command. The null-conditional calls let it
    /// run even when some of the null!-initialized commands have not been created yet.
    /// </summary>
    private void RefreshProductionCommands()
    {
        OnPropertyChanged(nameof(ProductionIdle));
        OnPropertyChanged(nameof(IsProductionRunning));
        OnPropertyChanged(nameof(HasVocalResult));
        foreach (var command in new[] { MasterAiCommand, ManualMasterCommand, MixAiCommand, StemAiCommand,
            RepairAiCommand, ManualRepairCommand, AnalyzeFileCommand, SaveAudioCommand, SaveArrangementCommand,
            SaveArrangementAsCommand, OpenArrangementCommand, ExportMixCommand, ExportAudioCommand, CheckBackendCommand,
            SetupVocalCommand, SetupCudaCommand, SetupStemsCommand, CompareRenderCommand })
            command?.RaiseCanExecuteChanged();
        OpenRepairCommand?.RaiseCanExecuteChanged();
        VocalAiCommand?.RaiseCanExecuteChanged();
        CancelProductionCommand?.RaiseCanExecuteChanged();
        ChoosePythonCommand?.RaiseCanExecuteChanged();
        SetupBackendCommand?.RaiseCanExecuteChanged();
        OpenResultsCommand?.RaiseCanExecuteChanged();
        CleanupResultsCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Deletes entries in the results folder except files still in use: media the arrangement
    /// references, every file in the undo history, the loaded file, both sides of the render
    /// comparison and the vocal results. Per-entry failures are listed in the report; a thrown
    /// failure goes to the error dialog without a log file.
    /// </summary>
    private void CleanupResults()
    {
        if (!ProductionIdle || Multitrack.MediaPool.Any(m => m.IsLoading)) return;
        try
        {
            var protectedPaths = Multitrack.ReferencedFiles().Concat(_editHistory.States.Select(s => s.FilePath))
                .Concat([CurrentFile?.FilePath, _renderComparison?.Before, _renderComparison?.After,
                    _renderComparison?.Edits.FilePath, VocalCorrectedPath, VocalMixPath]);
            var report = ResultsCleanup.Run(_jobs.ResultsRoot, protectedPaths);
            ProductionReport = $"Results aufgeräumt: {report.Deleted} Einträge gelöscht, " +
                $"{report.Bytes / 1_048_576.0:0.0} MB freigegeben.\n{report.Retained} Einträge bleiben erhalten " +
                "(geladene Dateien, Medien-Pool, Verlauf oder Verknüpfungen)." +
                (report.Errors.Count == 0 ? "" : "\nNicht gelöscht:\n" + string.Join("\n", report.Errors));
            JobMessage = $"Results: {report.Bytes / 1_048_576.0:0.0} MB freigegeben · {report.Retained} Einträge behalten.";
            StatusText = JobMessage;
        }
        catch (Exception ex) { PresentProductionError(ex, writeJobLog: false); }
    }

    /// <summary>
    /// Looks up FFmpeg on every access and throws when it is missing, so a job fails with a clear
    /// message inside RunProductionAsync.
    /// </summary>
    private string Ffmpeg => _toolLocator.Locate().FfmpegPath ?? throw new FileNotFoundException("Tools/ffmpeg.exe fehlt.");

    /// <summary>
    /// Runs a backend setup operation. The extended flag is set for the 12-track model or when
    /// backing or crowd separation is on. The title contains "Backend", which makes
    /// RunProductionAsync use indeterminate progress and backend wording. On success, the Python
    /// path is saved.
    /// </summary>
    private Task SetupSelectedBackendAsync(string operation)
        => RunProductionAsync((dir, progress, token) => _jobs.RunAsync(operation, null,
            new { extended = StemModel.StartsWith("12") || StemBacking || StemCrowd },
            null, dir, _toolLocator.Locate().FfmpegPath, progress, token),
            accept: result =>
            {
                OnPropertyChanged(nameof(PythonPath));
                var setting = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtalin", "python-path.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(setting)!);
                File.WriteAllText(setting, PythonPath);
                return Task.CompletedTask;
            }, showReport: true, title: "Backend einrichten · Download / Installation");

    /// <summary>
    /// Renders the loaded file with the current cut/paste, gain and EQ lists into Editor_input.wav
    /// in the job directory and returns that path. The lists are copied before the await, so edits
    /// made during rendering do not affect it. EQ is left out while the user bypass is on.
    /// </summary>
    private async Task<string> RenderEditorAsync(string dir, CancellationToken token)
    {
        if (CurrentFile is null) throw new InvalidOperationException("Im Bearbeiten-Fenster ist keine Datei geladen.");
        var source = CurrentFile.FilePath;
        var edits = _audioEditOperations.ToArray();
        var amplitude = _amplitudeOperations.ToArray();
        var equalizer = _equalizerUserBypassed
            ? Array.Empty<EqualizerOperation>()
            : _equalizerOperations.ToArray();
        var destination = Path.Combine(dir, "Editor_input.wav");
        await OfflineEditorRenderer.RenderAsync(source, CurrentFile.Channels, destination, Ffmpeg,
            new ExternalProcessRunner(), edits, amplitude, equalizer, token);
        return destination;
    }

    /// <summary>
    /// Runs one job at a time and owns the shared job state. It refuses when not idle, then sets
    /// busy and a fresh cancellation source, pauses playback and creates a job directory if asked.
    /// The action runs with a progress reporter that mirrors into the job and status text, followed
    /// by accept and the report. Cancellation and errors are caught here, so callers learn the
    /// outcome only through side effects. The finally block always clears busy and the cancellation
    /// source.
    /// </summary>
    private async Task RunProductionAsync(Func<string, IProgress<AudioJobProgress>, CancellationToken, Task<AudioJobResult>> action,
        Func<AudioJobResult, Task>? accept = null, bool showReport = false, string title = "Ixtalin verarbeitet Audio",
        bool usesPython = true, string? completionMessage = null, bool createJobDirectory = true)
    {
        if (!ProductionIdle) return;
        if (usesPython) OnPropertyChanged(nameof(PythonPath));
        // Titles containing "Backend" switch to indeterminate progress and backend wording.
        JobTitle = title; JobIndeterminate = title.Contains("Backend");
        _productionCancellation = new CancellationTokenSource(); IsBusy = true;
        RefreshProductionCommands();
        // Pauses the engine of the current workspace, so audio stops while the job runs.
        Pause();
        JobProgress = 0; JobMessage = title.Contains("Backend") ? "Python, Pakete und Modelle prüfen ..." : "Bereite Audio vor ...";
        var completed = false; _lastResultDirectory = "";
        try
        {
            var dir = createJobDirectory ? _jobs.CreateJobDirectory() : "";
            _lastResultDirectory = dir;
            var progress = new Progress<AudioJobProgress>(p =>
            {
                JobProgress = p.Percent; JobMessage = p.Message; JobIndeterminate = p.Indeterminate;
                StatusText = p.Message;
            });
            var result = await action(dir, progress, _productionCancellation.Token);
            // Without a completion message, a cancel that arrives after the action finished still
            // counts as cancelled and accept is skipped. With one, the finished work is accepted.
            if (completionMessage is null) _productionCancellation.Token.ThrowIfCancellationRequested();
            if (accept is not null) await accept(result);
            ProductionReport = result.Report;
            JobProgress = 100; JobIndeterminate = false;
            // For backend jobs, the result's measurements decide the message. A startup_ready
            // value of false reports an incomplete backend; a missing property or missing
            // measurements count as ready.
            JobMessage = title.Contains("Backend")
                ? result.Measurements is { } measurements && measurements.TryGetProperty("startup_ready", out var ready) && !ready.GetBoolean()
                    ? "Backend unvollständig · Details unter Hilfe → Backend prüfen."
                    : "Backend bereit · Prüfung / Einrichtung abgeschlossen."
                : completionMessage ?? "Fertig. Ergebnis und Bericht gespeichert.";
            StatusText = JobMessage; completed = true;
        }
        catch (OperationCanceledException)
        {
            JobMessage = "Abgebrochen. Quelldateien erhalten."; StatusText = JobMessage;
        }
        catch (Exception ex) { PresentProductionError(ex, usesPython: usesPython); }
        finally
        {
            _productionCancellation?.Dispose(); _productionCancellation = null;
            IsBusy = false; JobIndeterminate = false; RefreshProductionCommands();
        }
        // The report window opens only after the finally block, so the job already counts as
        // finished while the report is shown.
        if (completed && showReport) ShowReportCommand.Execute(null);
    }

    /// <summary>
    /// Shows a failure. Job and status text get the first line of the message; the report gets the
    /// full message plus Python, backend and FFmpeg paths. A log file is written into the job
    /// directory when one exists, ignoring I/O and access errors. The dialog text is cut at 1100
    /// characters, and the dialog belongs to the active window if there is one.
    /// </summary>
    private void PresentProductionError(Exception ex, bool writeJobLog = true, bool usesPython = true)
    {
        JobMessage = "Verarbeitung fehlgeschlagen: " + ex.Message.Split('\n')[0].Trim();
        StatusText = JobMessage;
        ProductionReport = ex.Message;
        if (usesPython) ProductionReport += "\n\nPython: " + _jobs.PythonExecutable + "\nBackend: " + _jobs.BackendDirectory;
        ProductionReport += "\nFFmpeg: " + (_toolLocator.Locate().FfmpegPath ?? "nicht gefunden");
        if (writeJobLog && Directory.Exists(_lastResultDirectory))
        {
            var errorFile = Path.Combine(_lastResultDirectory, "Error.txt");
            try { File.WriteAllText(errorFile, ProductionReport + "\n\n" + ex); ProductionReport += "\nFehlerprotokoll: " + errorFile; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        var dialogMessage = ex.Message.Length > 1100 ? ex.Message[..1100] + "…" : ex.Message;
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current.MainWindow;
        var pythonHint = usesPython ? " Die Python-Umgebung lässt sich mit 'Backend prüfen' überprüfen und mit 'Backend einrichten...' installieren." : "";
        MessageBox.Show(owner, dialogMessage + "\n\nDie vollständigen Details stehen unter 'Bericht'." + pythonHint, "Ixtalin · Verarbeitung fehlgeschlagen",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Cancels both the running job and any analysis of the current load.
    /// </summary>
    public void CancelAllJobs() { _productionCancellation?.Cancel(); _analysisCancellation?.Cancel(); }

    /// <summary>
    /// Renders the edited file and sends it to mastering, repair, stems or analysis. The original
    /// path and edit snapshot are captured before the job, so a later comparison can restore
    /// exactly what was rendered. Stems become new multitrack tracks. Other results load their
    /// first file into the editor, with the pre-render state pushed to undo.
    /// </summary>
    private async Task ProcessEditorAsync(string operation, bool manual)
    {
        var original = CurrentFile?.FilePath;
        var edits = CaptureEditState();
        await RunProductionAsync(async (dir, progress, token) =>
        {
            var input = await RenderEditorAsync(dir, token);
            if (operation == "master") return await new MasteringAiService(_jobs).ProcessAsync(input, new { preset = MasterPreset,
                manual, target = MasterTarget, ceiling = MasterCeiling, threshold = CompressorThreshold, ratio = CompressorRatio,
                width = StereoWidth }, Ffmpeg, dir, progress, token);
            if (operation == "repair") return await new RepairAiService(_jobs).ProcessAsync(input, new { auto = !manual,
                strength = RepairStrength / 100.0, click = RepairClick, declip = RepairDeclip, hum = RepairHum,
                denoise = RepairNoise, dc = RepairDc, echo = RepairEcho, dereverb = RepairReverb,
                echoDelayMs = RepairEchoDelay, echoGain = RepairEchoLevel / 100.0 }, Ffmpeg, dir, progress, token);
            if (operation == "stems") return await new StemAiService(_jobs).ProcessAsync(input, new { model = StemModel,
                device = StemDevice, backing = StemBacking, crowd = StemCrowd }, Ffmpeg, dir, progress, token);
            // Any other operation name runs plain analysis on the rendered input.
            return await _jobs.RunAsync("analyze", input, null, null, dir, Ffmpeg, progress, token);
        }, async result =>
        {
            if (operation == "stems") { await Multitrack.InsertGeneratedTracksAsync(result.Files, "Stem"); SelectWorkspace(WorkspaceKind.Multitrack); return; }
            if (result.Files.Count > 0)
            {
                _renderComparison = original is null ? null : new RenderComparison(original, edits, result.Files[0]);
                _showingBefore = false;
                await LoadGeneratedEditorResultAsync(result.Files[0], edits);
                SelectWorkspace(WorkspaceKind.Edit);
                OnPropertyChanged(nameof(RenderCompareLabel));
            }
        });
    }

    /// <summary>
    /// Built when the mix starts, so later timeline changes do not affect the running job.
    /// </summary>
    private object MixOptions(bool auto) => new
    {
        auto,
        preset = MixPreset,
        duration = Multitrack.SessionContentDurationSeconds,
        clips = BuildMixClips()
    };

    /// <summary>
    /// Produces one entry per clip on audible tracks. Muted tracks are dropped, and once any track
    /// is soloed only soloed, unmuted tracks remain: A soloed, B plain and C muted gives only A,
    /// while with no solo it gives A and B. Gain adds track and clip dB, so -3 and +1.5 give -1.5.
    /// </summary>
    private object[] BuildMixClips()
    {
        var anySolo = Multitrack.Tracks.Any(t => t.Solo);
        return Multitrack.Tracks
            .Where(t => !t.Mute && (!anySolo || t.Solo))
            .SelectMany(t => t.Clips.Select(c => (object)new
            {
                // Uses the clip's prepared playback file when set, and the source file otherwise.
                file = string.IsNullOrWhiteSpace(c.Model.PlaybackFile) ? c.SourceFile : c.Model.PlaybackFile,
                track = t.Id + " " + t.Name,
                role = t.Role,
                start = c.StartSeconds,
                offset = c.SourceOffsetSeconds,
                duration = c.SourceDurationSeconds,
                stretch = c.StretchRatio,
                gain = t.VolumeDb + c.Model.GainDb,
                volumeAutomation = t.Model.VolumeAutomation,
                panAutomation = t.Model.PanAutomation,
                pan = t.Pan,
                fadeIn = c.FadeInSeconds,
                fadeOut = c.FadeOutSeconds
            }))
            .ToArray();
    }

    /// <summary>
    /// Options are captured before the job starts. The first result file replaces the editor
    /// document, and no render comparison is kept.
    /// </summary>
    private async Task ProcessMixAsync()
    {
        var options = MixOptions(true);
        await RunProductionAsync((dir, progress, token) => new MixAiService(_jobs)
            .ProcessAsync(null, options, Ffmpeg, dir, progress, token),
            async result =>
            {
                await LoadGeneratedEditorResultAsync(result.Files[0]);
                SelectWorkspace(WorkspaceKind.Edit);
                _renderComparison = null;
            });
    }

    /// <summary>
    /// Loads a job result as the editor document so it can be undone. The state before loading is
    /// captured, or supplied by the caller. If loading fails, that state is restored and the error
    /// rethrown; on success it is pushed to undo, so undo returns to the previous file and edits.
    /// Nothing is restored or pushed when no file was loaded before.
    /// </summary>
    private async Task LoadGeneratedEditorResultAsync(string file, EditHistorySnapshot? before = null)
    {
        before ??= CaptureEditState();
        try { await LoadAudioFileAsync(file, resetHistory: false, throwOnError: true); }
        catch { if (before.FilePath is not null) await RestoreDocumentAsync(before); throw; }
        if (before.FilePath is not null) _editHistory.Push(before);
        RefreshEditCommands();
    }

    /// <summary>
    /// Save goes to the session in Multitrack and whenever the editor is empty.
    /// </summary>
    private bool UseMultitrackForSave => IsMultitrackWorkspace || CurrentFile is null;

    /// <summary>
    /// Multitrack export needs at least one playback plan entry; editor export needs a loaded file.
    /// </summary>
    private bool CanExport(bool multitrack) => ProductionIdle && (multitrack ? Multitrack.BuildPlaybackPlan().Count > 0 : CurrentFile is not null);

    /// <summary>
    /// Asks for a destination and format, validates them, then renders and writes the file as a
    /// job. The chosen filter decides the format, the extension must match it, and files in use
    /// (arrangement media, history files, the loaded file) cannot be overwritten. Multitrack mixes
    /// are rendered to Mix.wav in the job directory; editor exports go through RenderEditorAsync.
    /// </summary>
    private async Task ExportAsync(bool multitrack)
    {
        if (!CanExport(multitrack)) return;
        var formats = AudioFileExporter.Formats;
        var dialog = new SaveFileDialog
        {
            Title = multitrack ? "Mehrspur-Mix speichern unter" : "Audio speichern unter",
            Filter = string.Join("|", formats.Select(format => $"{format.Name} (*{format.Extension})|*{format.Extension}")),
            FilterIndex = ExportFormats.ToList().IndexOf(ExportFormat) + 1,
            AddExtension = true,
            FileName = multitrack ? "Ixtalin_Mix"
                : Path.GetFileNameWithoutExtension(CurrentFile!.FilePath) + "_Export",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true) return;
        // FilterIndex is 1-based, and the filter entries follow the order of
        // AudioFileExporter.Formats.
        var format = formats[dialog.FilterIndex - 1];
        var destination = Path.GetFullPath(dialog.FileName);
        var protectedPaths = Multitrack.ReferencedFiles()
            .Concat(_editHistory.States.Select(state => state.FilePath)).Append(CurrentFile?.FilePath);
        string? problem = null;
        // Picking the MP3 filter and typing "take.wav" is refused, and so is choosing the loaded
        // file's own path. Both show a warning, and nothing is rendered.
        if (!string.Equals(Path.GetExtension(destination), format.Extension, StringComparison.OrdinalIgnoreCase))
            problem = $"Bitte für {format.Name} die Dateiendung {format.Extension} verwenden.";
        else if (protectedPaths.Any(path => !string.IsNullOrWhiteSpace(path)
            && string.Equals(destination, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
            problem = "Bitte einen anderen Dateinamen wählen. Quelldateien werden nicht überschrieben.";
        if (problem is not null)
        {
            JobMessage = StatusText = ProductionReport = problem;
            MessageBox.Show(System.Windows.Application.Current.MainWindow, problem, "Ixtalin · Audio speichern",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // OPUS always writes 48000 Hz and MP3 is capped at 48000, so MP3 with 96000 selected is
        // written at 48000; other formats use the chosen rate.
        var rate = format.Name == "OPUS" ? 48_000
            : format.Name == "MP3" ? Math.Min(48_000, ExportSampleRate)
            : ExportSampleRate;
        // The plan, duration and clip setting are captured now, so edits during the export do not
        // change what is rendered.
        var mix = multitrack ? Multitrack.BuildPlaybackPlan() : null;
        var mixDuration = TimeSpan.FromSeconds(Multitrack.SessionContentDurationSeconds);
        var hardClip = OutputClipEnabled;
        await RunProductionAsync(async (dir, progress, token) =>
        {
            var ffmpeg = Ffmpeg;
            var source = mix is null ? CurrentFile!.FilePath : Path.Combine(dir, "Mix.wav");
            if (mix is not null)
            {
                progress.Report(new(0, "Rendere Mehrspur-Mix …", true));
                // Captures each distinct effect setting once, keyed by object identity, so clips
                // that share an effect instance share one captured copy. Clips are then copied
                // with the captured settings in place of the originals; effects without a capture
                // keep their own setting.
                Dictionary<VstEffectSetting, VstEffectSetting> settings
                    = new(ReferenceEqualityComparer.Instance);
                if (VstEffects is { } factory)
                    foreach (var effect in mix.SelectMany(clip => clip.Effects ?? [])
                        .Distinct<VstEffectSetting>(ReferenceEqualityComparer.Instance))
                    {
                        token.ThrowIfCancellationRequested();
                        settings[effect] = await factory.CaptureAsync(effect);
                    }
                var exportMix = mix.Select(clip => clip with
                {
                    Effects = clip.Effects?.Select(effect => settings.GetValueOrDefault(effect, effect)).ToArray()
                }).ToArray();
                await _multitrackPlayback.RenderMixAsync(source, exportMix, mixDuration, hardClip, token);
            }
            else source = await RenderEditorAsync(dir, token);
            progress.Report(new(0, $"Speichere {format.Name} …", true));
            await AudioFileExporter.WriteAsync(ffmpeg, source, destination, format, rate, token);
            return new AudioJobResult([destination], $"{destination}\n{format.Name}, {rate} Hz", dir);
        }, title: "Audio speichern", usesPython: false, showReport: false,
        completionMessage: "Audio gespeichert: " + destination);
    }
    public string? VocalCorrectedPath { get; private set; }
    public string? VocalMixPath { get; private set; }
    /// <summary>
    /// True only when idle and both vocal outputs still exist on disk.
    /// </summary>
    public bool HasVocalResult => ProductionIdle && File.Exists(VocalCorrectedPath) && File.Exists(VocalMixPath);
    /// <summary>
    /// Switching the export target re-evaluates ExportAudioCommand, whose check depends on it.
    /// </summary>
    public bool ExportMultitrack { get => _exportMultitrack; set { if (SetProperty(ref _exportMultitrack, value)) ExportAudioCommand?.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Flips between the pre-render file and the rendered result. Showing the before side reloads
    /// the original and then restores the rendered edit snapshot, because loading clears all edits;
    /// the after side is shown without edits. Each switch pushes the previous state to undo. A side
    /// that fails to load is reported, and the comparison stays on the side it showed.
    /// </summary>
    private async Task CompareRenderAsync()
    {
        if (_renderComparison is not { } comparison) return;
        try { await LoadGeneratedEditorResultAsync(!_showingBefore ? comparison.Before : comparison.After); }
        catch (Exception ex) { PresentProductionError(ex, writeJobLog: false, usesPython: false); return; }
        _showingBefore = !_showingBefore;
        if (_showingBefore) RestoreEditState(comparison.Edits);
        OnPropertyChanged(nameof(RenderCompareLabel));
        RefreshProductionCommands();
    }

    private void OpenVocalWindow()
    {
        new VocalAiWindow(this) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// Prepares a vocal source file and returns its path, or null when not idle or when the job
    /// fails or is cancelled. From the editor, it renders the edited file. From Multitrack, it
    /// takes the clip with the given id, or the single selected clip, and renders it alone through
    /// the mix job, starting at 0 with pan 0 and only the clip's own gain.
    /// </summary>
    public async Task<string?> CaptureVocalSourceAsync(bool fromMultitrack, Guid? clipId = null)
    {
        if (!ProductionIdle) return null;
        string? output = null;
        // Accept runs only when the job was neither cancelled nor failed.
        var accepted = false;
        await RunProductionAsync(async (dir, progress, token) =>
        {
            if (!fromMultitrack)
            {
                output = await RenderEditorAsync(dir, token);
            }
            else
            {
                var clip = clipId is { } id
                    ? Multitrack.Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == id)
                    : Multitrack.SelectedClips.Count == 1 ? Multitrack.SelectedClips[0] : null;
                if (clip is null)
                    throw new InvalidOperationException("Einen Gesangsclip in der Liste wählen oder genau einen Clip im Mehrspur-Fenster markieren.");
                // First always finds a track here, because the clip was taken from these tracks.
                var track = Multitrack.Tracks.First(t => t.Clips.Contains(clip));
                var clips = new[] { new
                {
                    file = string.IsNullOrWhiteSpace(clip.Model.PlaybackFile) ? clip.SourceFile : clip.Model.PlaybackFile,
                    track = track.Name, role = track.Role, start = 0,
                    offset = clip.SourceOffsetSeconds, duration = clip.SourceDurationSeconds,
                    stretch = clip.StretchRatio, gain = clip.Model.GainDb, pan = 0, fadeIn = clip.FadeInSeconds,
                    fadeOut = clip.FadeOutSeconds
                } };
                output = (await _jobs.RunAsync("mix", null, new
                    { auto = false, duration = clip.DurationSeconds, clips },
                    null, dir, Ffmpeg, progress, token)).Files[0];
            }
            return new AudioJobResult(new[] { output! }, "Gesangsspur übernommen.", dir);
        }, _ => { accepted = true; return Task.CompletedTask; }, title: "Ixtalin verarbeitet Audio");
        return accepted ? output : null;
    }

    /// <summary>
    /// Processes the singer against the reference. The result must list the corrected vocal first
    /// and the mixed version second.
    /// </summary>
    public Task RunVocalAsync(string reference, string singer, object options)
        => RunProductionAsync((dir, progress, token) => new VocalAiService(_jobs).ProcessAsync(singer, options, Ffmpeg, dir, progress, token, reference),
            result =>
            {
                VocalCorrectedPath = result.Files[0];
                VocalMixPath = result.Files[1];
                OnPropertyChanged(nameof(HasVocalResult));
                return Task.CompletedTask;
            });

    /// <summary>
    /// Runs through RunProductionAsync for the shared busy state and error dialog. The chosen
    /// result file goes into a free multitrack track, or replaces the editor document with undo.
    /// </summary>
    public Task TransferVocalResultAsync(bool mixed, bool multitrack)
        => RunProductionAsync((dir, progress, _) =>
        {
            var file = mixed ? VocalMixPath : VocalCorrectedPath;
            if (!File.Exists(file)) throw new FileNotFoundException("Zuerst die Stimme verarbeiten.");
            return Task.FromResult(new AudioJobResult([file!], "Vocal-Ergebnis übernommen: " + Path.GetFileName(file), dir));
        }, async result =>
        {
            if (multitrack)
            {
                await Multitrack.InsertVocalInFreeTrackAsync(result.Files[0]);
                SelectWorkspace(WorkspaceKind.Multitrack);
            }
            else
            {
                await LoadGeneratedEditorResultAsync(result.Files[0]);
                _renderComparison = null;
                SelectWorkspace(WorkspaceKind.Edit);
            }
        });

    /// <summary>
    /// Runs the backend startup check once per session unless forced. If the backend reports itself
    /// incomplete, it lists the missing packages and models. It then either warns that FFmpeg is
    /// missing or offers to install: missing packages first if there are any, then model
    /// preparation, whose result replaces the inspection. On success, the Python path is saved if
    /// the file exists.
    /// </summary>
    public async Task CheckStartupAsync(bool force = false)
    {
        if (_startupChecked && !force) return;
        _startupChecked = true;
        await RunProductionAsync(async (dir, progress, token) =>
        {
            var inspection = await _jobs.RunAsync("startup-check", null, null, null, dir,
                _toolLocator.Locate().FfmpegPath, progress, token);
            // The check's measurements must be present; reading the value of a missing one throws,
            // and the error dialog shows it.
            var measurements = inspection.Measurements!.Value;
            if (measurements.GetProperty("startup_ready").GetBoolean()) return inspection;
            var packages = measurements.GetProperty("missing_packages").EnumerateArray().Select(p => p.GetString()!).ToArray();
            var models = measurements.GetProperty("missing_models").EnumerateArray().Select(model => model.GetProperty("name").GetString()!).ToArray();
            var info = (packages.Length == 0 ? "" : "Pakete: " + string.Join(", ", packages) + "\n")
                + (models.Length == 0 ? "" : "Modelle: " + string.Join(", ", models) + "\n");
            if (!measurements.GetProperty("ffmpeg_ready").GetBoolean())
                MessageBox.Show(System.Windows.Application.Current.MainWindow, "FFmpeg fehlt oder kann nicht gestartet werden. Bitte Tools/ffmpeg.exe bereitstellen.\n" + info,
                    "Ixtalin · Backend-Prüfung", MessageBoxButton.OK, MessageBoxImage.Information);
            else if (MessageBox.Show(System.Windows.Application.Current.MainWindow, info + "\nFehlende Pakete und Trennmodelle jetzt herunterladen/einrichten?\n" +
                "Die beiden Vocal-Zusatzmodelle benötigen bei erstmaligem Download zusammen etwa 1,8 GB.",
                "Ixtalin · Backend vervollständigen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (packages.Length > 0)
                    await _jobs.RunAsync("setup-missing", null, new { missingPackages = packages }, null, dir,
                        _toolLocator.Locate().FfmpegPath, progress, token);
                inspection = await _jobs.RunAsync("prepare-models", null, null, null, dir,
                    _toolLocator.Locate().FfmpegPath, progress, token);
            }
            return inspection;
        }, accept: result =>
            {
                OnPropertyChanged(nameof(PythonPath));
                if (File.Exists(PythonPath))
                {
                    var setting = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Ixtalin", "python-path.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(setting)!);
                    File.WriteAllText(setting, PythonPath);
                }
                return Task.CompletedTask;
            }, title: "Ixtalin prüft das Backend", usesPython: true, completionMessage: null, createJobDirectory: true);
    }

    /// <summary>
    /// Complete editor state for undo: file, copies of the three operation lists, EQ bypass, A/B
    /// state and selection.
    /// </summary>
    private sealed record EditHistorySnapshot(string? FilePath,
        AudioEditOperation[] AudioEdits, AmplitudeOperation[] AmplitudeOperations,
        EqualizerOperation[] EqualizerOperations, bool EqualizerBypassed, bool MasterPreviewEnabled,
        double SelectionStart, double SelectionEnd, AudioChannelTarget SelectionChannel);

    /// <summary>
    /// Before/after pair for CompareRenderAsync, together with the edit state that was rendered
    /// from Before.
    /// </summary>
    private sealed record RenderComparison(string Before, EditHistorySnapshot Edits, string After);
}
