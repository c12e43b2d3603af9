/*
 * Holds a finished spectrogram as one flat frame-major level array, plus a dominant frequency and
 * a clipping flag for each frame. Band centres and frame spacing map the indices back to Hz and
 * seconds. The constructor requires every array to agree with FrameCount and the band count, so
 * all of them share one frame index.
 */
namespace Ixtalin.Analysis.Pitch;

/// <summary>
/// Vollständiges, logarithmisch gestaffeltes Spektrogramm einer Audiodatei.
/// </summary>
public sealed class SpectrogramData
{
    public SpectrogramData(
        TimeSpan duration,
        double frameStepSeconds,
        double[] frequenciesHz,
        float[] levels,
        int frameCount,
        double[] dominantFrequenciesHz,
        bool[]? clippingFrames = null)
    {
        Duration = duration;
        FrameStepSeconds = frameStepSeconds;
        FrequenciesHz = frequenciesHz ?? throw new ArgumentNullException(nameof(frequenciesHz));
        Levels = levels ?? throw new ArgumentNullException(nameof(levels));
        DominantFrequenciesHz = dominantFrequenciesHz ?? throw new ArgumentNullException(nameof(dominantFrequenciesHz));
        // Negative counts become 0; FrameCount is assigned before ClippingFrames because the
        // default all-false array is sized from it.
        FrameCount = Math.Max(0, frameCount);
        ClippingFrames = clippingFrames ?? new bool[FrameCount];

        if (FrequenciesHz.Length == 0)
            throw new ArgumentException("Das Spektrogramm benötigt Frequenzbänder.", nameof(frequenciesHz));

        // Levels must hold exactly FrameCount × bands values, e.g. 500 frames of 96 bands need
        // 48000.
        if (Levels.Length != FrameCount * FrequenciesHz.Length)
            throw new ArgumentException("Die Spektrogrammdaten besitzen eine ungültige Größe.", nameof(levels));

        if (DominantFrequenciesHz.Length != FrameCount)
            throw new ArgumentException("Die Tonhöhenkurve besitzt eine ungültige Größe.", nameof(dominantFrequenciesHz));

        if (ClippingFrames.Length != FrameCount)
            throw new ArgumentException("Die Clipping-Information besitzt eine ungültige Größe.", nameof(clippingFrames));
    }

    public TimeSpan Duration { get; }

    public double FrameStepSeconds { get; }

    public double[] FrequenciesHz { get; }

    public float[] Levels { get; }

    /// <summary>
    /// Frameweise dominante Frequenz.
    /// </summary>
    public double[] DominantFrequenciesHz { get; }

    /// <summary>
    /// Markiert Zeitfenster mit digitalem Clipping.
    /// </summary>
    public bool[] ClippingFrames { get; }

    public int FrameCount { get; }

    public int BandCount => FrequenciesHz.Length;

    /// <summary>
    /// Frame-major layout: with 96 bands, frame 10 band 5 is at index 10 × 96 + 5 = 965.
    /// </summary>
    public float GetLevel(int frameIndex, int bandIndex)
        => Levels[frameIndex * BandCount + bandIndex];

    /// <summary>
    /// Indices outside the range return false instead of throwing.
    /// </summary>
    public bool IsClipped(int frameIndex)
        => frameIndex >= 0 && frameIndex < ClippingFrames.Length && ClippingFrames[frameIndex];
}
