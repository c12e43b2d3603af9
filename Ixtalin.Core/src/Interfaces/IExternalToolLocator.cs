/*
 * Contract for finding the paths of the external tools the application uses.
 */
using Ixtalin.Core.Diagnostics;

namespace Ixtalin.Core.Interfaces;


public interface IExternalToolLocator
{
    ExternalToolPaths Locate();
}
