/*
 * Shows the WPF open-file dialog for one or several audio files and returns the chosen paths.
 */
using Microsoft.Win32;

namespace Ixtalin.App.Services;

/// <summary>WPF-Öffnen-Dialog für Audiodateien.</summary>
public sealed class AudioFileDialogService : IFileDialogService
{
    public string? SelectAudioFile()
    {
        OpenFileDialog dialog = CreateDialog(multiselect: false);
        // Cancelling returns null here and an empty list from SelectAudioFiles.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> SelectAudioFiles()
    {
        OpenFileDialog dialog = CreateDialog(multiselect: true);
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// Both entry points share this setup; only the title and multi-selection differ, and
    /// CheckFileExists rejects names that do not exist.
    /// </summary>
    private static OpenFileDialog CreateDialog(bool multiselect) => new()
    {
        Title = multiselect ? "Audiodateien in den Ixtalin Medien-Pool laden" : "Audiodatei in Ixtalin öffnen",
        Filter =
            "Audiodateien|*.wav;*.mp3;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.wma;*.aif;*.aiff" +
            "|Alle Dateien|*.*",
        CheckFileExists = true,
        Multiselect = multiselect
    };
}
