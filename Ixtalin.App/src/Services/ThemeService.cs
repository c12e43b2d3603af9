/*
 * Switches the application's colour theme by loading one of three known XAML resource dictionaries
 * into the first merged-dictionary slot, where it replaces the previous theme.
 */
using System.Windows;

namespace Ixtalin.App.Services;

public sealed class ThemeService : IThemeService
{
    private static readonly IReadOnlyDictionary<string, string> Themes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["IxtalinBlue"] = "Themes/Theme.IxtalinBlue.xaml",
        ["StudioGreen"] = "Themes/Theme.StudioGreen.xaml",
        ["Graphite"] = "Themes/Theme.Graphite.xaml",
    };

    public string CurrentTheme { get; private set; } = "IxtalinBlue";

    public void ApplyTheme(string themeName)
    {
        if (!Themes.TryGetValue(themeName, out string? source))
            throw new ArgumentOutOfRangeException(nameof(themeName), themeName, "Unbekannter Ixtalin-Farbstyle.");
        var merged = Application.Current.Resources.MergedDictionaries;
        var theme = new ResourceDictionary { Source = new Uri(source, UriKind.Relative) };
        // Only slot 0 is replaced, so dictionaries merged after it survive a switch.
        if (merged.Count == 0) merged.Add(theme); else merged[0] = theme;
        CurrentTheme = themeName;
    }
}
