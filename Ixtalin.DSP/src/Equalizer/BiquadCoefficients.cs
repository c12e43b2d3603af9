/*
 * Builds normalized second-order filter coefficients for the equalizer's peaking bands; the
 * processor's per-band filter states consume them. Peaking turns center frequency, Q and dB gain
 * into the standard peaking-EQ terms, and Normalize divides everything by a0, so the feedback side
 * has an implicit leading coefficient of 1.
 */
namespace Ixtalin.DSP.Equalizer;

internal readonly record struct BiquadCoefficients(
    double B0,
    double B1,
    double B2,
    double A1,
    double A2)
{
    public static BiquadCoefficients Peaking(
        double frequencyHz,
        double q,
        double gainDb,
        int sampleRate)
    {
        var f0 = ClampFrequency(frequencyHz, sampleRate);
        // The amplitude factor is 10^(dB/40), the square root of the linear gain, so +6 dB gives
        // about 1.41. Gain is limited to ±36 dB and Q is floored at 0.05, which keeps alpha
        // finite.
        var gainAmp = Math.Pow(10, Math.Clamp(gainDb, -36, 36) / 40.0);
        var w0 = 2 * Math.PI * f0 / sampleRate;
        var alpha = Math.Sin(w0) / (2 * Math.Max(0.05, q));
        var cosw0 = Math.Cos(w0);

        var b0 = 1 + (alpha * gainAmp);
        var b1 = -2 * cosw0;
        var b2 = 1 - (alpha * gainAmp);
        var a0 = 1 + (alpha / gainAmp);
        var a1 = -2 * cosw0;
        var a2 = 1 - (alpha / gainAmp);

        return Normalize(b0, b1, b2, a0, a1, a2);
    }

    private static double ClampFrequency(double frequencyHz, int sampleRate)
    {
        // Keeps the center between 5 Hz and 49% of the sample rate, with that ceiling never below
        // 10 Hz; at 48 kHz the ceiling is 23,520 Hz.
        return Math.Clamp(frequencyHz, 5, Math.Max(10, sampleRate * 0.49));
    }

    private static BiquadCoefficients Normalize(
        double b0,
        double b1,
        double b2,
        double a0,
        double a1,
        double a2)
    {
        var inverseA0 = 1 / a0;

        return new BiquadCoefficients(
            B0: b0 * inverseA0,
            B1: b1 * inverseA0,
            B2: b2 * inverseA0,
            A1: a1 * inverseA0,
            A2: a2 * inverseA0);
    }
}
