/*
 * Contract for building a waveform preview from source data plus an ordered list of equalizer
 * operations.
 */
using System.Collections.Generic;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

public interface IWaveformEqualizerPreviewService
{
    WaveformData Build(WaveformData source, IReadOnlyList<EqualizerOperation> operations);
}
