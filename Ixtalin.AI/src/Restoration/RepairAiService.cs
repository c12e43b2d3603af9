/*
 * Hands a repair request (click, declip, hum, noise, DC, echo and reverb switches) unchanged to
 * the shared AudioJobClient under the job kind "repair"; no state is kept here.
 */
using Ixtalin.AI.Runtime;
namespace Ixtalin.AI.Restoration;
public sealed class RepairAiService(AudioJobClient client)
{
    public Task<AudioJobResult> ProcessAsync(string input, object options, string ffmpeg, string directory,
        IProgress<AudioJobProgress>? progress = null, CancellationToken token = default)
        => client.RunAsync("repair", input, options, null, directory, ffmpeg, progress, token);
}
