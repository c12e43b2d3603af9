/*
 * Runs each production job through the AI services and AudioJobClient, as MainWindowViewModel
 * calls them, against the stand-in backend (stubs/AI, copied to Tools/AI beside the test assembly)
 * with python3 and Debian's ffmpeg; job folders land under the temp LocalApplicationData.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Ixtalin.AI.Mastering;
using Ixtalin.AI.Mixing;
using Ixtalin.AI.Restoration;
using Ixtalin.AI.Runtime;
using Ixtalin.AI.Stems;
using Ixtalin.AI.Vocals;
using Ixtalin.Core.Audio;

namespace Ixtalin.Tests.AI;

/// <summary>
/// xUnit builds a new instance of this class for each test, so every test gets its own
/// AudioJobClient and its own job directories from CreateJobDirectory.
/// </summary>
public sealed class AudioJobClientTests
{
    /// <summary>
    /// Each job gets this command name as its ffmpeg argument, except the cancel test, which passes
    /// the path of its own hanging script instead.
    /// </summary>
    private const string Ffmpeg = "ffmpeg";
    private readonly AudioJobClient _jobs = new() { PythonExecutable = "python3" };

    /// <summary>
    /// Each call writes to a fresh directory, so the vocal test's voice and reference are two
    /// separate files even though both are named input.wav.
    /// </summary>
    private static string Input(double seconds, double amplitude = 0.05)
        => TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "input.wav"), seconds, TestAudio.Sine(440, amplitude));

    /// <summary>RMS level in dBFS of interleaved samples from the given second to the next.</summary>
    private static double LevelDb(float[] samples, int rate, double from, double to)
    {
        // The input is interleaved stereo, so frame counts are doubled. At 44100 Hz, from 1 to 3
        // skips 88200 values and takes 176400.
        var part = samples.Skip((int)(from * rate) * 2).Take((int)((to - from) * rate) * 2).ToArray();
        // This is ten times log10 of the mean square. The 1e-12 floor makes pure silence read -120
        // dB instead of negative infinity, which keeps the comparisons in the mix test finite.
        return 10 * Math.Log10(part.Average(s => (double)s * s) + 1e-12);
    }

    [Fact]
    public async Task Master_BringsLoudnessTowardTargetUnderCeiling()
    {
        var input = Input(3);
        var result = await new MasteringAiService(_jobs).ProcessAsync(input, new { preset = "Streaming", manual = false,
            target = -14.0, ceiling = -1.0, threshold = -22.0, ratio = 2.0, width = 1.0 }, Ffmpeg, _jobs.CreateJobDirectory());

        var before = TestAudio.ReadAll(input, out var inFormat);
        var after = TestAudio.ReadAll(Assert.Single(result.Files), out var outFormat);
        // Both levels are measured from second 1 to 3, so the first second of the output is left
        // out.
        double levelBefore = LevelDb(before, inFormat.SampleRate, 1, 3), levelAfter = LevelDb(after, outFormat.SampleRate, 1, 3);
        // A 440 Hz stereo sine reads about 2.3 LU above its RMS level in dBFS.
        Assert.InRange(levelAfter + 2.3, -16, -12);
        // The input sine at amplitude 0.05 reads about -29 dBFS, which is near -26.7 LU. The
        // output must end up nearer the -14 target than that.
        Assert.True(Math.Abs(levelAfter + 2.3 + 14) < Math.Abs(levelBefore + 2.3 + 14));
        // The -1 dBFS ceiling is a peak of about 0.891. The extra 0.01 allows for overshoot after
        // the file is re-read.
        Assert.True(after.Max(Math.Abs) <= Math.Pow(10, -1 / 20.0) + 0.01);
    }

    [Fact]
    public async Task Repair_ReturnsReadableWaveOfTheInput()
    {
        var result = await new RepairAiService(_jobs).ProcessAsync(Input(2, 0.3), new { auto = true, strength = 0.45,
            click = true, declip = true, hum = true, denoise = true, dc = true, echo = true, dereverb = true,
            echoDelayMs = 180.0, echoGain = 0.3 }, Ffmpeg, _jobs.CreateJobDirectory());

        var samples = TestAudio.ReadAll(Assert.Single(result.Files), out var format);
        Assert.Equal(2, format.Channels);
        // The duration is the sample count divided by 2 channels and the rate, and it must match
        // 2.0 s to two decimals.
        Assert.Equal(2.0, samples.Length / 2.0 / format.SampleRate, 2);
        // A 0.3 sine reads about -13.5 dBFS, so this range accepts a repaired signal near the
        // input's level.
        Assert.InRange(LevelDb(samples, format.SampleRate, 0.5, 2), -20, -10);
    }

    [Theory]
    [InlineData("4 Stems", "vocals drums bass other")]
    [InlineData("6 Stems", "vocals drums bass guitar piano other")]
    public async Task Stems_CarryTheModelsStemNames(string model, string names)
    {
        var result = await new StemAiService(_jobs).ProcessAsync(Input(1), new { model, device = "Auto",
            backing = false, crowd = false }, Ffmpeg, _jobs.CreateJobDirectory());

        // The names must match both the model's stem list and its order.
        Assert.Equal(names.Split(' '), result.Files.Select(Path.GetFileNameWithoutExtension));
        // 44 bytes is the size of a plain WAV header, so a larger file holds sample data.
        Assert.All(result.Files, file => Assert.True(new FileInfo(file).Length > 44));
    }

    [Fact]
    public async Task Analyze_ReturnsNoFileAndReportsTheRealDuration()
    {
        var result = await _jobs.RunAsync("analyze", Input(1.5), null, null, _jobs.CreateJobDirectory(), Ffmpeg, null, default);

        Assert.Empty(result.Files);
        Assert.Contains("Dauer 1.50 s", result.Report);
    }

    [Fact]
    public async Task Mix_PlacesClipsAtTheirStarts()
    {
        var file = Input(1, 0.5);
        object Clip(double start) => new { file, track = "1 Spur", role = "Other", start, offset = 0.0, duration = 0.5,
            stretch = 1.0, gain = 0.0, volumeAutomation = new List<AutomationPoint>(), panAutomation = new List<AutomationPoint>(),
            pan = 0.0, fadeIn = 0.0, fadeOut = 0.0 };

        // The mix job reads its sources from the clips, so no input file is passed.
        var result = await new MixAiService(_jobs).ProcessAsync(null!, new { auto = false, preset = "Balanced",
            duration = 3.0, clips = new[] { Clip(0.5), Clip(2) } }, Ffmpeg, _jobs.CreateJobDirectory());

        var mix = TestAudio.ReadAll(Assert.Single(result.Files), out var format);
        Assert.Equal(3.0, mix.Length / 2.0 / format.SampleRate, 2);
        // Clips sound from 0.5 to 1.0 s and from 2.0 to 2.5 s. Each window keeps 0.05 s clear of
        // the edges. A 0.5 sine reads about -9 dBFS, well above the -20 threshold, and silence
        // reads -120.
        foreach (var (from, to, sounding) in new[] { (0.0, 0.45, false), (0.55, 0.95, true), (1.05, 1.95, false),
            (2.05, 2.45, true), (2.55, 3.0, false) })
            Assert.Equal(sounding, LevelDb(mix, format.SampleRate, from, to) > -20);
    }

    [Fact]
    public async Task Vocal_ReturnsCorrectedVoiceThenMix()
    {
        var result = await new VocalAiService(_jobs).ProcessAsync(Input(1), new { pitch = 0.8, timing = 0.5, fullness = 0.3,
            transpose = 2.0, referenceMix = 0.5, hq = true, naturalness = 0.5 }, Ffmpeg, _jobs.CreateJobDirectory(),
            reference: Input(1));

        // The corrected voice must come first and the mix second.
        Assert.Equal(["vocal_corrected.wav", "vocal_mix.wav"], result.Files.Select(Path.GetFileName));
        Assert.All(result.Files, file => Assert.True(File.Exists(file)));
    }

    [Fact]
    public async Task StartupCheck_MeasurementsReadAsTheAppReadsThem()
    {
        var result = await _jobs.RunAsync("startup-check", null, null, null, _jobs.CreateJobDirectory(), Ffmpeg, null, default);

        // Measurements is nullable, so Value throws when the backend sent none.
        var m = result.Measurements!.Value;
        Assert.True(m.GetProperty("startup_ready").GetBoolean());
        Assert.True(m.GetProperty("ffmpeg_ready").GetBoolean());
        Assert.Empty(m.GetProperty("missing_packages").EnumerateArray());
        // Each missing model is an object with a name, so the check reads the names.
        Assert.Empty(m.GetProperty("missing_models").EnumerateArray().Select(model => model.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task FailingJob_ThrowsWithTheBackendsMessage()
    {
        // The text file gets a .wav name so it is handed to the backend as audio, and the refusal
        // comes from ffmpeg's decoding.
        var notAudio = Path.Combine(TestAudio.NewDirectory(), "notes.wav");
        File.WriteAllText(notAudio, "kein Audio");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _jobs.RunAsync("analyze", notAudio, null, null, _jobs.CreateJobDirectory(), Ffmpeg, null, default));
        // The exception message carries the backend's own error text.
        Assert.Contains("Invalid data found", error.Message);
    }

    /// <summary>
    /// The test needs /proc and Unix file modes, so it is marked as not supported on Windows.
    /// </summary>
    [Fact, UnsupportedOSPlatform("windows")]
    public async Task Cancel_KillsTheBackendAndWhatItStarted()
    {
        // An "ffmpeg" that hangs, so the startup check blocks in it until it is killed.
        var hanging = Path.Combine(TestAudio.NewDirectory(), "ffmpeg");
        File.WriteAllText(hanging, "#!/bin/sh\nsleep 30\nexit 0\n");
        // Without the execute bit the script could not be started as ffmpeg.
        File.SetUnixFileMode(hanging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var cancel = new CancellationTokenSource();
        var clock = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _jobs.RunAsync("startup-check", null, null, null,
            _jobs.CreateJobDirectory(), hanging, new Progress<AudioJobProgress>(_ => cancel.Cancel()), cancel.Token));

        // Twenty seconds is well under the script's 30 s sleep, so passing shows the wait was cut
        // short rather than run to its end.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
        // A process can exit between listing /proc and reading its cmdline, so read errors count
        // as not running.
        static bool Running(string marker) => Directory.EnumerateDirectories("/proc").Any(process =>
        {
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(marker); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
        // Killed processes may take a moment to vanish, so the check polls up to 20 times 100 ms.
        for (int wait = 0; wait < 20 && Running(hanging); wait++) await Task.Delay(100);
        Assert.False(Running(hanging));
    }
}
