/*
 * Builds a whole-track spectrogram on a worker thread. Samples stream from an AudioFileReader into
 * a 4096-sample ring per channel, and every hopSize frames the ring is unrolled into time order
 * and handed to AnalyzeFrame, which fills the levels, dominant-frequency and clipping lists. The
 * frame spacing is chosen so that no more than about 45000 frames are produced, with 40 ms as the
 * finest step. A file too short to fill one window gets a single zero-padded frame, and the
 * collected lists become a SpectrogramData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Dsp;
using NAudio.Wave;

namespace Ixtalin.Analysis.Pitch;

/// <summary>
/// Erstellt eine FFT-Matrix des gesamten Titels: Zeitfenster auf der
/// X-Achse, logarithmisch verteilte Frequenzbänder auf der Y-Achse.
/// </summary>
public sealed partial class SpectrogramAnalyzer : ISpectrogramAnalyzer
{
    /// <summary>
    /// FftPower is log2 of FftLength, so the two must change together.
    /// </summary>
    private const int FftLength = 4096;
    private const int FftPower = 12;
    private const double MinimumFrequency = 40.0;
    private const double MaximumFrequency = 12000.0;
    /// <summary>
    /// Together these keep the 40 ms step up to 1800 s of audio; longer files get a coarser step so
    /// about 45000 frames cover them.
    /// </summary>
    private const int MaximumFrames = 45000;
    private const double MinimumFrameStepSeconds = 0.040;

    public Task<SpectrogramData> AnalyzeAsync(
        string filePath,
        int frequencyBands = 96,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Es wurde keine Audiodatei angegeben.", nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("Die Audiodatei wurde nicht gefunden.", filePath);

        // Any requested band count is clamped to 48..128, so the interface default of 64 is kept
        // and 200 becomes 128.
        frequencyBands = Math.Clamp(frequencyBands, 48, 128);

        return Task.Run(() => AnalyzeCore(filePath, frequencyBands, cancellationToken), cancellationToken);
    }

    private static SpectrogramData AnalyzeCore(
        string filePath,
        int frequencyBands,
        CancellationToken cancellationToken)
    {
        using var reader = new AudioFileReader(filePath);

        int channels = Math.Max(1, reader.WaveFormat.Channels);
        int sampleRate = Math.Max(1, reader.WaveFormat.SampleRate);
        double durationSeconds = Math.Max(0.001, reader.TotalTime.TotalSeconds);
        // A 10-minute file keeps the 40 ms step, while a one-hour file gets 3600 / 45000 = 0.08 s.
        // The hop is rounded to whole frames with a minimum of 256, e.g. 0.04 s at 44.1 kHz gives
        // 1764, and the reported step is recomputed from that rounded hop.
        double frameStepSeconds = Math.Max(MinimumFrameStepSeconds, durationSeconds / MaximumFrames);
        int hopSize = Math.Max(256, (int)Math.Round(frameStepSeconds * sampleRate));
        double effectiveFrameStepSeconds = hopSize / (double)sampleRate;

        // Bands span 40 Hz to 12 kHz or the Nyquist frequency, placed at the midpoints of equal
        // log slots.
        double maximumFrequency = Math.Min(MaximumFrequency, sampleRate / 2.0);
        double logRange = Math.Log(maximumFrequency / MinimumFrequency);
        var frequencies = new double[frequencyBands];
        for (int band = 0; band < frequencyBands; band++)
        {
            double relative = (band + 0.5) / frequencyBands;
            frequencies[band] = MinimumFrequency * Math.Exp(logRange * relative);
        }

        // This is only a capacity hint: the lists still grow if more frames are analysed, and the
        // initial levels capacity is capped at six million floats.
        int estimatedFrameCount = Math.Min(
            MaximumFrames,
            (int)Math.Ceiling(durationSeconds / effectiveFrameStepSeconds) + 2);

        var levels = new List<float>(Math.Min(estimatedFrameCount * frequencyBands, 6000000));
        var dominantFrequencies = new List<double>(estimatedFrameCount);
        var clippingFrames = new List<bool>(estimatedFrameCount);

        // ring keeps the newest 4096 samples per channel in write order; ordered receives them
        // oldest first for each transform.
        var ring = new float[channels][];
        var ordered = new float[channels][];
        for (int channel = 0; channel < channels; channel++)
        {
            ring[channel] = new float[FftLength];
            ordered[channel] = new float[FftLength];
        }

        var fft = new Complex[FftLength];
        // Room for 8192 frames per read; the size only affects chunking, because the loop pushes
        // frames into the ring one at a time.
        var readBuffer = new float[FftLength * 2 * channels];
        // writeIndex is the next slot to overwrite, which is also the oldest sample once the ring
        // is full.
        int writeIndex = 0;
        int filledFrames = 0;
        int framesSinceLastAnalysis = 0;
        bool analyzedFullFrame = false;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int sampleValuesRead = reader.Read(readBuffer, 0, readBuffer.Length);
            if (sampleValuesRead <= 0)
                break;

            // Read counts float values, so dividing by channels gives whole interleaved frames.
            int framesRead = sampleValuesRead / channels;
            for (int frameInChunk = 0; frameInChunk < framesRead; frameInChunk++)
            {
                int sourceIndex = frameInChunk * channels;
                for (int channel = 0; channel < channels; channel++)
                    ring[channel][writeIndex] = readBuffer[sourceIndex + channel];

                writeIndex++;
                if (writeIndex >= FftLength)
                    writeIndex = 0;

                // Nothing is analysed until 4096 frames are buffered; when the ring first fills,
                // the counter is set to hopSize so the first window, frames 0..4095, is analysed
                // at once.
                if (filledFrames < FftLength)
                {
                    filledFrames++;
                    if (filledFrames < FftLength)
                        continue;

                    framesSinceLastAnalysis = hopSize;
                }
                else
                {
                    framesSinceLastAnalysis++;
                }

                // After that, a window is analysed every hopSize frames: with a hop of 1764 the
                // second window covers frames 1764..5859, so output frame i starts at i × hop.
                if (framesSinceLastAnalysis < hopSize)
                    continue;

                // writeIndex is passed as the oldest index, which puts the window in time order.
                CopyRingToOrdered(ring, ordered, writeIndex);
                AnalyzeFrame(
                    ordered,
                    fft,
                    sampleRate,
                    maximumFrequency,
                    frequencyBands,
                    frequencies,
                    levels,
                    dominantFrequencies,
                    clippingFrames);
                analyzedFullFrame = true;
                framesSinceLastAnalysis = 0;
            }
        }

        // Sehr kurze Dateien füllen kein vollständiges FFT-Fenster;
        // ihr Restblock wird deshalb separat ausgewertet.
        if (!analyzedFullFrame && filledFrames > 128)
        {
            // Filling the ring always triggers an analysis, so this runs only for files shorter
            // than one window; files of 128 frames or fewer produce no frame at all and a
            // FrameCount of 0.
            CopyPartialRingToOrdered(ring, ordered, writeIndex, filledFrames);
            AnalyzeFrame(
                ordered,
                fft,
                sampleRate,
                maximumFrequency,
                frequencyBands,
                frequencies,
                levels,
                dominantFrequencies,
                clippingFrames);
        }

        // The frame count comes from the dominant-frequency list, and SpectrogramData checks the
        // other arrays against it. AnalyzeFrame must therefore add one dominant frequency, one
        // clipping flag and one level per band on each call.
        return new SpectrogramData(
            reader.TotalTime,
            effectiveFrameStepSeconds,
            frequencies,
            levels.ToArray(),
            dominantFrequencies.Count,
            dominantFrequencies.ToArray(),
            clippingFrames.ToArray());
    }

    /// <summary>
    /// Unrolls each ring oldest first: with oldestIndex 1000, ring[1000..4095] lands in
    /// ordered[0..3095] and ring[0..999] in ordered[3096..4095]; at 0 a single full copy is enough.
    /// </summary>
    private static void CopyRingToOrdered(float[][] ringBuffers, float[][] orderedWindows, int oldestIndex)
    {
        int firstLength = FftLength - oldestIndex;
        for (int channel = 0; channel < ringBuffers.Length; channel++)
        {
            Array.Copy(
                ringBuffers[channel],
                oldestIndex,
                orderedWindows[channel],
                0,
                firstLength);

            if (oldestIndex > 0)
            {
                Array.Copy(
                    ringBuffers[channel],
                    0,
                    orderedWindows[channel],
                    firstLength,
                    oldestIndex);
            }
        }
    }

    private static void CopyPartialRingToOrdered(
        float[][] ringBuffers,
        float[][] orderedWindows,
        int writeIndex,
        int filledFrames)
    {
        // Each window is cleared first, so every slot past filledFrames is zero; the full-ring
        // branch unrolls in the same way as CopyRingToOrdered.
        for (int channel = 0; channel < ringBuffers.Length; channel++)
        {
            Array.Clear(orderedWindows[channel], 0, FftLength);
            if (filledFrames <= 0)
                continue;

            if (filledFrames < FftLength)
            {
                // Der Ringpuffer ist in diesem Zustand noch nicht umgebrochen.
                Array.Copy(ringBuffers[channel], 0, orderedWindows[channel], 0, filledFrames);
            }
            else
            {
                int firstLength = FftLength - writeIndex;
                Array.Copy(
                    ringBuffers[channel],
                    writeIndex,
                    orderedWindows[channel],
                    0,
                    firstLength);
                if (writeIndex > 0)
                {
                    Array.Copy(
                        ringBuffers[channel],
                        0,
                        orderedWindows[channel],
                        firstLength,
                        writeIndex);
                }
            }
        }
    }

    /// <summary>
    /// Reports clipping only when at least three consecutive frames have some channel at an
    /// absolute value of 0.9995 or more; a frame with no such channel resets the run, so the
    /// pattern clip, clip, clean, clip, clip returns false.
    /// </summary>
    private static bool DetectClipping(float[][] channels)
    {
        int consecutive = 0;
        for (int frame = 0; frame < FftLength; frame++)
        {
            bool clipped = false;
            for (int channel = 0; channel < channels.Length; channel++)
            {
                if (Math.Abs(channels[channel][frame]) >= 0.9995f)
                {
                    clipped = true;
                    break;
                }
            }

            if (!clipped)
            {
                consecutive = 0;
                continue;
            }

            consecutive++;
            if (consecutive >= 3)
                return true;
        }

        return false;
    }
}
