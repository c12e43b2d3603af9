/*
 * Reports left and right estimated true peak and the clipping state from either the multitrack
 * engine or the single-file playback engine, depending on UseMultitrack, which is checked again on
 * every read.
 */
using Ixtalin.AudioEngine.Playback;
using Ixtalin.Gpu.Feeds;

namespace Ixtalin.App.Services;

public sealed class GpuMasterMeterFeed : IGpuMasterMeterFeed
{
    private readonly IPlaybackEngine _playback;
    private readonly IMultitrackPlaybackEngine _multitrack;
    private volatile bool _useMultitrack;

    public GpuMasterMeterFeed(IPlaybackEngine playback, IMultitrackPlaybackEngine multitrack)
    {
        _playback = playback;
        _multitrack = multitrack;
    }

    public bool UseMultitrack { get => _useMultitrack; set => _useMultitrack = value; }
    public double LeftPeakDbfs => UseMultitrack ? _multitrack.CurrentLeftEstimatedTruePeakDbfs : _playback.CurrentLeftEstimatedTruePeakDbfs;
    public double RightPeakDbfs => UseMultitrack ? _multitrack.CurrentRightEstimatedTruePeakDbfs : _playback.CurrentRightEstimatedTruePeakDbfs;
    public bool IsClipping => UseMultitrack ? _multitrack.IsClipping : _playback.IsClipping;
}
