/*
 * Contract for reading the active theme name and switching to another theme by name.
 */
namespace Ixtalin.App.Services
{
    /// <summary>
    /// Service that manages application-wide theme state and application.
    /// </summary>
    public interface IThemeService
    {
        string CurrentTheme { get; }
        void ApplyTheme(string themeName);
    }
}
