/*
 * Finds VST2 and VST3 plug-ins by walking folders and reading each candidate module's PE export
 * table. Scan does a depth-first walk over an explicit stack. It treats .vst3 folders as bundles
 * and .vst3 or .dll files as modules, and it hands each module to Inspect. Inspect accepts a
 * module only if it exports the entry point its format requires. Accepted modules go into a shared
 * dictionary keyed by module path and keep their enabled flag from the previous scan. Paths that
 * could not be read are collected separately, and cancellation is checked at every step.
 */
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json.Serialization;

namespace Ixtalin.App.Services;

public sealed record VstPluginEntry(string Name, string Format, string Architecture, string Path, bool Enabled)
{
    /// <summary>
    /// Derived from Enabled, so it is left out of the JSON form.
    /// </summary>
    [JsonIgnore]
    public string Status => Enabled ? "Aktiviert" : "Deaktiviert";
}

public sealed record VstScanResult(VstPluginEntry[] Plugins, string[] UnreadablePaths);

internal static class VstPluginScanner
{
    /// <summary>
    /// Computed once, on first use of the type; duplicates are removed case-insensitively because
    /// two special folders can resolve to the same path.
    /// </summary>
    public static string[] DefaultFolders { get; } = GetDefaultFolders().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static IEnumerable<string> GetDefaultFolders()
    {
        // Native VST3 installation used by the VST3 SDK on Windows.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3");
        yield return Path.Combine(AppContext.BaseDirectory, "VST3");
        foreach (Environment.SpecialFolder specialFolder in new[] { Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86 })
        {
            string root = Environment.GetFolderPath(specialFolder);
            // Special folders the system does not provide are skipped.
            if (root.Length == 0)
                continue;
            yield return Path.Combine(root, "VST3");
            yield return Path.Combine(root, "VST2");
        }
        foreach (Environment.SpecialFolder specialFolder in new[] { Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86 })
        {
            string root = Environment.GetFolderPath(specialFolder);
            if (root.Length == 0)
                continue;
            yield return Path.Combine(root, "VstPlugins");
            yield return Path.Combine(root, "Steinberg", "VstPlugins");
        }
    }

    public static VstScanResult Scan(IEnumerable<string> roots, IReadOnlyDictionary<string, bool> previous, CancellationToken token)
    {
        // Reversed so that the first root given is popped and walked first.
        var pending = new Stack<string>(roots.Reverse());
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new Dictionary<string, VstPluginEntry>(StringComparer.OrdinalIgnoreCase);
        var unreadable = new List<string>();
        while (pending.TryPop(out string? path))
        {
            token.ThrowIfCancellationRequested();
            // A folder reached twice, for example as a root and as a child of another root, is
            // walked only once.
            if (!visited.Add(path))
                continue;
            try
            {
                if (HasExtension(path, ".vst3"))
                {
                    // VST3 bundles are bounded: inspect only native architecture folders.
                    foreach (string architectureFolder in Directory.EnumerateDirectories(Path.Combine(path, "Contents")))
                    {
                        token.ThrowIfCancellationRequested();
                        // Only subfolders ending in "-win" are searched, and each module found is
                        // named after its bundle, e.g. Reverb.vst3\Contents\x86_64-win\Reverb.vst3
                        // is listed as "Reverb".
                        if (architectureFolder.EndsWith("-win", StringComparison.OrdinalIgnoreCase))
                            foreach (string module in Directory.EnumerateFiles(architectureFolder, "*.vst3"))
                                Inspect(module, path, vst3: true);
                    }
                    continue;
                }
                foreach (string child in Directory.EnumerateFileSystemEntries(path))
                {
                    token.ThrowIfCancellationRequested();
                    // A child that cannot be read is recorded, and the listing goes on.
                    try
                    {
                        var attributes = File.GetAttributes(child);
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // Linked directories are followed only when they are VST3 bundles,
                            // otherwise the scan could leak into an unrelated folder.
                            if ((attributes & FileAttributes.ReparsePoint) == 0 || HasExtension(child, ".vst3"))
                                pending.Push(child);
                        }
                        else if (HasExtension(child, ".vst3"))
                            Inspect(child, child, vst3: true);
                        else if (HasExtension(child, ".dll"))
                            Inspect(child, child, vst3: false);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        unreadable.Add(child);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Missing folders, such as uninstalled default folders or bundles without
                // Contents, are passed over silently above; only folders that exist but cannot be
                // read are reported.
                unreadable.Add(path);
            }
        }
        // Sorted by name in the current culture, then by path, so that equal names keep a fixed
        // order.
        return new(found.Values.OrderBy(plugin => plugin.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(plugin => plugin.Path, StringComparer.OrdinalIgnoreCase).ToArray(), unreadable.ToArray());

        // Adds nothing unless the module's export names include the exact entry point for its
        // format.
        void Inspect(string module, string displayPath, bool vst3)
        {
            token.ThrowIfCancellationRequested();
            // Write and delete sharing let a module that another process holds open still be read.
            try
            {
                using FileStream stream = File.Open(module, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var peReader = new PEReader(stream);
                var export = peReader.PEHeaders.PEHeader?.ExportTableDirectory;
                // 40 bytes is the size of the PE export directory; an absent or smaller table
                // means there are no exports to check.
                if (export is not { RelativeVirtualAddress: > 0, Size: >= 40 })
                    return;

                PEMemoryBlock block = peReader.GetSectionData(export.Value.RelativeVirtualAddress);
                BlobReader directory = block.GetReader(0, 40);
                // Offset 24 holds the name count, followed by the function table RVA, which is
                // skipped, and then the name pointer table RVA.
                directory.Offset = 24;
                int nameCount = directory.ReadInt32();
                directory.ReadInt32();
                int namesRva = directory.ReadInt32();
                if (nameCount <= 0 || namesRva <= 0)
                    return;
                block = peReader.GetSectionData(namesRva);
                BlobReader names = block.GetReader();
                // Each name pointer takes 4 bytes, so 10 names need 40 bytes between namesRva and
                // the end of its section; a larger count is rejected before anything is read.
                if (nameCount > names.Length / sizeof(int))
                    return;

                string target = vst3 ? "GetPluginFactory" : "VSTPluginMain";
                // The trailing zero makes the match exact: "GetPluginFactoryEx" fails at the byte
                // where the zero is expected.
                byte[] expected = Encoding.ASCII.GetBytes(target + '\0');
                for (int i = 0; i < nameCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    int rva = names.ReadInt32();
                    if (rva <= 0)
                        continue;
                    block = peReader.GetSectionData(rva);
                    if (block.Length < expected.Length)
                        continue;
                    BlobReader candidate = block.GetReader(0, expected.Length);
                    bool matches = true;
                    foreach (byte b in expected)
                        matches &= candidate.ReadByte() == b;
                    if (!matches)
                        continue;
                    string architecture = peReader.PEHeaders.CoffHeader.Machine switch
                    {
                        Machine.Amd64 => "x64",
                        Machine.I386 => "x86",
                        Machine.Arm64 => "ARM64",
                        var machine => machine.ToString(),
                    };
                    // Modules missing from previous start enabled; a known module keeps its stored
                    // flag.
                    bool enabled = !previous.TryGetValue(module, out bool storedEnabled) || storedEnabled;
                    found.TryAdd(module, new(Path.GetFileNameWithoutExtension(displayPath),
                        vst3 ? "VST3" : "VST2", architecture, module, enabled));
                    return;
                }
            }
            catch (BadImageFormatException)
            {
                // Non-native DLLs are not plug-ins for this host.
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures are reported; a file that is not a PE image, or
                // whose export offsets fall outside its section data, is skipped without a record.
                unreadable.Add(module);
            }
        }
    }

    /// <summary>
    /// Compares only the last extension, ignoring case, so "Synth.VST3" matches and
    /// "Synth.vst3.bak" does not.
    /// </summary>
    private static bool HasExtension(string path, string extension)
        => Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase);
}
