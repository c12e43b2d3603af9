/*
 * Applies mute and paste-overwrite edits to interleaved sample buffers as they play. Callers swap
 * the whole edit list with ReplaceOperations or Clear under a lock, and Process takes one snapshot
 * of the array reference per buffer, so a list change takes effect from the next buffer on. For
 * each edit that overlaps the buffer, Process finds the covered frames and hands each one to
 * ApplyMute or ApplyPaste, which read source audio through ReadClipSample. Edits run in list
 * order, so where two touch the same sample the later write wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.DSP.Editing;

public sealed class AudioEditProcessor : IRealtimeSampleProcessor
{
    private readonly object _sync = new();
    private AudioEditOperation[] _operations = [];
    /// <summary>
    /// Volatile so a bypass toggled on another thread is seen by the audio thread without taking
    /// the lock.
    /// </summary>
    private volatile bool _isBypassed;

    public bool IsBypassed { get => _isBypassed; set => _isBypassed = value; }

    public IReadOnlyList<AudioEditOperation> Operations
    {
        // Returns a copy, so callers cannot change the array that Process reads.
        get { lock (_sync) return _operations.ToArray(); }
    }

    public void ReplaceOperations(IEnumerable<AudioEditOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        // Builds a new array and swaps the reference; existing arrays are never modified, so a
        // snapshot already taken by Process stays stable.
        lock (_sync) _operations = operations.ToArray();
    }

    public void Clear()
    {
        lock (_sync) _operations = [];
    }

    public void Process(float[] samples, int offset, int count, int sampleRate, int channels, TimeSpan bufferStart)
    {
        if (_isBypassed || count <= 0 || sampleRate <= 0 || channels <= 0) return;
        AudioEditOperation[] operations; lock (_sync) operations = _operations; if (operations.Length == 0) return;
        // Integer division drops a trailing partial frame: count 1023 with 2 channels gives 511
        // frames.
        var frames = count / channels; var startSeconds = bufferStart.TotalSeconds; var frameTime = 1.0 / sampleRate;
        foreach (var operation in operations)
        {
            var opStart = operation.Start.TotalSeconds; var opEnd = operation.End.TotalSeconds;
            var blockEnd = startSeconds + frames * frameTime; if (opEnd <= startSeconds || opStart >= blockEnd) continue;
            // Example: at 48000 Hz with the buffer at 1.0 s and an edit starting at 1.01 s,
            // floor(480) gives frame 480; clamping puts edits that began before the buffer at
            // frame 0.
            var firstFrame = Math.Clamp((int)Math.Floor((opStart - startSeconds) * sampleRate), 0, frames);
            // Ceiling can take in one frame past the edit end; the time check on the next loop
            // pass drops any frame outside the half-open range from Start up to End.
            var lastFrame = Math.Clamp((int)Math.Ceiling((opEnd - startSeconds) * sampleRate), 0, frames);
            for (var frame = firstFrame; frame < lastFrame; frame++)
            {
                var t = startSeconds + frame * frameTime; if (t < opStart || t >= opEnd) continue;
                var index = offset + frame * channels;
                switch (operation.Kind)
                {
                    case AudioEditOperationKind.Mute:
                        ApplyMute(samples, index, channels, operation.ChannelTarget); break;
                    // A paste edit without a clip matches no case and leaves the samples
                    // unchanged.
                    case AudioEditOperationKind.PasteOverwrite when operation.Clip is { } clip:
                        ApplyPaste(samples, index, channels, operation, t); break;
                }
            }
        }
    }

    /// <summary>
    /// Mono buffers are always fully zeroed whatever the target; on wider buffers Left zeroes
    /// channel 0 and Right channel 1, leaving any further channels untouched.
    /// </summary>
    private static void ApplyMute(float[] samples, int sampleIndex, int channels, AudioChannelTarget target)
    {
        if (channels == 1 || target == AudioChannelTarget.Stereo)
        {
            for (var i = 0; i < channels; i++) samples[sampleIndex + i] = 0;
        }
        else if (target == AudioChannelTarget.Left)
        {
            samples[sampleIndex] = 0;
        }
        else if (target == AudioChannelTarget.Right && channels > 1)
        {
            samples[sampleIndex + 1] = 0;
        }
    }

    private static void ApplyPaste(float[] samples, int sampleIndex, int destinationChannels, AudioEditOperation operation, double absoluteTimeSeconds)
    {
        var clip = operation.Clip!;
        if (clip.FrameCount <= 0 || clip.SampleRate <= 0 || clip.Channels <= 0) return;
        // Maps time since the edit start to a clip frame at the clip's own rate, rounding down
        // without interpolation and clamping to the last frame, so a short clip holds its final
        // sample.
        var frame = Math.Clamp((int)Math.Floor((absoluteTimeSeconds - operation.Start.TotalSeconds) * clip.SampleRate), 0, clip.FrameCount - 1);

        // Mono output reads clip channel 0 unless the clip's SourceTarget or the edit's target
        // selects the right side.
        if (destinationChannels == 1)
        {
            samples[sampleIndex] = ReadClipSample(clip, frame, 0, operation.ChannelTarget);
            return;
        }

        switch (operation.ChannelTarget)
        {
            case AudioChannelTarget.Left:
                samples[sampleIndex] = ReadClipSample(clip, frame, 0, AudioChannelTarget.Left);
                break;

            case AudioChannelTarget.Right:
                samples[sampleIndex + 1] = ReadClipSample(clip, frame, 1, AudioChannelTarget.Right);
                break;

            default:
                samples[sampleIndex] = ReadClipSample(clip, frame, 0, AudioChannelTarget.Left);
                samples[sampleIndex + 1] = ReadClipSample(clip, frame, 1, AudioChannelTarget.Right);

                // Extra output channels ask for the same clip channel index, which ReadClipSample
                // caps at the clip's last channel.
                for (int channel = 2; channel < destinationChannels; channel++)
                {
                    samples[sampleIndex + channel] = ReadClipSample(clip, frame, channel, AudioChannelTarget.Stereo);
                }

                break;
        }
    }

    private static float ReadClipSample(AudioClipboardClip clip, int frame, int destinationChannel, AudioChannelTarget destinationTarget)
    {
        if (clip.Channels == 1)
        {
            // Mono clips return the same sample for every requested channel.
            return clip.Samples[Math.Clamp(frame, 0, clip.FrameCount - 1)];
        }

        // The clip's SourceTarget takes priority, so a clip copied from one side always yields
        // that side; otherwise the destination side chooses, and Stereo maps by index, capped at
        // the last clip channel. Example: a two-channel Stereo clip asked for channel 3 reads
        // channel 1.
        var sourceChannel =
            clip.SourceTarget == AudioChannelTarget.Left
                ? 0
                : clip.SourceTarget == AudioChannelTarget.Right
                    ? Math.Min(1, clip.Channels - 1)
                    : destinationTarget == AudioChannelTarget.Left
                        ? 0
                        : destinationTarget == AudioChannelTarget.Right
                            ? Math.Min(1, clip.Channels - 1)
                            : Math.Min(destinationChannel, clip.Channels - 1);

        var index = Math.Clamp(frame, 0, clip.FrameCount - 1) * clip.Channels + sourceChannel;
        return clip.Samples[index];
    }
}
