/*
 * Hands a stem separation request (model, device, backing and crowd vocals) unchanged to the
 * shared AudioJobClient under the job kind "stems"; the result lists one file per stem.
 */
using Ixtalin.AI.Runtime;
namespace Ixtalin.AI.Stems;
public sealed class StemAiService(AudioJobClient client)
{
    public Task<AudioJobResult> ProcessAsync(string input, object options, string ffmpeg, string directory,
        IProgress<AudioJobProgress>? progress = null, CancellationToken token = default)
        => client.RunAsync("stems", input, options, null, directory, ffmpeg, progress, token);
}
