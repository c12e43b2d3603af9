/*
 * Decodes an audio file on a worker thread and folds every frame into fixed-width buckets. Each
 * bucket holds the left and right minimum and maximum sample plus the peak magnitude of a bass,
 * mid and high band. ReadAsync checks the arguments and hands off to ReadCore, which streams the
 * samples, maps each frame to a left/right pair through ReadStereoFrame and runs two one-pole
 * low-pass filters per side with coefficients from LowPassAlpha. Whenever the bucket lists reach
 * twice the requested count, adjacent buckets are merged pairwise and the bucket width doubles, so
 * memory stays bounded however long the file is. The ten parallel lists always share one length
 * and end up in a WaveformData.
 */
using Ixtalin.Waveform.Models;
using NAudio.Wave;

namespace Ixtalin.Waveform.Services;

public sealed class WaveformPeakReader : IWaveformPeakReader
{
    /// <summary>
    /// Argument checks run on the caller's thread, so a blank path or a missing file throws
    /// directly instead of faulting the returned task.
    /// </summary>
    public Task<WaveformData> ReadAsync(
        string filePath,
        int maxPeakCount = 262_144,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("Es wurde keine Audiodatei angegeben.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die Audiodatei wurde nicht gefunden.", filePath);
        }

        // A request outside 4096 to 262144 is pulled to the nearest bound, so for example 1000
        // becomes 4096.
        maxPeakCount = Math.Clamp(maxPeakCount, 4096, 262_144);
        // The token is also passed to Task.Run, so a token cancelled before the work starts gives
        // a cancelled task without the file being opened.
        return Task.Run(() => ReadCore(filePath, maxPeakCount, cancellationToken), cancellationToken);
    }

    private static WaveformData ReadCore(
        string filePath,
        int maxPeakCount,
        CancellationToken cancellationToken)
    {
        using AudioFileReader audioReader = new(filePath);
        // Both values are floored at 1 so that the frame division and the filter coefficients
        // never divide by zero.
        int channelCount = Math.Max(1, audioReader.WaveFormat.Channels);
        int sampleRate = Math.Max(1, audioReader.WaveFormat.SampleRate);

        // Each bucket starts at 64 frames. The width doubles every time the lists are halved, so
        // buckets added after a reduction cover the same span as the merged ones.
        long framesPerBucket = 64;
        long totalFramesRead = 0;

        // The initial capacity is twice the peak count because the lists grow to that size before
        // being halved, but it is capped at 131072 entries per list.
        List<float> leftMinimums = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> leftMaximums = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> rightMinimums = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> rightMaximums = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> leftBass = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> leftMid = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> leftHigh = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> rightBass = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> rightMid = new(Math.Min(maxPeakCount * 2, 131_072));
        List<float> rightHigh = new(Math.Min(maxPeakCount * 2, 131_072));

        // Holds 4096 interleaved frames per read, whatever the channel count.
        float[] buffer = new float[4096 * channelCount];
        long framesInBucket = 0;

        // The sentinels start inverted (minimum 1, maximum -1) so that the first sample of a
        // bucket replaces both; samples outside -1 to 1 still register.
        float leftMin = 1f;
        float leftMax = -1f;
        float rightMin = 1f;
        float rightMax = -1f;

        float leftBassPeak = 0f;
        float leftMidPeak = 0f;
        float leftHighPeak = 0f;
        float rightBassPeak = 0f;
        float rightMidPeak = 0f;
        float rightHighPeak = 0f;

        // Filter states carry over between buckets and reads, so the bands are filtered
        // continuously across the whole file.
        double leftFilterBassState = 0d;
        double leftFilterHighState = 0d;
        double rightFilterBassState = 0d;
        double rightFilterHighState = 0d;

        // At 44100 Hz the coefficients come to about 0.034 for the 250 Hz filter and 0.36 for the
        // 4000 Hz filter.
        double bassAlpha = LowPassAlpha(250d, sampleRate);
        double highAlpha = LowPassAlpha(4000d, sampleRate);

        while (true)
        {
            // Cancellation is checked once per buffer read, which means at most every 4096 frames.
            cancellationToken.ThrowIfCancellationRequested();

            int samplesRead = audioReader.Read(buffer, 0, buffer.Length);
            if (samplesRead <= 0)
            {
                break;
            }

            // Integer division drops any trailing samples that do not form a complete frame.
            int framesRead = samplesRead / channelCount;
            totalFramesRead += framesRead;

            for (int frame = 0; frame < framesRead; frame++)
            {
                int offset = frame * channelCount;

                ReadStereoFrame(buffer, offset, channelCount, out float inputLeft, out float inputRight);

                // Each line is one low-pass step: the state moves the fraction alpha of the way
                // toward the input.
                leftFilterBassState += bassAlpha * (inputLeft - leftFilterBassState);
                leftFilterHighState += highAlpha * (inputLeft - leftFilterHighState);
                rightFilterBassState += bassAlpha * (inputRight - rightFilterBassState);
                rightFilterHighState += highAlpha * (inputRight - rightFilterHighState);

                // Bass is the 250 Hz low-pass output, mid is the difference between the two
                // low-passes, and high is what lies above the 4000 Hz low-pass; only magnitudes
                // are kept.
                float leftBassSample = (float)Math.Abs(leftFilterBassState);
                float leftMidSample = (float)Math.Abs(leftFilterHighState - leftFilterBassState);
                float leftHighSample = (float)Math.Abs(inputLeft - leftFilterHighState);
                float rightBassSample = (float)Math.Abs(rightFilterBassState);
                float rightMidSample = (float)Math.Abs(rightFilterHighState - rightFilterBassState);
                float rightHighSample = (float)Math.Abs(inputRight - rightFilterHighState);

                if (inputLeft < leftMin)
                {
                    leftMin = inputLeft;
                }

                if (inputLeft > leftMax)
                {
                    leftMax = inputLeft;
                }

                if (inputRight < rightMin)
                {
                    rightMin = inputRight;
                }

                if (inputRight > rightMax)
                {
                    rightMax = inputRight;
                }

                leftBassPeak = Math.Max(leftBassPeak, leftBassSample);
                leftMidPeak = Math.Max(leftMidPeak, leftMidSample);
                leftHighPeak = Math.Max(leftHighPeak, leftHighSample);
                rightBassPeak = Math.Max(rightBassPeak, rightBassSample);
                rightMidPeak = Math.Max(rightMidPeak, rightMidSample);
                rightHighPeak = Math.Max(rightHighPeak, rightHighSample);

                framesInBucket++;

                // A full bucket is appended. Once the lists hold twice the target, for example
                // 8192 buckets of 64 frames for a target of 4096, they merge into 4096 buckets of
                // 128 frames, and new buckets then use 128 frames.
                if (framesInBucket >= framesPerBucket)
                {
                    FlushBucket();

                    if (leftMinimums.Count >= maxPeakCount * 2)
                    {
                        ReduceBuckets();
                        framesPerBucket *= 2;
                    }
                }
            }
        }

        // A final partial bucket is kept even though it covers fewer frames than the others.
        if (framesInBucket > 0)
        {
            FlushBucket();
        }

        // In-loop halving only starts at twice the target, so up to maxPeakCount*2 - 1 buckets can
        // remain here; this loop halves further until the count is at most the target.
        while (leftMinimums.Count > maxPeakCount)
        {
            ReduceBuckets();
        }

        // A file that yields no frames produces no buckets. One silent placeholder satisfies
        // WaveformData's rule of at least one peak, and the duration stays zero.
        if (leftMinimums.Count == 0)
        {
            leftMinimums.Add(0f);
            leftMaximums.Add(0f);
            rightMinimums.Add(0f);
            rightMaximums.Add(0f);
            leftBass.Add(0f);
            leftMid.Add(0f);
            leftHigh.Add(0f);
            rightBass.Add(0f);
            rightMid.Add(0f);
            rightHigh.Add(0f);
        }

        // The duration comes from the frames actually read; for example, 1323000 frames at 44100
        // Hz gives 30 seconds.
        return new WaveformData(
            TimeSpan.FromSeconds(totalFramesRead / (double)sampleRate),
            leftMinimums.ToArray(),
            leftMaximums.ToArray(),
            rightMinimums.ToArray(),
            rightMaximums.ToArray(),
            leftBass.ToArray(),
            leftMid.ToArray(),
            leftHigh.ToArray(),
            rightBass.ToArray(),
            rightMid.ToArray(),
            rightHigh.ToArray());

        // Appends the current bucket to all ten lists and resets the accumulators to their
        // sentinels. Band peaks are clamped to 0 to 1, while the minimum and maximum values are
        // stored unclamped.
        void FlushBucket()
        {
            leftMinimums.Add(leftMin);
            leftMaximums.Add(leftMax);
            rightMinimums.Add(rightMin);
            rightMaximums.Add(rightMax);

            leftBass.Add(Math.Clamp(leftBassPeak, 0f, 1f));
            leftMid.Add(Math.Clamp(leftMidPeak, 0f, 1f));
            leftHigh.Add(Math.Clamp(leftHighPeak, 0f, 1f));
            rightBass.Add(Math.Clamp(rightBassPeak, 0f, 1f));
            rightMid.Add(Math.Clamp(rightMidPeak, 0f, 1f));
            rightHigh.Add(Math.Clamp(rightHighPeak, 0f, 1f));

            framesInBucket = 0;
            leftMin = 1f;
            leftMax = -1f;
            rightMin = 1f;
            rightMax = -1f;
            leftBassPeak = 0f;
            leftMidPeak = 0f;
            leftHighPeak = 0f;
            rightBassPeak = 0f;
            rightMidPeak = 0f;
            rightHighPeak = 0f;
        }

        // Merges neighbours in place: entry i takes the lower minimum and the higher maximum and
        // band peaks of entries 2i and 2i+1. The write index is half the read index, so it never
        // overtakes unread entries.
        void ReduceBuckets()
        {
            int sourceCount = leftMinimums.Count;
            if (sourceCount <= 1)
            {
                return;
            }

            int targetCount = 0;

            for (int source = 0; source < sourceCount; source += 2)
            {
                // With an odd count the last bucket pairs with itself, so 5 buckets become 3.
                int next = Math.Min(source + 1, sourceCount - 1);

                leftMinimums[targetCount] = Math.Min(leftMinimums[source], leftMinimums[next]);
                leftMaximums[targetCount] = Math.Max(leftMaximums[source], leftMaximums[next]);
                rightMinimums[targetCount] = Math.Min(rightMinimums[source], rightMinimums[next]);
                rightMaximums[targetCount] = Math.Max(rightMaximums[source], rightMaximums[next]);

                leftBass[targetCount] = Math.Max(leftBass[source], leftBass[next]);
                leftMid[targetCount] = Math.Max(leftMid[source], leftMid[next]);
                leftHigh[targetCount] = Math.Max(leftHigh[source], leftHigh[next]);
                rightBass[targetCount] = Math.Max(rightBass[source], rightBass[next]);
                rightMid[targetCount] = Math.Max(rightMid[source], rightMid[next]);
                rightHigh[targetCount] = Math.Max(rightHigh[source], rightHigh[next]);

                targetCount++;
            }

            // All ten lists are cut to the same length so that they stay parallel.
            TrimList(leftMinimums, targetCount);
            TrimList(leftMaximums, targetCount);
            TrimList(rightMinimums, targetCount);
            TrimList(rightMaximums, targetCount);
            TrimList(leftBass, targetCount);
            TrimList(leftMid, targetCount);
            TrimList(leftHigh, targetCount);
            TrimList(rightBass, targetCount);
            TrimList(rightMid, targetCount);
            TrimList(rightHigh, targetCount);
        }
    }

    /// <summary>
    /// Mono is copied to both sides, and stereo is split directly.
    /// </summary>
    private static void ReadStereoFrame(
        float[] buffer,
        int offset,
        int channels,
        out float left,
        out float right)
    {
        if (channels == 1)
        {
            left = right = buffer[offset];
            return;
        }

        if (channels == 2)
        {
            left = buffer[offset];
            right = buffer[offset + 1];
            return;
        }

        // Bei Mehrkanal-Dateien erzeugt diese Summierung nur für die Ansicht
        // einen L/R-Anteil. Die echte Audioausgabe bleibt unverändert.
        left = 0f;
        right = 0f;

        int leftCount = 0;
        int rightCount = 0;

        // For more than two channels, even-indexed channels are averaged into left and odd-indexed
        // channels into right; with six channels, left comes from 0, 2 and 4, and right from 1, 3
        // and 5.
        for (int channel = 0; channel < channels; channel++)
        {
            float sample = buffer[offset + channel];

            if ((channel % 2) == 0)
            {
                left += sample;
                leftCount++;
            }
            else
            {
                right += sample;
                rightCount++;
            }
        }

        left /= Math.Max(1, leftCount);
        right /= Math.Max(1, rightCount);
    }

    /// <summary>
    /// Returns dt / (RC + dt) for a one-pole RC low-pass, where RC = 1 / (2π·cutoff). The result
    /// lies between 0 and 1 and rises as the cutoff nears the sample rate.
    /// </summary>
    private static double LowPassAlpha(double cutoffHz, int sampleRate)
    {
        double dt = 1d / sampleRate;
        double rc = 1d / (2d * Math.PI * cutoffHz);

        return dt / (rc + dt);
    }

    /// <summary>
    /// Removes entries beyond count; a list that is already that short is left unchanged.
    /// </summary>
    internal static void TrimList(List<float> values, int count)
    {
        if (values.Count > count)
        {
            values.RemoveRange(count, values.Count - count);
        }
    }
}
