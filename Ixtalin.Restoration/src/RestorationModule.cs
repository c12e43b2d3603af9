/*
 * Publishes the planned restoration processors' display names as shared static data.
 */
namespace Ixtalin.Restoration;

public static class RestorationModule
{
    /// <summary>
    /// The array keeps the six names in the order written.
    /// </summary>
    public static readonly string[] PlannedProcessors = new[]
    {
        "De-Noise", "De-Clip", "De-Click", "De-Crackle", "Hum Removal", "DC Offset"
    };
}
