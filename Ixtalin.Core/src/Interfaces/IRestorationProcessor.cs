/*
 * Contract for a named restoration step applied to an audio buffer, with an optional region.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Core.Interfaces;

public interface IRestorationProcessor
{
    string DisplayName { get; }
    void Process(AudioBuffer buffer, AudioRegion? region = null);
}
