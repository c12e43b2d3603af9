/*
 * Describes a saved window position, size and maximized state for restoring.
 */
using Ixtalin.App.Services;
using Ixtalin.Core.Diagnostics;
using System.Text.Json;

namespace Ixtalin.App.Services;

public sealed record SavedWindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);
