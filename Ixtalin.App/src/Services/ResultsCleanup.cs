/*
 * Empties a results folder one top-level entry at a time and keeps every entry the given paths
 * refer to. For each file or folder directly under the root, Run either keeps it, or measures it
 * with TrySizeWithoutLinks and deletes it, or records why it failed. An entry with a link anywhere
 * inside it is kept rather than measured or deleted, so no deletion follows a link.
 */
using System.IO;

namespace Ixtalin.App.Services;

public static class ResultsCleanup
{
    /// <param name="referencedFiles">
    /// Paths that must be kept.
    /// References inside a nested folder keep that folder intact.
    /// </param>
    public static ResultsCleanupReport Run(string resultsRoot, IEnumerable<string> referencedFiles)
    {
        string root = Path.GetFullPath(resultsRoot);
        if (!Directory.Exists(root))
            return new(0, 0, 0, Array.Empty<string>());
        // A linked root would send the deletions into the link target, so the whole run is refused
        // instead of being reported per entry.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Der Results-Ordner ist eine Verknüpfung und wird nicht geleert.");

        // References become full paths compared case-insensitively, so they match the full paths
        // that enumeration returns; blank references are dropped before GetFullPath sees them.
        var keep = referencedFiles.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int deleted = 0, kept = 0;
        long freed = 0;
        var failures = new List<string>();
        foreach (string path in Directory.EnumerateFileSystemEntries(root))
        {
            try
            {
                bool folder = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
                // The trailing separator stops folder "take1" from matching a reference under
                // "take10": keeping "C:\R\take1\mix.wav" keeps all of take1 and nothing of take10.
                string prefix = Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar;
                if (keep.Contains(path) || (folder && keep.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
                {
                    kept++;
                    continue;
                }
                // Size is measured before deleting, since the bytes can't be counted afterwards.
                if (!TrySizeWithoutLinks(path, out long bytes)) { kept++; continue; }
                if (folder) Directory.Delete(path, true);
                else File.Delete(path);
                deleted++;
                freed += bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure is recorded by entry name and the loop goes on with the next entry.
                failures.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        return new(deleted, freed, kept, failures);
    }

    private static bool TrySizeWithoutLinks(string path, out long bytes)
    {
        bytes = 0;
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
        if ((attributes & FileAttributes.Directory) == 0)
        {
            bytes = new FileInfo(path).Length;
            return true;
        }
        foreach (string child in Directory.EnumerateFileSystemEntries(path))
        {
            if (!TrySizeWithoutLinks(child, out long childBytes)) return false;
            bytes += childBytes;
        }
        return true;
    }
}
