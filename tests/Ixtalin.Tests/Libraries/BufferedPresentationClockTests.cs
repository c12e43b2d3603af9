/*
 * Checks BufferedPresentationClock: it snaps to the source when stopped, starting or seeking,
 * interpolates a delayed position between polls, and keeps to the duration.
 */
using Ixtalin.Core.Timing;

namespace Ixtalin.Tests.Libraries;

public sealed class BufferedPresentationClockTests
{
    [Fact]
    public void Update_SnapsOnStartAndSeekAndInterpolatesBetweenPolls()
    {
        var clock = new BufferedPresentationClock(20);

        Assert.Equal(10.0, clock.Update(12, false, 10));
        Assert.Equal(0.0, clock.Update(-1, false, 0));
        Assert.Equal(1.0, clock.Update(1.0, true, 10));
        Thread.Sleep(40);
        // The display runs 20 ms behind, so it lies between the two polls.
        Assert.InRange(clock.Update(1.04, true, 10), 1.0001, 1.0399);
        Assert.Equal(5.0, clock.Update(5.0, true, 10));
        Assert.Equal(4.5, clock.Update(4.5, true, 10));
    }
}
