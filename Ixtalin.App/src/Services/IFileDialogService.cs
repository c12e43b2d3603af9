/*
 * Contract for asking the user for one audio file or several; AudioFileDialogService shows the
 * WPF open dialog behind it.
 */
namespace Ixtalin.App.Services;

public interface IFileDialogService
{
    /// <summary>
    /// Null when the user cancels.
    /// </summary>
    string? SelectAudioFile();

    /// <summary>
    /// Empty when the user cancels.
    /// </summary>
    IReadOnlyList<string> SelectAudioFiles();
}
