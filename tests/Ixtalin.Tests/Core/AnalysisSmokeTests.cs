/*
 * Checks the analyzer partials written for the build: the spectrogram's dominant frequency and
 * clipping flag, and the frequency analyzer's peak band, on made sine files.
 */
using Ixtalin.Analysis.Pitch;
using Ixtalin.Analysis.Spectrum;

namespace Ixtalin.Tests.Core;

/// <summary>
/// Each test writes a one-second sine and runs a fresh analyzer on the file, so no state carries
/// over between the clean and the clipped case.
/// </summary>
public sealed class AnalysisSmokeTests
{
    [Fact]
    public async Task Spectrogram_FindsSineAsDominantAndFlagsClipping()
    {
        string dir = TestAudio.NewDirectory();
        string clean = TestAudio.WriteWave(Path.Combine(dir, "clean.wav"), 1.0, TestAudio.Sine(1000, 0.5));
        // The 440 Hz sine has amplitude 2.0 and is clamped to ±1, so it sits at full scale over
        // every crest; the clean file peaks at 0.5 and never reaches it.
        string clipped = TestAudio.WriteWave(Path.Combine(dir, "clipped.wav"), 1.0,
            (frame, channel) => Math.Clamp(TestAudio.Sine(440, 2.0)(frame, channel), -1f, 1f));

        var data = await new SpectrogramAnalyzer().AnalyzeAsync(clean);
        var hot = await new SpectrogramAnalyzer().AnalyzeAsync(clipped);

        Assert.True(data.FrameCount > 10);
        // Every frame's dominant frequency must fall within 10 Hz of the 1000 Hz tone, not just
        // their average.
        Assert.All(data.DominantFrequenciesHz, frequency => Assert.InRange(frequency, 990, 1010));
        Assert.DoesNotContain(true, data.ClippingFrames);
        Assert.Contains(true, hot.ClippingFrames);
    }

    [Fact]
    public async Task FrequencyAnalyzer_PeaksAtSineFrequency_OfflineAndLive()
    {
        string path = TestAudio.WriteWave(Path.Combine(TestAudio.NewDirectory(), "sine.wav"), 1.0, TestAudio.Sine(2000, 0.5));
        using var analyzer = new FrequencyAnalyzer();

        var offline = await analyzer.AnalyzeAsync(path);
        // The live path takes one spectrum at 0.5 s, the middle of the file, and must find the
        // same peak as the offline pass.
        var live = analyzer.AnalyzeAt(path, TimeSpan.FromSeconds(0.5));

        foreach (var spectrum in new[] { offline, live })
        {
            int peak = Array.IndexOf(spectrum.MagnitudesDb, spectrum.MagnitudesDb.Max());
            Assert.InRange(spectrum.FrequenciesHz[peak], 1800, 2200);
            // The peak must stand more than 40 dB above bin 5, so a flat spectrum whose largest
            // bin merely lands near 2 kHz would fail.
            Assert.True(spectrum.MagnitudesDb[peak] > spectrum.MagnitudesDb[5] + 40);
        }
    }
}
