/*
 * One band of the 31-band graphic EQ editor: its index, centre frequency and caption, and the gain
 * in dB that the band slider edits. Every accepted gain change is handed to the owning editor,
 * which decides whether the change reaches the view model's live EQ.
 */
using System.Globalization;
using Ixtalin.App.Infrastructure;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.App.ViewModels;

public sealed class EqualizerBandViewModel : ObservableObject
{
    private readonly Action _changed;
    private double _gainDb;

    internal EqualizerBandViewModel(int index, Action changed)
    {
        Index = index;
        _changed = changed;
    }

    /// <summary>
    /// Position in EqualizerOperation.CenterFrequenciesHz, 0..30.
    /// </summary>
    public int Index { get; }

    public double FrequencyHz => EqualizerOperation.CenterFrequenciesHz[Index];

    /// <summary>
    /// 31.5 Hz gives "31.5", 1000 Hz "1k" and 12500 Hz "12.5k".
    /// </summary>
    public string Label => FrequencyHz >= 1000
        ? (FrequencyHz / 1000).ToString("0.##", CultureInfo.InvariantCulture) + "k"
        : FrequencyHz.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamped to ±18 dB like EqualizerOperation.Create; an unchanged value calls nobody.
    /// </summary>
    public double GainDb
    {
        get => _gainDb;
        set
        {
            if (!SetProperty(ref _gainDb, Math.Clamp(value, -18.0, 18.0))) return;
            OnPropertyChanged(nameof(GainText));
            _changed();
        }
    }

    public string GainText => $"{Label} Hz · {GainDb:+0.0;-0.0;0.0} dB";
}
