/*
 * Records a saved plug-in effect by name, module path, bypass state and parameter values keyed by
 * Id, and shows the bypass state as Status text.
 */
namespace Ixtalin.Core.Audio;

public sealed record VstParameterSetting(long Id, double Value);

public sealed record VstEffectSetting(string Name, string ModulePath, bool Bypassed, VstParameterSetting[] Parameters)
{
    public string Status => Bypassed ? "Bypass" : "Aktiv";
}
