/*
 * Outcome of a job: the files it produced in order, the report text for the user and the job
 * folder. Measurements holds the backend's measured values as a JSON object, or null when it sent
 * none; it is a detached copy, so it stays readable after the backend's answer is gone.
 */
using System.Text.Json;

namespace Ixtalin.AI.Runtime;

public sealed record AudioJobResult(IReadOnlyList<string> Files, string Report, string Directory)
{
    public JsonElement? Measurements { get; init; }
}
