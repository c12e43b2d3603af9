/*
 * Finds the native editor window that a VST3 plug-in opens, by its exact title among the visible
 * top-level windows of this process, tells whether it is still visible, and gives it the dark
 * title bar of the program's themes through the desktop window manager. Windows only (user32,
 * dwmapi).
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Ixtalin.App.Windows;

internal static class VstEditorWindowTheme
{
    private const int DwmUseImmersiveDarkMode = 20;

    /// <summary>
    /// Returns the first matching window, or IntPtr.Zero when none is visible.
    /// </summary>
    public static IntPtr FindVisibleWindow(string title)
    {
        var found = IntPtr.Zero;
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var processId);
            if (processId != Environment.ProcessId || !IsWindowVisible(window))
                return true;
            var text = new StringBuilder(title.Length + 2);
            if (GetWindowText(window, text, text.Capacity) != title.Length || text.ToString() != title)
                return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// False as well once the window has been destroyed.
    /// </summary>
    public static bool IsVisible(IntPtr window) => IsWindowVisible(window);

    public static void Apply(IntPtr window)
    {
        var enabled = 1;
        DwmSetWindowAttribute(window, DwmUseImmersiveDarkMode, ref enabled, sizeof(int));
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
