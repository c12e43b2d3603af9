/*
 * Holds the editor session as two lists kept in step: observable track and clip view models, and
 * the AudioTrack and AudioClip models behind them. Every edit updates both lists. Each edit calls
 * PushUndo before it changes anything, which stores a full session snapshot; Undo and Redo swap
 * snapshots and rebuild every view model through RestoreSnapshot. After a change,
 * NotifySelectionChanged, RefreshScene and RaiseSessionAudioChanged publish the result: a rebuilt
 * read-only render scene for drawing, and an event saying BuildPlaybackPlan may now return a
 * different plan. Clips find their media pool item by source file path, compared without regard to
 * case, and saving and opening go through a SessionSnapshot.
 */
using System.Collections.ObjectModel;
using Ixtalin.App.Infrastructure;
using Ixtalin.App.Services;
using Ixtalin.Core.Audio;
using Ixtalin.Multitrack.Models;
using Ixtalin.Multitrack.Rendering;
using Ixtalin.Waveform.Models;
using Ixtalin.Waveform.Services;

namespace Ixtalin.App.ViewModels;

public sealed class MultitrackEditorViewModel : ObservableObject
{
    private readonly IFileDialogService _fileDialog;
    private readonly IWaveformPeakReader _waveformPeakReader;
    private readonly IMultitrackMediaCache _mediaCache;
    /// <summary>
    /// Each stack entry is a whole-session snapshot. PushUndo clears the redo stack, so any new
    /// edit discards the redo history.
    /// </summary>
    private readonly Stack<SessionSnapshot> _undo = new();
    private readonly Stack<SessionSnapshot> _redo = new();
    /// <summary>
    /// Each entry keeps the absolute track index, the start relative to the earliest copied clip,
    /// and a cloned model with a fresh Id.
    /// </summary>
    private readonly List<ClipboardClip> _clipboard = [];
    /// <summary>
    /// Replaced as a whole by RefreshScene and never changed in place.
    /// </summary>
    private MultitrackRenderScene _renderScene;
    private double _viewStartSeconds;
    private double _playheadSeconds;
    /// <summary>
    /// Increased on every RefreshScene and passed into the scene, so each rebuilt scene carries a
    /// higher number than the one before it.
    /// </summary>
    private long _sceneVersion;
    private double _zoom = 1;
    private bool _snapEnabled = true;
    private string _statusText = "Medien in den Pool laden und auf eine Spur ziehen.";
    /// <summary>
    /// Lets a run of SelectedStretchPercent writes record only one undo entry. It is reset when the
    /// selection changes, a clip is added or a snapshot is restored.
    /// </summary>
    private bool _stretchUndoArmed;
    /// <summary>
    /// The same for a run of writes to one of the fade properties; holds that property's name.
    /// Arming the stretch or a fade disarms the others, so each run gets its own undo entry.
    /// </summary>
    private string? _fadeUndoArmed;
    private double _verticalScrollOffset;
    /// <summary>
    /// Maps a group id to an index in the order of first request. Nothing clears it, so a group
    /// keeps its colour for the life of this instance.
    /// </summary>
    private readonly Dictionary<Guid, int> _groupColors = [];
    /// <summary>
    /// Goes up once per created track. Restored tracks keep their stored colour and do not use it.
    /// </summary>
    private int _nextTrackColor;
    public const double TrackHeight = 164;

    public ObservableCollection<MediaPoolItemViewModel> MediaPool { get; } = [];
    public ObservableCollection<MultitrackTrackViewModel> Tracks { get; } = [];
    private readonly Ixtalin.Project.Serialization.ProjectSerializer _projectSerializer = new();
    public MultitrackEditorViewModel(IFileDialogService fileDialog, IWaveformPeakReader waveformPeakReader, IMultitrackMediaCache mediaCache)
    {
        _fileDialog = fileDialog; _waveformPeakReader = waveformPeakReader; _mediaCache = mediaCache;
        // Tracks must exist before BuildRenderScene runs, because the scene is built from them.
        for (var i = 0; i < 6; i++) Tracks.Add(CreateTrack($"Track {i + 1}"));
        _renderScene = BuildRenderScene();
        // A can-execute predicate is only checked again when RaiseCanExecuteChanged is called.
        // RefreshCommands re-raises most commands. RemoveEmptyTracks depends on clip counts, so it
        // is re-raised only in RaiseSessionAudioChanged.
        AddMediaCommand = new AsyncRelayCommand(AddMediaFromDialogAsync); AddTrackCommand = new(AddTrack); RemoveEmptyTracksCommand = new(RemoveEmptyTracks, () => Tracks.Any(track => track.Clips.Count == 0));
        SplitCommand = new(SplitAtPlayhead, () => SelectedClips.Count > 0); GroupCommand = new(GroupSelected, () => SelectedClips.Count > 1);
        UngroupCommand = new(UngroupSelected, () => SelectedClips.Any(c => c.GroupId is not null)); DuplicateCommand = new(DuplicateSelected, () => SelectedClips.Count > 0);
        // Reset goes through SetSelectedStretch with pushUndo true, so it records its own undo
        // entry.
        DeleteCommand = new(DeleteSelected, () => SelectedClips.Count > 0); ResetStretchCommand = new(() => SetSelectedStretch(1, true), () => SelectedClips.Count > 0);
        UndoCommand = new(Undo, () => _undo.Count > 0); RedoCommand = new(Redo, () => _redo.Count > 0);
        CopyCommand = new(CopySelected, () => SelectedClips.Count > 0); CutCommand = new(CutSelected, () => SelectedClips.Count > 0);
        PasteCommand = new(PasteAtPlayhead, () => _clipboard.Count > 0);
    }
    public AsyncRelayCommand AddMediaCommand { get; }
    public RelayCommand AddTrackCommand { get; }
    public RelayCommand RemoveEmptyTracksCommand { get; }
    public RelayCommand SplitCommand { get; }
    public RelayCommand GroupCommand { get; }
    public RelayCommand UngroupCommand { get; }
    public RelayCommand DuplicateCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand ResetStretchCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RedoCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand CutCommand { get; }
    public RelayCommand PasteCommand { get; }
    public MultitrackRenderScene RenderScene { get => _renderScene; private set => SetProperty(ref _renderScene, value); }
    /// <summary>
    /// Zoom is clamped to 1..64. ViewStartSeconds is then re-assigned through its own setter so it
    /// fits the narrower or wider window. Example: duration 60 at zoom 2 gives 30 visible seconds,
    /// so a start of 40 becomes 30.
    /// </summary>
    public double Zoom { get => _zoom; set { var normalized = Math.Clamp(value, 1, 64); if (SetProperty(ref _zoom, normalized)) { ViewStartSeconds = Math.Min(ViewStartSeconds, Math.Max(0, SessionDurationSeconds - VisibleDurationSeconds)); RefreshScene(); OnPropertyChanged(nameof(ZoomText)); OnPropertyChanged(nameof(VisibleDurationSeconds)); } } }
    public string ZoomText => $"{Zoom:0.0}×";
    /// <summary>
    /// The range is 0 to duration minus visible. At zoom 1 the visible span equals the duration, so
    /// the start is always 0.
    /// </summary>
    public double ViewStartSeconds { get => _viewStartSeconds; set { var max = Math.Max(0, SessionDurationSeconds - VisibleDurationSeconds); var normalized = Math.Clamp(value, 0, max); if (SetProperty(ref _viewStartSeconds, normalized)) RefreshScene(); } }
    public double PlayheadSeconds
    {
        get => _playheadSeconds;
        private set
        {
            // The value is clamped to the padded session length. The setter is private, so outside
            // code moves the playhead only through RequestSeek or UpdatePlaybackPosition. The
            // render scene picks up the new value on its next rebuild.
            var normalized = Math.Clamp(value, 0, SessionDurationSeconds);
            if (SetProperty(ref _playheadSeconds, normalized))
                OnPropertyChanged(nameof(PlayheadText));
        }
    }
    public string PlayheadText => FormatTime(PlayheadSeconds);
    /// <summary>
    /// Only clamped at zero from below.
    /// </summary>
    public double VerticalScrollOffset { get => _verticalScrollOffset; set { var normalized = Math.Max(0, value); if (SetProperty(ref _verticalScrollOffset, normalized)) RefreshScene(); } }
    public void RequestSeek(double seconds)
    {
        // The value is clamped first, so SeekRequested receives the clamped position and not the
        // raw request.
        PlayheadSeconds = seconds;
        SeekRequested?.Invoke(PlayheadSeconds);
    }
    /// <summary>
    /// Sets the position without raising SeekRequested.
    /// </summary>
    public void UpdatePlaybackPosition(double seconds) => PlayheadSeconds = seconds;
    public bool SnapEnabled { get => _snapEnabled; set => SetProperty(ref _snapEnabled, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    /// <summary>
    /// Computed on every access as a new array, in track order and then clip order. Methods that
    /// need a stable set read it once into a local.
    /// </summary>
    public IReadOnlyList<MultitrackClipViewModel> SelectedClips => Tracks.SelectMany(track => track.Clips).Where(clip => clip.IsSelected).ToArray();
    public bool HasSelection => SelectedClips.Count > 0;
    public bool CanUndo => _undo.Count > 0; public bool CanRedo => _redo.Count > 0; public bool CanPaste => _clipboard.Count > 0;
    public int SelectionCount => SelectedClips.Count;
    public string SelectionText => SelectionCount switch { 0 => "Kein Clip markiert", 1 => "1 Clip · " + SelectedClips[0].Name, _ => $"{SelectionCount} Clips markiert" };
    public double SelectedStretchPercent
    {
        // Reports the first selected clip's value, or 100 when nothing is selected.
        get => SelectedClips.Count is > 0 ? SelectedClips[0].StretchPercent : 100;
        set
        {
            if (SelectedClips.Count is 0) return;
            // The first write after arming records the state before the stretch. Later writes in
            // the same run add no entry. The percent becomes a ratio here, so 150 becomes 1.5,
            // which SetSelectedStretch then clamps.
            if (!_stretchUndoArmed) { PushUndo(); _stretchUndoArmed = true; _fadeUndoArmed = null; }
            SetSelectedStretch(value / 100, false);
        }
    }
    public string StretchText => $"{SelectedStretchPercent:0.0}%";
    /// <summary>
    /// The first selected clip's fade lengths, or 0 without a selection. A write sets every
    /// selected clip, each clamped to its own length, like SelectedStretchPercent.
    /// </summary>
    public double SelectedFadeInSeconds { get => SelectedClips.Count is > 0 ? SelectedClips[0].FadeInSeconds : 0; set => SetSelectedFade(value, nameof(SelectedFadeInSeconds)); }
    public double SelectedFadeOutSeconds { get => SelectedClips.Count is > 0 ? SelectedClips[0].FadeOutSeconds : 0; set => SetSelectedFade(value, nameof(SelectedFadeOutSeconds)); }
    private void SetSelectedFade(double seconds, string property)
    {
        var selected = SelectedClips; if (selected.Count is 0) return;
        if (_fadeUndoArmed != property) { PushUndo(); _fadeUndoArmed = property; _stretchUndoArmed = false; }
        foreach (var clip in selected) if (property == nameof(SelectedFadeInSeconds)) clip.FadeInSeconds = seconds; else clip.FadeOutSeconds = seconds;
        OnPropertyChanged(property); RaiseSessionAudioChanged();
    }
    /// <summary>
    /// The latest clip end, or 0 when there are no clips.
    /// </summary>
    public double SessionContentDurationSeconds => Tracks.SelectMany(t => t.Clips).Select(c => c.EndSeconds).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Adds 15 seconds of room after the content, with a floor of 60. A clip ending at 100 s gives
    /// 115; content of 30 s gives 60.
    /// </summary>
    public double SessionDurationSeconds => Math.Max(60, SessionContentDurationSeconds + 15);
    public double VisibleDurationSeconds => Math.Max(1, SessionDurationSeconds / Zoom);
    /// <summary>
    /// Muted tracks are skipped. If any track is soloed, only soloed tracks play. Each clip plays
    /// PlaybackFile, or SourceFile when PlaybackFile is blank. Its level is track volume plus clip
    /// gain. Automation is copied to arrays and bypassed effects are left out.
    /// </summary>
    public IReadOnlyList<Ixtalin.AudioEngine.Playback.MultitrackPlaybackClip> BuildPlaybackPlan()
    {
        var hasSolo = Tracks.Any(t => t.Solo);
        var clips = new List<Ixtalin.AudioEngine.Playback.MultitrackPlaybackClip>();
        foreach (var track in Tracks)
        {
            if (track.Mute || (hasSolo && !track.Solo)) continue;
            var effects = track.Model.Effects.Where(effect => !effect.Bypassed).ToArray();
            foreach (var clip in track.Clips)
                clips.Add(new(string.IsNullOrWhiteSpace(clip.Model.PlaybackFile) ? clip.Model.SourceFile : clip.Model.PlaybackFile, clip.Model.TimelinePosition, clip.Model.SourceOffset, clip.Model.SourceDuration, clip.Model.StretchRatio, track.VolumeDb + clip.Model.GainDb, track.Pan, clip.Model.FadeIn, clip.Model.FadeOut, track.Model.VolumeAutomation.ToArray(), track.Model.PanAutomation.ToArray(), track.Id, track.VolumeDb, effects));
        }
        return clips;
    }
    public event EventHandler? SelectionChanged;
    public event EventHandler? SessionAudioChanged;
    public event Action<double>? SeekRequested;
    public async Task ImportFilesAsync(IEnumerable<string> paths)
    {
        // Keeps only paths that exist, removes case-insensitive duplicates, and drops files
        // already in the pool. An import made only of known files returns before any undo entry.
        var clean = paths.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => MediaPool.All(item => !string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (clean.Length == 0) return;
        // One undo entry covers the whole batch, taken before any pool item is added.
        PushUndo(); StatusText = $"Lade {clean.Length} Datei(en) in den Medien-Pool ...";
        foreach (var path in clean)
        {
            // Files are prepared one after another. A failing file stays in the pool with an error
            // status and no waveform, and AddClipFromPool ignores such items.
            var item = new MediaPoolItemViewModel(path); MediaPool.Add(item);
            try
            {
                // This import cannot be cancelled.
                await PrepareMediaAsync(item, CancellationToken.None);
            }
            catch (Exception exception) { item.Status = "Fehler: " + exception.Message; }
            finally { item.IsLoading = false; }
        }
        StatusText = $"{MediaPool.Count} Datei(en) im Medien-Pool.";
        RefreshScene();
    }
    /// <summary>
    /// Drops a pool file onto a track. Nothing happens, and no undo entry is made, unless the pool
    /// item exists and has a waveform.
    /// </summary>
    public void AddClipFromPool(string filePath, int trackIndex, double startSeconds)
    {
        var poolItem = MediaPool.FirstOrDefault(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (poolItem?.Waveform is null) return;
        PushUndo();
        // Tracks can be empty after RemoveEmptyTracks or RemoveTrack.
        if (Tracks.Count is 0) Tracks.Add(CreateTrack("Spur 1"));
        trackIndex = Math.Clamp(trackIndex, 0, Tracks.Count - 1);
        ClearSelection(false);
        // The start time is snapped. A blank playback path falls back to the original file.
        var model = new AudioClip { SourceFile = poolItem.FilePath, PlaybackFile = string.IsNullOrWhiteSpace(poolItem.PlaybackFilePath) ? poolItem.FilePath : poolItem.PlaybackFilePath, Name = Path.GetFileNameWithoutExtension(poolItem.Name), TimelinePosition = TimeSpan.FromSeconds(Snap(startSeconds)), SourceOffset = TimeSpan.Zero, SourceDuration = poolItem.Duration, StretchRatio = 1 };
        // The clip goes into both the view model list and the model list, like every other edit.
        // The new clip becomes the only selection.
        var clip = CreateClip(model, poolItem); clip.IsSelected = true; Tracks[trackIndex].Clips.Add(clip); Tracks[trackIndex].Model.Clips.Add(model); _stretchUndoArmed = false; _fadeUndoArmed = null;
        NotifySelectionChanged(); RefreshScene(); StatusText = poolItem.Name + " auf " + Tracks[trackIndex].Name + " eingefügt."; RaiseSessionAudioChanged();
    }

    /// <summary>
    /// Imports the file, which does nothing if it is already pooled, and then reuses its pool item.
    /// This can record two undo entries: one from the import and one here.
    /// </summary>
    public async Task InsertVocalInFreeTrackAsync(string path)
    {
        await ImportFilesAsync([path]);
        var poolItem = MediaPool.FirstOrDefault(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase));
        // The pool item is missing a waveform when preparation failed, and that is reported as an
        // exception.
        if (poolItem?.Waveform is null) throw new IOException("Vocal-Ergebnis konnte nicht geladen werden.");
        PushUndo(); ClearSelection(false);
        // Picks the first track left fully neutral. It has no clips and no automation, is not
        // muted, soloed or armed, has role Other or Lead Vocals, and has volume and pan within
        // 0.0001 of zero. If none qualifies, a new track is appended.
        var target = Tracks.FirstOrDefault(t => t.Clips.Count == 0 && t.Model.VolumeAutomation.Count == 0 && t.Model.PanAutomation.Count == 0 && !t.Mute && !t.Solo && !t.RecordArmed && (t.Role == "Other" || t.Role == "Lead Vocals") && Math.Abs(t.VolumeDb) < 0.0001 && Math.Abs(t.Pan) < 0.0001);
        if (target is null) { target = CreateTrack("Vocal"); Tracks.Add(target); }
        target.Name = "Vocal · " + Path.GetFileNameWithoutExtension(path); target.Role = "Lead Vocals";
        // PlaybackFile is taken from the pool as is. A blank value is resolved to SourceFile by
        // BuildPlaybackPlan.
        var model = new AudioClip { SourceFile = poolItem.FilePath, PlaybackFile = poolItem.PlaybackFilePath, Name = Path.GetFileNameWithoutExtension(path), TimelinePosition = TimeSpan.Zero, SourceOffset = TimeSpan.Zero, SourceDuration = poolItem.Duration, StretchRatio = 1 };
        var clip = CreateClip(model, poolItem); clip.IsSelected = true; target.Clips.Add(clip); target.Model.Clips.Add(model);
        NotifySelectionChanged(); RefreshScene(); RaiseSessionAudioChanged(); StatusText = "Vocal-Ergebnis auf freie Spur übernommen (ab 0:00).";
    }

    // Baut aus einem Ergebnis-Bundle echte Ergebnis-Spuren, jeweils mit
    // Rollenvorschlag. Die bestehende Session bleibt ausdrücklich erhalten;
    // die Ergebnisse erscheinen als zusätzliche, neue Audiospuren.
    public async Task InsertGeneratedTracksAsync(IEnumerable<string> paths, string prefix)
    {
        var files = paths.ToArray(); await ImportFilesAsync(files);
        // Aligned with the files in input order. Any missing or failed item throws before undo is
        // pushed, so the session is left unchanged.
        var poolItems = files.Select(file => MediaPool.FirstOrDefault(p => string.Equals(p.FilePath, file, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (poolItems.Any(source => source?.Waveform is null)) throw new IOException("Ein Ergebnis konnte nicht in den Medien-Pool geladen werden.");
        PushUndo(); ClearSelection(false);
        // All clips share one new group id, so clicking any one of them in SelectClip selects the
        // whole set.
        var group = Guid.NewGuid();
        foreach (var source in poolItems)
        {
            var stem = Path.GetFileNameWithoutExtension(source!.FilePath);
            var track = CreateTrack(prefix + " · " + stem);
            // Matches on the lower-cased file stem. "Drums_Low_Derived" becomes Drums, and any
            // unlisted stem such as "strings" becomes Other.
            track.Role = stem.ToLowerInvariant() switch {"vocals" or "vocal_corrected" or "lead_vocals" => "Lead Vocals", "backing_vocals" or "crowd_vocals" => "Backing Vocals", "bass" => "Bass", "guitar" => "Guitar", "piano" => "Keyboard", "drums" or "drums_low_derived" or "drums_mid_derived" or "drums_high_derived" => "Drums", _ => "Other"};
            var model = new AudioClip { SourceFile = source.FilePath, PlaybackFile = source.PlaybackFilePath, Name = stem, TimelinePosition = TimeSpan.Zero, SourceOffset = TimeSpan.Zero, SourceDuration = source.Duration, StretchRatio = 1, GroupId = group };
            var clip = CreateClip(model, source); clip.IsSelected = true; track.Clips.Add(clip); track.Model.Clips.Add(model); Tracks.Add(track);
        }
        NotifySelectionChanged(); RefreshScene(); RaiseSessionAudioChanged(); StatusText = $"{files.Length} neue Ergebnis-Spuren eingefügt. Bestehende Session erhalten.";
    }

    /// <summary>
    /// An unknown id is ignored. A plain click clears the selection and selects the clip's whole
    /// group. A toggle click flips only that clip and ignores its group.
    /// </summary>
    public void SelectClip(Guid clipId, bool toggle)
    {
        var clip = FindClip(clipId); if (clip is null) return;
        if (!toggle) ClearSelection(false);
        if (clip.GroupId is { } groupId && !toggle)
            foreach (var member in Tracks.SelectMany(t => t.Clips).Where(c => c.GroupId == groupId))
                member.IsSelected = true;
        else
            clip.IsSelected = toggle ? !clip.IsSelected : true;
        _stretchUndoArmed = false; _fadeUndoArmed = null; NotifySelectionChanged(); RefreshScene();
    }
    /// <summary>
    /// Callers that rebuild the scene themselves pass false to avoid a second rebuild.
    /// </summary>
    public void ClearSelection(bool refresh = true)
    {
        foreach (var clip in Tracks.SelectMany(t => t.Clips)) clip.IsSelected = false;
        _stretchUndoArmed = false; _fadeUndoArmed = null; NotifySelectionChanged(); if (refresh) RefreshScene();
    }
    /// <summary>
    /// Taken at the start of a drag. PreviewMoveSelection adds each delta to these original starts
    /// rather than to the current ones, so repeated previews do not build up.
    /// </summary>
    public IReadOnlyDictionary<Guid, double> CaptureSelectedStarts() => SelectedClips.ToDictionary(c => c.Id, c => c.StartSeconds);
    /// <summary>
    /// Maps each selected clip id to the index of the track it starts on, for use as the base of
    /// vertical drags.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> CaptureSelectedTrackIndices()
    {
        var positions = new Dictionary<Guid, int>();
        for (var i = 0; i < Tracks.Count; i++)
            foreach (var clip in Tracks[i].Clips.Where(c => c.IsSelected)) positions[clip.Id] = i;
        return positions;
    }
    /// <summary>
    /// Records one undo entry for the whole drag, and only when something is selected.
    /// </summary>
    public void BeginInteractiveMove() { if (SelectedClips.Count > 0) PushUndo(); }
    public void PreviewMoveSelection(IReadOnlyDictionary<Guid, double> starts, IReadOnlyDictionary<Guid, int> originalTrackIndices, double deltaSeconds, int trackDelta)
    {
        if (starts.Count is 0) return;
        // The delta is limited so the earliest clip stops at zero. With starts 2 and 5 and a delta
        // of -3, the delta becomes -2, so the clips land at 0 and 3.
        var minimum = starts.Values.DefaultIfEmpty(0).Min(); deltaSeconds = Math.Max(deltaSeconds, -minimum);
        // The delta itself is snapped, not the positions, so clips that were off the 0.05 grid
        // stay off it. Snapping can push a clamped delta slightly below the earliest start, and
        // the Math.Max below catches that.
        if (SnapEnabled) deltaSeconds = Snap(deltaSeconds);
        var selected = SelectedClips.ToArray();
        for (var i = 0; i < selected.Length; i++)
        {
            var clip = selected[i];
            if (starts.TryGetValue(clip.Id, out var original)) clip.StartSeconds = Math.Max(0, original + deltaSeconds);
            if (!originalTrackIndices.TryGetValue(clip.Id, out var originalIndex)) continue;
            // Each clip moves relative to its own original track, so the vertical spacing between
            // clips survives until the top or bottom edge clamps it.
            var wanted = Math.Clamp(originalIndex + trackDelta, 0, Tracks.Count - 1);
            var current = Tracks.FirstOrDefault(track => track.Clips.Contains(clip));
            if (current is null || current == Tracks[wanted]) continue;
            // Both lists are updated so the model keeps matching what is shown.
            current.Clips.Remove(clip); current.Model.Clips.RemoveAll(model => model.Id == clip.Id);
            Tracks[wanted].Clips.Add(clip); Tracks[wanted].Model.Clips.Add(clip.Model);
        }
        RefreshScene();
    }
    /// <summary>
    /// No undo is pushed here, because BeginInteractiveMove already recorded the state before the
    /// drag.
    /// </summary>
    public void CommitInteractiveMove() { StatusText = SelectionCount + " Clip(s) verschoben."; RaiseSessionAudioChanged(); RefreshScene(); }
    public (MultitrackClipViewModel, int)? HitTest(double seconds, int trackIndex)
    {
        if (trackIndex < 0 || trackIndex >= Tracks.Count) return null;
        // Both clip ends count as inside. Where clips overlap, the one that starts latest wins the
        // hit.
        var clip = Tracks[trackIndex].Clips.OrderByDescending(c => c.StartSeconds).FirstOrDefault(c => seconds >= c.StartSeconds && seconds <= c.EndSeconds);
        return clip is null ? null : (clip, trackIndex);
    }
    public void CopySelected()
    {
        // The clipboard is emptied before the selection is checked, so copying with nothing
        // selected leaves it empty.
        _clipboard.Clear(); var selected = SelectedClips; if (selected.Count is 0) return;
        var earliest = selected.Min(c => c.StartSeconds);
        // Starts are stored relative to the earliest selected clip, so clips at 4 s and 6.5 s
        // become 0 and 2.5.
        foreach (var (track, index) in Tracks.Select((value, index) => (value, index))) foreach (var clip in track.Clips.Where(c => c.IsSelected)) _clipboard.Add(new(index, clip.StartSeconds - earliest, CloneModel(clip.Model)));
        PasteCommand.RaiseCanExecuteChanged(); OnPropertyChanged(nameof(CanPaste)); StatusText = $"{_clipboard.Count} Clip(s) kopiert.";
    }
    /// <summary>
    /// DeleteSelected records the undo entry. The clipboard filled by CopySelected stays for
    /// pasting.
    /// </summary>
    public void CutSelected() { if (SelectedClips.Count is 0) return; CopySelected(); DeleteSelected(); StatusText = $"{_clipboard.Count} Clip(s) ausgeschnitten."; }
    public void PasteAtPlayhead()
    {
        if (_clipboard.Count is 0) return;
        // Pasting clears the current selection so that only the pasted clips end up selected.
        PushUndo(); if (Tracks.Count is 0) Tracks.Add(CreateTrack("Spur 1")); ClearSelection(false);
        foreach (var item in _clipboard)
        {
            // Track indices are absolute and are clamped, so clips copied from track 5 land on the
            // last track when fewer tracks remain.
            var trackIndex = Math.Clamp(item.TrackIndex, 0, Tracks.Count - 1);
            var source = MediaPool.FirstOrDefault(m => string.Equals(m.FilePath, item.Model.SourceFile, StringComparison.OrdinalIgnoreCase));
            // Clips whose source has left the pool are skipped.
            if (source is null) continue;
            // Cloning again gives each paste fresh ids, so pasting the same clipboard twice does
            // not create duplicate clip ids.
            var model = CloneModel(item.Model); model.TimelinePosition = TimeSpan.FromSeconds(Math.Max(0, PlayheadSeconds + item.RelativeStart));
            var clip = CreateClip(model, source); clip.IsSelected = true; Tracks[trackIndex].Clips.Add(clip); Tracks[trackIndex].Model.Clips.Add(model);
        }
        NotifySelectionChanged(); RefreshScene(); StatusText = $"{_clipboard.Count} Clip(s) bei {PlayheadText} eingefügt."; RaiseSessionAudioChanged();
    }
    public void Undo()
    {
        // The current state goes onto the opposite stack before the popped snapshot replaces the
        // pool and all tracks. Redo mirrors this.
        if (_undo.Count is 0) return; _redo.Push(CaptureSnapshot()); RestoreSnapshot(_undo.Pop()); StatusText = "Mehrspur: Rückgängig."; RaiseSessionAudioChanged();
    }
    public void Redo()
    {
        if (_redo.Count is 0) return; _undo.Push(CaptureSnapshot()); RestoreSnapshot(_redo.Pop()); StatusText = "Mehrspur: Wiederholt."; RaiseSessionAudioChanged();
    }
    private async Task AddMediaFromDialogAsync() { await ImportFilesAsync(_fileDialog.SelectAudioFiles()); }
    private void AddTrack() { PushUndo(); Tracks.Add(CreateTrack("Track " + (Tracks.Count + 1))); RefreshScene(); StatusText = "Neue Audiospur angelegt."; RaiseSessionAudioChanged(); }
    /// <summary>
    /// The track view model receives RefreshScene and RaiseSessionAudioChanged as callbacks. Each
    /// new track takes the next palette colour.
    /// </summary>
    private MultitrackTrackViewModel CreateTrack(string name) => new(new AudioTrack { Name = name, Role = "Other", ColorArgb = TrackAppearance.Color(_nextTrackColor++) }, RefreshScene, RaiseSessionAudioChanged);
    private MultitrackClipViewModel CreateClip(AudioClip model, MediaPoolItemViewModel source) => new(model, source, RefreshScene);
    private void SplitAtPlayhead()
    {
        // Only selected clips where the playhead is more than 1 ms inside both edges are split.
        var targets = SelectedClips.Where(c => PlayheadSeconds > c.StartSeconds + .001 && PlayheadSeconds < c.EndSeconds - .001).ToArray();
        if (targets.Length is 0) { StatusText = "Abspielkopf muss innerhalb eines markierten Clips stehen."; return; }
        PushUndo();
        foreach (var clip in targets)
        {
            var track = Tracks.First(t => t.Clips.Contains(clip));
            // The timeline distance is divided by the stretch ratio to get source seconds. A clip
            // at 10 s with ratio 2 and the playhead at 14 gives 2 source seconds, so the right
            // half starts at 14 with its source offset moved 2 s later.
            var relative = (PlayheadSeconds - clip.StartSeconds) / Math.Max(.001, clip.StretchRatio);
            var sourceDuration = clip.Model.SourceDuration.TotalSeconds;
            // The clamp leaves both halves at least 1 ms of source.
            relative = Math.Clamp(relative, .001, sourceDuration - .001);
            // The right half inherits gain, group and fade-out. Its fade-in is cleared so the cut
            // starts at full level.
            var right = CloneModel(clip.Model); right.TimelinePosition = TimeSpan.FromSeconds(PlayheadSeconds); right.SourceOffset = clip.Model.SourceOffset + TimeSpan.FromSeconds(relative); right.SourceDuration = TimeSpan.FromSeconds(sourceDuration - relative); right.FadeIn = TimeSpan.Zero;
            // The original clip is shortened in place and loses its fade-out. It stays selected
            // next to the new right half.
            clip.Model.SourceDuration = TimeSpan.FromSeconds(relative); clip.Model.FadeOut = TimeSpan.Zero; clip.RefreshGeometry();
            var rightViewModel = CreateClip(right, clip.Source); rightViewModel.IsSelected = true; track.Clips.Add(rightViewModel); track.Model.Clips.Add(right);
        }
        NotifySelectionChanged(); RefreshScene(); StatusText = $"{targets.Length} Clip(s) bei {PlayheadText} geschnitten."; RaiseSessionAudioChanged();
    }
    private void GroupSelected()
    {
        // A single new id replaces any groups the selected clips belonged to before.
        var selected = SelectedClips; if (selected.Count < 2) return; PushUndo(); var id = Guid.NewGuid(); foreach (var clip in selected) clip.GroupId = id; RefreshCommands(); StatusText = $"{selected.Count} Clips gruppiert.";
    }
    private void UngroupSelected()
    {
        var targets = SelectedClips.Where(c => c.GroupId is not null).ToArray(); if (targets.Length is 0) return;
        // Dissolves every group touched by the selection, including members that are not selected,
        // on any track.
        PushUndo(); var groups = targets.Select(c => c.GroupId).Where(g => g is not null).ToHashSet(); foreach (var clip in Tracks.SelectMany(t => t.Clips).Where(c => c.GroupId is not null && groups.Contains(c.GroupId))) clip.GroupId = null; RefreshCommands(); StatusText = "Gruppe aufgehoben.";
    }
    private void DuplicateSelected()
    {
        // Holds the new copies so they can be selected after the loop.
        if (SelectedClips.Count is 0) return; PushUndo(); var created = new List<MultitrackClipViewModel>();
        foreach (var track in Tracks)
            foreach (var source in track.Clips.Where(c => c.IsSelected).ToArray())
            {
                // Each copy sits 0.05 s after the end of its source on the same track. It is
                // ungrouped and gets a new id.
                var model = CloneModel(source.Model); model.TimelinePosition = TimeSpan.FromSeconds(source.EndSeconds + .05); model.GroupId = null;
                var clip = CreateClip(model, source.Source); track.Clips.Add(clip); track.Model.Clips.Add(model); created.Add(clip); source.IsSelected = false;
            }
        foreach (var clip in created) clip.IsSelected = true; NotifySelectionChanged(); RefreshScene(); StatusText = $"{created.Count} Clip(s) dupliziert."; RaiseSessionAudioChanged();
    }
    /// <summary>
    /// SetAutomationPoint records no undo entry of its own, so a drag that edits points must call
    /// this once before its first point.
    /// </summary>
    public void BeginMixLineEdit()
    {
        // The edit is recorded once for the whole press -> drag -> release
        // gesture. Intermediate pointer movements intentionally do not grow
        // the undo stack.
        PushUndo();
    }

    public AutomationPoint SetAutomationPoint(MultitrackTrackViewModel track, bool pan, AutomationPoint? previous, double seconds, double value)
    {
        var points = pan ? track.Model.PanAutomation : track.Model.VolumeAutomation;
        // Time is snapped and kept at zero or above. Pan is clamped to -1..1 and volume to
        // -60..12.
        seconds = Math.Max(0, Snap(seconds));
        value = Math.Clamp(value, pan ? -1 : -60, pan ? 1 : 12);
        // An empty curve is first seeded flat at 0 from time 0 to the later of seconds + 1 and the
        // content end (at least 1). With 30 s of content, a click at 10 gives (0,0), (30,0) and
        // then the new point.
        if (points.Count is 0) { points.Add(new(0, 0)); points.Add(new(Math.Max(seconds + 1, Math.Max(1, SessionContentDurationSeconds)), 0)); }
        // Removing the previous point turns repeated calls during a drag into a move. The next
        // line keeps at most one point per time.
        if (previous is not null) points.Remove(previous);
        points.RemoveAll(point => Math.Abs(point.TimeSeconds - seconds) < .0001);
        var result = new AutomationPoint(seconds, value); points.Add(result); points.Sort((a, b) => a.TimeSeconds.CompareTo(b.TimeSeconds));
        RefreshScene(); RaiseSessionAudioChanged(); StatusText = (pan ? "Balance" : "Lautstärke") + $"-Punkt: {seconds:0.00} s · {value:0.00}";
        // The caller passes this back as previous on the next movement of the same point.
        return result;
    }

    public void RemoveAutomationPoint(MultitrackTrackViewModel track, bool pan, AutomationPoint point)
    {
        var points = pan ? track.Model.PanAutomation : track.Model.VolumeAutomation;
        // Nothing is recorded when the point is not on the curve.
        if (!points.Contains(point)) return;
        PushUndo(); points.Remove(point); RefreshScene(); RaiseSessionAudioChanged();
    }

    public void ClearAutomation(MultitrackTrackViewModel track, bool pan)
    {
        var points = pan ? track.Model.PanAutomation : track.Model.VolumeAutomation;
        // An empty curve is left alone, so no undo entry is made.
        if (points.Count is 0) return;
        PushUndo(); points.Clear(); RefreshScene(); RaiseSessionAudioChanged();
    }
    public uint GroupColor(Guid id)
    {
        // The first request for a group takes the next index. The +3 offset means the first group
        // gets palette entry 3 and the second gets 4.
        if (!_groupColors.TryGetValue(id, out var index)) _groupColors[id] = index = _groupColors.Count;
        return TrackAppearance.Color(index + 3);
    }

    private void RemoveEmptyTracks()
    {
        // A track counts as empty when it has no clips, even if it has automation or effects.
        var empty = Tracks.Where(track => track.Clips.Count is 0).ToArray();
        if (empty.Length is 0) return;
        PushUndo();
        foreach (var track in empty) Tracks.Remove(track);
        FinishRemoval(empty.Length is 1 ? "Eine leere Spur entfernt." : $"{empty.Length} leere Spuren entfernt.");
    }

    /// <summary>
    /// The track's clips and automation go with it. Undo brings them back.
    /// </summary>
    public void RemoveTrack(MultitrackTrackViewModel track)
    {
        if (!Tracks.Contains(track)) return;
        PushUndo(); Tracks.Remove(track); FinishRemoval("Spur '" + track.Name + "' gelöscht.");
    }

    public void ClearTrack(MultitrackTrackViewModel track)
    {
        // Nothing happens when there is nothing to clear. Name, mix settings and effects are kept.
        if (!Tracks.Contains(track) || (track.Clips.Count is 0 && track.Model.VolumeAutomation.Count is 0 && track.Model.PanAutomation.Count is 0)) return;
        PushUndo(); track.Clips.Clear(); track.Model.Clips.Clear(); track.Model.VolumeAutomation.Clear(); track.Model.PanAutomation.Clear();
        FinishRemoval("Inhalt von '" + track.Name + "' entfernt.");
    }

    public void RemoveMedia(MediaPoolItemViewModel item)
    {
        // Items still loading cannot be removed.
        if (!MediaPool.Contains(item) || item.IsLoading) return;
        PushUndo();
        foreach (var track in Tracks)
        {
            // Clips on every track that use this source are removed as well. Undo restores the
            // pool item and the clips together.
            var clips = track.Clips.Where(clip => string.Equals(clip.Model.SourceFile, item.FilePath, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var clip in clips) { track.Clips.Remove(clip); track.Model.Clips.RemoveAll(model => model.Id == clip.Id); }
        }
        MediaPool.Remove(item);
        FinishRemoval("'" + item.Name + "' aus Pool und Spuren entfernt. Originaldatei bleibt erhalten.");
    }

    private void FinishRemoval(string status)
    {
        NotifySelectionChanged(); RefreshScene(); RaiseSessionAudioChanged(); StatusText = status;
    }

    /// <summary>
    /// Lazily yields every source and playback path used by the pool, the tracks, both undo stacks
    /// and the clipboard. It is read when enumerated and may contain repeats and blank entries.
    /// </summary>
    public IEnumerable<string> ReferencedFiles()
    {
        foreach (var item in MediaPool) { yield return item.FilePath; yield return item.PlaybackFilePath; }
        foreach (var clip in Tracks.SelectMany(t => t.Clips)) { yield return clip.Model.SourceFile; yield return clip.Model.PlaybackFile; }
        foreach (var snapshot in _undo.Concat(_redo))
        {
            foreach (var item in snapshot.Media) { yield return item.FilePath; yield return item.PlaybackFilePath; }
            foreach (var clip in snapshot.Tracks.SelectMany(t => t.Clips)) { yield return clip.Model.SourceFile; yield return clip.Model.PlaybackFile; }
        }
        foreach (var clip in _clipboard) { yield return clip.Model.SourceFile; yield return clip.Model.PlaybackFile; }
    }
    private void DeleteSelected()
    {
        // Clips are matched by id across all tracks.
        var selected = SelectedClips; if (selected.Count is 0) return; PushUndo(); var ids = selected.Select(c => c.Id).ToHashSet();
        foreach (var track in Tracks)
        {
            var removing = track.Clips.Where(c => ids.Contains(c.Id)).ToArray();
            foreach (var clip in removing) { track.Clips.Remove(clip); track.Model.Clips.RemoveAll(model => model.Id == clip.Id); }
        }
        NotifySelectionChanged(); RefreshScene(); StatusText = $"{selected.Count} Clip(s) gelöscht."; RaiseSessionAudioChanged();
    }
    private void SetSelectedStretch(double ratio, bool pushUndo)
    {
        var selected = SelectedClips; if (selected.Count is 0) return; if (pushUndo) PushUndo();
        // The ratio is limited to 0.5..2, which is 50% to 200%, and the same value is applied to
        // every selected clip.
        ratio = Math.Clamp(ratio, .5, 2);
        foreach (var clip in selected) clip.StretchRatio = ratio;
        OnPropertyChanged(nameof(SelectedStretchPercent)); OnPropertyChanged(nameof(StretchText));
        RefreshScene(); StatusText = $"Time-Stretch {ratio * 100:0.0}% · nicht-destruktive Clip-Geometrie."; RaiseSessionAudioChanged();
    }
    private void PushUndo()
    {
        // RefreshCommands makes Undo enabled and Redo disabled after every new entry.
        _undo.Push(CaptureSnapshot()); _redo.Clear(); RefreshCommands();
    }
    private SessionSnapshot CaptureSnapshot()
    {
        // Clip models are cloned with their ids kept, so later edits to the live models leave the
        // snapshot unchanged. Automation and effects lists are copied into arrays.
        var tracks = Tracks.Select(track => new TrackSnapshot(track.Id, track.Name, track.Role, track.VolumeDb, track.Pan, track.Mute, track.Solo, track.RecordArmed, track.Model.ColorArgb, track.Model.VolumeAutomation.ToArray(), track.Model.PanAutomation.ToArray(), track.Clips.Select(c => new ClipSnapshot(CloneModel(c.Model, true), c.IsSelected)).ToArray(), track.Model.Effects.ToArray())).ToArray();
        return new(tracks, MediaPool.ToArray(), PlayheadSeconds, Zoom, ViewStartSeconds, SnapEnabled);
    }
    private void RestoreSnapshot(SessionSnapshot snapshot)
    {
        // The pool is restored first, because clips below are joined to pool items by source path.
        MediaPool.Clear(); foreach (var item in snapshot.Media) MediaPool.Add(item); Tracks.Clear();
        foreach (var trackSnapshot in snapshot.Tracks)
        {
            var model = new AudioTrack { Id = trackSnapshot.Id, Name = trackSnapshot.Name, Role = trackSnapshot.Role, VolumeDb = trackSnapshot.VolumeDb, Pan = trackSnapshot.Pan, Mute = trackSnapshot.Mute, Solo = trackSnapshot.Solo, RecordArmed = trackSnapshot.RecordArmed, ColorArgb = trackSnapshot.ColorArgb };
            model.VolumeAutomation.AddRange(trackSnapshot.VolumeAutomation); model.PanAutomation.AddRange(trackSnapshot.PanAutomation); model.Effects.AddRange(trackSnapshot.Effects);
            var track = new MultitrackTrackViewModel(model, RefreshScene, RaiseSessionAudioChanged);
            foreach (var clipSnapshot in trackSnapshot.Clips)
            {
                var source = MediaPool.FirstOrDefault(item => string.Equals(item.FilePath, clipSnapshot.Model.SourceFile, StringComparison.OrdinalIgnoreCase));
                // A clip whose source is not in the restored pool is dropped.
                if (source is null) continue;
                // Cloned again so the snapshot stays as it was. OpenArrangementAsync still uses it
                // for ArrangementContent afterwards.
                var clipModel = CloneModel(clipSnapshot.Model, true); model.Clips.Add(clipModel);
                var clip = CreateClip(clipModel, source); clip.IsSelected = clipSnapshot.Selected; track.Clips.Add(clip);
            }
            Tracks.Add(track);
        }
        // View fields are written directly, skipping the setters' clamps, and the change
        // notifications are raised by hand below. RefreshScene then pulls the view start back into
        // range.
        _zoom = snapshot.Zoom; _viewStartSeconds = snapshot.ViewStartSeconds; _playheadSeconds = snapshot.PlayheadSeconds; _stretchUndoArmed = false; _fadeUndoArmed = null; SnapEnabled = snapshot.SnapEnabled;
        OnPropertyChanged(nameof(Zoom)); OnPropertyChanged(nameof(ZoomText)); OnPropertyChanged(nameof(ViewStartSeconds));
        OnPropertyChanged(nameof(PlayheadSeconds));
        OnPropertyChanged(nameof(PlayheadText));
        NotifySelectionChanged(); RefreshScene(); RefreshCommands();
    }
    private void NotifySelectionChanged()
    {
        // Raises every selection-dependent property and the command states, then tells listeners
        // through SelectionChanged.
        OnPropertyChanged(nameof(SelectedClips)); OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(SelectionCount)); OnPropertyChanged(nameof(SelectionText)); OnPropertyChanged(nameof(SelectedStretchPercent)); OnPropertyChanged(nameof(StretchText)); OnPropertyChanged(nameof(SelectedFadeInSeconds)); OnPropertyChanged(nameof(SelectedFadeOutSeconds)); RefreshCommands(); SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    private void RefreshCommands()
    {
        SplitCommand.RaiseCanExecuteChanged(); GroupCommand.RaiseCanExecuteChanged(); UngroupCommand.RaiseCanExecuteChanged(); DuplicateCommand.RaiseCanExecuteChanged(); DeleteCommand.RaiseCanExecuteChanged(); ResetStretchCommand.RaiseCanExecuteChanged(); UndoCommand.RaiseCanExecuteChanged(); RedoCommand.RaiseCanExecuteChanged(); CopyCommand.RaiseCanExecuteChanged(); CutCommand.RaiseCanExecuteChanged(); PasteCommand.RaiseCanExecuteChanged(); OnPropertyChanged(nameof(CanUndo)); OnPropertyChanged(nameof(CanRedo)); OnPropertyChanged(nameof(CanPaste));
    }
    private void RaiseSessionAudioChanged()
    {
        RemoveEmptyTracksCommand.RaiseCanExecuteChanged();
        SessionAudioChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Recomputes the window the same way VisibleDurationSeconds does. If content shrank, the view
    /// start is pulled back without a notification: duration falling to 60 at zoom 2 caps a start
    /// of 80 at 30.
    /// </summary>
    private void RefreshScene()
    {
        _sceneVersion++;
        var duration = SessionDurationSeconds; var visible = Math.Max(1, duration / Zoom); var maxOffset = Math.Max(0, duration - visible);
        if (_viewStartSeconds > maxOffset) _viewStartSeconds = maxOffset;
        RenderScene = BuildRenderScene();
        OnPropertyChanged(nameof(SessionContentDurationSeconds)); OnPropertyChanged(nameof(SessionDurationSeconds)); OnPropertyChanged(nameof(VisibleDurationSeconds));
    }
    private MultitrackRenderScene BuildRenderScene()
    {
        // Zoom is clamped to the same 1..64 range before it divides the duration.
        var duration = SessionDurationSeconds; var visible = Math.Max(1, duration / Math.Clamp(_zoom, 1, 64));
        var tracks = Tracks.Select(track => new MultitrackRenderTrack(track.Id, track.Name, track.Mute, track.Solo, track.Clips.Select(clip => new MultitrackRenderClip(clip.Id, clip.Name, clip.StartSeconds, clip.DurationSeconds, clip.SourceOffsetSeconds, clip.SourceDurationSeconds, clip.StretchRatio, clip.FadeInSeconds, clip.FadeOutSeconds, clip.IsSelected, clip.Waveform, clip.Model.GainDb)).ToArray(), track.Model.ColorArgb, track.VolumeDb, track.Pan, track.Model.VolumeAutomation.ToArray(), track.Model.PanAutomation.ToArray())).ToArray();
        return new(duration, _viewStartSeconds, visible, _playheadSeconds, _verticalScrollOffset, TrackHeight, tracks, _sceneVersion);
    }
    private MultitrackClipViewModel? FindClip(Guid id) => Tracks.SelectMany(t => t.Clips).FirstOrDefault(c => c.Id == id);
    /// <summary>
    /// Rounds to the nearest 0.05 s while snapping is on. 1.23 becomes 1.25 and 1.22 becomes 1.2.
    /// </summary>
    private double Snap(double seconds) => SnapEnabled ? Math.Round(seconds / .05) * .05 : seconds;
    /// <summary>
    /// Gives a new Id unless preserveId is set. The overrides replace only when non-null, so
    /// passing string.Empty stores an empty playback path.
    /// </summary>
    private static AudioClip CloneModel(AudioClip source, bool preserveId = false, string? sourcePath = null, string? playbackPath = null) => new() { Id = preserveId ? source.Id : Guid.NewGuid(), SourceFile = sourcePath ?? source.SourceFile, PlaybackFile = playbackPath ?? source.PlaybackFile, Name = source.Name, TimelinePosition = source.TimelinePosition, SourceOffset = source.SourceOffset, SourceDuration = source.SourceDuration, StretchRatio = source.StretchRatio, GainDb = source.GainDb, FadeIn = source.FadeIn, FadeOut = source.FadeOut, GroupId = source.GroupId };
    /// <summary>
    /// Under an hour this gives "01:15.500" for 75.5 s. From an hour on it adds hours, as in
    /// "1:02:05.000".
    /// </summary>
    private static string FormatTime(double seconds) { var time = TimeSpan.FromSeconds(Math.Max(0, seconds)); return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss\.fff") : time.ToString(@"mm\:ss\.fff"); }

    /// <summary>
    /// Starts from a normal snapshot. When captureEffect is given, each track's effect is replaced
    /// by its result, one after another, with cancellation checked before each call. The live
    /// session is never changed.
    /// </summary>
    private async Task<SessionSnapshot> CaptureArrangementAsync(Func<Ixtalin.Core.Audio.VstEffectSetting, Task<Ixtalin.Core.Audio.VstEffectSetting>>? captureEffect, CancellationToken token)
    {
        var snapshot = CaptureSnapshot();
        if (captureEffect is not null)
        {
            var tracksWithCurrentEffects = new List<TrackSnapshot>(snapshot.Tracks.Length);
            foreach (var track in snapshot.Tracks)
            {
                var effects = new Ixtalin.Core.Audio.VstEffectSetting[track.Effects.Length];
                for (var i = 0; i < effects.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    effects[i] = await captureEffect(track.Effects[i]);
                }
                tracksWithCurrentEffects.Add(track with { Effects = effects });
            }
            // The with expressions give a new snapshot record and leave the captured one
            // untouched.
            snapshot = snapshot with { Tracks = [.. tracksWithCurrentEffects] };
        }
        return snapshot;
    }
    internal async Task<string> GetArrangementContentAsync(Func<Ixtalin.Core.Audio.VstEffectSetting, Task<Ixtalin.Core.Audio.VstEffectSetting>>? captureEffect = null, CancellationToken token = default) => ArrangementContent(await CaptureArrangementAsync(captureEffect, token));
    /// <summary>
    /// Serialises media paths, tracks with their clips (ids kept, playback path emptied) and the
    /// snap setting. Playhead, zoom, view start and selection are not included, so view changes do
    /// not alter this string. Save and open both return it.
    /// </summary>
    private static string ArrangementContent(SessionSnapshot snapshot) => System.Text.Json.JsonSerializer.Serialize(new
    {
        Media = snapshot.Media.Select(item => item.FilePath),
        Tracks = snapshot.Tracks.Select(track => new
        {
            track.Id,
            track.Name,
            track.Role,
            track.VolumeDb,
            track.Pan,
            track.Mute,
            track.Solo,
            track.RecordArmed,
            track.ColorArgb,
            track.VolumeAutomation,
            track.PanAutomation,
            track.Effects,
            Clips = track.Clips.Select(clip => CloneModel(clip.Model, true, null, string.Empty)),
        }),
        snapshot.SnapEnabled,
    });
    internal async Task<string> SaveArrangementAsync(string destination, CancellationToken token, Func<Ixtalin.Core.Audio.VstEffectSetting, Task<Ixtalin.Core.Audio.VstEffectSetting>>? captureEffect = null)
    {
        var snapshot = await CaptureArrangementAsync(captureEffect, token);
        // Source paths from the pool and the clips, made distinct with the same comparer as the
        // dictionary, so Add below never meets a duplicate key. A pool item whose import failed
        // has no waveform and is left out, so the saved file opens again.
        var referenced = snapshot.Media.Where(media => media.Waveform is not null).Select(media => media.FilePath).Concat(snapshot.Tracks.SelectMany(track => track.Clips).Select(clip => clip.Model.SourceFile)).Distinct(StringComparer.OrdinalIgnoreCase);
        var stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each file is stored once, in sequence, and the stored path is remembered for rewriting
        // the clips.
        foreach (var source in referenced) stored.Add(source, await _projectSerializer.StoreMediaAsync(destination, source, token));
        // Every clip source was among the referenced paths, so the lookup always finds it. Saved
        // clips point at the stored copy with an empty playback path, and selection is not kept.
        var tracks = snapshot.Tracks.Select(track => new Ixtalin.Project.Models.MultitrackProjectTrack(track.Id, track.Name, track.Role, track.VolumeDb, track.Pan, track.Mute, track.Solo, track.RecordArmed, track.ColorArgb, track.VolumeAutomation, track.PanAutomation, track.Clips.Select(clip => CloneModel(clip.Model, true, stored[clip.Model.SourceFile], string.Empty)).ToArray(), track.Effects)).ToArray();
        var project = new Ixtalin.Project.Models.IxtalinProjectFile { ProjectName = Path.GetFileNameWithoutExtension(destination), SourceFiles = [.. stored.Values.Distinct(StringComparer.OrdinalIgnoreCase)], Arrangement = new(tracks, snapshot.PlayheadSeconds, snapshot.Zoom, snapshot.ViewStartSeconds, snapshot.SnapEnabled) };
        await _projectSerializer.SaveAsync(destination, project, token);
        StatusText = "Arrangement gespeichert: " + Path.GetFileName(destination);
        return ArrangementContent(snapshot);
    }

    internal async Task<string> OpenArrangementAsync(string projectPath, CancellationToken token, Func<Task<bool>> canReplace)
    {
        var project = await _projectSerializer.LoadAsync(projectPath, token);
        // Only schema version 1 with an arrangement is accepted.
        if (project.SchemaVersion != 1 || project.Arrangement is not { } arrangement) throw new InvalidDataException("Die Datei enthält kein unterstütztes Ixtalin-Mehrspur-Arrangement.");
        var parent = Path.GetDirectoryName(projectPath);
        // Maps each stored path to a full path. Relative paths are resolved against the project's
        // folder, and absolute paths are kept.
        var paths = project.SourceFiles.Concat(arrangement.Tracks.SelectMany(track => track.Clips).Select(clip => clip.SourceFile)).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path => path, path => Path.GetFullPath(path, parent!), StringComparer.OrdinalIgnoreCase);
        var missing = paths.Values.Where(path => !File.Exists(path)).ToArray();
        // All missing files are listed in one exception before any media work starts.
        if (missing.Length > 0) throw new IOException("Projektmedien fehlen. Die .cres-Datei und ihr Medienordner müssen zusammenbleiben.\n" + string.Join("\n", missing));
        var media = new Dictionary<string, MediaPoolItemViewModel>(StringComparer.OrdinalIgnoreCase);
        // Unlike import, a preparation failure here is not caught, so it ends the open with the
        // current session unchanged.
        foreach (var path in paths.Values.Distinct(StringComparer.OrdinalIgnoreCase)) { var item = new MediaPoolItemViewModel(path); await PrepareMediaAsync(item, token); item.IsLoading = false; media.Add(path, item); }
        // Clips receive the resolved source path and the prepared playback path. They load
        // unselected, and null effects become an empty list.
        var tracks = arrangement.Tracks.Select(track => new TrackSnapshot(track.Id, track.Name, track.Role, track.VolumeDb, track.Pan, track.Mute, track.Solo, track.RecordArmed, track.ColorArgb, track.VolumeAutomation, track.PanAutomation, track.Clips.Select(clip => { var item = media[paths[clip.SourceFile]]; return new ClipSnapshot(CloneModel(clip, true, item.FilePath, item.PlaybackFilePath), false); }).ToArray(), track.Effects ?? [])).ToArray();

        // File analysis is deliberately asynchronous, so the current session
        // must remain untouched until the entire project has loaded.
        if (!await canReplace()) throw new InvalidOperationException("Das aktuelle Arrangement wurde während des Ladens geändert. Bitte erneut öffnen.");
        // Checked again after canReplace, which is the last step before the session is replaced.
        token.ThrowIfCancellationRequested();
        // With history and clipboard cleared, Undo cannot go back to the previous session.
        _undo.Clear(); _redo.Clear(); _clipboard.Clear();
        var snapshot = new SessionSnapshot(tracks, media.Values.ToArray(), arrangement.PlayheadSeconds, arrangement.Zoom, arrangement.ViewStartSeconds, arrangement.SnapEnabled);
        RestoreSnapshot(snapshot);
        VerticalScrollOffset = 0; RaiseSessionAudioChanged(); StatusText = "Arrangement geöffnet: " + project.ProjectName;
        return ArrangementContent(snapshot);
    }

    internal void SetTrackEffects(MultitrackTrackViewModel track, IReadOnlyList<Ixtalin.Core.Audio.VstEffectSetting> effects)
    {
        // An equal effect list is ignored, so no empty undo entry is made.
        if (!Tracks.Contains(track) || track.Model.Effects.SequenceEqual(effects)) return;
        PushUndo();
        track.Model.Effects.Clear(); track.Model.Effects.AddRange(effects); track.NotifyEffectsChanged(); RaiseSessionAudioChanged();
    }
    private async Task PrepareMediaAsync(MediaPoolItemViewModel item, CancellationToken token)
    {
        item.Status = "Bereite Session-Audio vor ...";
        var source = item.FilePath;
        // The cache decides the playback file. When it returns a blank path, the original file is
        // analysed instead.
        item.PlaybackFilePath = await _mediaCache.PreparePlaybackFileAsync(source, token);
        var analysisFile = string.IsNullOrWhiteSpace(item.PlaybackFilePath) ? source : item.PlaybackFilePath;
        item.Waveform = await _waveformPeakReader.ReadAsync(analysisFile, 65536, token);
        // Any analysis file other than the source counts as converted, which the status reports.
        var converted = !string.Equals(analysisFile, source, StringComparison.OrdinalIgnoreCase);
        item.Status = $"{item.DurationText}{(converted ? " · 48 kHz Session-PCM" : "")} · bereit";
    }
    private sealed record ClipboardClip(int TrackIndex, double RelativeStart, AudioClip Model);
    /// <summary>
    /// Also serves as the in-memory form of an arrangement being saved or opened.
    /// </summary>
    private sealed record SessionSnapshot(TrackSnapshot[] Tracks, MediaPoolItemViewModel[] Media, double PlayheadSeconds, double Zoom, double ViewStartSeconds, bool SnapEnabled);
    private sealed record TrackSnapshot(Guid Id, string Name, string Role, double VolumeDb, double Pan, bool Mute, bool Solo, bool RecordArmed, uint ColorArgb, AutomationPoint[] VolumeAutomation, AutomationPoint[] PanAutomation, ClipSnapshot[] Clips, Ixtalin.Core.Audio.VstEffectSetting[] Effects);
    /// <summary>
    /// Keeps the selection flag so undo restores what was selected.
    /// </summary>
    private sealed record ClipSnapshot(AudioClip Model, bool Selected);
}
