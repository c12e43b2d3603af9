/*
 * Code-behind for the main screen that connects the view model to window-level behaviour and turns
 * UI gestures into calls on the Multitrack view model. The constructor attaches the view model,
 * the GPU analysis and meter feeds, a two-pass close confirmation and the saved window placement.
 * The handlers cover fading the EQ sliders on hover, dragging media from the pool onto tracks, the
 * track and pool buttons, and one effects window per track. The effects windows are tracked in a
 * dictionary and closed when their track leaves the mix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ixtalin.App.Services;
using Ixtalin.App.ViewModels;
using Ixtalin.App.Windows;
using Ixtalin.Gpu.Feeds;

namespace Ixtalin.App;

public partial class MainWindow : Window
{
 private readonly IAppSettingsService _settings;
 private readonly VstTrackEffectFactory _vstEffects;
 /// <summary>
 /// Holds at most one effects window per track; each entry is removed when its window closes, so
 /// only open windows are kept.
 /// </summary>
 private readonly Dictionary<MultitrackTrackViewModel,TrackEffectsWindow> _effectWindows=new();
 internal MainWindow(MainWindowViewModel viewModel,IGpuAnalysisFeed gpuAnalysisFeed,IGpuMasterMeterFeed gpuMasterMeterFeed,IAppSettingsService settings,VstTrackEffectFactory vstEffects)
 {
  _settings=settings;
  _vstEffects=vstEffects;
  // Closes windows whose track is no longer in the mix. ToArray is needed because Close raises
  // Closed, which removes entries from the dictionary during the loop.
  viewModel.Multitrack.Tracks.CollectionChanged+=(_,_)=>{
   foreach(var owner in _effectWindows.ToArray())if(!viewModel.Multitrack.Tracks.Contains(owner.Key))owner.Value.Close();
  };
  // lastVisibleState keeps the last non-minimized state, so a window closed while minimized still
  // saves whether it was maximized.
  InitializeComponent();DataContext=viewModel;RestoreWindowPlacement(settings.MainWindowPlacement);var lastVisibleState=WindowState;
  StateChanged+=(_,_)=>{if(WindowState!=WindowState.Minimized)lastVisibleState=WindowState;};
  var closeApproved=false;var checkingClose=false;
  // The first pass always cancels the close and waits for confirmation, and checkingClose ignores
  // repeat close requests while that is pending. A non-null choice sets closeApproved and calls
  // Close again, and that second pass cancels jobs and saves the placement.
  Closing+=async(_,args)=>{if(!closeApproved){args.Cancel=true;if(checkingClose)return;checkingClose=true;
  try
  {
   // Yielding first lets the cancelled Closing event finish before the confirmation starts.
   await Dispatcher.Yield();
   var pageChoice=await viewModel.ConfirmArrangementChangeAsync();closeApproved=pageChoice!=null;}finally{checkingClose=false;}
   if(closeApproved)Close();return;}
   viewModel.CancelAllJobs();
   // RestoreBounds gives the normal-state bounds even when the window is maximized; if they are
   // empty, nothing is saved.
   var bounds=RestoreBounds;if(bounds.IsEmpty)return;
   settings.MainWindowPlacement=new(bounds.Left,bounds.Top,bounds.Width,bounds.Height,lastVisibleState==WindowState.Maximized);settings.Save();};
  Loaded+=async(_,_)=>await viewModel.CheckStartupAsync(false);
  // The GPU feeds are assigned after InitializeComponent because the named controls exist only
  // from then on.
  GpuEqAnalyzer.AnalysisFeed=gpuAnalysisFeed;
  GpuPitchHistory.AnalysisFeed=gpuAnalysisFeed;
  GpuMasterMeter.MeterFeed=gpuMasterMeterFeed;
 }
 /// <summary>
 /// The effect catalog is refreshed only when the settings dialog returns true.
 /// </summary>
 private void OpenVstSettings(object sender,RoutedEventArgs e){var settings=new VstSettingsWindow(_settings){Owner=this};if(settings.ShowDialog()==true&&DataContext is MainWindowViewModel viewModel)viewModel.RefreshTrackEffectCatalog();}
 private void OpenTrackEffects(object sender,RoutedEventArgs e)
 {
  // Does nothing unless production is idle and the sender is bound to a track.
  if(DataContext is not MainWindowViewModel viewModel||!viewModel.ProductionIdle||sender is not FrameworkElement element||element.DataContext is not MultitrackTrackViewModel track)return;
  // A second request for the same track activates the open window instead of creating another one.
  if(_effectWindows.TryGetValue(track,out var existing)){existing.Activate();return;}
  // Edits in the window reach the mix through the SetTrackEffects callback.
  var window=new TrackEffectsWindow(_settings,_vstEffects,track.Name,track.Model.Effects,effects=>viewModel.Multitrack.SetTrackEffects(track,effects),viewModel.RefreshTrackEffectCatalog){Owner=this};
  window.Closed+=(_,_)=>_effectWindows.Remove(track);_effectWindows.Add(track,window);window.Show();
 }
 /// <summary>
 /// First fits the XAML default size into the work area. If a valid placement is saved, it clamps
 /// the saved size to the virtual screen and moves the window only if a point near the title bar is
 /// visible. For example, with Left=-3000 on a single 1920-wide screen, the grip lands at -2880, so
 /// the size is restored but not the position.
 /// </summary>
 private void RestoreWindowPlacement(SavedWindowPlacement placement)
 {
  var work=SystemParameters.WorkArea;
  Width=Math.Max(MinWidth,Math.Min(Width,work.Width));
  Height=Math.Max(MinHeight,Math.Min(Height,work.Height));
  // A missing, non-finite or non-positive placement keeps the defaults.
  if(placement==null||!double.IsFinite(placement.Left)||!double.IsFinite(placement.Top)||!double.IsFinite(placement.Width)||!double.IsFinite(placement.Height)||placement.Width<=0||placement.Height<=0)return;
  var virtualScreen=new Rect(SystemParameters.VirtualScreenLeft,SystemParameters.VirtualScreenTop,SystemParameters.VirtualScreenWidth,SystemParameters.VirtualScreenHeight);
  Width=Math.Clamp(placement.Width,MinWidth,Math.Max(MinWidth,virtualScreen.Width));Height=Math.Clamp(placement.Height,MinHeight,Math.Max(MinHeight,virtualScreen.Height));
  // The grip point sits at most 120 px right of the saved left edge and 16 px down, roughly where
  // the title bar can be grabbed.
  var titleGrip=new Point(placement.Left+Math.Min(Width/2,120),placement.Top+16);if(virtualScreen.Contains(titleGrip)){WindowStartupLocation=WindowStartupLocation.Manual;Left=placement.Left;Top=placement.Top;}
  // Maximizing after setting Left and Top means un-maximizing returns to the saved bounds.
  if(placement.Maximized)WindowState=WindowState.Maximized;
 }
 private const double EqIdleOpacity=0.055;
 /// <summary>
 /// -1 means no band is hovered.
 /// </summary>
 private int _eqHoverBandIndex=-1;
 /// <summary>
 /// Splits the panel width into equal slices, one per slider. With width 400, 10 sliders and x=130,
 /// the band is floor(3.25)=3. Animations restart only when the hovered band changes.
 /// </summary>
 private void EqBandItems_MouseMove(object sender,MouseEventArgs e)
 {
  var sliders = FindVisualChildren<Slider>(EqBandItems)
      .Where(slider => slider.DataContext is EqualizerBandViewModel)
      .OrderBy(slider => ((EqualizerBandViewModel)slider.DataContext).Index).ToArray();
  if (sliders.Length == 0 || EqBandItems.ActualWidth <= 1) return;
  // Keeping x just below ActualWidth stops Floor from yielding sliders.Length at the right edge.
  var x = Math.Clamp(e.GetPosition(EqBandItems).X, 0, EqBandItems.ActualWidth - 0.001);
  var band = Math.Clamp((int)Math.Floor(x / EqBandItems.ActualWidth * sliders.Length), 0, sliders.Length - 1);
  if (band == _eqHoverBandIndex) return;
  _eqHoverBandIndex = band;
  for (var i = 0; i < sliders.Length; i++)
    AnimateEqSliderOpacity(sliders[i], GetEqHoverOpacity(Math.Abs(((EqualizerBandViewModel)sliders[i].DataContext).Index - band)), 150, EasingMode.EaseOut);
 }
 private void EqBandItems_MouseLeave(object sender,MouseEventArgs e)
 {
  // Resetting the index makes re-entering the same band animate again.
  _eqHoverBandIndex = -1;
  foreach (var slider in FindVisualChildren<Slider>(EqBandItems))
    AnimateEqSliderOpacity(slider, EqIdleOpacity, 260, EasingMode.EaseInOut);
 }
 /// <summary>
 /// SnapshotAndReplace starts from the current animated value, so fades can interrupt each other
 /// smoothly; HoldEnd keeps the target after the fade ends.
 /// </summary>
 private static void AnimateEqSliderOpacity(Slider slider,double targetOpacity,int durationMs,EasingMode easingMode)=>
  slider.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation{To=targetOpacity,Duration=TimeSpan.FromMilliseconds(durationMs),EasingFunction=new CubicEase{EasingMode=easingMode},FillBehavior=FillBehavior.HoldEnd},HandoffBehavior.SnapshotAndReplace);
 /// <summary>
 /// A distance of 6 or more gives the idle opacity.
 /// </summary>
 private static double GetEqHoverOpacity(int distance)=>
  distance switch{0=>1,1=>0.65,2=>0.38,3=>0.20,4=>0.11,5=>0.075,_=>EqIdleOpacity};
 /// <summary>
 /// Depth-first search that also descends into the children of matching elements.
 /// </summary>
 private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root)where T:DependencyObject
 {
  if(root==null)yield break;
  var count=VisualTreeHelper.GetChildrenCount(root);
  for(var i=0;i<count;i++){var child=VisualTreeHelper.GetChild(root,i);if(child is T typed)yield return typed;foreach(var nested in FindVisualChildren<T>(child))yield return nested;}
 }
 private void TrackKnob_GestureStarted(object sender, RoutedEventArgs e)
 {
 if (DataContext is not MainWindowViewModel vm) return;
 vm.Multitrack.BeginMixLineEdit();
 }
 /// <summary>
 /// Clearing the pending drag item stops the press on the remove button from starting a drag.
 /// </summary>
 private void RemovePoolItem_Click(object sender,RoutedEventArgs e){if(DataContext is MainWindowViewModel viewModel&&sender is FrameworkElement element&&element.DataContext is MediaPoolItemViewModel item)viewModel.Multitrack.RemoveMedia(item);_mediaPoolDragItem=null;e.Handled=true;}
 private void RemoveTrack_Click(object sender, RoutedEventArgs e)
 {
 if (DataContext is MainWindowViewModel viewModel && sender is FrameworkElement { DataContext: MultitrackTrackViewModel track })
 viewModel.Multitrack.RemoveTrack(track);
 // Handled is set even when nothing matched, so the click does not reach the row behind the
 // button.
 e.Handled = true;
 }
 private void ClearTrack_Click(object sender, RoutedEventArgs e)
 {
 if (DataContext is MainWindowViewModel viewModel && sender is FrameworkElement { DataContext: MultitrackTrackViewModel track })
 viewModel.Multitrack.ClearTrack(track);
 e.Handled = true;
 }
 private void MediaPoolList_PreviewKeyDown(object sender,KeyEventArgs e)
 {
 if(e.Key!=Key.Delete||DataContext is not MainWindowViewModel viewModel||MediaPoolList.SelectedItem is not MediaPoolItemViewModel item)return;
 viewModel.Multitrack.RemoveMedia(item);e.Handled=true;
 }
 private static bool IsInsideButton(object source)
 {
 // Walks visual parents for visuals and logical parents otherwise, so clicks on content elements
 // such as text inside a button are still detected.
 for(DependencyObject? current=source as DependencyObject;current!=null;current=current is Visual or System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))
 if(current is System.Windows.Controls.Primitives.ButtonBase)return true;
 return false;
 }
 private Point _mediaPoolDragStart;
 private MediaPoolItemViewModel? _mediaPoolDragItem;
 private void MediaPoolList_PreviewMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
 {
 // A drag candidate is recorded only for a press on a list item outside any button.
 _mediaPoolDragStart=e.GetPosition(MediaPoolList);_mediaPoolDragItem=null;
 if(IsInsideButton(e.OriginalSource))return;
 if(e.OriginalSource is DependencyObject source&&ItemsControl.ContainerFromElement(MediaPoolList,source) is ListBoxItem container&&container.DataContext is MediaPoolItemViewModel item)_mediaPoolDragItem=item;
 }
 private void MediaPoolList_PreviewMouseMove(object sender,MouseEventArgs e)
 {
  if(e.LeftButton!=MouseButtonState.Pressed||_mediaPoolDragItem==null)return;
  var current=e.GetPosition(MediaPoolList);
  var deltaX=Math.Abs(current.X-_mediaPoolDragStart.X);
  var deltaY=Math.Abs(current.Y-_mediaPoolDragStart.Y);
  // A drag starts only once movement passes the system threshold on at least one axis.
  if(deltaX<SystemParameters.MinimumHorizontalDragDistance&&deltaY<SystemParameters.MinimumVerticalDragDistance)return;
  // Clearing the item before DoDragDrop means one press starts at most one drag.
  var item=_mediaPoolDragItem;_mediaPoolDragItem=null;
  var data=new DataObject();
  // The private format carries the pool path; FileDrop is added so that file drop targets also
  // accept it.
  data.SetData("Ixtalin.MediaPoolFile",item.FilePath);
  data.SetData(DataFormats.FileDrop,new[]{item.FilePath});
  DragDrop.DoDragDrop(MediaPoolList,data,DragDropEffects.Copy);
 }
 private async void MediaPoolList_Drop(object sender,DragEventArgs e)
 {
 if(DataContext is not MainWindowViewModel viewModel)return;
 if(e.Data.GetDataPresent(DataFormats.FileDrop)&&e.Data.GetData(DataFormats.FileDrop) is string[] paths)
 {
  // Files dropped from outside are imported into the pool.
  await viewModel.Multitrack.ImportFilesAsync(paths);e.Handled=true;
 }
 }
 private void MediaPoolList_MouseDoubleClick(object sender,MouseButtonEventArgs e)
 {
 if (IsInsideButton(e.OriginalSource) || DataContext is not MainWindowViewModel viewModel || MediaPoolList.SelectedItem is not MediaPoolItemViewModel item)return;
 // A double-click places the clip on the first track at the playhead.
 viewModel.Multitrack.AddClipFromPool(item.FilePath, 0, viewModel.Multitrack.PlayheadSeconds);
 e.Handled=true;
 }
 private void TrackHeader_DragOver(object sender, DragEventArgs e)
 {
 // Copy is allowed only when a usable file path can be read.
 e.Effects = TryGetDraggedMediaFile(e.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
 e.Handled = true;
 }
 private void TrackHeader_Drop(object sender, DragEventArgs e)
 {
 if (DataContext is not MainWindowViewModel viewModel || sender is not FrameworkElement { DataContext: MultitrackTrackViewModel track } || !TryGetDraggedMediaFile(e.Data, out var filePath))
 return;
 // A track not found in the collection adds no clip.
 var trackIndex=viewModel.Multitrack.Tracks.IndexOf(track);if(trackIndex<0)return;
 viewModel.Multitrack.AddClipFromPool(filePath, trackIndex, viewModel.Multitrack.PlayheadSeconds);
 e.Handled = true;
 }
 private static bool TryGetDraggedMediaFile(IDataObject data,out string file)
 {
 // The private format wins; otherwise the first non-blank FileDrop path is used.
 if(data.GetDataPresent("Ixtalin.MediaPoolFile")&&data.GetData("Ixtalin.MediaPoolFile") is string direct&&!string.IsNullOrWhiteSpace(direct)){file=direct;return true;}
 if(data.GetDataPresent(DataFormats.FileDrop)&&data.GetData(DataFormats.FileDrop) is string[] paths&&paths.FirstOrDefault(path=>!string.IsNullOrWhiteSpace(path))is string dropped){file=dropped;return true;}
 file=string.Empty;return false;
 }
 private void TrackHeaderScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
 {
 // Mirrors the header scroll offset into the view model.
 if (DataContext is MainWindowViewModel viewModel)
 viewModel.Multitrack.VerticalScrollOffset = e.VerticalOffset;
 }
}
