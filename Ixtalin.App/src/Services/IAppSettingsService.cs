/*
 * Contract for the persisted user settings: meter peak markers, start in multitrack, the main
 * window placement and the VST folders and plug-in catalog. Setters change the settings in
 * memory; Save writes them.
 */
namespace Ixtalin.App.Services;

public interface IAppSettingsService
{
    bool MasterMeterPeakMarkersEnabled { get; set; }
    bool StartInMultitrack { get; set; }
    SavedWindowPlacement? MainWindowPlacement { get; set; }
    string[] VstFolders { get; set; }
    VstPluginEntry[] VstPlugins { get; set; }
    void Save();
}
