/*
 * Contract for building a waveform preview from source data plus an ordered list of amplitude
 * operations.
 */
using System.Collections.Generic;
using Ixtalin.DSP.Amplitude;
using Ixtalin.Waveform.Models;

namespace Ixtalin.App.Services;

public interface IWaveformAmplitudePreviewService
{
    WaveformData Build(WaveformData source, IReadOnlyList<AmplitudeOperation> operations);
}
