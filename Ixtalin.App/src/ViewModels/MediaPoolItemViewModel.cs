/*
 * Represents one imported audio file in the media pool. The display name comes from the file path,
 * and the item starts in a loading state with a status text. A waveform is assigned once analysis
 * finishes. Duration and its formatted text are computed from that waveform on every read.
 */
using System;
using System.IO;
using Ixtalin.App.Infrastructure;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.ViewModels;

public sealed class MediaPoolItemViewModel : ObservableObject
{
    private readonly Guid _id = Guid.NewGuid();
    private WaveformData? _waveform;
    private bool _isLoading = true;
    private string _status = "Analysiere ...";

    public MediaPoolItemViewModel(string filePath)
    {
        FilePath = filePath;
        Name = Path.GetFileName(filePath);
    }

    public Guid Id => _id;
    public string PlaybackFilePath { get; set; } = string.Empty;
    public string FilePath { get; }
    public string Name { get; }
    /// <summary>
    /// Duration and DurationText have no backing fields, so a new waveform must raise change
    /// notices for them too.
    /// </summary>
    public WaveformData? Waveform { get => _waveform; set { if (SetProperty(ref _waveform, value)) { OnPropertyChanged(nameof(Duration)); OnPropertyChanged(nameof(DurationText)); } } }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public TimeSpan Duration => Waveform?.Duration ?? TimeSpan.Zero;
    /// <summary>
    /// A missing or zero duration shows the placeholder. For example, 75.5 s gives "01:15.500" and
    /// 3725 s gives "1:02:05.000".
    /// </summary>
    public string DurationText => Duration <= TimeSpan.Zero ? "--:--.---" : Duration.TotalHours >= 1 ? Duration.ToString(@"h\:mm\:ss\.fff") : Duration.ToString(@"mm\:ss\.fff");
}
