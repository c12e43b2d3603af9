/*
 * Plain data for a saved project: a root object with schema version, name, timestamps, source list
 * and an optional arrangement of tracks, clips, automation and effects.
 */
using System.Collections.Generic; using Ixtalin.Core.Audio; using Ixtalin.Multitrack.Models;
namespace Ixtalin.Project.Models;
public sealed record MultitrackArrangement(MultitrackProjectTrack[] Tracks,double PlayheadSeconds,double Zoom,double ViewStartSeconds,bool SnapEnabled);
/// <summary>
/// Effects may be absent from the JSON and then stays null.
/// </summary>
public sealed record MultitrackProjectTrack(System.Guid Id,string Name,string Role,double VolumeDb,double Pan,bool Mute,bool Solo,bool RecordArmed,uint ColorArgb,AutomationPoint[] VolumeAutomation,AutomationPoint[] PanAutomation,AudioClip[] Clips,VstEffectSetting[]? Effects=null);
public sealed class IxtalinProjectFile
{
    public int SchemaVersion { get; set; } = 1;
    public string ProjectName { get; set; } = "Neues Ixtalin Projekt";
    /// <summary>
    /// Both timestamps default to construction time, and values in the JSON replace them when
    /// loading.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<string> SourceFiles { get; set; } = new();
    /// <summary>
    /// Null when the project has no arrangement.
    /// </summary>
    public MultitrackArrangement? Arrangement { get; set; }
}
