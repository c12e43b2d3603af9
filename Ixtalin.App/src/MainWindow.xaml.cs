/*
 * Code-behind for the main screen that connects the view model to window-level behaviour and turns
 * UI gestures into calls on the Multitrack view model. The constructor attaches the view model,
 * the GPU analysis and meter feeds, a two-pass close confirmation and the saved window placement.
 * The handlers cover fading the EQ sliders on hover, dragging media from the pool onto tracks, the
 * track and pool buttons, and one effects window per track. The effects windows are tracked in a
 * dictionary and closed when their track leaves the mix. Two transparent overlays take the mouse
 * for the GPU views, which ignore it: over the waveform they seek, select and zoom; over the
 * timeline they select, move and drop clips, edit volume and pan automation, and draw the mix
 * lines and group frames the GPU timeline does not.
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
using Ixtalin.Core.Audio;
using Ixtalin.Gpu.Feeds;
using Ixtalin.Multitrack.Rendering;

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
   foreach(var entry in _effectWindows.ToArray())if(!viewModel.Multitrack.Tracks.Contains(entry.Key))entry.Value.Close();
  };
  // lastVisibleState keeps the last non-minimized state, so a window closed while minimized still
  // saves whether it was maximized.
  InitializeComponent();DataContext=viewModel;RestoreWindowPlacement(settings.MainWindowPlacement);var lastVisibleState=WindowState;
  // The overlays redraw what depends on the view: the waveform selection and the timeline marks.
  viewModel.PropertyChanged+=(_,args)=>{if(args.PropertyName is nameof(MainWindowViewModel.WaveformSelectionStartSeconds) or nameof(MainWindowViewModel.WaveformSelectionEndSeconds) or nameof(MainWindowViewModel.WaveformSelectionChannel) or nameof(MainWindowViewModel.WaveformZoom) or nameof(MainWindowViewModel.WaveformViewStartSeconds) or nameof(MainWindowViewModel.WaveformData))UpdateWaveformSelection();};
  // The header ScrollViewer also follows an offset the view model sets itself (0 after opening an
  // arrangement), so headers and timeline rows stay aligned.
  viewModel.Multitrack.PropertyChanged+=(_,args)=>{if(args.PropertyName==nameof(MultitrackEditorViewModel.RenderScene))RedrawTimelineMarks();
   else if(args.PropertyName==nameof(MultitrackEditorViewModel.VerticalScrollOffset)&&TrackHeaderScroll.VerticalOffset!=viewModel.Multitrack.VerticalScrollOffset)TrackHeaderScroll.ScrollToVerticalOffset(viewModel.Multitrack.VerticalScrollOffset);};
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
   var approvedContent=await viewModel.ConfirmArrangementChangeAsync();closeApproved=approvedContent!=null;}finally{checkingClose=false;}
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
 private void OpenVstSettings(object sender,RoutedEventArgs e){var window=new VstSettingsWindow(_settings){Owner=this};if(window.ShowDialog()==true&&DataContext is MainWindowViewModel viewModel)viewModel.RefreshTrackEffectCatalog();}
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
 // Mirrors the header scroll offset into the view model. The event bubbles, so the ScrollViewers
 // inside the headers' text and combo boxes are left out.
 if (ReferenceEquals(e.OriginalSource, sender) && DataContext is MainWindowViewModel viewModel)
 viewModel.Multitrack.VerticalScrollOffset = e.VerticalOffset;
 }
 private void CloseWindow_Click(object sender,RoutedEventArgs e)=>Close();
 /// <summary>
 /// Clears the volume curve of the context menu's track, or its pan curve when the item's Tag is "Pan".
 /// </summary>
 private void ClearAutomation_Click(object sender,RoutedEventArgs e)
 {
 if(DataContext is MainWindowViewModel viewModel&&sender is FrameworkElement{DataContext:MultitrackTrackViewModel track}element)
 viewModel.Multitrack.ClearAutomation(track,Equals(element.Tag,"Pan"));
 }
 /// <summary>
 /// Press time, pixel and channel of a waveform gesture; null while no button is down. Dragging turns
 /// true once the pointer has left the press by the drag threshold, and the gesture is then a selection.
 /// </summary>
 private (double Seconds,double X,AudioChannelTarget Channel)? _waveformPress;
 private bool _waveformDragging;
 /// <summary>
 /// Mirrors GpuWaveformControl: the visible span is the duration over the zoom, and the view start
 /// is kept inside the file. With 60 s at zoom 4 and x at half the width, a start of 10 s gives 17.5 s.
 /// </summary>
 private (double Start,double Visible,double Duration)? WaveformView()
 {
  if(DataContext is not MainWindowViewModel viewModel||viewModel.WaveformData is not{}data||data.Duration<=TimeSpan.Zero)return null;
  var duration=data.Duration.TotalSeconds;var visible=duration/Math.Clamp(viewModel.WaveformZoom,1,256);
  return(Math.Clamp(viewModel.WaveformViewStartSeconds,0,Math.Max(0,duration-visible)),visible,duration);
 }
 /// <summary>
 /// The GPU view draws the waves from 28 px down to 4 px above its bottom edge, below its 24 px ruler.
 /// </summary>
 private const double WaveformAreaTop=28;
 private double WaveformAreaHeight=>Math.Max(0,WaveformOverlay.ActualHeight-WaveformAreaTop-4);
 private double WaveformTimeAt(double x,(double Start,double Visible,double Duration)view)=>
  Math.Clamp(view.Start+x/Math.Max(1,WaveformOverlay.ActualWidth)*view.Visible,0,view.Duration);
 private void WaveformOverlay_MouseLeftButtonDown(object sender,MouseButtonEventArgs e)
 {
  if(WaveformView() is not{}view)return;
  // The top quarter of the waveform area picks the left channel, the bottom quarter the right one,
  // and the middle both, as the left channel is drawn above the centre.
  var position=e.GetPosition(WaveformOverlay);var fraction=(position.Y-WaveformAreaTop)/WaveformAreaHeight;
  _waveformPress=(WaveformTimeAt(position.X,view),position.X,fraction<.25?AudioChannelTarget.Left:fraction>.75?AudioChannelTarget.Right:AudioChannelTarget.Stereo);_waveformDragging=false;
  WaveformOverlay.Focus();WaveformOverlay.CaptureMouse();e.Handled=true;
 }
 /// <summary>
 /// Dragging marks the range between press and pointer, earlier end first, because the view
 /// model does not order them, on the channel picked at the press.
 /// </summary>
 private void WaveformOverlay_MouseMove(object sender,MouseEventArgs e)
 {
  if(_waveformPress is not{}press||DataContext is not MainWindowViewModel viewModel||WaveformView() is not{}view)return;
  var x=e.GetPosition(WaveformOverlay).X;_waveformDragging|=Math.Abs(x-press.X)>=SystemParameters.MinimumHorizontalDragDistance;if(!_waveformDragging)return;
  var time=WaveformTimeAt(x,view);
  viewModel.WaveformSelectionChannel=press.Channel;
  double start=Math.Min(press.Seconds,time),end=Math.Max(press.Seconds,time);
  // A start moving right sets the end first, so the selection never passes through a reversed
  // one that would clear HasSelection and with it the loop and the gain slider.
  if(start>viewModel.WaveformSelectionStartSeconds){viewModel.WaveformSelectionEndSeconds=end;viewModel.WaveformSelectionStartSeconds=start;}
  else{viewModel.WaveformSelectionStartSeconds=start;viewModel.WaveformSelectionEndSeconds=end;}
 }
 /// <summary>
 /// A release without a drag is a click, which seeks to the pressed time.
 /// </summary>
 private void WaveformOverlay_MouseLeftButtonUp(object sender,MouseButtonEventArgs e)
 {
  if(_waveformPress is not{}press)return;
  _waveformPress=null;WaveformOverlay.ReleaseMouseCapture();
  if(!_waveformDragging&&DataContext is MainWindowViewModel viewModel)viewModel.WaveformPositionSeconds=press.Seconds;
 }
 /// <summary>
 /// Ctrl+wheel zooms by 1.25 per notch; the plain wheel scrolls a tenth of the visible span.
 /// </summary>
 private void WaveformOverlay_MouseWheel(object sender,MouseWheelEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel||WaveformView() is not{}view)return;
  if((Keyboard.Modifiers&ModifierKeys.Control)!=0)viewModel.WaveformZoom*=e.Delta>0?1.25:0.8;
  else viewModel.WaveformViewStartSeconds=Math.Clamp(view.Start-Math.Sign(e.Delta)*view.Visible*0.1,0,Math.Max(0,view.Duration-view.Visible));
  e.Handled=true;
 }
 /// <summary>
 /// A capture lost mid-drag (another window, a dialog) ends the gesture without a seek.
 /// </summary>
 private void WaveformOverlay_LostMouseCapture(object sender,MouseEventArgs e)=>_waveformPress=null;
 private void WaveformOverlay_SizeChanged(object sender,SizeChangedEventArgs e)=>UpdateWaveformSelection();
 /// <summary>
 /// Places the selection highlight over the waveform area: the upper half for
 /// the left channel, the lower half for the right one, both for stereo.
 /// </summary>
 private void UpdateWaveformSelection()
 {
  if(DataContext is not MainWindowViewModel viewModel||!viewModel.HasSelection||WaveformView() is not{}view){WaveformSelection.Visibility=Visibility.Collapsed;return;}
  var width=WaveformOverlay.ActualWidth;var area=WaveformAreaHeight;
  var left=Math.Clamp((viewModel.WaveformSelectionStartSeconds-view.Start)/view.Visible*width,0,width);
  var right=Math.Clamp((viewModel.WaveformSelectionEndSeconds-view.Start)/view.Visible*width,0,width);
  var half=viewModel.WaveformSelectionChannel!=AudioChannelTarget.Stereo;
  WaveformSelection.Margin=new Thickness(left,viewModel.WaveformSelectionChannel==AudioChannelTarget.Right?WaveformAreaTop+area/2:WaveformAreaTop,0,0);
  WaveformSelection.Width=right-left;WaveformSelection.Height=half?area/2:area;
  WaveformSelection.Visibility=right>left?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// Height of the GPU timeline's ruler strip; track rows start below it.
 /// </summary>
 private const double TimelineRulerHeight=28;
 private IReadOnlyDictionary<Guid,double>? _moveStarts;
 private IReadOnlyDictionary<Guid,int>? _moveRows;
 private Point _movePress;
 private int _moveRow;
 private double _moveSecondsPerPixel;
 /// <summary>
 /// BeginInteractiveMove is called once, on the first movement past the drag threshold.
 /// </summary>
 private bool _moveBegun;
 private MultitrackTrackViewModel? _mixLineTrack;
 private bool _mixLinePan;
 private AutomationPoint? _mixLinePoint;
 /// <summary>
 /// Mirrors GpuMultitrackTimelineControl: time runs across the visible span, and rows of at least
 /// 24 px start below the ruler, shifted by the vertical scroll.
 /// </summary>
 private (double Seconds,int Row,double RowTop,double RowHeight) TimelineAt(MultitrackRenderScene scene,Point point)
 {
  var rowHeight=Math.Max(24,scene.TrackHeightPixels);
  var row=(int)Math.Floor((point.Y-TimelineRulerHeight+scene.VerticalScrollOffsetPixels)/rowHeight);
  return(scene.ViewStartSeconds+point.X/Math.Max(1,TimelineOverlay.ActualWidth)*scene.VisibleDurationSeconds,row,RowTop(scene,row,rowHeight),rowHeight);
 }
 private static double RowTop(MultitrackRenderScene scene,int row,double rowHeight)=>TimelineRulerHeight+row*rowHeight-scene.VerticalScrollOffsetPixels;
 private double TimelineX(MultitrackRenderScene scene,double seconds)=>(seconds-scene.ViewStartSeconds)/Math.Max(.001,scene.VisibleDurationSeconds)*TimelineOverlay.ActualWidth;
 /// <summary>
 /// A mix line shows the track level plus its automation, placed by TrackMixLines as the GPU view
 /// applies it to the waveform.
 /// </summary>
 private static double MixLineY(MultitrackTrackViewModel track,bool pan,double seconds,double rowTop,double rowHeight)=>rowTop+rowHeight*(pan
  ?TrackMixLines.PanPosition(track.Pan+AutomationCurve.Evaluate(track.Model.PanAutomation,seconds))
  :TrackMixLines.VolumePosition(track.VolumeDb+AutomationCurve.Evaluate(track.Model.VolumeAutomation,seconds)));
 /// <summary>
 /// The automation value is an offset to the track's own level, so the level is taken off the
 /// position's absolute value.
 /// </summary>
 private static double MixLineValue(MultitrackTrackViewModel track,bool pan,double fraction)=>pan?TrackMixLines.PanAt(fraction)-track.Pan:TrackMixLines.VolumeAt(fraction)-track.VolumeDb;
 /// <summary>
 /// The ruler and empty space seek; a press within 4 px of a mix line starts a point drag; a press
 /// on a clip selects it (Ctrl toggles) and prepares a move. An already selected clip keeps the
 /// selection, so a multi-clip drag moves every selected clip.
 /// </summary>
 private void TimelineOverlay_MouseLeftButtonDown(object sender,MouseButtonEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel)return;
  var multitrack=viewModel.Multitrack;var scene=multitrack.RenderScene;var point=e.GetPosition(TimelineOverlay);var(seconds,row,rowTop,rowHeight)=TimelineAt(scene,point);
  TimelineOverlay.Focus();e.Handled=true;
  if(point.Y<TimelineRulerHeight||row<0||row>=multitrack.Tracks.Count){multitrack.RequestSeek(seconds);return;}
  var track=multitrack.Tracks[row];
  foreach(var pan in new[]{false,true})
   if(Math.Abs(MixLineY(track,pan,seconds,rowTop,rowHeight)-point.Y)<=4)
   {
    multitrack.BeginMixLineEdit();_mixLineTrack=track;_mixLinePan=pan;
    _mixLinePoint=multitrack.SetAutomationPoint(track,pan,null,seconds,MixLineValue(track,pan,(point.Y-rowTop)/rowHeight));
    TimelineOverlay.CaptureMouse();return;
   }
  if(multitrack.HitTest(seconds,row) is not{}hit){multitrack.ClearSelection();multitrack.RequestSeek(seconds);return;}
  var clip=hit.Item1;
  var toggle=(Keyboard.Modifiers&ModifierKeys.Control)!=0;
  if(toggle||!clip.IsSelected)multitrack.SelectClip(clip.Id,toggle);
  if(!clip.IsSelected)return;
  _moveStarts=multitrack.CaptureSelectedStarts();_moveRows=multitrack.CaptureSelectedTrackIndices();_movePress=point;_moveRow=row;_moveBegun=false;
  _moveSecondsPerPixel=scene.VisibleDurationSeconds/Math.Max(1,TimelineOverlay.ActualWidth);
  TimelineOverlay.CaptureMouse();
 }
 /// <summary>
 /// Each move previews from the starts and rows captured at the press, never from fresh ones. A
 /// point drag passes the last returned point back, which turns the call into a move of it.
 /// </summary>
 private void TimelineOverlay_MouseMove(object sender,MouseEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel||!TimelineOverlay.IsMouseCaptured)return;
  var multitrack=viewModel.Multitrack;var point=e.GetPosition(TimelineOverlay);var(seconds,row,_,rowHeight)=TimelineAt(multitrack.RenderScene,point);
  if(_mixLineTrack is{}track)
  {
   var trackTop=RowTop(multitrack.RenderScene,multitrack.Tracks.IndexOf(track),rowHeight);
   _mixLinePoint=multitrack.SetAutomationPoint(track,_mixLinePan,_mixLinePoint,seconds,MixLineValue(track,_mixLinePan,(point.Y-trackTop)/rowHeight));
   return;
  }
  if(_moveStarts==null||_moveRows==null)return;
  if(!_moveBegun)
  {
   if(Math.Abs(point.X-_movePress.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(point.Y-_movePress.Y)<SystemParameters.MinimumVerticalDragDistance)return;
   multitrack.BeginInteractiveMove();_moveBegun=true;
  }
  multitrack.PreviewMoveSelection(_moveStarts,_moveRows,(point.X-_movePress.X)*_moveSecondsPerPixel,row-_moveRow);
 }
 private void TimelineOverlay_MouseLeftButtonUp(object sender,MouseButtonEventArgs e){EndTimelineGesture();TimelineOverlay.ReleaseMouseCapture();}
 private void TimelineOverlay_LostMouseCapture(object sender,MouseEventArgs e)=>EndTimelineGesture();
 /// <summary>
 /// A begun move is committed even when capture is lost, because the clips have already moved
 /// and the undo entry is already recorded.
 /// </summary>
 private void EndTimelineGesture()
 {
  if(_moveBegun&&DataContext is MainWindowViewModel viewModel)viewModel.Multitrack.CommitInteractiveMove();
  _moveBegun=false;_moveStarts=null;_moveRows=null;_mixLineTrack=null;_mixLinePoint=null;
 }
 /// <summary>
 /// Removes the volume or pan point within 5 px of the pointer, if any.
 /// </summary>
 private void TimelineOverlay_MouseRightButtonDown(object sender,MouseButtonEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel)return;
  var multitrack=viewModel.Multitrack;var scene=multitrack.RenderScene;var point=e.GetPosition(TimelineOverlay);var(_,row,rowTop,rowHeight)=TimelineAt(scene,point);
  if(point.Y<TimelineRulerHeight||row<0||row>=multitrack.Tracks.Count)return;
  var track=multitrack.Tracks[row];
  foreach(var pan in new[]{false,true})
   if((pan?track.Model.PanAutomation:track.Model.VolumeAutomation).FirstOrDefault(candidate=>Math.Abs(TimelineX(scene,candidate.TimeSeconds)-point.X)<=5&&Math.Abs(MixLineY(track,pan,candidate.TimeSeconds,rowTop,rowHeight)-point.Y)<=5) is{}hit)
   {multitrack.RemoveAutomationPoint(track,pan,hit);e.Handled=true;return;}
 }
 /// <summary>
 /// A pool item or file dropped on the timeline lands on the row and time under the pointer; the
 /// view model clamps the row and snaps the time.
 /// </summary>
 private void TimelineOverlay_Drop(object sender,DragEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel||!TryGetDraggedMediaFile(e.Data,out var filePath))return;
  var(seconds,row,_,_)=TimelineAt(viewModel.Multitrack.RenderScene,e.GetPosition(TimelineOverlay));
  viewModel.Multitrack.AddClipFromPool(filePath,row,seconds);e.Handled=true;
 }
 /// <summary>
 /// Ctrl+wheel zooms, Shift+wheel scrolls a tenth of the visible span, and the plain wheel scrolls
 /// the track headers, whose ScrollChanged moves the timeline rows with them.
 /// </summary>
 private void TimelineOverlay_MouseWheel(object sender,MouseWheelEventArgs e)
 {
  if(DataContext is not MainWindowViewModel viewModel)return;
  var multitrack=viewModel.Multitrack;
  if((Keyboard.Modifiers&ModifierKeys.Control)!=0)multitrack.Zoom*=e.Delta>0?1.25:0.8;
  else if((Keyboard.Modifiers&ModifierKeys.Shift)!=0)multitrack.ViewStartSeconds-=Math.Sign(e.Delta)*multitrack.VisibleDurationSeconds*0.1;
  else TrackHeaderScroll.ScrollToVerticalOffset(TrackHeaderScroll.VerticalOffset-e.Delta);
  e.Handled=true;
 }
 private void TimelineOverlay_SizeChanged(object sender,SizeChangedEventArgs e)=>RedrawTimelineMarks();
 /// <summary>
 /// Redraws, for each visible track, its volume line (accent) and pan line (muted) sampled every
 /// 4 px, a dot per automation point, and a frame in the group colour around each grouped clip.
 /// </summary>
 private void RedrawTimelineMarks()
 {
  TimelineOverlay.Children.Clear();
  if(DataContext is not MainWindowViewModel viewModel||TimelineOverlay.ActualWidth<=1)return;
  var multitrack=viewModel.Multitrack;var scene=multitrack.RenderScene;var width=TimelineOverlay.ActualWidth;var rowHeight=Math.Max(24,scene.TrackHeightPixels);
  for(var row=0;row<multitrack.Tracks.Count;row++)
  {
   var track=multitrack.Tracks[row];var rowTop=RowTop(scene,row,rowHeight);
   if(rowTop+rowHeight<=TimelineRulerHeight||rowTop>=TimelineOverlay.ActualHeight)continue;
   foreach(var pan in new[]{false,true})
   {
    var brushKey=pan?"MutedTextBrush":"AccentBrush";
    var line=new System.Windows.Shapes.Polyline{StrokeThickness=1.2,IsHitTestVisible=false};line.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,brushKey);
    for(var x=0.0;x<=width+4;x+=4)line.Points.Add(new Point(x,MixLineY(track,pan,scene.ViewStartSeconds+x/width*scene.VisibleDurationSeconds,rowTop,rowHeight)));
    TimelineOverlay.Children.Add(line);
    foreach(var automationPoint in pan?track.Model.PanAutomation:track.Model.VolumeAutomation)
    {
     var dot=new System.Windows.Shapes.Ellipse{Width=7,Height=7,IsHitTestVisible=false};dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,brushKey);
     Canvas.SetLeft(dot,TimelineX(scene,automationPoint.TimeSeconds)-3.5);Canvas.SetTop(dot,MixLineY(track,pan,automationPoint.TimeSeconds,rowTop,rowHeight)-3.5);TimelineOverlay.Children.Add(dot);
    }
   }
   foreach(var clip in track.Clips)
   {
    if(clip.GroupId is not{}groupId)continue;
    var left=Math.Max(-4,TimelineX(scene,clip.StartSeconds));var right=Math.Min(width+4,TimelineX(scene,clip.EndSeconds));if(right<=left)continue;
    var argb=multitrack.GroupColor(groupId);
    var frame=new System.Windows.Shapes.Rectangle{Width=right-left,Height=Math.Max(1,rowHeight-10),StrokeThickness=2,IsHitTestVisible=false,Stroke=new SolidColorBrush(Color.FromArgb((byte)(argb>>24),(byte)(argb>>16),(byte)(argb>>8),(byte)argb))};
    Canvas.SetLeft(frame,left);Canvas.SetTop(frame,rowTop+5);TimelineOverlay.Children.Add(frame);
   }
  }
 }
}
