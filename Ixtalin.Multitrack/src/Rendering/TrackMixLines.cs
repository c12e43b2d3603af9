/*
 * Maps gain in dB and pan in -1..1 to mix-line positions and back, each pair being inverses within
 * its clamped range.
 */
namespace Ixtalin.Multitrack.Rendering;

// Shared placement for the small fader/pan lines drawn by the track-header pane and by clips. Kept
// in shared code so controls do not carry two separate automation models.
public static class TrackMixLines
{
    private const double VolumeNeutral = 0.27;
    private const double GainRise = 0.13, GainFall = 0.11;
    private const double PanNeutral = 0.5, PanTravel = 0.08;

    /// <summary>
    /// Smaller positions mean louder: 0 dB sits at 0.27, +12 dB at 0.14 and -60 dB at 0.38.
    /// </summary>
    public static double VolumePosition(double db) => db >= 0
        ? VolumeNeutral - Math.Clamp(db, 0, 12) / 12 * GainRise
        : VolumeNeutral - Math.Clamp(db, -60, 0) / 60 * GainFall;

    public static double VolumeAt(double position) => position <= VolumeNeutral
        ? Math.Clamp((VolumeNeutral - position) / GainRise * 12, 0, 12)
        : Math.Clamp((VolumeNeutral - position) / GainFall * 60, -60, 0);

    /// <summary>
    /// Pan +1 maps to 0.42 and -1 to 0.58, and PanAt clamps positions outside that span to the
    /// ends.
    /// </summary>
    public static double PanPosition(double pan) => PanNeutral - Math.Clamp(pan, -1, 1) * PanTravel;

    public static double PanAt(double position) => Math.Clamp((PanNeutral - position) / PanTravel, -1, 1);
}
