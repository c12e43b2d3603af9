/*
 * Wraps an AudioClip model for the timeline and pairs it with the pool item that supplies its
 * waveform. Each setter clamps its input and writes it to the model. It then raises notices for
 * the values that depend on it and calls the owner's callback, so every edit reaches the timeline.
 * Derived values such as the end time are read from the model on every access.
 */
using System;
using Ixtalin.App.Infrastructure;
using Ixtalin.Multitrack.Models;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.ViewModels;

public sealed class MultitrackClipViewModel : ObservableObject
{
    private bool _isSelected;
    /// <summary>
    /// Invoked after every accepted edit, including selection changes.
    /// </summary>
    private readonly Action _changed;

    public MultitrackClipViewModel(AudioClip model, MediaPoolItemViewModel source, Action changed)
    {
        Model = model;
        Source = source;
        _changed = changed;
    }

    public AudioClip Model { get; }
    public MediaPoolItemViewModel Source { get; }
    public Guid Id => Model.Id;
    public string Name => Model.Name;
    public string SourceFile => Model.SourceFile;
    public WaveformData? Waveform => Source.Waveform;
    public double StartSeconds
    {
        get => Model.TimelinePosition.TotalSeconds;
        set
        {
            // Negative positions snap to 0, so -2.5 becomes 0. A change under one microsecond is
            // ignored and fires no notice or callback.
            var clamped = Math.Max(0, value);
            if (Math.Abs(clamped - StartSeconds) < 0.000001) return;
            Model.TimelinePosition = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged(nameof(StartSeconds));
            OnPropertyChanged(nameof(EndSeconds));
            _changed();
        }
    }
    public double SourceOffsetSeconds => Model.SourceOffset.TotalSeconds;
    public double SourceDurationSeconds => Model.SourceDuration.TotalSeconds;
    public double DurationSeconds => Model.Duration.TotalSeconds;
    /// <summary>
    /// A clip starting at 10 s with a duration of 4 s ends at 14.
    /// </summary>
    public double EndSeconds => StartSeconds + DurationSeconds;
    public double StretchRatio
    {
        get => Model.StretchRatio;
        set
        {
            // The ratio is kept between 0.25 and 4. The setter also notifies DurationSeconds and
            // EndSeconds so that bindings re-read the model's length.
            var clamped = Math.Clamp(value, 0.25, 4);
            if (Math.Abs(clamped - Model.StretchRatio) < 0.000001) return;
            Model.StretchRatio = clamped;
            OnPropertyChanged(nameof(StretchRatio));
            OnPropertyChanged(nameof(StretchPercent));
            OnPropertyChanged(nameof(DurationSeconds));
            OnPropertyChanged(nameof(EndSeconds));
            _changed();
        }
    }
    public double StretchPercent
    {
        get => StretchRatio * 100d;
        // 150 becomes a ratio of 1.5, and 1000 is clamped to 4, which reads back as 400.
        set => StretchRatio = value / 100d;
    }
    public double FadeInSeconds
    {
        get => Model.FadeIn.TotalSeconds;
        set
        {
            // The fade is clamped to 0 up to the clip duration, with no check for an unchanged
            // value. Every set therefore fires the callback. Each fade is clamped on its own.
            Model.FadeIn = TimeSpan.FromSeconds(Math.Clamp(value, 0, DurationSeconds));
            OnPropertyChanged(nameof(FadeInSeconds));
            _changed();
        }
    }
    public double FadeOutSeconds
    {
        get => Model.FadeOut.TotalSeconds;
        set
        {
            Model.FadeOut = TimeSpan.FromSeconds(Math.Clamp(value, 0, DurationSeconds));
            OnPropertyChanged(nameof(FadeOutSeconds));
            _changed();
        }
    }
    public Guid? GroupId
    {
        get => Model.GroupId;
        set
        {
            if (Model.GroupId == value)
                return;
            Model.GroupId = value;
            OnPropertyChanged(nameof(GroupId));
            _changed();
        }
    }
    public bool IsSelected { get => _isSelected; set { if (SetProperty(ref _isSelected, value)) _changed(); } }
    /// <summary>
    /// Re-raises every model-backed property and always calls the callback, so bindings re-read a
    /// model that was changed directly.
    /// </summary>
    public void RefreshGeometry()
    {
        OnPropertyChanged(nameof(StartSeconds));
        OnPropertyChanged(nameof(DurationSeconds));
        OnPropertyChanged(nameof(EndSeconds));
        OnPropertyChanged(nameof(StretchRatio));
        OnPropertyChanged(nameof(StretchPercent));
        OnPropertyChanged(nameof(FadeInSeconds));
        OnPropertyChanged(nameof(FadeOutSeconds));
        OnPropertyChanged(nameof(GroupId));
        _changed();
    }
}
