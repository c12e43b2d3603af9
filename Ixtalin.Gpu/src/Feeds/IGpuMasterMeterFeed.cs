/*
 * Exposes per-channel master peaks in dBFS and a clipping flag for meters.
 */

namespace Ixtalin.Gpu.Feeds;

public interface IGpuMasterMeterFeed
{
    double LeftPeakDbfs { get; }
    double RightPeakDbfs { get; }
    bool IsClipping { get; }
}
