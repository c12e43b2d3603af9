/*
 * Shared test helpers: makes audio files in code (NAudio's WaveFileWriter, no binary fixtures),
 * gives each test its own temp folder, and points LocalApplicationData at a temp folder before any
 * test runs, so nothing lands in the real profile.
 */
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace Ixtalin.Tests;

public static class TestAudio
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixtalin-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void RedirectProfile()
    {
        string data = Path.Combine(Root, "localappdata");
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    /// <summary>A new empty folder for one test.</summary>
    public static string NewDirectory()
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes a WAV whose sample at (frame, channel) is given by the function; IEEE float by default,
    /// 16-bit PCM when bitsPerSample is 16.
    /// </summary>
    public static string WriteWave(string path, double seconds, Func<int, int, float> sample,
        int sampleRate = 44100, int channels = 2, int bitsPerSample = 32)
    {
        var format = bitsPerSample == 32
            ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)
            : new WaveFormat(sampleRate, bitsPerSample, channels);
        int frames = (int)Math.Round(seconds * sampleRate);
        var buffer = new float[frames * channels];
        for (int frame = 0; frame < frames; frame++)
            for (int channel = 0; channel < channels; channel++)
                buffer[frame * channels + channel] = sample(frame, channel);

        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(buffer, 0, buffer.Length);
        return path;
    }

    /// <summary>A sine of the given frequency and peak amplitude, the same on every channel.</summary>
    public static Func<int, int, float> Sine(double frequency, double amplitude, int sampleRate = 44100)
        => (frame, _) => (float)(amplitude * Math.Sin(2 * Math.PI * frequency * frame / sampleRate));

    /// <summary>Reads every sample of a file as interleaved floats.</summary>
    public static float[] ReadAll(string path, out WaveFormat format)
    {
        using var reader = new AudioFileReader(path);
        format = reader.WaveFormat;
        var samples = new List<float>();
        var buffer = new float[format.SampleRate * format.Channels];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read).ToArray());
        return samples.ToArray();
    }
}
