/*
 * Reads an audio file's container, first audio stream and tags by running ffprobe with JSON output.
 * ffprobe writes most numbers as strings with a dot, so they are parsed with the invariant culture
 * (the user interface runs German). Duration and bit rate come from the container and fall back to
 * the stream; stream tags fill in keys the container lacks. A failed ffprobe run or a file without
 * an audio stream throws.
 */
using System.Globalization;
using System.Text.Json;
using Ixtalin.Core.Audio;
using Ixtalin.Core.Interfaces;

namespace Ixtalin.Integrations.FFmpeg;

public sealed class FfprobeAudioFileProbe : IAudioFileProbe
{
    private readonly IExternalToolLocator _locator;
    private readonly IExternalProcessRunner _runner;

    public FfprobeAudioFileProbe(IExternalToolLocator locator, IExternalProcessRunner runner)
    {
        _locator = locator;
        _runner = runner;
    }

    public async Task<AudioFileInfo> ProbeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var tools = _locator.Locate();
        if (!tools.HasFfprobe) throw new FileNotFoundException("Tools/ffprobe.exe fehlt.", tools.FfprobePath);
        var result = await _runner.RunAsync(tools.FfprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", filePath],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidDataException("Datei konnte nicht analysiert werden: " + result.StandardError.Trim());

        using var document = JsonDocument.Parse(result.StandardOutput);
        var root = document.RootElement;
        var format = root.TryGetProperty("format", out var f) ? f : default;
        var stream = root.TryGetProperty("streams", out var streams)
            ? streams.EnumerateArray().FirstOrDefault(s => Text(s, "codec_type") == "audio")
            : default;
        if (stream.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Die Datei enthält keine Audiospur: " + Path.GetFileName(filePath));

        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { format, stream })
            if (source.ValueKind == JsonValueKind.Object && source.TryGetProperty("tags", out var t))
                foreach (var tag in t.EnumerateObject())
                    tags.TryAdd(tag.Name, tag.Value.ToString());

        var bits = Number(stream, "bits_per_raw_sample") ?? Number(stream, "bits_per_sample");
        return new AudioFileInfo(
            filePath,
            Path.GetFileName(filePath),
            Text(format, "format_name") ?? string.Empty,
            Text(stream, "codec_name") ?? string.Empty,
            (int)(Number(stream, "sample_rate") ?? 0),
            (int)(Number(stream, "channels") ?? 0),
            Text(stream, "channel_layout") ?? string.Empty,
            TimeSpan.FromSeconds(Number(format, "duration") ?? Number(stream, "duration") ?? 0),
            (long?)(Number(format, "bit_rate") ?? Number(stream, "bit_rate")),
            bits > 0 ? (int)bits : null,
            tags);
    }

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value.ToString() : null;

    /// <summary>Reads a number that ffprobe writes either as a JSON number or as a string.</summary>
    private static double? Number(JsonElement element, string name)
        => double.TryParse(Text(element, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : null;
}
