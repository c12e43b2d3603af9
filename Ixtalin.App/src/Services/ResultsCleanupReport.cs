/*
 * Holds the outcome counts and error messages of a results cleanup.
 */
namespace Ixtalin.App.Services;

public sealed record ResultsCleanupReport(int Deleted, long Bytes, int Retained, IReadOnlyList<string> Errors);
