/*
 * Enumerates the workspace kinds as plain enum values, numbered from zero in declared order.
 */
namespace Ixtalin.App.ViewModels
{
    public enum WorkspaceKind
    {
        Edit,
        Restoration,
        Mastering,
        StemsAi,
        Multitrack,
        Analysis,
        Export
    }
}
