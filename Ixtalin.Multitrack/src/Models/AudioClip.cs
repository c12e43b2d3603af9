/*
 * Holds one clip's place on the timeline and the slice of its source it plays, with its length
 * worked out from the stretch ratio.
 */
namespace Ixtalin.Multitrack.Models;

public sealed class AudioClip
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string SourceFile { get; init; } = string.Empty;
    public string PlaybackFile { get; init; } = string.Empty;
    public string Name { get; set; } = "Clip";
    public TimeSpan TimelinePosition { get; set; }
    public TimeSpan SourceOffset { get; set; }
    public TimeSpan SourceDuration { get; set; }
    public double StretchRatio { get; set; } = 1;
    public double GainDb { get; set; }
    public TimeSpan FadeIn { get; set; }
    public TimeSpan FadeOut { get; set; }
    public Guid? GroupId { get; set; }
    /// <summary>
    /// A stretch ratio below 0.1 counts as 0.1, and the result never drops below 1 ms. For example,
    /// 10 s at ratio 1.5 gives 15 s, and 10 s at ratio 0 gives 1 s.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(Math.Max(0.001, SourceDuration.TotalSeconds * Math.Max(0.1, StretchRatio)));
    public TimeSpan TimelineEnd => TimelinePosition + Duration;
}
