/*
 * Keeps an editable, ordered copy of one track's plug-in effects and reports every change by
 * passing a fresh array snapshot to the changed callback. Adding, bypassing, removing and moving
 * all change the observable list and then commit it. Editing opens a live plug-in through the
 * factory and shows its native editor. It then polls every 100 ms until that window goes away, and
 * stores the captured settings. While an edit runs, the picker and action panels are disabled, and
 * a close request is held back until the edit finishes.
 */
using Ixtalin.App.Services;
using Ixtalin.Core.Audio;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixtalin.App.Windows;

public partial class TrackEffectsWindow:Window{
 /// <summary>
 /// _changed always receives a new array, so the caller never holds the live collection.
 /// </summary>
 private readonly VstTrackEffectFactory _factory;private readonly Action<IReadOnlyList<VstEffectSetting>> _changed;private readonly Action _refreshPlayback;private readonly ObservableCollection<VstEffectSetting> _effects;
 /// <summary>
 /// _editing allows only one edit session at a time; _closeRequested records a close attempt made
 /// during that session.
 /// </summary>
 private bool _editing,_closeRequested;
 /// <summary>
 /// The status hint depends on whether any plug-ins are available to add.
 /// </summary>
 internal TrackEffectsWindow(IAppSettingsService settings,VstTrackEffectFactory factory,string trackName,IEnumerable<VstEffectSetting> effects,Action<IReadOnlyList<VstEffectSetting>> changed,Action refreshPlayback){_factory=factory;_changed=changed;_refreshPlayback=refreshPlayback;_effects=new(effects);InitializeComponent();Title="Spur-Effekte · "+trackName;EffectList.ItemsSource=_effects;AvailableEffects.ItemsSource=VstTrackEffectFactory.Available(settings).ToArray();AvailableEffects.SelectedIndex=0;Status.Text=AvailableEffects.HasItems?"Effekte werden von oben nach unten angewendet.":"Unter Einstellungen → VST-Plugins nach installierten VST3-x64-Effekten suchen.";}
 private void CommitChain()=>_changed(_effects.ToArray());
 /// <summary>
 /// Cancelling keeps the window open; the flag also ends the edit loop, and its finally block calls
 /// Close again once _editing is false.
 /// </summary>
 protected override void OnClosing(CancelEventArgs e){if(_editing){_closeRequested=true;e.Cancel=true;}base.OnClosing(e);}
 private void AddEffect(object sender,RoutedEventArgs e)=>Add(AvailableEffects.SelectedItem as VstPluginEntry);
 /// <summary>
 /// New effects start unbypassed with no stored parameters and go last, so they are applied after
 /// all others.
 /// </summary>
 private void Add(VstPluginEntry?entry){if(entry is null)return;_effects.Add(new VstEffectSetting(entry.Name,entry.Path,false,Array.Empty<VstParameterSetting>()));EffectList.SelectedIndex=_effects.Count-1;CommitChain();}
 private async void EditEffect(object sender,RoutedEventArgs e)=>await EditEffectAsync(EffectList.SelectedIndex);
 /// <summary>
 /// The index comes from the clicked row's container rather than from the current selection.
 /// </summary>
 private async void EffectRowDoubleClick(object sender,MouseButtonEventArgs e){if(e.ChangedButton!=MouseButton.Left||sender is not ListViewItem row)return;e.Handled=true;await EditEffectAsync(EffectList.ItemContainerGenerator.IndexFromContainer(row));}
 /// <summary>
 /// A visible window already titled with the bare effect name is noted before opening. The fallback
 /// search by bare name then skips it and cannot take it for this editor. The loop first looks for
 /// the editor window and themes it once found. After that it ends when that window is hidden, or
 /// earlier if no window appears and the editor reports closed. The item is replaced and committed
 /// only when CaptureAsync returns a different instance.
 /// </summary>
 private async Task EditEffectAsync(int index){if(index<0||index>=_effects.Count||_editing)return;var effect=_effects[index];_editing=true;Picker.IsEnabled=Actions.IsEnabled=false;Status.Text="Öffne "+effect.Name+" …";try{using var live=await _factory.OpenLiveEditorAsync(effect);if(_closeRequested)return;_refreshPlayback();using var editor=new OwnVST3Host.NativeWindow.VstEditorController(live.Plugin);string editorTitle=effect.Name+" · Ixtalin";IntPtr existingOriginalTitleWindow=VstEditorWindowTheme.FindVisibleWindow(effect.Name);await editor.OpenEditorAsync(editorTitle);if(!editor.IsOpen)throw new InvalidOperationException("Das Plugin konnte kein Editorfenster öffnen.");Status.Text=effect.Bypassed?"Der Effekt ist im Bypass.":"Änderungen sind während der Wiedergabe live hörbar.";IntPtr editorWindow=IntPtr.Zero;while(!_closeRequested){if(editorWindow!=IntPtr.Zero){if(!VstEditorWindowTheme.IsVisible(editorWindow))break;}else{editorWindow=VstEditorWindowTheme.FindVisibleWindow(editorTitle);if(editorWindow==IntPtr.Zero){IntPtr candidate=VstEditorWindowTheme.FindVisibleWindow(effect.Name);if(candidate!=existingOriginalTitleWindow)editorWindow=candidate;}if(editorWindow!=IntPtr.Zero)VstEditorWindowTheme.Apply(editorWindow);else if(!editor.IsOpen)break;}await Task.Delay(100);}editor.CloseEditor();var updated=await live.CaptureAsync();if(!ReferenceEquals(effect,updated)){_effects[index]=updated;EffectList.SelectedIndex=index;CommitChain();}Status.Text="Plugin-Parameter in der Spur gespeichert.";}catch(Exception ex){Status.Text=ex.Message;}finally{_editing=false;Picker.IsEnabled=Actions.IsEnabled=true;if(_closeRequested)Close();}}
 /// <summary>
 /// Records are immutable, so a copy made with "with" replaces the item and the list raises a
 /// change for it. Reselecting the index keeps the toggled row selected.
 /// </summary>
 private void ToggleBypass(object sender,RoutedEventArgs e){int i=EffectList.SelectedIndex;if(i<0)return;var old=_effects[i];_effects[i]=old with{Bypassed=!old.Bypassed};EffectList.SelectedIndex=i;CommitChain();}
 /// <summary>
 /// Removing index 2 of 3 selects min(2,1)=1; emptying the list gives -1, which clears the
 /// selection.
 /// </summary>
 private void RemoveEffect(object sender,RoutedEventArgs e){int i=EffectList.SelectedIndex;if(i<0)return;_effects.RemoveAt(i);EffectList.SelectedIndex=Math.Min(i,_effects.Count-1);CommitChain();}
 private void MoveUp(object sender,RoutedEventArgs e)=>Move(-1);private void MoveDown(object sender,RoutedEventArgs e)=>Move(1);
 /// <summary>
 /// With nothing selected, i=-1 is rejected; for the first row, moving up gives j=-1, which is also
 /// rejected.
 /// </summary>
 private void Move(int delta){int i=EffectList.SelectedIndex,j=i+delta;if(i<0||j<0||j>=_effects.Count)return;_effects.Move(i,j);EffectList.SelectedIndex=j;CommitChain();}
 private void CloseEffects(object sender,RoutedEventArgs e)=>Close();
}
