/*
 * Wraps one AudioTrack model as a bindable track row. Every setter writes straight into the model,
 * raises its own change notification and then calls the visual callback, and the mixing setters
 * also call the audio callback. Values are normalized before they are stored, so the model only
 * receives clamped levels, a non-empty trimmed name and a role from the fixed list. The effect
 * labels are computed from Model.Effects on each read and only refresh in the UI when
 * NotifyEffectsChanged is called.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Ixtalin.App.Infrastructure;
using Ixtalin.Core.Audio;
using Ixtalin.Multitrack.Models;

namespace Ixtalin.App.ViewModels;

/// <summary>
/// Spur eines Multitrack-Projekts. Lautstärke, Panorama sowie Mute/Solo
/// greifen unmittelbar in die Echtzeit-Mischung ein.
/// </summary>
public sealed class MultitrackTrackViewModel : ObservableObject
{
    /// <summary>
    /// Fixed role list; the Role setter maps anything outside it to "Other", and AvailableRoles
    /// exposes this same array.
    /// </summary>
    private static readonly string[] Roles =
    [
        "Lead Vocals", "Backing Vocals", "Drums", "Bass", "Brass",
        "Guitar", "Keyboard", "Percussion", "Strings", "Synth", "Other"
    ];

    private readonly Action _visualChanged;
    private readonly Action _audioChanged;

    public ObservableCollection<MultitrackClipViewModel> Clips { get; } = [];

    public MultitrackTrackViewModel(AudioTrack model, Action visualChanged, Action audioChanged)
    {
        Model = model;
        // The tint keeps only the low 24 bits of ColorArgb and uses a fixed alpha of 54, so
        // 0xFF3366CC gives R 0x33, G 0x66, B 0xCC at about 21 percent opacity.
        uint argb = model.ColorArgb;
        var tint = new SolidColorBrush(Color.FromArgb(
            54, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Frozen so the brush is immutable and can be shared without change tracking.
        tint.Freeze();
        TrackTint = tint;
        _visualChanged = visualChanged;
        _audioChanged = audioChanged;
    }

    public AudioTrack Model { get; }

    public Guid Id => Model.Id;

    private int ActiveEffectCount =>
        Model.Effects.Count(effect => !effect.Bypassed);

    public bool HasActiveEffects => ActiveEffectCount > 0;

    public string EffectsLabel => HasActiveEffects
        ? "FX · " + ActiveEffectCount
        : "FX";

    public string EffectsTooltip => HasActiveEffects
        ? "Aktive Spur-Effekte:\n" + string.Join("\n", Model.Effects
            .Where(effect => !effect.Bypassed).Select(effect => effect.Name))
        : Model.Effects.Count == 0
            ? "VST3-Effekte für diese Spur öffnen"
            : "Alle Spur-Effekte sind im Bypass.";

    public Brush TrackTint { get; }

    /// <summary>
    /// Must be called after Model.Effects or a bypass flag changes, because the three effect
    /// properties are derived on each read and nothing else announces them.
    /// </summary>
    internal void NotifyEffectsChanged()
    {
        OnPropertyChanged(nameof(HasActiveEffects));
        OnPropertyChanged(nameof(EffectsLabel));
        OnPropertyChanged(nameof(EffectsTooltip));
    }

    public string ColorHex => Ixtalin.Multitrack.Rendering.TrackAppearance.Hex(Model.ColorArgb);

    public IReadOnlyList<string> AvailableRoles => Roles;

    public string Name
    {
        get => Model.Name;
        set
        {
            // Blank input becomes "Spur" and other input is trimmed; an unchanged result raises
            // nothing.
            string normalized = string.IsNullOrWhiteSpace(value) ? "Spur" : value.Trim();
            if (Model.Name == normalized) return;
            Model.Name = normalized;
            OnPropertyChanged();
            _visualChanged();
        }
    }

    public string Role
    {
        get => string.IsNullOrWhiteSpace(Model.Role) ? "Other" : Model.Role!;
        set
        {
            string normalized = Roles.Contains(value) ? value : "Other";
            if (Model.Role == normalized) return;
            // Checked before the role is stored. A blank name, or one starting with "Track " or
            // "Spur ", counts as a default and is replaced by the role, so "Track 3" set to Bass
            // becomes "Bass", and later role changes leave that name alone.
            bool retainedDefaultName = string.IsNullOrWhiteSpace(Model.Name)
                || Model.Name.StartsWith("Track ", StringComparison.OrdinalIgnoreCase)
                || Model.Name.StartsWith("Spur ", StringComparison.OrdinalIgnoreCase);
            Model.Role = normalized;
            OnPropertyChanged();
            if (retainedDefaultName)
            {
                Model.Name = normalized;
                OnPropertyChanged(nameof(Name));
            }
            _visualChanged();
        }
    }

    public double VolumeDb
    {
        get => Model.VolumeDb;
        set
        {
            // Limited to -60 to +12 dB; differences under 0.0001 count as no change, so repeated
            // slider values do not retrigger the mix.
            double clamped = Math.Clamp(value, -60.0, 12.0);
            if (Math.Abs(Model.VolumeDb - clamped) < 0.0001) return;
            Model.VolumeDb = clamped;
            OnPropertyChanged();
            _visualChanged();
            _audioChanged();           // Echtzeit-Mischung übernimmt die Änderung.
        }
    }

    public double Pan
    {
        get => Model.Pan;
        set
        {
            double clamped = Math.Clamp(value, -1.0, 1.0);
            if (Math.Abs(Model.Pan - clamped) < 0.0001) return;
            Model.Pan = clamped;
            OnPropertyChanged();
            _visualChanged();
            _audioChanged();
        }
    }

    public bool Mute
    {
        get => Model.Mute;
        set
        {
            if (Model.Mute == value) return;
            Model.Mute = value;
            OnPropertyChanged();
            _visualChanged();
            _audioChanged();
        }
    }

    public bool Solo
    {
        get => Model.Solo;
        set
        {
            if (Model.Solo == value) return;
            Model.Solo = value;
            OnPropertyChanged();
            _visualChanged();
            _audioChanged();
        }
    }

    public bool RecordArmed
    {
        get => Model.RecordArmed;
        set
        {
            // Arming only updates visuals and does not call the audio callback.
            if (Model.RecordArmed == value) return;
            Model.RecordArmed = value;
            OnPropertyChanged();
            _visualChanged();
        }
    }
}
