/*
 * Holds a finished process's exit code and output; zero means success.
 */
namespace Ixtalin.Core.Diagnostics;

public sealed record ProcessExecutionResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Success => ExitCode == 0;
}
