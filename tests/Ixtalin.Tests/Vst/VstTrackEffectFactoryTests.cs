/*
 * Checks VstTrackEffectFactory with the OwnVST3Host stand-in, whose plug-in is a gain (parameter 0,
 * 0.5 = unity): saved values are restored, live playback shares an open editor's plug-in and its
 * changes are captured (also from a setting that repeats an id), a module outside the active
 * catalog is refused, and the multitrack engine renders a track through the effect.
 */
using Ixtalin.App.Services;
using Ixtalin.AudioEngine.Playback;
using Ixtalin.Core.Audio;
using System.Reflection.PortableExecutable;

namespace Ixtalin.Tests.Vst;

/// <summary>
/// Runs VstTrackEffectFactory against a gain plug-in whose parameter 0 scales samples by twice its
/// value, so every expected output is the input times 2 × the parameter. Each test builds its own
/// factory over settings whose catalog lists one enabled x64 module. The live tests open an editor
/// before creating effects and capturing, and which setting instance a live effect is created from
/// decides whether it shares the editor's plug-in.
/// </summary>
public sealed class VstTrackEffectFactoryTests
{
    /// <summary>
    /// Holds the catalog; one test disables its only entry, which is harmless to the others because
    /// xunit builds a new instance of this class for each test.
    /// </summary>
    private readonly AppSettingsService _settings = new();
    private readonly VstEffectSetting _quarterGain;

    public VstTrackEffectFactoryTests()
    {
        // A PE image built for Amd64 that exports GetPluginFactory, placed in a bundle's
        // x86_64-win folder, so it matches the x64 catalog entry below.
        string module = VstPluginScannerTests.WriteModule(
            Path.Combine(TestAudio.NewDirectory(), "Gain.vst3", "Contents", "x86_64-win", "Gain.vst3"), Machine.Amd64);
        _settings.VstPlugins = [new VstPluginEntry("Gain", "VST3", "x64", module, true)];
        // A saved parameter 0 of 0.25 halves the signal.
        _quarterGain = new VstEffectSetting("Gain", module, false, [new VstParameterSetting(0, 0.25)]);
    }

    /// <summary>
    /// Fills 2100 samples with one constant, runs them through the effect in place and requires
    /// Process to report true.
    /// </summary>
    private static float[] Process(IMultitrackEffect effect, float value)
    {
        var buffer = Enumerable.Repeat(value, 2100).ToArray();
        Assert.True(effect.Process(buffer, 0, buffer.Length));
        return buffer;
    }

    [Fact]
    public void CreateOffline_RestoresSavedValueAndProcessesAudio()
    {
        using var effect = new VstTrackEffectFactory(_settings).Create(_quarterGain, 48_000, true);

        // 0.8 × 2 × 0.25 = 0.4 on every sample.
        Assert.All(Process(effect, 0.8f), sample => Assert.Equal(0.4f, sample, 5));
    }

    [Fact]
    public async Task CreateLive_SharesRestoredEditorPlugin_AndCaptureReturnsChangesOnly()
    {
        var factory = new VstTrackEffectFactory(_settings);
        using var editor = await factory.OpenLiveEditorAsync(_quarterGain);
        Assert.Equal(0.25, (await editor.Plugin.GetAllParametersAsync()).Single().CurrentValue);
        // Nothing has changed yet, so the capture returns the very same setting instance.
        Assert.Same(_quarterGain, await factory.CaptureAsync(_quarterGain));

        using var live = factory.Create(_quarterGain, 48_000, false);
        // The copy is equal in value but a distinct instance, so it gets its own plug-in restored
        // to 0.25 rather than the editor's.
        using var fresh = factory.Create(_quarterGain with { }, 48_000, false);
        editor.Plugin.SetParameter(0, 1.0);

        // The shared plug-in now reads 1.0: 0.3 × 2 = 0.6, while the separate one stays at 0.3 ×
        // 0.5 = 0.15.
        Assert.All(Process(live, 0.3f), sample => Assert.Equal(0.6f, sample, 5));
        Assert.All(Process(fresh, 0.3f), sample => Assert.Equal(0.15f, sample, 5));
        var captured = await factory.CaptureAsync(_quarterGain);
        Assert.Equal([new VstParameterSetting(0, 1.0)], captured.Parameters);
    }

    [Fact]
    public async Task Capture_SavedSettingWithRepeatedId_KeepsLastValueAndChanges()
    {
        var factory = new VstTrackEffectFactory(_settings);
        // Two entries for the same id; the assertion below shows the last one, 0.25, is what the
        // plug-in ends up with.
        var repeated = _quarterGain with { Parameters = [new VstParameterSetting(0, 0.1), new VstParameterSetting(0, 0.25)] };
        using var editor = await factory.OpenLiveEditorAsync(repeated);
        Assert.Equal(0.25, (await editor.Plugin.GetAllParametersAsync()).Single().CurrentValue);

        using var live = factory.Create(repeated, 48_000, false);
        editor.Plugin.SetParameter(0, 1.0);
        Process(live, 0.3f);
        // The capture folds the repeated id into one entry carrying the editor's value.
        Assert.Equal([new VstParameterSetting(0, 1.0)], (await factory.CaptureAsync(repeated)).Parameters);
    }

    [Fact]
    public void Create_ModuleNotEnabledInCatalog_ThrowsCatalogMessage()
    {
        // The module file still exists; only its catalog entry is turned off.
        _settings.VstPlugins = [_settings.VstPlugins[0] with { Enabled = false }];

        var error = Assert.Throws<InvalidOperationException>(() => new VstTrackEffectFactory(_settings).Create(_quarterGain, 48_000, true));
        Assert.Equal("Gain fehlt im aktiven VST3-x64-Katalog. Plugin installieren, suchen und aktivieren.", error.Message);
    }

    [Fact]
    public async Task RenderMix_TrackWithEffect_IsDryMixScaledByGain()
    {
        string folder = TestAudio.NewDirectory();
        string source = TestAudio.WriteWave(Path.Combine(folder, "tone.wav"), 0.5, TestAudio.Sine(440, 0.5, 48_000), 48_000);
        var clip = new MultitrackPlaybackClip(source, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(0.5), 1, 0, 0,
            TimeSpan.Zero, TimeSpan.Zero, TrackId: Guid.NewGuid());
        using var engine = new NAudioMultitrackPlaybackEngine(new VstTrackEffectFactory(_settings));

        string dry = Path.Combine(folder, "dry.wav"), wet = Path.Combine(folder, "wet.wav");
        await engine.RenderMixAsync(dry, [clip], TimeSpan.FromSeconds(0.5), false, CancellationToken.None);
        await engine.RenderMixAsync(wet, [clip with { Effects = [_quarterGain] }], TimeSpan.FromSeconds(0.5), false, CancellationToken.None);

        float[] drySamples = TestAudio.ReadAll(dry, out _), wetSamples = TestAudio.ReadAll(wet, out _);
        Assert.Equal(drySamples.Length, wetSamples.Length);
        // Rules out a silent render, where all-zero samples would pass the comparison below
        // trivially.
        Assert.Contains(drySamples, sample => Math.Abs(sample) > 0.4f);
        // The effect at 0.25 halves each sample, so wet must equal dry × 0.5 to five decimals.
        for (int i = 0; i < drySamples.Length; i++)
            Assert.Equal(drySamples[i] * 0.5f, wetSamples[i], 5);
    }
}
