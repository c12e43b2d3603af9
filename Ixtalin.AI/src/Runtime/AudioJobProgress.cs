/*
 * One progress report of a running backend job: percent done, the message to show, and whether
 * the percentage is meaningless (downloads, setup) so the bar should run indeterminate.
 */
namespace Ixtalin.AI.Runtime;

public sealed record AudioJobProgress(double Percent, string Message, bool Indeterminate);
