/*
 * Checks the output clip behind both engines' OutputClipEnabled: the master stage meters the raw
 * block first and clamps it to full scale only while hard clipping is on.
 */
using Ixtalin.AudioEngine.Output;

namespace Ixtalin.Tests.Playback;

public sealed class MasterOutputStageTests
{
    [Fact]
    public void Process_ClampsOverloadOnlyWithHardClip_AndCountsItEitherWay()
    {
        var stage = new MasterOutputStage();
        float[] open = [1.5f, -0.5f, -2f, 0.25f];
        stage.Process(open, 0, open.Length, 2);
        Assert.Equal([1.5f, -0.5f, -2f, 0.25f], open);

        stage.HardClipEnabled = true;
        float[] clipped = [1.5f, -0.5f, -2f, 0.25f];
        stage.Process(clipped, 0, clipped.Length, 2);
        Assert.Equal([1f, -0.5f, -1f, 0.25f], clipped);
        Assert.Equal(4, stage.ClippedSampleCount);
        Assert.True(stage.IsClipping);
    }
}
