/*
 * Describes probed audio files and named time regions, and evaluates automation curves by binary
 * search plus linear interpolation.
 */
namespace Ixtalin.Core.Audio;

public sealed record AudioFileInfo(
    string FilePath,
    string FileName,
    string ContainerFormat,
    string Codec,
    int SampleRate,
    int Channels,
    string ChannelLayout,
    TimeSpan Duration,
    long? BitRate,
    int? BitsPerSample,
    IReadOnlyDictionary<string, string> Tags);

public enum AudioChannelTarget { Stereo, Left, Right }

public sealed record AudioRegion(
    Guid Id,
    TimeSpan Start,
    TimeSpan End,
    string Name)
{
    public TimeSpan Duration => End - Start;

    /// <summary>
    /// Rejects negative starts and ends not after the start, so regions made here have a positive
    /// Duration and a fresh Guid.
    /// </summary>
    public static AudioRegion Create(TimeSpan start, TimeSpan end, string name = "Region")
    {
        if (start < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(start));
        if (end <= start) throw new ArgumentException("Das Regionsende muss hinter dem Start liegen.", nameof(end));
        return new(Guid.NewGuid(), start, end, name);
    }
}

public sealed record AutomationPoint(double TimeSeconds, double Value);

public static class AutomationCurve
{
    /// <summary>
    /// Expects points sorted by time; null or empty gives 0, and times outside the points clamp to
    /// the first or last value.
    /// </summary>
    public static double Evaluate(IReadOnlyList<AutomationPoint> points, double seconds)
    {
        if (points is null || points.Count == 0) return 0;
        if (seconds <= points[0].TimeSeconds) return points[0].Value;
        if (seconds >= points[^1].TimeSeconds) return points[^1].Value;
        int lo = 0, hi = points.Count - 1;
        // Ends with lo and hi as neighbours, lo at or before seconds and hi after it.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (points[mid].TimeSeconds <= seconds) lo = mid; else hi = mid;
        }
        var span = points[hi].TimeSeconds - points[lo].TimeSeconds;
        var position = span > 0 ? (seconds - points[lo].TimeSeconds) / span : 0;
        // Example: points (0 s, 0) and (2 s, 10) at 0.5 s give position 0.25 and value 2.5.
        return points[lo].Value + (points[hi].Value - points[lo].Value) * position;
    }
}
