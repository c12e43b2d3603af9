/*
 * The per-window half of SpectrogramAnalyzer. AnalyzeFrame averages the channels of one ordered
 * 4096-sample window, applies a Hann window and transforms it, then appends exactly one normalized
 * level per band (the strongest bin inside the band's log slot, or the power interpolated at the
 * band centre when the slot is narrower than a bin), one dominant frequency (the strongest bin
 * between 40 Hz and the top band, refined by a parabola; 0 for a window below -60 dB) and one
 * clipping flag.
 */
using NAudio.Dsp;

namespace Ixtalin.Analysis.Pitch;

public sealed partial class SpectrogramAnalyzer
{
    /// <summary>
    /// Windows whose strongest bin stays below this level get no dominant frequency.
    /// </summary>
    private const double DominantFloorDb = -60.0;

    private static void AnalyzeFrame(
        float[][] channels,
        Complex[] fft,
        int sampleRate,
        double maximumFrequency,
        int frequencyBands,
        double[] frequencies,
        List<float> levels,
        List<double> dominantFrequencies,
        List<bool> clippingFrames)
    {
        for (int index = 0; index < FftLength; index++)
        {
            float sum = 0f;
            for (int channel = 0; channel < channels.Length; channel++)
                sum += channels[channel][index];

            fft[index].X = (float)(sum / channels.Length * FastFourierTransform.HannWindow(index, FftLength));
            fft[index].Y = 0f;
        }

        FastFourierTransform.FFT(true, FftPower, fft);

        // The transform divides by its length and the Hann window halves a sine, so four times a
        // bin's magnitude is the sine's peak amplitude: a full-scale sine reads 0 dB.
        int binCount = FftLength / 2;
        var power = new double[binCount + 1];
        for (int bin = 0; bin <= binCount; bin++)
        {
            double magnitude = 4.0 * Math.Sqrt(fft[bin].X * (double)fft[bin].X + fft[bin].Y * (double)fft[bin].Y);
            power[bin] = magnitude * magnitude;
        }

        double binHz = sampleRate / (double)FftLength;
        double logRange = Math.Log(maximumFrequency / MinimumFrequency);
        for (int band = 0; band < frequencyBands; band++)
        {
            double lower = MinimumFrequency * Math.Exp(logRange * band / frequencyBands);
            double upper = MinimumFrequency * Math.Exp(logRange * (band + 1) / frequencyBands);
            int firstBin = (int)Math.Ceiling(lower / binHz);
            int lastBin = Math.Min(binCount, (int)Math.Floor(upper / binHz));
            double bandPower = 0.0;
            if (firstBin <= lastBin)
            {
                for (int bin = firstBin; bin <= lastBin; bin++)
                    bandPower = Math.Max(bandPower, power[bin]);
            }
            else
            {
                double position = Math.Min(binCount, frequencies[band] / binHz);
                int below = (int)Math.Floor(position);
                int above = Math.Min(binCount, below + 1);
                bandPower = power[below] + (power[above] - power[below]) * (position - below);
            }

            levels.Add(SpectrogramLevelScale.DbToNormalized(10.0 * Math.Log10(Math.Max(bandPower, 1e-12))));
        }

        int minimumBin = Math.Max(1, (int)Math.Ceiling(MinimumFrequency / binHz));
        int maximumBin = Math.Min(binCount - 1, (int)Math.Floor(maximumFrequency / binHz));
        int peakBin = minimumBin;
        for (int bin = minimumBin; bin <= maximumBin; bin++)
        {
            if (power[bin] > power[peakBin])
                peakBin = bin;
        }

        double dominant = 0.0;
        if (10.0 * Math.Log10(Math.Max(power[peakBin], 1e-12)) >= DominantFloorDb)
        {
            // A parabola through the peak and its neighbours in dB places the peak between bins.
            double left = Math.Log(Math.Max(power[peakBin - 1], 1e-12));
            double centre = Math.Log(Math.Max(power[peakBin], 1e-12));
            double right = Math.Log(Math.Max(power[peakBin + 1], 1e-12));
            double denominator = left - 2.0 * centre + right;
            double offset = Math.Abs(denominator) > 1e-12 ? Math.Clamp(0.5 * (left - right) / denominator, -0.5, 0.5) : 0.0;
            dominant = (peakBin + offset) * binHz;
        }

        dominantFrequencies.Add(dominant);
        clippingFrames.Add(DetectClipping(channels));
    }
}
