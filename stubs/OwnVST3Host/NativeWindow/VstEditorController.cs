/*
 * Stand-in for the native VST3 host's editor window controller. A plug-in's own editor view is
 * native code that is not rebuilt here, so no window is shown: OpenEditorAsync marks the editor
 * open for a loaded plug-in, and it stays open until CloseEditor or Dispose.
 */
namespace OwnVST3Host.NativeWindow;

public sealed class VstEditorController(ThreadedVst3Wrapper plugin) : IDisposable
{
    public bool IsOpen { get; private set; }

    public async Task OpenEditorAsync(string title)
    {
        IsOpen = await plugin.GetIsEffectAsync();
    }

    public void CloseEditor() => IsOpen = false;

    public void Dispose() => CloseEditor();
}
