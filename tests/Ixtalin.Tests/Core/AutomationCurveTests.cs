/*
 * Checks AutomationCurve.Evaluate: interpolation between points and clamping outside them.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Tests.Core;

public sealed class AutomationCurveTests
{
    [Fact]
    public void Evaluate_InterpolatesBetweenPointsAndClampsOutside()
    {
        var points = new[] { new AutomationPoint(0, 0), new AutomationPoint(2, 10), new AutomationPoint(4, -2) };

        // At 0.5 s the curve is a quarter of the way from (0, 0) to (2, 10), giving 2.5; at 3 s it
        // is halfway from 10 to -2, giving 4.
        Assert.Equal(2.5, AutomationCurve.Evaluate(points, 0.5), 6);
        Assert.Equal(4.0, AutomationCurve.Evaluate(points, 3), 6);
        // Before the first point the first value holds, after the last point the last value holds,
        // and an empty curve yields 0.
        Assert.Equal(0.0, AutomationCurve.Evaluate(points, -1), 6);
        Assert.Equal(-2.0, AutomationCurve.Evaluate(points, 9), 6);
        Assert.Equal(0.0, AutomationCurve.Evaluate(Array.Empty<AutomationPoint>(), 1), 6);
    }
}
