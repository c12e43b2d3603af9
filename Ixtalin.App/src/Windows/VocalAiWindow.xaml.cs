/*
 * Collects a reference and a singer source as file paths, chosen by file dialog, from the editor
 * or from a multitrack clip. It hands both paths and the slider settings to the owner view model
 * for processing. Any source or result can be played through a single NAudio preview.
 * DisposePreview releases that preview and bumps a version counter, which makes any preview still
 * preparing obsolete. It runs on Stop, before each preview, when the owner turns busy and on
 * close.
 */
using Ixtalin.App.Services;
using Ixtalin.App.ViewModels;
using NAudio.Wave;
using System.Windows;
using System.Windows.Controls;

namespace Ixtalin.App.Windows;

public partial class VocalAiWindow:Window{
 /// <summary>
 /// Only Id is passed on; Name is the "track · clip" label shown in both combo boxes.
 /// </summary>
 private sealed record VocalClipChoice(Guid Id,string Name);
 private readonly MainWindowViewModel _owner;
 private WaveOutEvent? _previewOutput;
 private AudioFileReader? _previewReader;
 /// <summary>
 /// A preview compares this value after its await to learn whether it was superseded.
 /// </summary>
 private int _previewVersion;

 public VocalAiWindow(MainWindowViewModel owner){InitializeComponent();_owner=owner;DataContext=owner;
  // The clip list is built once at construction and shared by both combo boxes, which start with
  // nothing selected.
  var choices=owner.Multitrack.Tracks.SelectMany(t=>t.Clips.Select(c=>new VocalClipChoice(c.Id,t.Name+" · "+c.Name))).ToArray();ReferenceClip.ItemsSource=choices;SingerClip.ItemsSource=choices;ReferenceClip.SelectedIndex=-1;SingerClip.SelectedIndex=-1;
  Closing+=OnClosing;owner.PropertyChanged+=OwnerChanged;
  // Unsubscribing stops the view model's event from reaching a closed window.
  Closed+=((_,_)=>{owner.PropertyChanged-=OwnerChanged;DisposePreview();});}
 private void OwnerChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName==nameof(MainWindowViewModel.IsBusy)&&_owner.IsBusy)DisposePreview();}
 /// <summary>
 /// The null checks let this run repeatedly, even when nothing is playing.
 /// </summary>
 private void DisposePreview(){_previewVersion++;_previewOutput?.Stop();_previewOutput?.Dispose();_previewOutput=null;_previewReader?.Dispose();_previewReader=null;}
 /// <summary>
 /// Example: DisposePreview raises the version to 5 and 5 is captured; a Stop during the await
 /// makes it 6, so playback is skipped. The file played is the path returned by the cache.
 /// </summary>
 private async Task PreviewAsync(string file){if(!_owner.ProductionIdle)return;if(string.IsNullOrWhiteSpace(file)){MessageBox.Show(this,"Zuerst eine Quelle laden oder die Stimme verarbeiten.","Vocal Studio");return;}try{DisposePreview();int version=_previewVersion;string path=await new MultitrackMediaCache(new Ixtalin.Integrations.FFmpeg.FfmpegLocator(),new Ixtalin.Integrations.Processes.ExternalProcessRunner()).PreparePlaybackFileAsync(file);if(!_owner.ProductionIdle||!IsVisible||version!=_previewVersion)return;_previewReader=new AudioFileReader(path);_previewOutput=new WaveOutEvent();_previewOutput.Init(_previewReader);_previewOutput.Play();}catch(Exception ex){DisposePreview();MessageBox.Show(this,ex.Message,"Vocal-Vorschau");}}
 private async void PreviewReference(object sender,RoutedEventArgs e)=>await PreviewAsync(ReferencePath.Text);
 private async void PreviewSinger(object sender,RoutedEventArgs e)=>await PreviewAsync(SingerPath.Text);
 private async void PreviewCorrected(object sender,RoutedEventArgs e)=>await PreviewAsync(_owner.VocalCorrectedPath);
 private async void PreviewMix(object sender,RoutedEventArgs e)=>await PreviewAsync(_owner.VocalMixPath);
 private void StopPreview(object sender,RoutedEventArgs e)=>DisposePreview();
 private void CloseStudio(object sender,RoutedEventArgs e)=>Close();
 /// <summary>
 /// Index 1 is the Mix entry and index 0 the corrected voice; the second argument selects the
 /// multitrack as target.
 /// </summary>
 private async void TransferToEditor(object sender,RoutedEventArgs e)=>await _owner.TransferVocalResultAsync(ResultChoice.SelectedIndex==1,false);
 private async void TransferToMultitrack(object sender,RoutedEventArgs e)=>await _owner.TransferVocalResultAsync(ResultChoice.SelectedIndex==1,true);
 /// <summary>
 /// While a production runs, closing only cancels the jobs, and the window stays open for another
 /// close.
 /// </summary>
 private void OnClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(_owner.IsProductionRunning){_owner.CancelAllJobs();e.Cancel=true;}}
 private static void Select(TextBox box){if(new AudioFileDialogService().SelectAudioFile() is {} file)box.Text=file;}
 private void ChooseReference(object sender,RoutedEventArgs e)=>Select(ReferencePath);
 private void ChooseSinger(object sender,RoutedEventArgs e)=>Select(SingerPath);
 private async void ReferenceFromEditor(object sender,RoutedEventArgs e)=>ReferencePath.Text=await _owner.CaptureVocalSourceAsync(false)??ReferencePath.Text;
 /// <summary>
 /// With no clip selected a null Id is passed, and a null result keeps the current path.
 /// </summary>
 private async void ReferenceFromClip(object sender,RoutedEventArgs e)=>ReferencePath.Text=await _owner.CaptureVocalSourceAsync(true,(ReferenceClip.SelectedItem as VocalClipChoice)?.Id)??ReferencePath.Text;
 private async void SingerFromEditor(object sender,RoutedEventArgs e)=>SingerPath.Text=await _owner.CaptureVocalSourceAsync(false)??SingerPath.Text;
 private async void SingerFromClip(object sender,RoutedEventArgs e)=>SingerPath.Text=await _owner.CaptureVocalSourceAsync(true,(SingerClip.SelectedItem as VocalClipChoice)?.Id)??SingerPath.Text;
 private async void Process(object sender,RoutedEventArgs e){
  if(string.IsNullOrWhiteSpace(ReferencePath.Text)||string.IsNullOrWhiteSpace(SingerPath.Text)){MessageBox.Show(this,"Bitte Referenz und eigene Gesangsspur laden.","Vocal Studio");return;}
  // The 0–100 sliders are sent as fractions (Pitch 80 becomes 0.8), while Transpose in snapped
  // semitones from −12 to 12 and ReferenceMix from 0 to 1 are sent unscaled.
  await _owner.RunVocalAsync(ReferencePath.Text,SingerPath.Text,new{pitch=Pitch.Value/100,timing=Timing.Value/100,fullness=Fullness.Value/100,transpose=Transpose.Value,referenceMix=ReferenceMix.Value,hq=HighQuality.IsChecked==true,naturalness=Naturalness.Value/100});
 }
}
