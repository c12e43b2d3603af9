/*
 * Renders edit, equalizer and amplitude operations offline into a 48 kHz stereo float WAV. FFmpeg
 * first decodes the source to raw interleaved float samples next to the destination. A background
 * task then streams those samples through the processor chain in blocks and writes the output. The
 * raw file is deleted afterwards, even on error or cancellation.
 */
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Editing;
using Ixtalin.DSP.Effects;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Core.Interfaces;
using NAudio.Wave;
using System.IO;

namespace Ixtalin.App.Services;

public static class OfflineEditorRenderer
{
    /// <summary>
    /// FFmpeg's own upmix (-ac 2) puts a mono source on each side at -3 dB; this filter copies it
    /// to both sides at its own level, as playback and the waveform show it.
    /// </summary>
    public const string MonoToStereo = "pan=stereo|c0=c0|c1=c0";

    public static async Task RenderAsync(string source, int sourceChannels, string destination, string ffmpeg,
        IExternalProcessRunner runner, IReadOnlyList<AudioEditOperation> edits,
        IReadOnlyList<AmplitudeOperation> amplitudes, IReadOnlyList<EqualizerOperation> equalizers,
        CancellationToken token)
    {
        // The intermediate file lies in the destination's directory, so the destination must
        // include a directory part.
        var decoded = Path.Combine(Path.GetDirectoryName(destination)!, "editor_decoded.f32");
        try
        {
        var decode = await runner.RunAsync(ffmpeg, new[] { "-y", "-v", "error", "-nostdin", "-i", source,
            "-vn", "-af", sourceChannels == 1 ? MonoToStereo : "anull", "-ac", "2", "-ar", "48000", "-c:a", "pcm_f32le", "-f", "f32le", decoded }, null, null, token);
        // A decode failure throws with FFmpeg's error output; the finally removes what it wrote.
        if (!decode.Success) throw new IOException("Audio konnte nicht decodiert werden: " + decode.StandardError);
            await Task.Run(() =>
            {
            var editor = new AudioEditProcessor(); editor.ReplaceOperations(edits);
            var amplitude = new AmplitudeProcessor(); amplitude.ReplaceOperations(amplitudes);
            var equalizer = new EqualizerProcessor(); equalizer.ReplaceOperations(equalizers);
            // Samples pass through the processors in the order given to the chain constructor.
            var chain = new RealtimeSampleProcessorChain(editor, equalizer, amplitude);
            using var input = File.OpenRead(decoded);
            var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            using var writer = new WaveFileWriter(destination, format);
            // 32768 bytes hold exactly 8192 four-byte floats, which is 4096 stereo frames.
            var samples = new float[8192]; var bytes = new byte[32768]; long produced = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var read = input.Read(bytes, 0, bytes.Length); if (read == 0) break;
                var count = read / 4; Buffer.BlockCopy(bytes, 0, samples, 0, read);
                // The block start time comes from frames written so far: after 96000 frames it is
                // 2 s.
                chain.Process(samples, 0, count, format.SampleRate, format.Channels,
                    TimeSpan.FromSeconds((double)produced / format.SampleRate));
                writer.WriteSamples(samples, 0, count); produced += count / format.Channels;
            }
            }, token);
        }
        finally { File.Delete(decoded); }
    }
}
