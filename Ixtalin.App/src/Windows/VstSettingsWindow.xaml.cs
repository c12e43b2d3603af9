/*
 * Settings dialog for VST plug-ins. It lists the default folders and the user's own folders, which
 * can be added and removed, and scans all of them off the UI thread; closing the window cancels a
 * running scan. Found plug-ins keep their enabled flag from the list shown before the scan, can be
 * switched on or off, and paths that could not be read are listed. OK stores the folders and the
 * plug-in list and returns true; Cancel stores nothing.
 */
using Ixtalin.App.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;

namespace Ixtalin.App.Windows;

public partial class VstSettingsWindow:Window{
 private readonly IAppSettingsService _settings;private readonly ObservableCollection<string> _folders;private readonly ObservableCollection<VstPluginEntry> _plugins;
 /// <summary>
 /// Set while a scan runs; OnClosed cancels it.
 /// </summary>
 private CancellationTokenSource? _scan;
 internal VstSettingsWindow(IAppSettingsService settings){_settings=settings;_folders=new(settings.VstFolders);_plugins=new(settings.VstPlugins);InitializeComponent();DefaultFolderList.ItemsSource=VstPluginScanner.DefaultFolders;UserFolderList.ItemsSource=_folders;PluginList.ItemsSource=_plugins;}
 protected override void OnClosed(EventArgs e){_scan?.Cancel();base.OnClosed(e);}
 private void AddFolder(object sender,RoutedEventArgs e){var dialog=new OpenFolderDialog{Title="VST-Ordner hinzufügen"};if(dialog.ShowDialog(this)==true&&!_folders.Contains(dialog.FolderName,StringComparer.OrdinalIgnoreCase))_folders.Add(dialog.FolderName);}
 private void RemoveFolder(object sender,RoutedEventArgs e){if(UserFolderList.SelectedItem is string folder)_folders.Remove(folder);}
 /// <summary>
 /// The previous flags come from the list as shown, so switches made before the scan are kept; a
 /// repeated path keeps its last flag.
 /// </summary>
 private async void ScanFolders(object sender,RoutedEventArgs e){if(_scan is not null)return;var roots=VstPluginScanner.DefaultFolders.Concat(_folders).ToArray();var previous=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);foreach(var entry in _plugins)previous[entry.Path]=entry.Enabled;var scan=_scan=new CancellationTokenSource();var token=scan.Token;FolderActions.IsEnabled=false;Status.Text="Suche VST-Plugins …";
  try{var result=await Task.Run(()=>VstPluginScanner.Scan(roots,previous,token),token);_plugins.Clear();foreach(var plugin in result.Plugins)_plugins.Add(plugin);UnreadableList.ItemsSource=result.UnreadablePaths;Status.Text="Plugins gefunden: "+result.Plugins.Length+" · nicht lesbare Pfade: "+result.UnreadablePaths.Length+". Nur aktivierte VST3-Plugins (x64) stehen in den Spur-Effekten zur Verfügung.";}
  catch(OperationCanceledException){}
  finally{scan.Dispose();_scan=null;FolderActions.IsEnabled=true;}}
 /// <summary>
 /// Entries are immutable records, so the row is replaced by a copy with the flag switched.
 /// </summary>
 private void TogglePlugin(object sender,RoutedEventArgs e){if(sender is not FrameworkElement{DataContext:VstPluginEntry entry})return;int i=_plugins.IndexOf(entry);if(i>=0)_plugins[i]=entry with{Enabled=!entry.Enabled};}
 private void Confirm(object sender,RoutedEventArgs e){_settings.VstFolders=_folders.ToArray();_settings.VstPlugins=_plugins.ToArray();_settings.Save();DialogResult=true;}
}
