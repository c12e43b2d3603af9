/*
 * Contract for splitting a source file into stems in an output directory, returning a list of
 * strings.
 */
namespace Ixtalin.Core.Interfaces;

public interface IStemSeparator
{
    string Name { get; }
    Task<IReadOnlyList<string>> SeparateAsync(string sourceFile, string outputDirectory, CancellationToken cancellationToken = default);
}
