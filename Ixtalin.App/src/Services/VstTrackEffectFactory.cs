/*
 * Loads VST3 effect plugins from the enabled x64 catalog, restores saved parameter values into
 * them, and serves them either as in-place stereo processors or as live editors whose changes can
 * be read back into the setting. OpenLiveEditorAsync wraps an opened plugin in a LiveEditor
 * registered under its setting instance, and CaptureAsync later finds that editor there. The
 * editor and every processor rented from it share one plugin through a lease count.
 */
using Ixtalin.Core.Audio;
using OwnVST3Host;

namespace Ixtalin.App.Services;

internal sealed class VstTrackEffectFactory(IAppSettingsService settings) : Ixtalin.AudioEngine.Playback.IMultitrackEffectFactory
{
    private const int BlockSize = 512;
    /// <summary>
    /// Keyed by reference, so only the exact setting instance passed to OpenLiveEditorAsync is
    /// found, even if another setting equals it by value.
    /// </summary>
    private readonly Dictionary<VstEffectSetting, LiveEditor> _editors = new(ReferenceEqualityComparer.Instance);

    internal static IEnumerable<VstPluginEntry> Available(IAppSettingsService settings) =>
        settings.VstPlugins.Where(item => item.Enabled && item.Format == "VST3" && item.Architecture == "x64");

    /// <summary>
    /// Live playback of a setting instance with an open editor shares that editor's plugin, so
    /// edits are heard at once; otherwise, and always offline, a freshly opened plugin is owned by
    /// the processor. Failures throw, and the engine reports them as its effect warning.
    /// </summary>
    public Ixtalin.AudioEngine.Playback.IMultitrackEffect Create(VstEffectSetting setting, int sampleRate, bool offline)
    {
        if (!offline && _editors.TryGetValue(setting, out var editor))
            return editor.RentProcessor();
        var plugin = OpenAsync(settings, setting, sampleRate).GetAwaiter().GetResult();
        return new Processor(plugin, plugin.Dispose);
    }

    internal async Task<LiveEditor> OpenLiveEditorAsync(VstEffectSetting setting)
    {
        var plugin = await OpenAsync(settings, setting);
        try
        {
            // This snapshot, taken right after the restore, is what CaptureAsync compares against;
            // for a repeated id the last value wins.
            var initial = (await plugin.GetAllParametersAsync())
                .GroupBy(item => Convert.ToInt64(item.Id))
                .ToDictionary(group => group.Key, group => (double)group.Last().CurrentValue);
            var editor = new LiveEditor(this, setting, plugin, initial);
            // Add throws if this instance already has an editor, and the catch then disposes the
            // new plugin before rethrowing.
            _editors.Add(setting, editor);
            return editor;
        }
        catch
        {
            plugin.Dispose();
            throw;
        }
    }

    internal async Task<VstEffectSetting> CaptureAsync(VstEffectSetting setting)
    {
        if (!_editors.TryGetValue(setting, out var editor))
            return setting;
        // The extra lease keeps the plugin alive if the editor is disposed while the capture is
        // still awaiting it.
        var lease = editor.RentProcessor();
        try { return await editor.CaptureAsync(); }
        finally { lease.Dispose(); }
    }

    internal static async Task<ThreadedVst3Wrapper> OpenAsync(IAppSettingsService settings, VstEffectSetting setting, int sampleRate = 48_000)
    {
        var entry = Available(settings).FirstOrDefault(item => string.Equals(item.Path, setting.ModulePath, StringComparison.OrdinalIgnoreCase));
        if (entry is null || !File.Exists(entry.Path))
            throw new InvalidOperationException(setting.Name + " fehlt im aktiven VST3-x64-Katalog. Plugin installieren, suchen und aktivieren.");

        var file = new FileInfo(entry.Path);
        var contents = file.Directory?.Parent;
        var bundle = contents?.Parent;
        // A module at Name.vst3/Contents/<folder>/file is loaded through its bundle directory
        // Name.vst3; any other layout loads the catalog path as it is.
        var path = contents?.Name.Equals("Contents", StringComparison.OrdinalIgnoreCase) == true && bundle?.Extension.Equals(".vst3", StringComparison.OrdinalIgnoreCase) == true ? bundle.FullName : entry.Path;

        var plugin = new ThreadedVst3Wrapper(null);
        try
        {
            // Each check short-circuits the next, so a failed load skips initialization; every
            // throw reaches the catch, which disposes the plugin.
            if (!await plugin.LoadPluginAsync(path).ConfigureAwait(false) || !await plugin.InitializeAsync(sampleRate, BlockSize).ConfigureAwait(false) || !await plugin.GetIsEffectAsync().ConfigureAwait(false))
                throw new InvalidOperationException(setting.Name + " konnte als Audioeffekt nicht initialisiert werden.");

            if (setting.Parameters is { Length: > 0 })
            {
                var saved = setting.Parameters.GroupBy(parameter => parameter.Id).ToDictionary(group => group.Key, group => group.Last().Value);
                var infos = await plugin.GetAllParametersAsync().ConfigureAwait(false);
                await Task.Run(() =>
                {
                    var inputs = new[] { new float[BlockSize], new float[BlockSize] };
                    var outputs = new[] { new float[BlockSize], new float[BlockSize] };
                    var count = 0;
                    // Only ids the plugin reports are set; duplicate saved ids keep their last
                    // value, non-finite values are skipped and the rest are clamped to 0..1.
                    foreach (var info in infos)
                        if (saved.TryGetValue(Convert.ToInt64(info.Id), out var value) && double.IsFinite(value))
                        {
                            plugin.SetParameter(info.Id, Math.Clamp(value, 0.0, 1.0));
                            // A zero-filled block is processed after every 128th value: with 300
                            // values that happens after 128 and 256, and the check below adds one
                            // block for the last 44, while exactly 256 or zero values need no
                            // extra block.
                            if (++count % 128 == 0 && !plugin.ProcessAudio(inputs, outputs, 2, BlockSize))
                                throw new InvalidOperationException("VST3-Parameter konnten nicht geladen werden.");
                        }
                    if (count % 128 != 0 && !plugin.ProcessAudio(inputs, outputs, 2, BlockSize))
                        throw new InvalidOperationException("VST3-Parameter konnten nicht geladen werden.");
                }).ConfigureAwait(false);
            }

            return plugin;
        }
        catch
        {
            plugin.Dispose();
            throw;
        }
    }

    /// <summary>
    /// _leases starts at 1 for the editor's own lease; each rented Processor adds one, and
    /// whichever Release brings the count to zero disposes the plugin.
    /// </summary>
    internal sealed class LiveEditor(VstTrackEffectFactory owner, VstEffectSetting setting, ThreadedVst3Wrapper plugin, Dictionary<long, double> initial) : IDisposable
    {
        private int _leases = 1;
        public ThreadedVst3Wrapper Plugin => plugin;

        public Ixtalin.AudioEngine.Playback.IMultitrackEffect RentProcessor()
        {
            Interlocked.Increment(ref _leases);
            return new Processor(plugin, Release);
        }

        /// <summary>
        /// Starts from the values saved in the setting (the last one for a repeated id, as the
        /// restore does) and overwrites only those the plugin now reports more than 0.00000001 away
        /// from the snapshot, or with no snapshot entry, so untouched parameters keep their saved
        /// value.
        /// </summary>
        public async Task<VstEffectSetting> CaptureAsync()
        {
            var current = (setting.Parameters ?? []).GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.Last().Value);
            foreach (var parameter in await plugin.GetAllParametersAsync())
            {
                var id = Convert.ToInt64(parameter.Id);
                var value = (double)parameter.CurrentValue;
                if (double.IsFinite(value) && (!initial.TryGetValue(id, out var original) || Math.Abs(value - original) > 0.00000001))
                    current[id] = Math.Clamp(value, 0.0, 1.0);
            }
            // Sorted by id; if this equals the stored array, the original setting instance comes
            // back, otherwise a copy holding the new array.
            var parameters = current.OrderBy(item => item.Key).Select(item => new VstParameterSetting(item.Key, item.Value)).ToArray();
            return parameters.SequenceEqual(setting.Parameters ?? []) ? setting : setting with { Parameters = parameters };
        }

        public void Dispose()
        {
            // After this, CaptureAsync returns the setting unchanged, and the plugin lives on
            // until rented processors are disposed.
            owner._editors.Remove(setting);
            Release();
        }

        private void Release()
        {
            if (Interlocked.Decrement(ref _leases) == 0)
                plugin.Dispose();
        }
    }

    private sealed class Processor(ThreadedVst3Wrapper plugin, Action release) : Ixtalin.AudioEngine.Playback.IMultitrackEffect
    {
        private readonly float[][] _inputs = [new float[BlockSize], new float[BlockSize]], _outputs = [new float[BlockSize], new float[BlockSize]];
        public bool Process(float[] interleaved, int offset, int count)
        {
            // An odd trailing float is ignored; for count 2100 the 1050 frames run in chunks of
            // 512, 512 and 26, each written back in place.
            var frames = count / 2;
            for (var start = 0; start < frames; start += BlockSize)
            {
                var length = Math.Min(BlockSize, frames - start);
                var source = offset + start * 2;
                for (var index = 0; index < length; index++)
                {
                    _inputs[0][index] = interleaved[source + index * 2];
                    _inputs[1][index] = interleaved[source + index * 2 + 1];
                }
                // A failed chunk returns false at once, with earlier chunks already overwritten by
                // processed audio.
                if (!plugin.ProcessAudio(_inputs, _outputs, 2, length)) return false;
                for (var index = 0; index < length; index++)
                {
                    interleaved[source + index * 2] = _outputs[0][index];
                    interleaved[source + index * 2 + 1] = _outputs[1][index];
                }
            }
            return true;
        }
        public void Dispose() => release();
    }
}
