/*
 * Contract for asynchronously reading an audio file's format, duration and tags.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Core.Interfaces;

public interface IAudioFileProbe
{
    Task<AudioFileInfo> ProbeAsync(string filePath, CancellationToken cancellationToken = default);
}
