/*
 * Init-only settings selecting the separation model and whether CUDA is required or CPU fallback
 * is allowed.
 */
namespace Ixtalin.Stems;

/// <summary>
/// Configures stem separation.
/// </summary>
public sealed class StemSeparationOptions
{
    public string ModelName { get; init; } = "htdemucs_6s";

    public bool RequireCuda { get; init; } = true;

    public bool AllowCpuFallback { get; init; }
}
