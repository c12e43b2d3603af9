/*
 * Lists the five kinds of band an equalizer band can be.
 */
namespace Ixtalin.DSP.Equalizer;

public enum EqualizerBandKind
{
    HighPass,
    Low,
    Mid,
    High,
    LowPass
}
