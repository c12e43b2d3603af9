/*
 * Stand-in for the native VST3 host library (OwnVST3Host). No native plug-in is loaded: any module
 * or bundle that exists on disk loads as one plain effect, a stereo gain with a single normalized
 * parameter (id 0, "Gain"; 0.5 is unity, 1.0 doubles the level, 0 mutes). As with a real host,
 * SetParameter only queues a value, which takes effect at the next ProcessAudio call; the parameter
 * list reports the values in effect. Only the members the program calls are here.
 */
namespace OwnVST3Host;

public sealed record Vst3Parameter(int Id, string Name, double CurrentValue);

public sealed class ThreadedVst3Wrapper : IDisposable
{
    private const int GainId = 0;
    private readonly object _sync = new();
    private readonly Dictionary<int, double> _pending = [];
    private double _gain = 0.5;
    private string? _module;
    private int _maxBlock;
    private bool _disposed;

    /// <summary>dllPath names the native host library; the stand-in has none to load.</summary>
    public ThreadedVst3Wrapper(string? dllPath)
    {
    }

    public Task<bool> LoadPluginAsync(string path)
    {
        lock (_sync)
        {
            if (_disposed || !(File.Exists(path) || Directory.Exists(path)))
                return Task.FromResult(false);
            _module = path;
            return Task.FromResult(true);
        }
    }

    public Task<bool> InitializeAsync(int sampleRate, int maxBlockSize)
    {
        lock (_sync)
        {
            if (_disposed || _module is null || sampleRate <= 0 || maxBlockSize <= 0)
                return Task.FromResult(false);
            _maxBlock = maxBlockSize;
            return Task.FromResult(true);
        }
    }

    public Task<bool> GetIsEffectAsync()
    {
        lock (_sync)
            return Task.FromResult(!_disposed && _module is not null);
    }

    public Task<List<Vst3Parameter>> GetAllParametersAsync()
    {
        lock (_sync)
            return Task.FromResult(_module is null || _disposed ? new List<Vst3Parameter>() : [new Vst3Parameter(GainId, "Gain", _gain)]);
    }

    /// <summary>Queues a normalized value; unknown ids are ignored, values are clamped to 0..1.</summary>
    public void SetParameter(int id, double value)
    {
        lock (_sync)
            if (id == GainId && double.IsFinite(value))
                _pending[id] = Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// Applies the queued parameter values, then writes input times gain to output for every
    /// channel. Fails when the plug-in is not initialized or disposed, or the block is larger than
    /// initialized or than the buffers.
    /// </summary>
    public bool ProcessAudio(float[][] inputs, float[][] outputs, int channels, int samples)
    {
        lock (_sync)
        {
            if (_disposed || _maxBlock == 0 || samples < 0 || samples > _maxBlock || channels > inputs.Length || channels > outputs.Length)
                return false;
            if (_pending.Remove(GainId, out var gain))
                _gain = gain;
            var factor = (float)(_gain * 2.0);
            for (var channel = 0; channel < channels; channel++)
            {
                if (inputs[channel].Length < samples || outputs[channel].Length < samples)
                    return false;
                for (var index = 0; index < samples; index++)
                    outputs[channel][index] = inputs[channel][index] * factor;
            }
            return true;
        }
    }

    public void Dispose()
    {
        lock (_sync)
            _disposed = true;
    }
}
