/*
 * Contract for an identified effect that processes audio buffers, can be reset and carries a
 * bypass flag.
 */
using Ixtalin.Core.Audio;

namespace Ixtalin.Core.Interfaces;


public interface IAudioEffect
{
    string Id { get; }
    string DisplayName { get; }
    bool IsBypassed { get; set; }
    void Reset();
    void Process(AudioBuffer buffer);
}
