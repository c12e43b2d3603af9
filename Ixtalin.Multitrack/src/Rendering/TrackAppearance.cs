/*
 * Turns a track index into a fixed opaque colour by stepping round a six-sector hue wheel, and
 * formats any colour as hex.
 */
namespace Ixtalin.Multitrack.Rendering;

// A track's identity colour (0xAARRGGBB, full alpha) and its hex form for rendering code that still
// composes gradient strings. Cycles the hue so consecutive tracks stay distinguishable, kept muted
// so clips read as ordinary waveforms rather than fighting the display's own audio colours.
// Golden angle, kept muted — the same colour for an index wherever it is asked.
public static class TrackAppearance
{
    public static uint Color(int index)
    {
        // Negative indices count as 0; hue falls in [0, 6), its integer part picking the sector
        // below and its fraction the blend.
        double hue = (0.52 + Math.Max(0, index) * 0.38196601125) % 1.0 * 6.0;
        // Adding lift keeps every channel between 0.3572 and 0.94, which holds colours muted.
        const double chroma = 0.5828, peak = 0.94, lift = peak - chroma;
        double secondary = chroma * (1 - Math.Abs(hue % 2 - 1));
        var (r, g, b) = (int)hue switch
        {
            0 => (chroma, secondary, 0.0),
            1 => (secondary, chroma, 0.0),
            2 => (0.0, chroma, secondary),
            3 => (0.0, secondary, chroma),
            4 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary),
        };
        // Index 0 gives hue 3.12, sector 3, secondary 0.5129, so the channels round to 91, 222,
        // 240: 0xFF5BDEF0.
        return 0xFF000000u
            | ((uint)Math.Round((r + lift) * 255) << 16)
            | ((uint)Math.Round((g + lift) * 255) << 8)
            | (uint)Math.Round((b + lift) * 255);
    }

    // "#RRGGBB" form, for rendering code that composes gradient strings.
    public static string Hex(uint color) => $"#{color & 0xFFFFFF:X6}";
}
