/*
 * Holds one mastering job's settings as init-only data with no behavior.
 */
using System.Collections.Generic;

namespace Ixtalin.Mastering.Models;

public sealed class MasteringPlan
{
    public string Name { get; init; } = "Neues Mastering";
    public double? TargetLufs { get; init; }
    public double? MaxTruePeakDbtp { get; init; }
    /// <summary>
    /// Starts as an empty list, so an unset plan has no effects.
    /// </summary>
    public List<string> PlannedEffectIds { get; init; } = new();
}
