/*
 * Finds ffmpeg, ffplay, ffprobe and the FFmpeg licence file in one tools folder: by default the
 * Tools folder beside the program, or any folder given (for instance /usr/bin, where Debian's
 * ffmpeg package puts the tools). The tool names carry ".exe" on Windows only. Locate only builds
 * the paths; ExternalToolPaths checks the disk on each read.
 */
using Ixtalin.Core.Diagnostics;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.Integrations.FFmpeg;

public sealed class FfmpegLocator : IExternalToolLocator
{
    public const string LicenseFileName = "FFmpeg-LICENSE.txt";

    private readonly string _toolsDirectory;

    public FfmpegLocator() : this(Path.Combine(AppContext.BaseDirectory, "Tools")) { }

    public FfmpegLocator(string toolsDirectory) => _toolsDirectory = Path.GetFullPath(toolsDirectory);

    public ExternalToolPaths Locate() => new(
        _toolsDirectory,
        Tool("ffmpeg"),
        Tool("ffplay"),
        Tool("ffprobe"),
        Path.Combine(_toolsDirectory, LicenseFileName));

    private string Tool(string name)
        => Path.Combine(_toolsDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
}
