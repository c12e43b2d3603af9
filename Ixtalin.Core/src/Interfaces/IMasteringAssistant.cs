/*
 * Contract for building a mastering suggestion of a caller-chosen type from a source file.
 */
namespace Ixtalin.Core.Interfaces;


public interface IMasteringAssistant<TSuggestion>
{
    Task<TSuggestion> CreateSuggestionAsync(string sourceFile, CancellationToken cancellationToken = default);
}
