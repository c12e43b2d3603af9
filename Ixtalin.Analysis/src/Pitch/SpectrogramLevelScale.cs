/*
 * Maps dB linearly from -82 to -3 onto 0..1 and then applies a power of 0.82, e.g. -42.5 dB gives
 * 0.5^0.82 ≈ 0.566; values outside the range clamp to 0 or 1.
 */
namespace Ixtalin.Analysis.Pitch;

/// <summary>
/// Gemeinsame Skala zwischen dB-Messwerten und normierten Darstellungswerten.
/// </summary>
public static class SpectrogramLevelScale
{
    public const double FloorDb = -82.0;
    public const double HotDb = -3.0;
    public const double Gamma = 0.82;

    public static float DbToNormalized(double db)
        => (float)Math.Pow(Math.Clamp((db - FloorDb) / (HotDb - FloorDb), 0.0, 1.0), Gamma);

    public static double NormalizedToDb(float normalized)
    {
        double linear = Math.Pow(Math.Clamp(normalized, 0f, 1f), 1.0 / Gamma);
        return FloorDb + linear * (HotDb - FloorDb);
    }

    /// <summary>
    /// Gain is applied in dB, so 0.566 plus 6 dB becomes about 0.636; a near-zero gain skips the
    /// round trip.
    /// </summary>
    public static float AddGainDb(float normalized, double gainDb)
    {
        if (Math.Abs(gainDb) < 0.000001)
            return normalized;

        return DbToNormalized(NormalizedToDb(normalized) + gainDb);
    }
}
