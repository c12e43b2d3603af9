/*
 * Keeps user settings in one in-memory model, loaded from settings.json under the local
 * application data folder when the service is constructed. Property setters only change that
 * model, and nothing reaches disk until Save is called. Both reading and writing swallow every
 * failure, so settings never block startup.
 */
using System.IO;
using System.Text.Json;
using Ixtalin.Core.Audio;

namespace Ixtalin.App.Services;

public sealed class AppSettingsService : IAppSettingsService
{
    private readonly string _settingsPath;
    private SettingsModel _settings;

    public AppSettingsService()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixtalin");
        _settingsPath = Path.Combine(folder, "settings.json");
        _settings = Load();
    }

    public bool MasterMeterPeakMarkersEnabled
    {
        get => _settings.MasterMeterPeakMarkersEnabled;
        set => _settings.MasterMeterPeakMarkersEnabled = value;
    }

    public bool StartInMultitrack
    {
        get => _settings.StartInMultitrack;
        set => _settings.StartInMultitrack = value;
    }

    public SavedWindowPlacement? MainWindowPlacement
    {
        get => _settings.MainWindowPlacement;
        set => _settings.MainWindowPlacement = value;
    }

    public string[] VstFolders
    {
        // A missing or null list in the file reads as an empty array.
        get => _settings.VstFolders ?? [];
        set => _settings.VstFolders = value;
    }

    public VstPluginEntry[] VstPlugins
    {
        get => _settings.VstPlugins ?? [];
        set => _settings.VstPlugins = value;
    }

    public void Save()
    {
        try
        {
            string? directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Any exception from creating the folder, serializing or writing is ignored, so the
            // caller gets no signal that saving failed.
            string json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(_settingsPath, json);
        }
        catch
        {
            // Settings sind Komfort, kein Startgrund.
        }
    }

    private SettingsModel Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
                return new SettingsModel();
            // A file holding a JSON null deserializes to null and, like a missing file or any read
            // or parse error, yields fresh defaults.
            return JsonSerializer.Deserialize<SettingsModel>(
                File.ReadAllText(_settingsPath)) ?? new SettingsModel();
        }
        catch
        {
            return new SettingsModel();
        }
    }

    private sealed class SettingsModel
    {
        public bool StartInMultitrack { get; set; }
        /// <summary>
        /// Defaults to true; properties absent from the JSON keep these initializer values.
        /// </summary>
        public bool MasterMeterPeakMarkersEnabled { get; set; } = true;
        public SavedWindowPlacement? MainWindowPlacement { get; set; }
        public string[]? VstFolders { get; set; }
        public VstPluginEntry[]? VstPlugins { get; set; }
    }
}
