/*
 * Forwards a mixing request unchanged to the shared AudioJobClient under the job kind "mix"; no
 * state is kept here.
 */
using Ixtalin.AI.Runtime;
namespace Ixtalin.AI.Mixing;
public sealed class MixAiService(AudioJobClient client)
{
    public string ModuleName => "Ixtalin Mix AI";
    public bool IsImplemented => true;

    public Task<AudioJobResult> ProcessAsync(
        string input,
        object options,
        string ffmpeg,
        string directory,
        IProgress<AudioJobProgress>? progress = null,
        CancellationToken token = default,
        string? reference = null)
    {
        // Reference moves to fourth place and directory precedes ffmpeg, the reverse of this
        // signature's order.
        return client.RunAsync(
            "mix",
            input,
            options,
            reference,
            directory,
            ffmpeg,
            progress,
            token);
    }
}
