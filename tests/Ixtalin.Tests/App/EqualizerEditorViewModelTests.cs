/*
 * Checks the 31-band EQ editor: a slider change calls the owner back and yields the operation the
 * live EQ receives; Load and Reset(false) set the bands silently, Reset(true) as a user change.
 */
using Ixtalin.App.ViewModels;
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.Tests.App;

public sealed class EqualizerEditorViewModelTests
{
    [Fact]
    public void BandChange_CallsBackAndBuildsClampedOperation()
    {
        var calls = 0;
        var editor = new EqualizerEditorViewModel(() => calls++);
        // A new editor starts with all bands at 0 dB.
        Assert.True(editor.BuildOperation(TimeSpan.Zero, TimeSpan.FromSeconds(1), AudioChannelTarget.Stereo).IsNeutral);

        // 30 dB is above the band range, and the check below shows it clamped to 18.
        editor.Bands[17].GainDb = 30;
        editor.LoudnessEnabled = true;

        // The slider change makes one callback and the loudness toggle makes another.
        Assert.Equal(2, calls);
        // Band index 17 is the 1 kHz band.
        Assert.Equal(1000, editor.Bands[17].FrequencyHz);
        var operation = editor.BuildOperation(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), AudioChannelTarget.Left);
        Assert.Equal(18, operation.BandGainsDb[17]);
        Assert.Equal(0, operation.BandGainsDb[16]);
        Assert.True(operation.LoudnessEnabled);
        Assert.Equal(AudioChannelTarget.Left, operation.ChannelTarget);
        Assert.Equal(TimeSpan.FromSeconds(2), operation.Start);
        // The current curve holds the clamped gain too.
        Assert.Equal(18, editor.CurrentCurve.BandGainsDb[17]);
    }

    [Fact]
    public void LoadAndReset_CallBackOnlyWhenAsked()
    {
        var calls = 0;
        var editor = new EqualizerEditorViewModel(() => calls++);
        // The gains run from -15 to +15 across the 31 bands.
        var gains = Enumerable.Range(0, EqualizerOperation.BandCount).Select(i => i - 15.0).ToArray();

        editor.Load(EqualizerOperation.Create(TimeSpan.Zero, TimeSpan.FromSeconds(1), AudioChannelTarget.Right, gains, true));
        Assert.Equal(0, calls);
        Assert.Equal(gains, editor.Bands.Select(band => band.GainDb));
        Assert.True(editor.LoudnessEnabled);
        Assert.Equal(gains, editor.CurrentCurve.BandGainsDb);

        editor.Reset(false);
        Assert.Equal(0, calls);
        Assert.True(editor.CurrentCurve.IsNeutral);

        editor.Bands[3].GainDb = 6;
        editor.ResetCommand.Execute(null);
        // The band edit makes the first callback and the reset command the second, so the command
        // counts as a user change.
        Assert.Equal(2, calls);
        Assert.True(editor.BuildOperation(TimeSpan.Zero, TimeSpan.FromSeconds(1), AudioChannelTarget.Stereo).IsNeutral);
    }
}
