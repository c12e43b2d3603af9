/*
 * Hands a vocal request unchanged to the shared AudioJobClient under the job kind "vocal": the
 * input is the singer's take and the reference the track it is corrected against and mixed with.
 * The result lists the corrected vocal first and the mix second.
 */
using Ixtalin.AI.Runtime;
namespace Ixtalin.AI.Vocals;
public sealed class VocalAiService(AudioJobClient client)
{
    public Task<AudioJobResult> ProcessAsync(string input, object options, string ffmpeg, string directory,
        IProgress<AudioJobProgress>? progress = null, CancellationToken token = default, string? reference = null)
        => client.RunAsync("vocal", input, options, reference, directory, ffmpeg, progress, token);
}
