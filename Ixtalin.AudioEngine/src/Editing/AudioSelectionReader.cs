/*
 * Reads a time range of an audio file into memory off the calling thread and returns it as an
 * AudioClipboardClip. The range is clamped to the file and converted to a count of interleaved
 * samples. The buffer is filled in chunks of at most 32768 samples, with cancellation checked
 * between chunks. If the file ends early, the buffer shrinks to whole frames, and the reported
 * length comes from what was actually read.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;
using NAudio.Wave;

namespace Ixtalin.AudioEngine.Editing;

/// <summary>Reads the copied range as 32-bit float directly from the original file.</summary>
public sealed class AudioSelectionReader : IAudioSelectionReader
{
    public Task<AudioClipboardClip> ReadAsync(string filePath, TimeSpan start, TimeSpan end, AudioChannelTarget channelTarget, CancellationToken cancellationToken = default)
        => Task.Run(() => ReadCore(filePath, start, end, channelTarget, cancellationToken), cancellationToken);

    private static AudioClipboardClip ReadCore(string filePath, TimeSpan start, TimeSpan end, AudioChannelTarget channelTarget, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Es wurde keine Audiodatei angegeben.", nameof(filePath));
        // Checked on the requested range; the range is checked again after clamping to the file.
        if (end <= start) throw new ArgumentException("Das Auswahlende muss hinter dem Start liegen.", nameof(end));
        using var reader = new AudioFileReader(filePath);
        start = start < TimeSpan.Zero ? TimeSpan.Zero : start;
        end = end > reader.TotalTime ? reader.TotalTime : end;
        if (end <= start) throw new InvalidOperationException("Die markierte Region liegt außerhalb der Audiodatei.");
        reader.CurrentTime = start;
        var channels = reader.WaveFormat.Channels;
        var sampleRate = reader.WaveFormat.SampleRate;
        // 1.5 s at 44100 Hz stereo gives 66150 frames times 2, which is 132300 samples. Even a
        // tiny range reads at least one frame.
        var expected = Math.Max(1L, (long)Math.Ceiling((end - start).TotalSeconds * sampleRate)) * channels;
        // The limit exists because array length is an int.
        if (expected > int.MaxValue) throw new InvalidOperationException("Die markierte Region ist für die interne Zwischenablage zu groß.");
        var data = new float[(int)expected];
        var filled = 0;
        while (filled < data.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = reader.Read(data, filled, Math.Min(32768, data.Length - filled));
            if (read <= 0) break;
            filled += read;
        }
        // Trimmed to whole frames, so a stereo read that filled 1001 samples keeps 1000.
        if (filled != data.Length) Array.Resize(ref data, filled - filled % Math.Max(1, channels));
        // 132300 samples divided by 2 channels and by 44100 Hz gives 1.5 s.
        var actual = TimeSpan.FromSeconds(data.Length / Math.Max(1.0, channels) / sampleRate);
        return new AudioClipboardClip(data, sampleRate, channels, channelTarget, filePath, start, actual);
    }
}
