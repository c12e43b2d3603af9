/*
 * Bundles a duration with ten per-bucket arrays and requires that they are non-null, non-empty and
 * all of one length, so index i describes the same time slice in every array.
 */
namespace Ixtalin.Waveform.Models;

public sealed class WaveformData
{
    public WaveformData(
        TimeSpan duration,
        float[] leftMinimums,
        float[] leftMaximums,
        float[] rightMinimums,
        float[] rightMaximums,
        float[] leftBass,
        float[] leftMid,
        float[] leftHigh,
        float[] rightBass,
        float[] rightMid,
        float[] rightHigh)
    {
        // The duration is taken as given and is not checked against the arrays.
        Duration = duration;
        // The arrays are stored by reference, so later changes by the caller show through the
        // properties.
        LeftMinimums = leftMinimums ?? throw new ArgumentNullException(nameof(leftMinimums));
        LeftMaximums = leftMaximums ?? throw new ArgumentNullException(nameof(leftMaximums));
        RightMinimums = rightMinimums ?? throw new ArgumentNullException(nameof(rightMinimums));
        RightMaximums = rightMaximums ?? throw new ArgumentNullException(nameof(rightMaximums));
        LeftBass = leftBass ?? throw new ArgumentNullException(nameof(leftBass));
        LeftMid = leftMid ?? throw new ArgumentNullException(nameof(leftMid));
        LeftHigh = leftHigh ?? throw new ArgumentNullException(nameof(leftHigh));
        RightBass = rightBass ?? throw new ArgumentNullException(nameof(rightBass));
        RightMid = rightMid ?? throw new ArgumentNullException(nameof(rightMid));
        RightHigh = rightHigh ?? throw new ArgumentNullException(nameof(rightHigh));

        // The length of LeftMinimums is the reference that every other array must match.
        int count = LeftMinimums.Length;
        if (count == 0)
        {
            throw new ArgumentException("WaveformData benötigt mindestens einen Peak.");
        }

        if (new[] { LeftMaximums, RightMinimums, RightMaximums, LeftBass, LeftMid, LeftHigh, RightBass, RightMid, RightHigh }
            .Any(values => values.Length != count))
        {
            throw new ArgumentException("Alle Waveform-Arrays müssen dieselbe Länge besitzen.");
        }
    }

    public TimeSpan Duration { get; }
    public float[] LeftMinimums { get; }
    public float[] LeftMaximums { get; }
    public float[] RightMinimums { get; }
    public float[] RightMaximums { get; }
    public float[] LeftBass { get; }
    public float[] LeftMid { get; }
    public float[] LeftHigh { get; }
    public float[] RightBass { get; }
    public float[] RightMid { get; }
    public float[] RightHigh { get; }
    /// <summary>
    /// Count equals the length of every array, as the constructor ensures.
    /// </summary>
    public int Count => LeftMinimums.Length;
}
