/*
 * Carries copied audio with its origin; FrameCount divides samples by channels, so 960 stereo
 * samples give 480 frames.
 */
namespace Ixtalin.Core.Audio;

/// <summary>
/// An audio excerpt copied to the clipboard, together with where it came from.
/// </summary>
public sealed record AudioClipboardClip(float[] Samples, int SampleRate, int Channels, AudioChannelTarget SourceTarget,
    string SourceFilePath, TimeSpan SourceStart, TimeSpan Duration)
{
    public int FrameCount => Channels > 0 ? Samples.Length / Channels : 0;
}
