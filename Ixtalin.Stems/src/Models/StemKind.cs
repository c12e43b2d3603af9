/*
 * Names the common stem kinds a recording can be split into.
 */
namespace Ixtalin.Stems.Models;

/// <summary>
/// Common stem names.
/// </summary>
public enum StemKind
{
    Vocals,
    Drums,
    Bass,
    Guitar,
    Piano,
    Other
}
