/*
 * Holds one track's mixer settings and the lists it owns of automation points, effects and clips.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Multitrack.Models;

public sealed class AudioTrack
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "Spur";
    public uint ColorArgb { get; set; } = 0xFF60CFEA;
    public string Role { get; set; } = "Other";
    public double VolumeDb { get; set; }
    public double Pan { get; set; }
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public bool RecordArmed { get; set; }
    /// <summary>
    /// These lists are get-only, so callers change their contents in place instead of replacing
    /// them. Each list starts empty.
    /// </summary>
    public List<AutomationPoint> VolumeAutomation { get; } = [];
    public List<AutomationPoint> PanAutomation { get; } = [];
    public List<VstEffectSetting> Effects { get; } = [];
    public List<AudioClip> Clips { get; } = [];
}
