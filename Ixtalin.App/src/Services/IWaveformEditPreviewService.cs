/*
 * Contract for building a waveform preview from source data plus an ordered list of edit
 * operations.
 */
using System.Collections.Generic;
using Ixtalin.DSP.Editing;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

public interface IWaveformEditPreviewService
{
    WaveformData Build(WaveformData source, IReadOnlyList<AudioEditOperation> operations);
}
