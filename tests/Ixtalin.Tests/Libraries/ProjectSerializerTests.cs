/*
 * Checks ProjectSerializer: a project with an arrangement comes back from disk as it was saved, a
 * cancelled save leaves the old file, and imported media is copied once per content and name.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Multitrack.Models;
using Ixtalin.Project.Models;
using Ixtalin.Project.Serialization;

namespace Ixtalin.Tests.Libraries;

/// <summary>
/// Each test saves under its own new folder with a fresh ProjectSerializer.
/// </summary>
public sealed class ProjectSerializerTests
{
    [Fact]
    public async Task SaveAndLoad_RoundTripTheArrangement()
    {
        string path = Path.Combine(TestAudio.NewDirectory(), "song.cres");
        var group = Guid.NewGuid();
        // SourceDuration 4 s with StretchRatio 1.25 gives the clip a Duration of 5 s, which the
        // round trip checks.
        var clip = new AudioClip
        {
            SourceFile = "/medien/kick.wav", PlaybackFile = "song.cres.Medien/AB/kick.wav", Name = "Kick",
            TimelinePosition = TimeSpan.FromSeconds(1.5), SourceOffset = TimeSpan.FromSeconds(0.25), SourceDuration = TimeSpan.FromSeconds(4),
            StretchRatio = 1.25, GainDb = -3, FadeIn = TimeSpan.FromSeconds(0.1), FadeOut = TimeSpan.FromSeconds(0.2), GroupId = group,
        };
        // The positional values come back as VolumeDb -2, Pan 0.3, Mute and RecordArmed true and
        // the colour; the track also carries two volume points, one pan point, the clip and one
        // VST effect with one parameter.
        var track = new MultitrackProjectTrack(Guid.NewGuid(), "Drums", "Drums", -2, 0.3, true, false, true, 0xFF112233,
            [new(0, 0), new(2, -6)], [new(1, 0.5)], [clip], [new VstEffectSetting("Hall", "/vst/hall.vst3", true, [new(7, 0.75)])]);
        var project = new IxtalinProjectFile
        {
            ProjectName = "Lied", SourceFiles = ["/medien/kick.wav"],
            Arrangement = new MultitrackArrangement([track], 12.5, 3, 4, true),
        };
        var serializer = new ProjectSerializer();

        await serializer.SaveAsync(path, project);
        var loaded = await serializer.LoadAsync(path);

        // The creation and modification times must come back exactly, not rounded.
        Assert.Equal(("Lied", project.CreatedUtc, project.ModifiedUtc), (loaded.ProjectName, loaded.CreatedUtc, loaded.ModifiedUtc));
        Assert.Equal(project.SourceFiles, loaded.SourceFiles);
        var arrangement = loaded.Arrangement!;
        // PlayheadSeconds 12.5, Zoom 3, ViewStartSeconds 4 and snapping on, as passed to the
        // arrangement.
        Assert.Equal((12.5, 3.0, 4.0, true), (arrangement.PlayheadSeconds, arrangement.Zoom, arrangement.ViewStartSeconds, arrangement.SnapEnabled));
        var back = arrangement.Tracks.Single();
        Assert.Equal((track.Id, "Drums", -2.0, 0.3, true, true, 0xFF112233u), (back.Id, back.Name, back.VolumeDb, back.Pan, back.Mute, back.RecordArmed, back.ColorArgb));
        Assert.Equal(track.VolumeAutomation, back.VolumeAutomation);
        Assert.Equal(track.PanAutomation, back.PanAutomation);
        Assert.Equal(("Hall", true, new VstParameterSetting(7, 0.75)), (back.Effects![0].Name, back.Effects[0].Bypassed, back.Effects[0].Parameters[0]));
        var c = back.Clips.Single();
        Assert.Equal((clip.Id, clip.SourceFile, clip.PlaybackFile, "Kick", group), (c.Id, c.SourceFile, c.PlaybackFile, c.Name, c.GroupId));
        Assert.Equal((clip.TimelinePosition, clip.SourceOffset, clip.SourceDuration, clip.FadeIn, clip.FadeOut), (c.TimelinePosition, c.SourceOffset, c.SourceDuration, c.FadeIn, c.FadeOut));
        Assert.Equal((1.25, -3.0, TimeSpan.FromSeconds(5)), (c.StretchRatio, c.GainDb, c.Duration));
    }

    [Fact]
    public async Task SaveAndLoad_KeepTheOldFileOnCancelAndRefuseNull()
    {
        string folder = TestAudio.NewDirectory();
        string path = Path.Combine(folder, "song.cres");
        var serializer = new ProjectSerializer();
        await serializer.SaveAsync(path, new IxtalinProjectFile { ProjectName = "Alt" });

        // A token that is already cancelled makes the save throw before it replaces anything. The
        // old "Alt" project must still load, and the folder may hold only that one file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serializer.SaveAsync(path, new IxtalinProjectFile { ProjectName = "Neu" }, new CancellationToken(true)));
        Assert.Equal("Alt", (await serializer.LoadAsync(path)).ProjectName);
        Assert.Single(Directory.GetFiles(folder));

        // A file holding just null must raise InvalidDataException rather than load as no project.
        File.WriteAllText(path, "null");
        await Assert.ThrowsAsync<InvalidDataException>(() => serializer.LoadAsync(path));
    }

    [Fact]
    public async Task StoreMedia_CopiesOncePerContentAndName()
    {
        string folder = TestAudio.NewDirectory();
        string project = Path.Combine(folder, "song.cres");
        string source = Path.Combine(TestAudio.NewDirectory(), "kick.wav");
        File.WriteAllBytes(source, [1, 2, 3]);
        var serializer = new ProjectSerializer();

        string first = await serializer.StoreMediaAsync(project, source, CancellationToken.None);
        // The second store of unchanged content under the same name returns the same relative
        // path.
        string again = await serializer.StoreMediaAsync(project, source, CancellationToken.None);
        // Changing the bytes changes the hash, so the next store goes to a new folder and the
        // first copy stays.
        File.WriteAllBytes(source, [4, 5]);
        string changed = await serializer.StoreMediaAsync(project, source, CancellationToken.None);

        Assert.Equal(first, again);
        // The stored path is relative to the project's folder: the project file name plus
        // ".Medien", then the content's SHA-256 as uppercase hex, then the original file name.
        Assert.Equal(Path.Combine("song.cres.Medien", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(new byte[] { 1, 2, 3 })), "kick.wav"), first);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, first)));
        Assert.NotEqual(first, changed);
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Path.Combine(folder, changed)));
    }
}
