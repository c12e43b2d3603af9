/*
 * Pairs band centres in Hz with levels in dB. The constructor rejects null arrays and arrays of
 * different length, and keeps the given arrays rather than copying them.
 */
namespace Ixtalin.Analysis.Spectrum;

public sealed class FrequencySpectrum
{
    public FrequencySpectrum(double[] frequenciesHz, double[] magnitudesDb)
    {
        FrequenciesHz = frequenciesHz ?? throw new ArgumentNullException(nameof(frequenciesHz));
        MagnitudesDb = magnitudesDb ?? throw new ArgumentNullException(nameof(magnitudesDb));

        if (FrequenciesHz.Length != MagnitudesDb.Length)
            throw new ArgumentException("Frequenzen und Pegel müssen gleich viele Werte besitzen.");
    }

    public double[] FrequenciesHz { get; }

    public double[] MagnitudesDb { get; }

    public int Count => FrequenciesHz.Length;
}
