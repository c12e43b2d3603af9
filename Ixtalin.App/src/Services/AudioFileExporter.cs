/*
 * Converts an input audio file into one of the listed formats by running the given encoder
 * executable. Output goes to a hidden temporary file beside the destination, which is moved over
 * the destination only after a successful, uncancelled run.
 */
using System.IO;
using Ixtalin.Core.Diagnostics;
using Ixtalin.Integrations.Processes;

namespace Ixtalin.App.Services;

internal static class AudioFileExporter
{
    internal sealed record Format(
        string Name,
        string Extension,
        string Codec,
        string[] Options,
        string? ResampleOptions = null);

    /// <summary>
    /// Only the integer WAV formats carry resample options, so only they get the triangular-dither
    /// resample filter.
    /// </summary>
    internal static IReadOnlyList<Format> Formats { get; } =
    [
        new("WAV 24-bit", ".wav", "pcm_s24le", [],
            "osf=s32:output_sample_bits=24:dither_method=triangular"),
        new("WAV 16-bit", ".wav", "pcm_s16le", [],
            "osf=s16:dither_method=triangular"),
        new("WAV Float", ".wav", "pcm_f32le", []),
        new("FLAC", ".flac", "flac", ["-sample_fmt", "s32"]),
        new("MP3", ".mp3", "libmp3lame", ["-b:a", "320k"]),
        new("AAC", ".m4a", "aac", ["-b:a", "256k"]),
        new("OPUS", ".opus", "libopus", ["-b:a", "192k"])
    ];

    internal static async Task WriteAsync(
        string ffmpeg,
        string input,
        string destination,
        Format format,
        int rate,
        CancellationToken token)
    {
        // Same directory as the destination, so the final move stays on one volume.
        string temporary = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".ixtalin-{Guid.NewGuid():N}{format.Extension}");
        // -n refuses to overwrite an existing output, which the fresh random temporary name
        // avoids; only the first audio stream of the input is mapped.
        var arguments = new List<string>
        {
            "-n", "-v", "error", "-nostdin", "-i", input,
            "-map", "0:a:0", "-c:a", format.Codec, "-ar", rate.ToString()
        };
        if (format.ResampleOptions is not null)
            arguments.AddRange(["-af", $"aresample={rate}:{format.ResampleOptions}"]);
        // Codec options follow the filter, and the output path must come last.
        arguments.AddRange(format.Options);
        arguments.Add(temporary);
        try
        {
            token.ThrowIfCancellationRequested();
            ProcessExecutionResult result = await new ExternalProcessRunner().RunAsync(
                ffmpeg, arguments, cancellationToken: token);
            if (!result.Success)
                throw new IOException("Audiodatei konnte nicht geschrieben werden: " + result.StandardError.Trim());
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on failure or
            // cancellation this removes the leftover and ignores delete errors.
            try { File.Delete(temporary); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
