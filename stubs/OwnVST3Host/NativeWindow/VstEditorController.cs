/*
 * Stand-in for the native VST3 host's editor window controller. A plug-in's own editor view is
 * native code that is not rebuilt here, so no window is shown: OpenEditorAsync marks the editor
 * open for a loaded plug-in, and, as when a user closes an editor, it reports closed by itself
 * after EditorLifetime, or earlier at CloseEditor or Dispose.
 */
namespace OwnVST3Host.NativeWindow;

public sealed class VstEditorController(ThreadedVst3Wrapper plugin) : IDisposable
{
    private static readonly TimeSpan EditorLifetime = TimeSpan.FromSeconds(2);
    private DateTime _closesAtUtc = DateTime.MinValue;

    public bool IsOpen => DateTime.UtcNow < _closesAtUtc;

    public async Task OpenEditorAsync(string title)
    {
        if (await plugin.GetIsEffectAsync()) _closesAtUtc = DateTime.UtcNow + EditorLifetime;
    }

    public void CloseEditor() => _closesAtUtc = DateTime.MinValue;

    public void Dispose() => CloseEditor();
}
