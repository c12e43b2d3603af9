/*
 * Contract for running an external executable with arguments, an optional working directory and
 * environment variables, cancellable, and returning its execution result.
 */
using Ixtalin.Core.Diagnostics;

namespace Ixtalin.Core.Interfaces;

public interface IExternalProcessRunner
{
    Task<ProcessExecutionResult> RunAsync(string executable, IReadOnlyList<string> arguments, string? workingDirectory = null, IReadOnlyDictionary<string,string>? environment = null, CancellationToken cancellationToken = default);
}
