/*
 * Checks VstPluginScanner.Scan on a temp tree of PE modules built in the test: bundles and loose
 * modules are found with their architecture, only the exact entry point counts, earlier enabled
 * flags are kept, and an entry that cannot be read is reported.
 */
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using Ixtalin.App.Services;

namespace Ixtalin.Tests.Vst;

public sealed class VstPluginScannerTests
{
    [Fact]
    public void Scan_FindsModulesWithArchitecture_KeepsFlags_ReportsUnreadable()
    {
        string root = TestAudio.NewDirectory();
        string gain = WriteModule(Path.Combine(root, "Gain.vst3", "Contents", "x86_64-win", "Gain.vst3"), Machine.Amd64);
        string old = WriteModule(Path.Combine(root, "Old.vst3", "Contents", "x86-win", "Old.vst3"), Machine.I386);
        string flat = WriteModule(Path.Combine(root, "Sub", "Flat.vst3"), Machine.Amd64);
        WriteModule(Path.Combine(root, "Other.vst3"), Machine.Amd64, "GetPluginFactoryEx");
        string broken = Path.Combine(root, "Broken.dll");
        File.CreateSymbolicLink(broken, Path.Combine(root, "missing.dll"));

        var previous = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase) { [flat] = false };
        var result = VstPluginScanner.Scan([root], previous, CancellationToken.None);

        Assert.Equal(
            [new("Flat", "VST3", "x64", flat, false), new("Gain", "VST3", "x64", gain, true), new VstPluginEntry("Old", "VST3", "x86", old, true)],
            result.Plugins);
        Assert.Equal([broken], result.UnreadablePaths);
    }

    /// <summary>Writes a PE image whose only section holds an export table naming one function.</summary>
    internal static string WriteModule(string path, Machine machine, string export = "GetPluginFactory")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var image = new BlobBuilder();
        new ExportImage(machine, export).Serialize(image);
        File.WriteAllBytes(path, image.ToArray());
        return path;
    }

    private sealed class ExportImage(Machine machine, string export)
        : PEBuilder(new PEHeaderBuilder(machine), null)
    {
        private int _rva;

        protected override ImmutableArray<Section> CreateSections() =>
            [new Section(".edata", SectionCharacteristics.MemRead | SectionCharacteristics.ContainsInitializedData)];

        protected override BlobBuilder SerializeSection(string name, SectionLocation location)
        {
            // Export directory (40 bytes): name count at 24, name table RVA at 32; then the one
            // name pointer and the name itself.
            _rva = location.RelativeVirtualAddress;
            var section = new BlobBuilder();
            section.WriteBytes(0, 24);
            section.WriteInt32(1);
            section.WriteInt32(0);
            section.WriteInt32(_rva + 40);
            section.WriteInt32(0);
            section.WriteInt32(_rva + 44);
            section.WriteBytes(Encoding.ASCII.GetBytes(export + "\0"));
            return section;
        }

        protected override PEDirectoriesBuilder GetDirectories() =>
            new() { ExportTable = new DirectoryEntry(_rva, 45 + export.Length) };
    }
}
