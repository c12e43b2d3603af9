/*
 * Freezes a Freezable only when CanFreeze is true, because Freeze throws on objects that cannot be
 * frozen.
 */
using System.Windows;

namespace Ixtalin.Waveform.Controls;

internal static class FreezableExtensions
{
    public static void FreezeIfPossible(this Freezable freezable)
    {
        if (freezable.CanFreeze)
        {
            freezable.Freeze();
        }
    }
}
