/*
 * Rewrites a 32-bit WAV file in place with an IEEE float header, copying its sample data into a
 * sibling file and then replacing the original.
 */
using System.IO;
using NAudio.Wave;

namespace Ixtalin.App.Services;

internal static class FloatWaveCanonicalizer
{
    public static void Canonicalize(string path, CancellationToken token)
    {
        string canonical = path + ".canonical.wav";
        try
        {
            using (var reader = new WaveFileReader(path))
            {
                var format = WaveFormat.CreateIeeeFloatWaveFormat(
                    reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);
                // Only the bit depth is checked; the 32-bit sample bytes are copied unchanged
                // under the float header.
                if (reader.WaveFormat.BitsPerSample != 32)
                    throw new IOException("Decoder muss 32-bit Float-Audio liefern.");
                using var writer = new WaveFileWriter(canonical, format);
                byte[] buffer = new byte[1 << 16];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    writer.Write(buffer, 0, count);
                }
            }
            // Runs after the reader's using block, so the source file is closed before it is
            // replaced.
            File.Move(canonical, path, overwrite: true);
        }
        finally
        {
            // Removes the sibling file when reading, writing or cancellation failed before the
            // move.
            if (File.Exists(canonical))
                File.Delete(canonical);
        }
    }
}
