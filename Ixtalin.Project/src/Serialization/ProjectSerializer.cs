/*
 * Writes projects as indented camelCase JSON, reads them back, and copies imported audio into a
 * hash-named folder beside the project. Both writers first stream into a uniquely named temporary
 * file in the destination folder and then move it over the final name, so a cancelled or failed
 * write never leaves a partial target. The shared options object keeps saving and loading on the
 * same naming rules.
 */
using Ixtalin.Project.Models;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace Ixtalin.Project.Serialization;

public sealed class ProjectSerializer
{
    /// <summary>
    /// Read-only properties are skipped when writing, and camelCase applies to both writing and
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, IgnoreReadOnlyProperties = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public async Task SaveAsync(string filePath, IxtalinProjectFile project, CancellationToken cancellationToken = default)
    {
        // This changes the caller's object, so the saved timestamp stays in memory after the call.
        project.ModifiedUtc = DateTimeOffset.UtcNow;
        string parent = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        string temporary = Path.Combine(parent, $".ixtalin-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (FileStream stream = File.Create(temporary))
            {
                await JsonSerializer.SerializeAsync(stream, project, Options, cancellationToken);
            }
            // A cancellation arriving after the write finishes still stops the move, so the
            // existing file stays untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, filePath, true);
        }
        finally { File.Delete(temporary); }
    }
    /// <summary>
    /// For project /a/song.cres and source /x/kick.wav, this returns
    /// song.cres.Medien/&lt;hash&gt;/kick.wav relative to /a.
    /// </summary>
    public async Task<string> StoreMediaAsync(string projectPath, string sourcePath, CancellationToken cancellationToken)
    {
        string parent = Path.GetDirectoryName(Path.GetFullPath(projectPath))!;
        await using FileStream source = new(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // Hashing reads the stream to its end, which is why the copy below rewinds it first.
        string digest = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken));
        string media = Path.Combine(parent, Path.GetFileName(projectPath)+".Medien", digest);
        string target = Path.Combine(media, Path.GetFileName(sourcePath));
        // Identical content under the same file name is copied only once, but another name with
        // that content gets its own file.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(media);
            string temporary = Path.Combine(media, $".ixtalin-{Guid.NewGuid():N}.tmp");
            try
            {
                source.Position = 0;
                await using (FileStream copy = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await source.CopyToAsync(copy, cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temporary, target, true);
            }
            finally { File.Delete(temporary); }
        }
        return Path.GetRelativePath(parent, target);
    }
    public async Task<IxtalinProjectFile> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await using FileStream stream = File.OpenRead(filePath);
        IxtalinProjectFile? project = await JsonSerializer.DeserializeAsync<IxtalinProjectFile>(stream, Options, cancellationToken);
        // Null appears when the JSON is the literal null.
        return project ?? throw new InvalidDataException("Die Ixtalin-Projektdatei ist leer oder ungültig.");
    }
}
