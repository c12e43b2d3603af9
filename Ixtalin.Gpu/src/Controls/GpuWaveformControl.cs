/*
 * Renders a stereo waveform with OpenGL inside a WPF control. The left channel is drawn above a
 * centre line and the right channel below it, each split into nested bass, mid and high contours.
 * Each frame clears the surface, draws the watermark and works out the visible time span from Zoom
 * and the smoothed transport. It then draws the last uploaded mesh, scaled and shifted to that
 * span, and the play cursor on top. When the uploaded mesh no longer covers the viewport, a window
 * about three viewports wide is built on a thread-pool task. The render loop takes that result
 * only once the task has finished, and only if it still belongs to the current Data.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixtalin.Core.Audio;
using Ixtalin.Core.Timing;
using Ixtalin.DSP.Amplitude;
using Ixtalin.DSP.Equalizer;
using Ixtalin.Gpu.Rendering;
using Ixtalin.Waveform.Models;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace Ixtalin.Gpu.Controls;

public sealed class GpuWaveformControl:GLWpfControl
{
    /// <summary>
    /// Drawn at the start of every frame, before the data checks, so it shows even when there is no
    /// waveform to draw.
    /// </summary>
    public static readonly DependencyProperty WatermarkProperty=DependencyProperty.Register(nameof(Watermark),typeof(BitmapSource),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Meshes are matched to this value by reference. Assigning a new WaveformData instance
    /// discards cached and in-flight geometry, while changing the contents of the same instance
    /// does not force a rebuild.
    /// </summary>
    public static readonly DependencyProperty DataProperty=
        DependencyProperty.Register(nameof(Data),typeof(WaveformData),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Clamped to 1..256 when used. The visible span is the track duration divided by it, so a 120
    /// s track at Zoom 4 shows 30 s.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty=DependencyProperty.Register(nameof(Zoom),typeof(double),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(1d,FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Clamped to [0, duration - visible span]. It is ignored while IsPlaying and AutoFollowActive
    /// are both true, because the view then centres on the cursor.
    /// </summary>
    public static readonly DependencyProperty ViewStartSecondsProperty=DependencyProperty.Register(nameof(ViewStartSeconds),typeof(double),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(0d,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PositionSecondsProperty=DependencyProperty.Register(nameof(PositionSeconds),typeof(double),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(0d,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsPlayingProperty=DependencyProperty.Register(nameof(IsPlaying),typeof(bool),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AutoFollowActiveProperty=DependencyProperty.Register(nameof(AutoFollowActive),typeof(bool),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Typed as object but read with an as-cast to IReadOnlyList&lt;AmplitudeOperation&gt;, so any
    /// other value behaves like having no operations.
    /// </summary>
    public static readonly DependencyProperty AmplitudeOperationsProperty=DependencyProperty.Register(nameof(AmplitudeOperations),typeof(object),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Read with an as-cast to IReadOnlyList&lt;EqualizerOperation&gt;; other values count as no
    /// equalizer operations.
    /// </summary>
    public static readonly DependencyProperty EqualizerOperationsProperty=DependencyProperty.Register(nameof(EqualizerOperations),typeof(object),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// When false, neither preview is applied. EqualizerBypassed suppresses only the equalizer
    /// preview and leaves the volume preview active.
    /// </summary>
    public static readonly DependencyProperty MasterPreviewEnabledProperty=DependencyProperty.Register(nameof(MasterPreviewEnabled),typeof(bool),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(true,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty EqualizerBypassedProperty=DependencyProperty.Register(nameof(EqualizerBypassed),typeof(bool),typeof(GpuWaveformControl),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BassColorProperty=RegisterColor(nameof(BassColor),Color.FromRgb(255,107,74));
    public static readonly DependencyProperty MidColorProperty=RegisterColor(nameof(MidColor),Color.FromRgb(165,100,255));
    public static readonly DependencyProperty HighColorProperty=RegisterColor(nameof(HighColor),Color.FromRgb(91,216,255));
    public static readonly DependencyProperty CursorColorProperty=RegisterColor(nameof(CursorColor),Color.FromRgb(240,246,255));
    public static readonly DependencyProperty BackgroundColorProperty=RegisterColor(nameof(BackgroundColor),Color.FromRgb(7,11,17));
    /// <summary>
    /// Pixel height of the strip at the top that the play cursor starts below.
    /// </summary>
    private const double RulerHeight=24;
    /// <summary>
    /// Draws the play cursor from a new vertex array every frame. _waveRenderer, by contrast, keeps
    /// the uploaded waveform mesh and draws slices of it.
    /// </summary>
    private readonly GlColorVboRenderer _renderer=new();
    private readonly GlWatermark _watermark=new();
    private readonly GlColorVboRenderer _waveRenderer=new();
    /// <summary>
    /// At most one mesh build is in flight; a new build starts only while this field is null.
    /// </summary>
    private Task<PreparedWaveform>? _pendingWaveform;
    /// <summary>
    /// Describes the mesh currently held by _waveRenderer. The frame uses it to place the mesh on
    /// screen and to decide whether a rebuild is needed.
    /// </summary>
    private WaveformWindow? _uploadedWindow;
    private readonly BufferedPresentationClock _presentationClock=new(100d);

    public BitmapSource? Watermark
    {
        get=>(BitmapSource?)GetValue(WatermarkProperty);
        set=>SetValue(WatermarkProperty,value);
    }

    /// <summary>
    /// Renders continuously, so the cursor and follow-scrolling advance even when no property
    /// changes. Hit testing is off, so the control never receives mouse input.
    /// </summary>
    public GpuWaveformControl()
    {
        Focusable=false;
        IsHitTestVisible=false;
        Render+=OnRenderFrame;
        Start(new GLWpfControlSettings{MajorVersion=3,MinorVersion=3,RenderContinuously=true});
    }

    public WaveformData? Data
    {
        get=>(WaveformData?)GetValue(DataProperty);
        set=>SetValue(DataProperty,value);
    }

    public double Zoom
    {
        get=>(double)GetValue(ZoomProperty);
        set=>SetValue(ZoomProperty,value);
    }

    public double ViewStartSeconds
    {
        get=>(double)GetValue(ViewStartSecondsProperty);
        set=>SetValue(ViewStartSecondsProperty,value);
    }

    public double PositionSeconds
    {
        get=>(double)GetValue(PositionSecondsProperty);
        set=>SetValue(PositionSecondsProperty,value);
    }

    public bool IsPlaying
    {
        get=>(bool)GetValue(IsPlayingProperty);
        set=>SetValue(IsPlayingProperty,value);
    }

    public bool AutoFollowActive
    {
        get=>(bool)GetValue(AutoFollowActiveProperty);
        set=>SetValue(AutoFollowActiveProperty,value);
    }

    public object? AmplitudeOperations
    {
        get=>GetValue(AmplitudeOperationsProperty);
        set=>SetValue(AmplitudeOperationsProperty,value);
    }

    public object? EqualizerOperations
    {
        get=>GetValue(EqualizerOperationsProperty);
        set=>SetValue(EqualizerOperationsProperty,value);
    }

    public bool MasterPreviewEnabled
    {
        get=>(bool)GetValue(MasterPreviewEnabledProperty);
        set=>SetValue(MasterPreviewEnabledProperty,value);
    }

    public bool EqualizerBypassed
    {
        get=>(bool)GetValue(EqualizerBypassedProperty);
        set=>SetValue(EqualizerBypassedProperty,value);
    }

    public Color BassColor
    {
        get=>(Color)GetValue(BassColorProperty);
        set=>SetValue(BassColorProperty,value);
    }

    public Color MidColor
    {
        get=>(Color)GetValue(MidColorProperty);
        set=>SetValue(MidColorProperty,value);
    }

    public Color HighColor
    {
        get=>(Color)GetValue(HighColorProperty);
        set=>SetValue(HighColorProperty,value);
    }

    public Color CursorColor
    {
        get=>(Color)GetValue(CursorColorProperty);
        set=>SetValue(CursorColorProperty,value);
    }

    public Color BackgroundColor
    {
        get=>(Color)GetValue(BackgroundColorProperty);
        set=>SetValue(BackgroundColorProperty,value);
    }

    /// <summary>
    /// Draw order is clear, watermark, waveform, then cursor. Blending is enabled because the fills
    /// and outlines are translucent.
    /// </summary>
    private void OnRenderFrame(TimeSpan _)
    {
        var background=ToRgba(BackgroundColor,1f);
        GL.ClearColor(background.R,background.G,background.B,background.A);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        GL.Disable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha,BlendingFactor.OneMinusSrcAlpha);
        _watermark.Draw(Watermark,ActualWidth,ActualHeight,RulerHeight);

        var data=Data;
        // Fewer than two points, a zero duration or a surface smaller than 8 by 40 pixels leaves
        // only the background and the watermark.
        if(data is null||data.Count<2||data.Duration<=TimeSpan.Zero||ActualWidth<8||ActualHeight<40)
        {
            return;
        }

        var duration=data.Duration.TotalSeconds;
        // For example, 120 s at Zoom 4 gives 30 s visible. The 0.001 floor keeps the later
        // divisions finite.
        var visibleDuration=Math.Max(0.001,duration/Math.Clamp(Zoom,1,256));
        var transport=UpdateSmoothTransport(duration,visibleDuration);
        // CoversViewport compares this exact value, so a one-pixel change in width produces a new
        // mesh. Surfaces wider than 1800 pixels reuse 1800 columns, stretched to fit.
        var screenWidth=Math.Clamp((int)Math.Ceiling(ActualWidth),64,1800);
        // Height, colours, preview flags and operation lists are gathered into one value, so a
        // single equality test detects any change that alters the geometry.
        var style=new WaveformStyle(
            ActualHeight,BassColor,MidColor,HighColor,MasterPreviewEnabled,EqualizerBypassed,
            AmplitudeOperations as IReadOnlyList<AmplitudeOperation>,
            EqualizerOperations as IReadOnlyList<EqualizerOperation>);

        // The UI thread never waits for mins/maxs: the task is taken only once it
        // has finished, and the data's logical state is never changed.
        if(_pendingWaveform is { IsCompleted: true } pending)
        {
            // Cleared before the result is inspected, so a faulted build is simply dropped and the
            // check below can start another build in the same frame.
            _pendingWaveform=null;
            if(pending.IsCompletedSuccessfully)
            {
                var prepared=pending.Result;
                // A build that finished after Data was replaced is thrown away instead of being
                // uploaded.
                if(ReferenceEquals(prepared.Window.Data,data))
                {
                    _waveRenderer.Upload(prepared.Vertices);
                    _uploadedWindow=prepared.Window;
                }
            }
        }

        if(_pendingWaveform is null&&!CoversViewport(_uploadedWindow,data,screenWidth,visibleDuration,transport.viewStart,style))
        {
            // Covers about three viewport widths centred on the view. With a 120 s track, 30 s
            // visible and view start 50, windowDuration is 90 and start is clamp(20, 0, 30) = 20, covering
            // 20 to 110 s. Near either end of the track the clamp moves the window inward rather
            // than shrinking it.
            var windowDuration=Math.Min(duration,visibleDuration*3);
            var start=Math.Clamp(transport.viewStart-visibleDuration,0,duration-windowDuration);
            // Margen lateral: permite panear sin reconstruir y cubre zoom-out.
            var pixelWidth=Math.Clamp((int)Math.Ceiling(screenWidth*windowDuration/visibleDuration),screenWidth,5400);
            // Columns scale with the window's width: 1200 screen pixels × 90/30 = 3600. The count
            // is never below the screen width and is capped at 5400. The window value carries
            // everything the build reads, so the worker never touches dependency properties.
            var window=new WaveformWindow(data,screenWidth,pixelWidth,start,windowDuration,visibleDuration,style);
            _pendingWaveform=Task.Run(()=>PrepareWaveform(window));
        }

        // The mesh spans clip x -1..1 across the whole window. xScale stretches it by window
        // duration over visible duration, and xOffset makes -xScale + xOffset equal -1 + 2*(Start
        // - viewStart)/visibleDuration. With window 20 to 110, 30 s visible and view start 50,
        // this gives xScale 3 and xOffset 0, so the viewport's left edge lands on 50 s.
        if(_uploadedWindow is { } uploadedWindow&&ReferenceEquals(uploadedWindow.Data,data))
        {
            var xScale=uploadedWindow.Duration/visibleDuration;
            var xOffset=-1+2*(uploadedWindow.Start-transport.viewStart)/visibleDuration+xScale;
            for(var band=0;band<6;band++)
            {
                // Each band occupies Width*3 vertices: Width*2 alternating outer and inner strip
                // vertices, then Width outline vertices, as WriteBandMesh lays them out. Bands 0
                // to 2 are the left channel's bass, mid and high; bands 3 to 5 are the right
                // channel's.
                var firstVertex=band*uploadedWindow.Width*3;
                _waveRenderer.DrawRange(PrimitiveType.TriangleStrip,firstVertex,uploadedWindow.Width*2,1,(float)xScale,(float)xOffset);
                _waveRenderer.DrawRange(PrimitiveType.LineStrip,firstVertex+uploadedWindow.Width*2,uploadedWindow.Width,1.35f,(float)xScale,(float)xOffset);
            }
        }

        // Drawn last so the cursor sits on top of the waveform.
        DrawPlayline(transport.position,transport.viewStart,visibleDuration);
    }

    private static bool CoversViewport(WaveformWindow? cached,WaveformData data,int screenWidth,
        double visibleDuration,double viewStart,WaveformStyle style)
    {
        // A cached mesh is reusable only for the same Data instance, screen width, visible span
        // and style. Otherwise it must be rebuilt.
        if(cached is not { } window||!ReferenceEquals(window.Data,data)||window.ScreenWidth!=screenWidth||
            Math.Abs(window.VisibleDuration-visibleDuration)>=1e-6||window.Style!=style)
        {
            return false;
        }

        var windowEnd=window.Start+window.Duration;
        // The viewport must stay a quarter of the visible span inside each window edge, unless
        // that edge is the track boundary. With window 20 to 110 and 30 s visible, the guard is
        // 7.5 s, so view starts from 27.5 to 72.5 s need no rebuild.
        var guard=visibleDuration*0.25;
        var leftSatisfied=window.Start<=1e-6||viewStart>=window.Start+guard;
        var rightSatisfied=windowEnd>=data.Duration.TotalSeconds-1e-6||viewStart+visibleDuration<=windowEnd-guard;
        return leftSatisfied&&rightSatisfied;
    }

    /// <summary>
    /// Runs on a worker thread and reads only the window and its data. It maps the window to a
    /// source index range, reduces each channel and band to Width columns, smooths them, nests the
    /// contours, applies the previews and writes the six band meshes.
    /// </summary>
    private static PreparedWaveform PrepareWaveform(WaveformWindow window)
    {
        var data=window.Data;
        var style=window.Style;
        var duration=data.Duration.TotalSeconds;
        // With 12000 points over 120 s, a window from 20 to 110 s maps to indices 2000 to 11000.
        // The end is forced past the start, so the range is never empty.
        var start=Math.Clamp((int)Math.Floor(window.Start/duration*data.Count),0,data.Count-1);
        var end=Math.Clamp((int)Math.Ceiling((window.Start+window.Duration)/duration*data.Count),start+1,data.Count);
        var width=window.Width;
        // 9000 points over 3600 columns is 2.5 points per column, which gives radius 0. A full 120
        // s view at 1200 columns is 10 per column, which gives radius 1.
        var sourcePointsPerPixel=(double)(end-start)/width;
        var amplitudeRadius=GetAdaptiveSmoothingRadius(sourcePointsPerPixel,3);
        // Band contours may use radius 4 at wide views; the envelope and the high band stop at 3.
        var bandRadius=GetAdaptiveSmoothingRadius(sourcePointsPerPixel,4);
        var highRadius=GetAdaptiveSmoothingRadius(sourcePointsPerPixel,3);
        var left=Smooth(AggregateAbsolutePeaks(data.LeftMinimums,data.LeftMaximums,width,start,end),amplitudeRadius);
        var right=Smooth(AggregateAbsolutePeaks(data.RightMinimums,data.RightMaximums,width,start,end),amplitudeRadius);
        var leftBass=Smooth(AggregateForPixels(data.LeftBass,width,start,end),bandRadius);
        var leftMid=Smooth(AggregateForPixels(data.LeftMid,width,start,end),bandRadius);
        var leftHigh=Smooth(AggregateForPixels(data.LeftHigh,width,start,end),highRadius);
        var rightBass=Smooth(AggregateForPixels(data.RightBass,width,start,end),bandRadius);
        var rightMid=Smooth(AggregateForPixels(data.RightMid,width,start,end),bandRadius);
        var rightHigh=Smooth(AggregateForPixels(data.RightHigh,width,start,end),highRadius);
        // The top uses the left channel and the bottom the right. Nesting happens before the
        // previews, so the previews scale values that are already nested.
        BuildNestedContours(left,leftBass,leftMid,leftHigh,out var topBass,out var topMid,out var topHigh);
        BuildNestedContours(right,rightBass,rightMid,rightHigh,out var bottomBass,out var bottomMid,out var bottomHigh);
        var amplitudeOperations=style.AmplitudeOperations;
        var equalizerOperations=style.EqualizerOperations;

        // The column loop runs only when at least one preview would change something.
        if(style.Preview&&((amplitudeOperations?.Count>0)||(!style.Bypassed&&equalizerOperations?.Count>0)))
        {
            for(var pixel=0;pixel<width;pixel++)
            {
                // Width is at least 64, so width-1 is never zero. The times run from the window
                // start to its end inclusive.
                var time=window.Start+window.Duration*pixel/(width-1d);
                // Volume is applied before the equalizer, so the equalizer's nesting caps act on
                // the volume-scaled values.
                if(amplitudeOperations?.Count>0)
                {
                    ApplyAmplitudePreview(time,amplitudeOperations,AudioChannelTarget.Left,
                        ref topBass[pixel],ref topMid[pixel],ref topHigh[pixel]);
                    ApplyAmplitudePreview(time,amplitudeOperations,AudioChannelTarget.Right,
                        ref bottomBass[pixel],ref bottomMid[pixel],ref bottomHigh[pixel]);
                }

                if(!style.Bypassed&&equalizerOperations?.Count>0)
                {
                    ApplyEqPreview(time,equalizerOperations,AudioChannelTarget.Left,
                        ref topBass[pixel],ref topMid[pixel],ref topHigh[pixel]);
                    ApplyEqPreview(time,equalizerOperations,AudioChannelTarget.Right,
                        ref bottomBass[pixel],ref bottomMid[pixel],ref bottomHigh[pixel]);
                }
            }
        }

        // Y coordinates are fixed here from style.Height, which is why a height change invalidates
        // the mesh. At height 300 the drawable area is 268, the centre is 162 and maxHeight is
        // about 126 pixels. This 28-pixel top offset is separate from RulerHeight.
        const double timelineHeight=28;
        var drawableHeight=style.Height-4-timelineHeight;
        var centerY=timelineHeight+drawableHeight*.5;
        var maxHeight=Math.Max(10,drawableHeight*.47);
        // 6 bands × 3 vertices per column × 6 floats gives 108 floats per column, the same product
        // as written here.
        var vertices=new float[2*width*3*3*6];
        WriteBandMesh(vertices,0,topBass,topMid,centerY,maxHeight,style.Height,true,style.Bass);
        WriteBandMesh(vertices,1,topMid,topHigh,centerY,maxHeight,style.Height,true,style.Mid);
        WriteBandMesh(vertices,2,topHigh,null,centerY,maxHeight,style.Height,true,style.High);
        WriteBandMesh(vertices,3,bottomBass,bottomMid,centerY,maxHeight,style.Height,false,style.Bass);
        WriteBandMesh(vertices,4,bottomMid,bottomHigh,centerY,maxHeight,style.Height,false,style.Mid);
        WriteBandMesh(vertices,5,bottomHigh,null,centerY,maxHeight,style.Height,false,style.High);

        return new PreparedWaveform(window,vertices);
    }

    private (double position,double viewStart) UpdateSmoothTransport(double duration,double visibleDuration)
    {
        // The clamped position passes through the presentation clock. When following, the view
        // centres on the cursor: position 70 with 30 s visible gives 55, clamped to maxStart near
        // the end. The result is never written back to ViewStartSeconds.
        var rawPosition=Math.Clamp(PositionSeconds,0,duration);
        var position=_presentationClock.Update(rawPosition,IsPlaying,duration);
        var maxStart=Math.Max(0,duration-visibleDuration);
        var viewStart=Math.Clamp(ViewStartSeconds,0,maxStart);
        var followedStart=IsPlaying&&AutoFollowActive?Math.Clamp(position-visibleDuration*.5,0,maxStart):
            viewStart;
        return (position,followedStart);
    }

    private void DrawPlayline(double positionSeconds,double viewStart,double visibleDuration)
    {
        // Maps time to clip x across the viewport; a position outside the viewport draws nothing.
        // The line runs from just below RulerHeight to the bottom edge.
        var normalized=(positionSeconds-viewStart)/Math.Max(.000001,visibleDuration);
        if(normalized<0||normalized>1)
        {
            return;
        }

        var x=(float)(-1+normalized*2);
        var top=PixelToClipY(RulerHeight);
        var bottom=PixelToClipY(ActualHeight);
        var cursor=ToRgba(CursorColor,.96f);
        float[] vertices=[
            x,top,cursor.R,cursor.G,cursor.B,cursor.A,
            x,bottom,cursor.R,cursor.G,cursor.B,cursor.A];
        _renderer.Draw(vertices,PrimitiveType.Lines,1.35f);
    }

    private static void ApplyAmplitudePreview(double time,IReadOnlyList<AmplitudeOperation> operations,
        AudioChannelTarget target,ref double bass,ref double mid,ref double high)
    {
        // A negative multiplier is raised to 0. Results are capped at 1.2, the same cap
        // WriteBandMesh applies.
        var multiplier=Math.Max(0,AmplitudeMath.GetMultiplierAt(time,operations,target));
        bass=Math.Clamp(bass*multiplier,0,1.2);
        mid=Math.Clamp(mid*multiplier,0,1.2);
        high=Math.Clamp(high*multiplier,0,1.2);
    }

    private static void ApplyEqPreview(double time,IReadOnlyList<EqualizerOperation> operations,
        AudioChannelTarget target,ref double bass,ref double mid,ref double high)
    {
        // Agrupación: Bajo 20–250 Hz, Medio 315–3150 Hz y Alto 4–20 kHz.
        var lowDb=EqualizerMath.GetStrongestGroupResponseDb(time,operations,target,20,250);
        var midDb=EqualizerMath.GetStrongestGroupResponseDb(time,operations,target,315,3150);
        var highDb=EqualizerMath.GetStrongestGroupResponseDb(time,operations,target,4000,20000);
        // The strongest response in each group, in dB, becomes a factor of 10^(dB/34): +6 dB gives
        // about 1.50 and -12 dB about 0.44.
        bass=Math.Clamp(bass*Math.Pow(10,lowDb/34.0),0,1.2);
        mid=Math.Clamp(mid*Math.Pow(10,midDb/34.0),0,1.2);
        high=Math.Clamp(high*Math.Pow(10,highDb/34.0),0,1.2);
        // Mid is then kept under 98.5% of bass and high under 97.5% of the new mid. A boosted
        // upper band therefore stays inside the band below it, except near the small floors.
        mid=Math.Min(mid,Math.Max(.010,bass*.985));
        high=Math.Min(high,Math.Max(.008,mid*.975));
    }

    private static void WriteBandMesh(float[] vertices,int band,double[] outer,double[]? inner,double centerY,
        double maxHeight,double height,bool upper,Color color)
    {
        // For each column, three vertices are written: an outer strip vertex in the stroke colour
        // at alpha .72, an inner strip vertex at a tenth of the colour at alpha .08, and an
        // outline vertex at alpha .98. The strip fills between this contour and the next one
        // inward. The high band has no inner contour, so it fills down to the centre line.
        var stripOffset=band*outer.Length*3*6;
        var lineOffset=stripOffset+outer.Length*2*6;
        var strokeColor=ToRgba(color,1f);
        var fillR=color.R/255f*.10f;
        var fillG=color.G/255f*.10f;
        var fillB=color.B/255f*.10f;
        for(var i=0;i<outer.Length;i++)
        {
            // Columns are spread evenly across -1..1; a single column is placed at -1.
            var x=outer.Length<=1?-1f:(float)(-1+2d*i/(outer.Length-1));
            var outerHeight=Math.Clamp(outer[i],0,1.2)*maxHeight;
            var innerHeight=inner is null?0:Math.Clamp(inner[i],0,1.2)*maxHeight;
            // Screen y grows downward, so the upper band subtracts from the centre. The next lines
            // convert pixels to clip space with 1 - 2y/height.
            var outerY=centerY+(upper?-outerHeight:outerHeight);
            var innerY=centerY+(upper?-innerHeight:innerHeight);
            var yOuter=(float)(1-2*outerY/height);
            var yInner=(float)(1-2*innerY/height);
            WriteVertex(vertices,ref stripOffset,x,yOuter,strokeColor.R,strokeColor.G,strokeColor.B,.72f);
            WriteVertex(vertices,ref stripOffset,x,yInner,fillR,fillG,fillB,.08f);
            WriteVertex(vertices,ref lineOffset,x,yOuter,strokeColor.R,strokeColor.G,strokeColor.B,.98f);
        }
    }

    /// <summary>
    /// The floor of 1 avoids a division by zero before layout has given the control a height.
    /// </summary>
    private float PixelToClipY(double y)=>(float)(1-2*y/Math.Max(1,ActualHeight));

    private static void BuildNestedContours(double[] total,double[] bass,double[] mid,double[] high,
        out double[] bassContour,out double[] midContour,out double[] highContour)
    {
        // Each contour is a fraction of the envelope set by that band's share of the energy: bass
        // 74 to 98%, mid 48 to 70%, high 22 to 42%. Because these ranges do not overlap, bass ≥
        // mid ≥ high. With envelope 0.8 and a bass share of 0.5, the bass contour is (.74 + .12) ×
        // 0.8 = .688. The 1e-9 term keeps silence from dividing by zero, so silent columns fall to
        // the range floors.
        bassContour=new double[total.Length];
        midContour=new double[total.Length];
        highContour=new double[total.Length];
        for(var i=0;i<total.Length;i++)
        {
            var envelope=Math.Clamp(total[i],0,1);
            var energy=bass[i]+mid[i]+high[i]+1e-9;
            bassContour[i]=envelope*Math.Clamp(.74+bass[i]/energy*.24,.74,.98);
            midContour[i]=envelope*Math.Clamp(.48+mid[i]/energy*.22,.48,.70);
            highContour[i]=envelope*Math.Clamp(.22+high[i]/energy*.20,.22,.42);
        }
    }

    private static double[] AggregateForPixels(float[] source,int width,int startIndex,int endIndex)
    {
        // Each column reads the bucket [floor(span·p/w), ceil(span·(p+1)/w)). With 10 points over
        // 4 columns, column 0 reads points 0 to 2 and column 1 reads points 2 to 4, so
        // neighbouring columns can share a point. Every bucket holds at least one point. The
        // maximum starts at 0, so negative values read as 0.
        var output=new double[width];
        var span=endIndex-startIndex;
        for(var pixel=0;pixel<width;pixel++)
        {
            var start=startIndex+(int)Math.Floor(span*(pixel/(double)width));
            var end=startIndex+(int)Math.Ceiling(span*((pixel+1)/(double)width));
            start=Math.Clamp(start,startIndex,endIndex-1);
            end=Math.Clamp(end,start+1,endIndex);
            var value=0d;
            for(var i=start;i<end;i++)
            {
                value=Math.Max(value,source[i]);
            }

            output[pixel]=value;
        }

        return output;
    }

    private static double[] AggregateAbsolutePeaks(float[] minimums,float[] maximums,
        int width,int startIndex,int endIndex)
    {
        // Uses the same bucketing as AggregateForPixels, takes the larger absolute value of each
        // minimum and maximum, and clamps the peak to [0, 1].
        var output=new double[width];
        var span=endIndex-startIndex;
        for(var pixel=0;pixel<width;pixel++)
        {
            var start=startIndex+(int)Math.Floor(span*(pixel/(double)width));
            var end=startIndex+(int)Math.Ceiling(span*((pixel+1)/(double)width));
            start=Math.Clamp(start,startIndex,endIndex-1);
            end=Math.Clamp(end,start+1,endIndex);
            var value=0d;
            for(var i=start;i<end;i++)
            {
                value=Math.Max(value,Math.Max(Math.Abs(minimums[i]),Math.Abs(maximums[i])));
            }

            output[pixel]=Math.Clamp(value,0,1);
        }

        return output;
    }

    // Smoothness does not live in the shader; it lives in the aggregation before the
    // geometry is uploaded. Close zoom => no or fine smoothing; wide view => stronger
    // smoothing. That softens the line without losing precision where detail is plentiful.
    private static int GetAdaptiveSmoothingRadius(double sourcePointsPerPixel,int overviewRadius)
    {
        // Radius by source points per column: up to 6 gives 0, up to 14 gives 1, up to 36 gives 2
        // and up to 90 gives 3. Each step is capped by overviewRadius.
        if(sourcePointsPerPixel<=6)
        {
            return 0;
        }

        if(sourcePointsPerPixel<=14)
        {
            return 1;
        }

        if(sourcePointsPerPixel<=36)
        {
            return Math.Min(2,overviewRadius);
        }

        if(sourcePointsPerPixel<=90)
        {
            return Math.Min(3,overviewRadius);
        }

        return overviewRadius;
    }

    private static double[] Smooth(double[] source,int radius)
    {
        // When there is nothing to smooth, the input array itself is returned rather than a copy.
        if(radius<=0||source.Length<3)
        {
            return source;
        }

        // A centred average over 2*radius+1 values using prefix sums, so each output costs the
        // same whatever the radius. The window shrinks at the ends: with radius 1, index 0
        // averages two values.
        var output=new double[source.Length];
        var prefix=new double[source.Length+1];
        for(var i=0;i<source.Length;i++)
        {
            prefix[i+1]=prefix[i]+source[i];
        }

        for(var i=0;i<source.Length;i++)
        {
            var left=Math.Max(0,i-radius);
            var right=Math.Min(source.Length-1,i+radius);
            output[i]=(prefix[right+1]-prefix[left])/(right-left+1);
        }

        return output;
    }

    /// <summary>
    /// Six floats per vertex (x, y, r, g, b, a). The shared index advances, so the caller's next
    /// write continues where this one stopped.
    /// </summary>
    private static void WriteVertex(float[] target,ref int index,float x,float y,float r,float g,float b,float a)
    {
        target[index++]=x;
        target[index++]=y;
        target[index++]=r;
        target[index++]=g;
        target[index++]=b;
        target[index++]=a;
    }

    /// <summary>
    /// Converts byte channels to 0..1 floats and uses the given alpha.
    /// </summary>
    private static (float R,float G,float B,float A) ToRgba(Color color,float alpha)=>
        (color.R/255f,color.G/255f,color.B/255f,alpha);

    /// <summary>
    /// Keeps the window alongside its vertices, so the frame can check it against Data and place it
    /// on screen.
    /// </summary>
    private sealed record PreparedWaveform(WaveformWindow Window,float[] Vertices);

    /// <summary>
    /// Width is the mesh's column count. ScreenWidth and VisibleDuration are used only by
    /// CoversViewport's comparison.
    /// </summary>
    private readonly record struct WaveformWindow(WaveformData Data,int ScreenWidth,int Width,
        double Start,double Duration,double VisibleDuration,WaveformStyle Style);

    /// <summary>
    /// Record-struct equality compares every member, and the operation lists are compared with
    /// their own Equals.
    /// </summary>
    private readonly record struct WaveformStyle(double Height,Color Bass,Color Mid,Color High,
        bool Preview,bool Bypassed,IReadOnlyList<AmplitudeOperation>? AmplitudeOperations,
        IReadOnlyList<EqualizerOperation>? EqualizerOperations);

    /// <summary>
    /// Colours are registered without AffectsRender. The continuous render loop reads them every
    /// frame, and a changed colour changes the style, which forces a mesh rebuild.
    /// </summary>
    private static DependencyProperty RegisterColor(string name,Color defaultValue)=>
        DependencyProperty.Register(name,typeof(Color),typeof(GpuWaveformControl),
            new FrameworkPropertyMetadata(defaultValue));
}
