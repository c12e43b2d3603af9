/*
 * Contract for reading a time span of a file, from both channels or one, as a clip.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Core.Interfaces;

public interface IAudioSelectionReader
{
    Task<AudioClipboardClip> ReadAsync(string filePath, TimeSpan start, TimeSpan end, AudioChannelTarget channelTarget, CancellationToken cancellationToken = default);
}
