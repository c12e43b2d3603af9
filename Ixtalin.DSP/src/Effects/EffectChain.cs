/*
 * Holds an ordered list of audio effects and runs each non-bypassed one on the same buffer in
 * insertion order, so each effect sees the output of the one before it. Null effects are rejected,
 * and Remove returns false when the effect is absent.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.DSP.Effects;

public sealed class EffectChain
{
    private readonly List<IAudioEffect> _effects = new();

    public IReadOnlyList<IAudioEffect> Effects => _effects;

    public void Add(IAudioEffect effect)
    {
        _effects.Add(effect ?? throw new ArgumentNullException(nameof(effect)));
    }

    public bool Remove(IAudioEffect effect)
    {
        return _effects.Remove(effect);
    }

    public void Process(AudioBuffer buffer)
    {
        foreach (var effect in _effects)
        {
            if (effect.IsBypassed)
            {
                continue;
            }

            effect.Process(buffer);
        }
    }
}
