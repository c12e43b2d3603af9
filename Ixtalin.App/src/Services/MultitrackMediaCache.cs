/*
 * Converts compressed audio sources into cached stereo 48 kHz 32-bit float WAV files using FFmpeg.
 * Each cache entry is keyed by a hash of full path, size and modification time, so a changed
 * source gets a new entry. Conversion writes a temporary file, canonicalizes it and then moves it
 * into place, so the final name appears only for complete output. Any failure other than
 * cancellation falls back to the original path.
 */
using Ixtalin.Core.Diagnostics;
using Ixtalin.Core.Interfaces;
using Ixtalin.Integrations.FFmpeg;
using NAudio.Wave;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixtalin.App.Services;

public interface IMultitrackMediaCache
{
    /// <summary>
    /// Liefert für komprimierte Quellen eine lokale, lineare 32-Bit-Float-WAV-
    /// Datei aus dem Cache. WAV/PCM wird unverändert zurückgegeben (Originalpfad).
    /// </summary>
    Task<string> PreparePlaybackFileAsync(string sourceFile, CancellationToken cancellationToken = default);
}

public sealed class MultitrackMediaCache : IMultitrackMediaCache
{
    private static readonly HashSet<string> CompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".flac", ".aiff", ".aif", ".mp3", ".aac", ".m4a", ".mp4", ".ogg", ".opus", ".wma", ".webm"
    };

    private readonly IExternalToolLocator _toolLocator;
    private readonly IExternalProcessRunner _processRunner;

    public MultitrackMediaCache(IExternalToolLocator toolLocator, IExternalProcessRunner processRunner)
    {
        _toolLocator = toolLocator;
        _processRunner = processRunner;
    }

    public async Task<string> PreparePlaybackFileAsync(
        string sourceFile,
        CancellationToken cancellationToken = default)
    {
        // A blank or missing path is returned unchanged.
        if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
            return sourceFile;

        var extension = Path.GetExtension(sourceFile);
        var isCompressed = CompressedExtensions.Contains(extension);
        // A WAV file counts as needing conversion only when its format tag is Extensible; other
        // WAV encodings, and a header the reader cannot parse, are returned as they are.
        if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var reader = new WaveFileReader(sourceFile);
                isCompressed = reader.WaveFormat.Encoding == WaveFormatEncoding.Extensible;
            }
            catch { return sourceFile; }
        }

        if (!isCompressed) return sourceFile;

        var tools = _toolLocator.Locate();
        var ffmpeg = tools.FfmpegPath;
        // Without FFmpeg, playback uses the original file.
        if (!tools.HasFfmpeg || string.IsNullOrWhiteSpace(ffmpeg))
            return sourceFile;

        var info = new FileInfo(sourceFile);
        // The "float-v3" prefix is part of the hashed key. Only the first 24 hex characters of the
        // SHA-256, which is 96 bits, name the cache file.
        var fingerprint = $"float-v3|{Path.GetFullPath(sourceFile)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))
            .ToLowerInvariant()[..24];
        var cacheRoot = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Ixtalin", "Cache", "Multitrack");
        Directory.CreateDirectory(cacheRoot);

        var output = Path.Combine(cacheRoot, hash + ".wav");
        // An existing entry is reused only when it is larger than 44 bytes, the size of a plain
        // WAV header. An entry of 44 bytes or less is regenerated.
        if (File.Exists(output) && new FileInfo(output).Length > 44)
            return output;

        var temp = Path.Combine(cacheRoot, hash + ".tmp.wav");
        try
        {
            // A leftover temporary file from an earlier run is removed, so FFmpeg always starts
            // from an empty target.
            if (File.Exists(temp)) File.Delete(temp);

            // FFmpeg's -ac 2 would put a mono source on each side at -3 dB; the renderer's pan
            // filter copies it to both sides at its own level instead.
            var mono = tools.HasFfprobe && (await new FfprobeAudioFileProbe(_toolLocator, _processRunner)
                .ProbeAsync(sourceFile, cancellationToken).ConfigureAwait(false)).Channels == 1;
            // Audio decodieren, auf Stereo/48 kHz normalisieren und als lineare
            // 32-Bit-Float-PCM schreiben.
            var args = new[]
            {
                "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                "-i", sourceFile,
                "-map", "0:a:0",
                "-vn",
                "-af", "aresample=48000:async=1:first_pts=0" + (mono ? "," + OfflineEditorRenderer.MonoToStereo : ""),
                "-ar", "48000", "-ac", "2",
                "-c:a", "pcm_f32le",
                temp
            };
            var result = await _processRunner.RunAsync(ffmpeg, args, tools.ToolsDirectory, null, cancellationToken)
                .ConfigureAwait(false);
            // A failed run, or output of header size or smaller, is discarded and the source is
            // used instead.
            if (!result.Success || !File.Exists(temp) || new FileInfo(temp).Length <= 44)
            {
                TryDelete(temp);
                return sourceFile;
            }

            FloatWaveCanonicalizer.Canonicalize(temp, cancellationToken);
            // Overwrite replaces an entry of 44 bytes or less that the check above rejected.
            File.Move(temp, output, overwrite: true);
            return output;
        }
        catch (OperationCanceledException)
        {
            TryDelete(temp);
            // Cancellation is rethrown after cleanup rather than falling back to the source.
            throw;
        }
        catch
        {
            TryDelete(temp);
            return sourceFile;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
