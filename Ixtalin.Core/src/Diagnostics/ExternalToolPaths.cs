/*
 * Holds the expected paths of the bundled ffmpeg, ffplay and ffprobe tools and their licence file;
 * each Has property checks the disk on every read, and IsComplete needs all four.
 */
namespace Ixtalin.Core.Diagnostics;

/// <summary>
/// Describes the locations of the FFmpeg tools and their license file.
/// </summary>
public sealed record ExternalToolPaths(
    string ToolsDirectory,
    string FfmpegPath,
    string FfplayPath,
    string FfprobePath,
    string LicensePath)
{
    public bool HasFfmpeg => File.Exists(FfmpegPath);
    public bool HasFfplay => File.Exists(FfplayPath);
    public bool HasFfprobe => File.Exists(FfprobePath);
    public bool HasLicense => File.Exists(LicensePath);
    public bool IsComplete => HasFfmpeg && HasFfplay && HasFfprobe && HasLicense;
}
