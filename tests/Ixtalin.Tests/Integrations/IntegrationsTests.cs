/*
 * Runs the ffprobe probe and the process runner against Debian's ffmpeg in /usr/bin: a made MP3 and
 * FLAC are read under a German culture, a text file is refused, exit code, output, working
 * directory and environment come back, and a cancelled long ffmpeg run leaves no process.
 */
using System.Globalization;
using Ixtalin.Integrations.FFmpeg;
using Ixtalin.Integrations.Processes;

namespace Ixtalin.Tests.Integrations;

public static class Ffmpeg
{
    /// <summary>Debian's ffmpeg package puts ffmpeg, ffprobe and ffplay in /usr/bin.</summary>
    public static readonly FfmpegLocator Tools = new("/usr/bin");

    public static FfprobeAudioFileProbe Probe() => new(Tools, new ExternalProcessRunner());

    /// <summary>Encodes a file with ffmpeg; the codec follows the destination's extension.</summary>
    public static async Task<string> Encode(string source, string destination, params string[] options)
    {
        var result = await new ExternalProcessRunner().RunAsync(Tools.Locate().FfmpegPath,
            ["-v", "error", "-nostdin", "-y", "-i", source, .. options, destination]);
        Assert.True(result.Success, result.StandardError);
        return destination;
    }
}

public class IntegrationsTests
{
    [Fact]
    public async Task Probe_ReadsMadeMp3AndFlac_UnderGermanCulture()
    {
        string dir = TestAudio.NewDirectory();
        string wave = TestAudio.WriteWave(Path.Combine(dir, "source.wav"), 1, TestAudio.Sine(440, 0.25), bitsPerSample: 16);
        string mp3 = await Ffmpeg.Encode(wave, Path.Combine(dir, "take.mp3"), "-metadata", "title=Prüfung");
        string flac = await Ffmpeg.Encode(wave, Path.Combine(dir, "take.flac"), "-ar", "48000");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var info = await Ffmpeg.Probe().ProbeAsync(mp3);
            Assert.Equal(("mp3", "mp3", 44100, 2, "stereo"), (info.ContainerFormat, info.Codec, info.SampleRate, info.Channels, info.ChannelLayout));
            Assert.InRange(info.Duration.TotalSeconds, 0.95, 1.1);
            Assert.InRange(info.BitRate!.Value, 100_000, 400_000);
            Assert.Null(info.BitsPerSample);
            Assert.Equal("Prüfung", info.Tags["TITLE"]);

            info = await Ffmpeg.Probe().ProbeAsync(flac);
            Assert.Equal(("flac", 48000, 16, "take.flac"), (info.Codec, info.SampleRate, info.BitsPerSample, info.FileName));
            Assert.InRange(info.Duration.TotalSeconds, 0.99, 1.01);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Probe_TextFile_Throws()
    {
        string text = Path.Combine(TestAudio.NewDirectory(), "notes.txt");
        File.WriteAllText(text, "kein Audio");
        await Assert.ThrowsAsync<InvalidDataException>(() => Ffmpeg.Probe().ProbeAsync(text));
    }

    [Fact]
    public async Task Runner_ReturnsExitCodeAndOutput_InGivenDirectoryAndEnvironment()
    {
        string dir = TestAudio.NewDirectory();
        var result = await new ExternalProcessRunner().RunAsync("/bin/sh",
            ["-c", "pwd; echo \"$IXTALIN_VALUE\" >&2; exit 3"], dir,
            new Dictionary<string, string> { ["IXTALIN_VALUE"] = "a b" });
        Assert.Equal((3, dir, "a b"), (result.ExitCode, result.StandardOutput.Trim(), result.StandardError.Trim()));
        Assert.False(result.Success);
    }

    [Fact]
    public async Task Runner_CancelledLongFfmpegRun_ThrowsAndLeavesNoProcess()
    {
        string output = Path.Combine(TestAudio.NewDirectory(), "endless.wav");
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ExternalProcessRunner().RunAsync(
            Ffmpeg.Tools.Locate().FfmpegPath,
            ["-v", "error", "-nostdin", "-re", "-f", "lavfi", "-i", "sine=duration=600", output],
            cancellationToken: cancellation.Token));
        // No process anywhere still has this test's output path on its command line.
        Assert.DoesNotContain(Directory.GetDirectories("/proc"), process =>
        {
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(output); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
    }
}
