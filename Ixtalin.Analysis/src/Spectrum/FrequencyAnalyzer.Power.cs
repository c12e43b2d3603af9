/*
 * The per-block half of FrequencyAnalyzer. AccumulateInterpolatedDisplayPower applies a Hann window
 * to one channel's zero-padded block, transforms it, and adds to each display band the strongest
 * bin power inside the band's slot (edges halfway between neighbouring centres on the log scale,
 * the outer ones at 20 Hz and the top frequency); where a slot is narrower than one bin, the power
 * is linearly interpolated at the band's centre. Powers are scaled so a full-scale sine adds 1.
 */
using NAudio.Dsp;

namespace Ixtalin.Analysis.Spectrum;

public sealed partial class FrequencyAnalyzer
{
    private static void AccumulateInterpolatedDisplayPower(
        float[] samples,
        Complex[] fft,
        int fftLength,
        int fftPower,
        int sampleRate,
        double[] frequencies,
        double maximumFrequency,
        double[] accumulatedDisplayPower)
    {
        for (int index = 0; index < fftLength; index++)
        {
            fft[index].X = (float)(samples[index] * FastFourierTransform.HannWindow(index, fftLength));
            fft[index].Y = 0f;
        }

        FastFourierTransform.FFT(true, fftPower, fft);

        // The transform divides by its length and the Hann window halves a sine, so four times a
        // bin's magnitude is the sine's peak amplitude.
        int binCount = fftLength / 2;
        double binHz = sampleRate / (double)fftLength;
        for (int band = 0; band < frequencies.Length; band++)
        {
            double lower = band > 0 ? Math.Sqrt(frequencies[band - 1] * frequencies[band]) : MinimumFrequency;
            double upper = band < frequencies.Length - 1 ? Math.Sqrt(frequencies[band] * frequencies[band + 1]) : maximumFrequency;
            int firstBin = (int)Math.Ceiling(lower / binHz);
            int lastBin = Math.Min(binCount, (int)Math.Floor(upper / binHz));
            if (firstBin <= lastBin)
            {
                double strongest = 0.0;
                for (int bin = firstBin; bin <= lastBin; bin++)
                    strongest = Math.Max(strongest, BinPower(fft[bin]));
                accumulatedDisplayPower[band] += strongest;
                continue;
            }

            double position = Math.Min(Math.Min(frequencies[band], maximumFrequency) / binHz, binCount);
            int below = (int)Math.Floor(position);
            int above = Math.Min(binCount, below + 1);
            double lowerPower = BinPower(fft[below]);
            double upperPower = BinPower(fft[above]);
            accumulatedDisplayPower[band] += lowerPower + (upperPower - lowerPower) * (position - below);
        }
    }

    private static double BinPower(Complex bin)
        => 16.0 * (bin.X * (double)bin.X + bin.Y * (double)bin.Y);
}
