/*
 * The per-block half of FrequencyAnalyzer. AccumulateInterpolatedDisplayPower applies a Hann window
 * to one channel's zero-padded block, transforms it, and adds to each display band the bin power
 * linearly interpolated at the band's centre frequency, scaled so a full-scale sine adds 1 (0 dB).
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
