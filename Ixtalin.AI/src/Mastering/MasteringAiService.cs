/*
 * Hands a mastering request unchanged to the shared AudioJobClient under the job kind "master",
 * returning its task so callers await it, track progress or cancel through it.
 */
using Ixtalin.AI.Runtime;
namespace Ixtalin.AI.Mastering;
public sealed class MasteringAiService(AudioJobClient client)
{
    public string ModuleName => "Ixtalin Master AI";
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
        // Reference goes fourth and directory before ffmpeg, so positions differ from this
        // method's parameters.
        return client.RunAsync(
            "master",
            input,
            options,
            reference,
            directory,
            ffmpeg,
            progress,
            token);
    }
}
