/*
 * Records one edit on a time range, either silencing it or overwriting it with a copied clip;
 * AudioEditProcessor applies these records to playback buffers.
 */
using System;
using Ixtalin.Core.Audio;

namespace Ixtalin.DSP.Editing;

public enum AudioEditOperationKind
{
    Mute,
    PasteOverwrite
}

public sealed record AudioEditOperation(
    Guid Id,
    AudioEditOperationKind Kind,
    TimeSpan Start,
    TimeSpan End,
    AudioChannelTarget ChannelTarget,
    AudioClipboardClip? Clip,
    string DisplayName)
{
    public TimeSpan Duration => End - Start;

    public static AudioEditOperation Mute(TimeSpan start, TimeSpan end, AudioChannelTarget target)
        => new(Guid.NewGuid(), AudioEditOperationKind.Mute, start, end, target, null, "Ausschneiden");

    public static AudioEditOperation Paste(TimeSpan start, AudioClipboardClip clip, AudioChannelTarget target)
    {
        ArgumentNullException.ThrowIfNull(clip);
        // End comes from the clip length, so a 2 s clip pasted at 5 s spans 5 s to 7 s.
        return new(Guid.NewGuid(), AudioEditOperationKind.PasteOverwrite, start, start + clip.Duration, target, clip, "Einfügen");
    }
}
