/*
 * Bundles integrated loudness, true peak and loudness range into one immutable value with value
 * equality.
 */
namespace Ixtalin.Analysis.Models;

public sealed record LoudnessMeasurement(
    double IntegratedLufs,
    double TruePeakDbtp,
    double LoudnessRangeLu);
