/*
 * Runs the App's FFmpeg services (linked from Ixtalin.App) with Debian's ffmpeg: export in all
 * seven formats, offline rendering of edits, the multitrack media cache and the results cleanup.
 */
using Ixtalin.App.Services;
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Integrations.FFmpeg;
using Ixtalin.Integrations.Processes;
using NAudio.Wave;

namespace Ixtalin.Tests.Integrations;

/// <summary>
/// Every test runs the real ffmpeg tools found through Ffmpeg.Tools in /usr/bin and works in its
/// own new directory from TestAudio.NewDirectory.
/// </summary>
public class AppServicesTests
{
    [Fact]
    public async Task Exporter_WritesEveryFormat_ReplacingTheDestinationWithoutTempFiles()
    {
        string dir = TestAudio.NewDirectory();
        string source = TestAudio.WriteWave(Path.Combine(dir, "source.wav"), 1, TestAudio.Sine(440, 0.25));
        // The expected codec and sample rate for each entry of AudioFileExporter.Formats, in the
        // same order; the loop runs over Formats.Count, so both arrays must keep its length and
        // order.
        string[] codecs = ["pcm_s24le", "pcm_s16le", "pcm_f32le", "flac", "mp3", "aac", "opus"];
        int[] rates = [96_000, 44_100, 48_000, 96_000, 44_100, 48_000, 48_000];
        for (int i = 0; i < AudioFileExporter.Formats.Count; i++)
        {
            var format = AudioFileExporter.Formats[i];
            string destination = Path.Combine(dir, $"export{i}{format.Extension}");
            // The destination already exists with text in it, so each export has to replace a file
            // rather than only create one.
            File.WriteAllText(destination, "alt");
            await AudioFileExporter.WriteAsync(Ffmpeg.Tools.Locate().FfmpegPath, source, destination, format, rates[i], default);
            var info = await Ffmpeg.Probe().ProbeAsync(destination);
            // The probe must report the format's codec, the requested rate and two channels for
            // every format.
            Assert.Equal((codecs[i], rates[i], 2), (info.Codec, info.SampleRate, info.Channels));
        }
        // Eight files means the source plus the seven exports; any temporary file left behind
        // would raise the count.
        Assert.Equal(8, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public async Task Renderer_AppliesGainAndMuteToMp3Source_As48kStereoFloat()
    {
        string dir = TestAudio.NewDirectory();
        string wave = TestAudio.WriteWave(Path.Combine(dir, "source.wav"), 3, TestAudio.Sine(440, 0.25));
        string mp3 = await Ffmpeg.Encode(wave, Path.Combine(dir, "source.mp3"));
        string destination = Path.Combine(dir, "Editor_input.wav");
        // The source is the MP3 of the three-second 0.25 tone, rendered as two channels with a
        // mute from 2.5 to 3 s and a 6 dB gain from 1 to 2 s.
        await OfflineEditorRenderer.RenderAsync(mp3, 2, destination, Ffmpeg.Tools.Locate().FfmpegPath, new ExternalProcessRunner(),
            [AudioEditOperation.Mute(TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(3), AudioChannelTarget.Stereo)],
            [AmplitudeOperation.Gain(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), 6)],
            Array.Empty<EqualizerOperation>(), default);

        float[] samples = TestAudio.ReadAll(destination, out var format);
        Assert.Equal((WaveFormatEncoding.IeeeFloat, 48000, 2), (format.Encoding, format.SampleRate, format.Channels));
        // At 48 kHz stereo one second holds 96000 interleaved samples, so seconds times 96000
        // gives a sample index; 1.1 s starts at index 105600. Peak is the largest absolute sample
        // in the window.
        double Peak(double from, double to) => samples.Skip((int)(from * 96000)).Take((int)((to - from) * 96000)).Max(Math.Abs);
        // Untouched stretches keep the tone's 0.25 level, while 6 dB multiplies by 10^(6/20) ≈
        // 1.995 and lifts it to about 0.5. The windows stay clear of the edit borders.
        Assert.InRange(Peak(0.2, 0.9), 0.22, 0.28);
        Assert.InRange(Peak(1.1, 1.9), 0.45, 0.55);
        Assert.InRange(Peak(2.1, 2.4), 0.22, 0.28);
        // The muted window must be exactly silent, not merely quiet.
        Assert.Equal(0, Peak(2.55, 2.95));
        // Only the two sources and the rendered file may remain in the folder, so the renderer
        // leaves no working files beside its output.
        Assert.Equal(["Editor_input.wav", "source.mp3", "source.wav"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task MonoSource_ReachesBothSidesAtItsOwnLevel_InRenderAndCache()
    {
        string dir = TestAudio.NewDirectory();
        string wave = TestAudio.WriteWave(Path.Combine(dir, "mono.wav"), 1, TestAudio.Sine(440, 0.5), channels: 1);
        string flac = await Ffmpeg.Encode(wave, Path.Combine(dir, "mono.flac"));
        string rendered = Path.Combine(dir, "Editor_input.wav");
        // The channel count comes from probing the mono wave, so the renderer is told the source
        // has one channel.
        await OfflineEditorRenderer.RenderAsync(wave, (await Ffmpeg.Probe().ProbeAsync(wave)).Channels, rendered,
            Ffmpeg.Tools.Locate().FfmpegPath, new ExternalProcessRunner(), [], [], [], default);
        string cached = await new MultitrackMediaCache(Ffmpeg.Tools, new ExternalProcessRunner()).PreparePlaybackFileAsync(flac);
        foreach (string file in new[] { rendered, cached })
        {
            float[] samples = TestAudio.ReadAll(file, out var format);
            Assert.Equal(2, format.Channels);
            // Even indices are the left side and odd ones the right. Both must peak at the mono
            // source's 0.5, so any mono-to-stereo split that lowered each side would fail here.
            Assert.InRange(samples.Where((_, i) => i % 2 == 0).Max(), 0.49f, 0.51f);
            Assert.InRange(samples.Where((_, i) => i % 2 == 1).Max(), 0.49f, 0.51f);
        }
    }

    [Fact]
    public async Task MediaCache_ConvertsMp3ToCachedFloatWave_AndReusesIt()
    {
        string dir = TestAudio.NewDirectory();
        string wave = TestAudio.WriteWave(Path.Combine(dir, "source.wav"), 1, TestAudio.Sine(440, 0.25), bitsPerSample: 16);
        string mp3 = await Ffmpeg.Encode(wave, Path.Combine(dir, "source.mp3"));
        var cache = new MultitrackMediaCache(Ffmpeg.Tools, new ExternalProcessRunner());

        string cached = await cache.PreparePlaybackFileAsync(mp3);
        // The converted file is placed under the local application data folder, not next to the
        // source.
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), cached);
        using (var reader = new WaveFileReader(cached))
            Assert.Equal((WaveFormatEncoding.IeeeFloat, 48000, 2), (reader.WaveFormat.Encoding, reader.WaveFormat.SampleRate, reader.WaveFormat.Channels));
        var written = File.GetLastWriteTimeUtc(cached);
        // A second request for the same MP3 must return the same path without rewriting the file,
        // which the unchanged last write time shows.
        Assert.Equal(cached, await cache.PreparePlaybackFileAsync(mp3));
        Assert.Equal(written, File.GetLastWriteTimeUtc(cached));
        // No *.tmp.wav file may remain in the cache folder after conversion.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(cached)!, "*.tmp.wav"));
    }

    [Fact]
    public async Task MediaCache_ReturnsPcmWave_AndCompressedFileWithoutFfmpeg_Unchanged()
    {
        string dir = TestAudio.NewDirectory();
        string wave = TestAudio.WriteWave(Path.Combine(dir, "source.wav"), 1, TestAudio.Sine(440, 0.25), bitsPerSample: 16);
        string mp3 = await Ffmpeg.Encode(wave, Path.Combine(dir, "source.mp3"));
        var runner = new ExternalProcessRunner();
        // A 16-bit PCM wave needs no conversion, so its own path comes back.
        Assert.Equal(wave, await new MultitrackMediaCache(Ffmpeg.Tools, runner).PreparePlaybackFileAsync(wave));
        // This locator points at the test folder, which holds no ffmpeg, so the MP3 cannot be
        // converted and its own path comes back unchanged.
        Assert.Equal(mp3, await new MultitrackMediaCache(new FfmpegLocator(dir), runner).PreparePlaybackFileAsync(mp3));
    }

    [Fact]
    public void ResultsCleanup_KeepsReferencedEntriesAndLinks_DeletesAndCountsTheRest()
    {
        string root = TestAudio.NewDirectory(), outside = TestAudio.NewDirectory();
        // Write creates any missing parent folder and a file of the given number of zero bytes,
        // then returns the file's full path.
        string Write(string relative, int bytes)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }
        string kept = Write("kept.wav", 10), mix = Write("take1/mix.wav", 10), other = Write("take1/other.wav", 10);
        // The take10 folder holds a file with the same name as take1/mix.wav but is not
        // referenced; it must still be deleted.
        Write("take10/mix.wav", 100);
        Write("loose.txt", 5);
        string target = Path.Combine(outside, "target.wav");
        File.WriteAllBytes(target, new byte[7]);
        Directory.CreateDirectory(Path.Combine(root, "linked"));
        // The link inside root points to a file outside it, which the cleanup must not delete.
        File.CreateSymbolicLink(Path.Combine(root, "linked", "link.wav"), target);

        // The references also hold an empty string and a path that does not exist. Neither may
        // cause an error.
        var report = ResultsCleanup.Run(root, [kept, mix, "", Path.Combine(root, "gone.wav")]);

        // Deleted are take10 (100 bytes) and loose.txt (5 bytes), 105 bytes in all. Retained are
        // kept.wav, take1 and linked; the 7-byte link target is not counted.
        Assert.Equal((2, 105L, 3), (report.Deleted, report.Bytes, report.Retained));
        Assert.Empty(report.Errors);
        // other.wav is unreferenced but survives because its folder take1 holds a referenced file,
        // so the cleanup keeps whole top-level entries.
        Assert.True(File.Exists(kept) && File.Exists(other) && File.Exists(target));
        Assert.False(Directory.Exists(Path.Combine(root, "take10")) || File.Exists(Path.Combine(root, "loose.txt")));
    }
}
