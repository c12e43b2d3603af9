/*
 * Editor state of the 31-band graphic EQ: one band view model per centre frequency and the
 * loudness switch. Each user change rebuilds the current curve and calls the owner back, which
 * turns the curve into a live EQ operation. Load and Reset(false) set the bands without calling
 * back, because the owner binds the operation itself after them.
 */
using Ixtalin.App.Infrastructure;
using Ixtalin.Core.Audio;
using Ixtalin.DSP.Equalizer;

namespace Ixtalin.App.ViewModels;

public sealed class EqualizerEditorViewModel : ObservableObject
{
    private readonly Action _onChanged;
    private bool _loudnessEnabled;
    /// <summary>
    /// Set while Load or Reset writes the bands, so the per-band changes neither call back nor
    /// rebuild the curve 31 times.
    /// </summary>
    private bool _applying;
    private EqualizerOperation _currentCurve;

    public EqualizerEditorViewModel(Action onChanged)
    {
        _onChanged = onChanged;
        Bands = Enumerable.Range(0, EqualizerOperation.BandCount).Select(index => new EqualizerBandViewModel(index, Changed)).ToArray();
        _currentCurve = BuildOperation(TimeSpan.Zero, TimeSpan.Zero, AudioChannelTarget.Stereo);
        ResetCommand = new RelayCommand(() => Reset(true));
    }

    /// <summary>
    /// In CenterFrequenciesHz order; the band sliders bind to these.
    /// </summary>
    public IReadOnlyList<EqualizerBandViewModel> Bands { get; }

    /// <summary>
    /// Flattens every band and turns loudness off as a user change.
    /// </summary>
    public RelayCommand ResetCommand { get; }

    public bool LoudnessEnabled
    {
        get => _loudnessEnabled;
        set
        {
            if (SetProperty(ref _loudnessEnabled, value)) Changed();
        }
    }

    /// <summary>
    /// The bands as one operation for the response curve; its range and channel mean nothing.
    /// </summary>
    public EqualizerOperation CurrentCurve
    {
        get => _currentCurve;
        private set => SetProperty(ref _currentCurve, value);
    }

    /// <summary>
    /// Create clamps the gains to ±18 dB and gives a fresh Id; the result is neutral when every
    /// band is flat and loudness is off.
    /// </summary>
    public EqualizerOperation BuildOperation(TimeSpan start, TimeSpan end, AudioChannelTarget channelTarget) =>
        EqualizerOperation.Create(start, end, channelTarget, Bands.Select(band => band.GainDb).ToArray(), LoudnessEnabled);

    /// <summary>
    /// Flattens the editor. Only notify calls the owner back; the owner's own resets pass false.
    /// </summary>
    public void Reset(bool notify) => Apply(new double[EqualizerOperation.BandCount], false, notify);

    /// <summary>
    /// Shows an existing operation's gains and loudness without calling the owner back.
    /// </summary>
    public void Load(EqualizerOperation operation) => Apply(operation.BandGainsDb, operation.LoudnessEnabled, false);

    private void Apply(IReadOnlyList<double> gains, bool loudnessEnabled, bool notify)
    {
        _applying = true;
        try
        {
            foreach (var band in Bands) band.GainDb = band.Index < gains.Count ? gains[band.Index] : 0;
            LoudnessEnabled = loudnessEnabled;
        }
        finally
        {
            _applying = false;
        }
        CurrentCurve = BuildOperation(TimeSpan.Zero, TimeSpan.Zero, AudioChannelTarget.Stereo);
        if (notify) _onChanged();
    }

    private void Changed()
    {
        if (_applying) return;
        CurrentCurve = BuildOperation(TimeSpan.Zero, TimeSpan.Zero, AudioChannelTarget.Stereo);
        _onChanged();
    }
}
