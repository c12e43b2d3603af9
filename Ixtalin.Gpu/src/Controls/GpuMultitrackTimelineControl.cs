/*
 * Draws a multitrack timeline with OpenGL inside a WPF control: track rows, a time grid, clips
 * with stereo waveform envelopes and fade lines, and a playhead. Each frame the Render handler
 * clears the surface, draws the watermark, and then, if there is a scene, draws the layers in a
 * fixed order so that later layers blend over earlier ones. Every shape is built as an interleaved
 * float array of x, y, R, G, B, A per vertex in normalized device coordinates and passed to one
 * shared vertex-buffer renderer. Time maps to x through the scene's view window and pixel rows map
 * to y through the control height, with a fixed ruler strip kept at the top.
 */
using Ixtalin.Core.Audio;
using Ixtalin.Multitrack.Rendering;
using Ixtalin.Waveform.Models;
using Ixtalin.Gpu.Rendering;
using OpenTK.Wpf;
using System.Windows;
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTK.Graphics.OpenGL4;

namespace Ixtalin.Gpu.Controls;

public sealed class GpuMultitrackTimelineControl : GLWpfControl
{
    /// <summary>
    /// Every property is registered with AffectsRender, and the control also renders continuously,
    /// so any change is seen on the next frame.
    /// </summary>
    public static readonly DependencyProperty SceneProperty = DependencyProperty.Register(nameof(Scene), typeof(MultitrackRenderScene), typeof(GpuMultitrackTimelineControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PlayheadSecondsProperty = DependencyProperty.Register(nameof(PlayheadSeconds), typeof(double), typeof(GpuMultitrackTimelineControl), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BackgroundColorProperty = RegisterColor(nameof(BackgroundColor), System.Windows.Media.Color.FromRgb(7, 11, 17));
    public static readonly DependencyProperty WaveColorProperty = RegisterColor(nameof(WaveColor), System.Windows.Media.Color.FromRgb(126, 151, 177));
    public static readonly DependencyProperty SelectedWaveColorProperty = RegisterColor(nameof(SelectedWaveColor), System.Windows.Media.Color.FromRgb(91, 216, 255));
    public static readonly DependencyProperty GridColorProperty = RegisterColor(nameof(GridColor), System.Windows.Media.Color.FromRgb(40, 51, 65));
    public static readonly DependencyProperty CursorColorProperty = RegisterColor(nameof(CursorColor), System.Windows.Media.Color.FromRgb(235, 242, 252));
    public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(nameof(Watermark), typeof(BitmapSource), typeof(GpuMultitrackTimelineControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Height in pixels of the strip at the top that track rows never cover. The first row starts
    /// just below it, and background rows are clipped so they do not draw into it.
    /// </summary>
    private const double RulerHeight = 28;
    /// <summary>
    /// One renderer instance is shared by every draw call, so each call hands it a complete vertex
    /// array for that shape only.
    /// </summary>
    private readonly GlColorVboRenderer _renderer = new();
    private readonly GlWatermark _watermark = new();

    public BitmapSource? Watermark
    {
        get => (BitmapSource?)GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    /// <summary>
    /// Sets up a GL 3.3 context that redraws every frame. Because the control takes no focus and
    /// ignores hit testing, input reaches other elements instead of this view.
    /// </summary>
    public GpuMultitrackTimelineControl()
    {
        Focusable = false;
        IsHitTestVisible = false;
        Render += OnRenderFrame;
        Start(new GLWpfControlSettings { MajorVersion = 3, MinorVersion = 3, RenderContinuously = true });
    }

    public MultitrackRenderScene? Scene { get => (MultitrackRenderScene?)GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
    public double PlayheadSeconds { get => (double)GetValue(PlayheadSecondsProperty); set => SetValue(PlayheadSecondsProperty, value); }
    public System.Windows.Media.Color BackgroundColor { get => (System.Windows.Media.Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public System.Windows.Media.Color WaveColor { get => (System.Windows.Media.Color)GetValue(WaveColorProperty); set => SetValue(WaveColorProperty, value); }
    public System.Windows.Media.Color SelectedWaveColor { get => (System.Windows.Media.Color)GetValue(SelectedWaveColorProperty); set => SetValue(SelectedWaveColorProperty, value); }
    public System.Windows.Media.Color GridColor { get => (System.Windows.Media.Color)GetValue(GridColorProperty); set => SetValue(GridColorProperty, value); }
    public System.Windows.Media.Color CursorColor { get => (System.Windows.Media.Color)GetValue(CursorColorProperty); set => SetValue(CursorColorProperty, value); }

    private void OnRenderFrame(TimeSpan elapsed)
    {
        var bg = ToRgba(BackgroundColor, 1f);
        GL.ClearColor(bg.R, bg.G, bg.B, bg.A);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        GL.Disable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        // The watermark is drawn before the scene check, so it still shows when there is no scene
        // or the control is too small.
        _watermark.Draw(Watermark, ActualWidth, ActualHeight, RulerHeight);

        var scene = Scene;
        // Nothing beyond the watermark is drawn without tracks, or when the control is under 20
        // pixels wide or has less than 20 pixels below the ruler.
        if (scene is null || scene.Tracks.Count == 0 || ActualWidth < 20 || ActualHeight < RulerHeight + 20) return;
        // The order matters: row fills first, then grid lines over them, then clips, then the
        // playhead on top of everything.
        DrawTrackBackgrounds(scene);
        DrawTimeGrid(scene);
        DrawClips(scene);
        DrawPlayhead(scene);
    }

    private void DrawTrackBackgrounds(MultitrackRenderScene scene)
    {
        // Rows are at least 24 pixels high and the scroll offset is never negative. DrawClips
        // repeats the same two rules so that clips stay aligned with their rows.
        var rowHeight = Math.Max(24, scene.TrackHeightPixels);
        var offset = Math.Max(0, scene.VerticalScrollOffsetPixels);
        var gridColor = ToRgba(GridColor, .55f);

        for (var i = 0; i < scene.Tracks.Count; i++)
        {
            var topPixel = RulerHeight + i * rowHeight - offset;
            var bottomPixel = topPixel + rowHeight;
            // Each row is clipped to the band between the ruler and the bottom edge. For example,
            // with a row height of 60 and an offset of 50, row 0 spans pixels -22 to 38, is drawn
            // from 28 to 38, and gets its separator at 38.
            var top = Math.Max(RulerHeight, topPixel);
            var bottom = Math.Min(ActualHeight, bottomPixel);
            if (bottom <= top) continue;

            var track = scene.Tracks[i];
            var trackColor = TrackColor(track.ColorArgb);
            var y0 = PixelYToNdc(top);
            var y1 = PixelYToNdc(bottom);
            // Muted tracks get a much fainter fill and separator line (alpha .055 and .18 instead
            // of .135 and .48).
            _renderer.Draw(RectangleFill(-1, y0, 1, y1, ToRgba(trackColor, track.Muted ? .055f : .135f)), PrimitiveType.TriangleStrip);
            _renderer.Draw(Line(-1, y1, 1, y1, ToRgba(trackColor, track.Muted ? .18f : .48f)), PrimitiveType.Lines);
        }

        var rulerY = PixelYToNdc(RulerHeight);
        _renderer.Draw(Line(-1, rulerY, 1, rulerY, gridColor), PrimitiveType.Lines);
    }

    private void DrawTimeGrid(MultitrackRenderScene scene)
    {
        var step = ChooseTimeStep(scene.VisibleDurationSeconds);
        // The first line falls on the first multiple of the step at or after the view start. A
        // start of 3.2 s with a step of 5 starts the grid at 5 s.
        var first = Math.Ceiling(scene.ViewStartSeconds / step) * step;
        var last = scene.ViewStartSeconds + scene.VisibleDurationSeconds;
        var color = ToRgba(GridColor, .35f);
        // The small tolerance keeps a line that lies exactly on the view end, which repeated float
        // addition could otherwise push just past it.
        for (var t = first; t <= last + .0001; t += step)
        {
            var x = TimeToNdc(t, scene);
            _renderer.Draw(Line(x, -1, x, 1, color), PrimitiveType.Lines);
        }
    }

    private void DrawClips(MultitrackRenderScene scene)
    {
        var rowHeight = Math.Max(24, scene.TrackHeightPixels);
        var offset = Math.Max(0, scene.VerticalScrollOffsetPixels);
        var viewEnd = scene.ViewStartSeconds + scene.VisibleDurationSeconds;

        for (var i = 0; i < scene.Tracks.Count; i++)
        {
            var track = scene.Tracks[i];
            var top = RulerHeight + i * rowHeight - offset;
            var bottom = top + rowHeight;
            // Rows wholly under the ruler or below the bottom edge are skipped. Rows that are only
            // partly visible are not clipped here.
            if (bottom <= RulerHeight || top >= ActualHeight) continue;

            var clipTop = top + 5;
            var clipBottom = bottom - 5;
            var centerY = (clipTop + clipBottom) * .5;
            // The clip box is inset 5 pixels from the row, and the waveform uses 42% of the box
            // height on each side of the centre, with a minimum of 4 pixels. A row of 100 gives a
            // box of 90 and a half height of 37.8.
            var halfHeight = Math.Max(4, (clipBottom - clipTop) * .42);

            foreach (var clip in track.Clips)
            {
                // Skips clips that end before the view or start after it. A clip that only touches
                // a view edge is still drawn.
                if (clip.StartSeconds + clip.DurationSeconds < scene.ViewStartSeconds || clip.StartSeconds > viewEnd) continue;
                DrawClip(scene, clip, clipTop, clipBottom, centerY, halfHeight, track.Muted, track.ColorArgb, track);
            }
        }
    }

    private void DrawClip(MultitrackRenderScene scene, MultitrackRenderClip clip, double topPx, double bottomPx, double centerPx, double halfHeightPx, bool trackMuted, uint trackColor, MultitrackRenderTrack track)
    {
        var x0 = TimeToNdc(clip.StartSeconds, scene);
        var x1 = TimeToNdc(clip.StartSeconds + clip.DurationSeconds, scene);
        var y0 = PixelYToNdc(topPx);
        var y1 = PixelYToNdc(bottomPx);
        var baseColor = TrackColor(trackColor);
        // Muting scales all clip alphas to 35%. Selection changes the border to white and makes
        // the fill and border more opaque.
        var muteAmount = trackMuted ? .35f : 1f;
        var border = ToRgba(clip.Selected ? System.Windows.Media.Colors.White : baseColor, (clip.Selected ? .95f : .70f) * muteAmount);
        var fill = ToRgba(baseColor, (clip.Selected ? .27f : .18f) * muteAmount);

        _renderer.Draw(RectangleFill(x0, y0, x1, y1, fill), PrimitiveType.TriangleStrip);
        _renderer.Draw(RectangleOutline(x0, y0, x1, y1, border), PrimitiveType.LineStrip, clip.Selected ? 1.5f : 1f);

        var waveform = clip.Waveform;
        // At least two waveform points are needed because sample indexes scale by Count - 1. Clips
        // with near-zero duration keep their box but get no waveform.
        if (waveform is null || waveform.Count < 2 || clip.DurationSeconds <= .0001) return;

        var visibleStart = Math.Max(clip.StartSeconds, scene.ViewStartSeconds);
        var visibleEnd = Math.Min(clip.StartSeconds + clip.DurationSeconds, scene.ViewStartSeconds + scene.VisibleDurationSeconds);
        if (visibleEnd <= visibleStart) return;

        // Sets about one segment per visible pixel, clamped to 16..1400. For example, 5 s of clip
        // in a 20 s view at 800 pixels wide gives 200 segments.
        var segments = Math.Clamp((int)Math.Ceiling(Math.Max(2, (visibleEnd - visibleStart) / scene.VisibleDurationSeconds * ActualWidth)), 16, 1400);
        // Each fill segment holds two vertices of 6 floats, and each line segment holds one
        // vertex.
        var fill0 = new float[segments * 2 * 6];
        var fill1 = new float[segments * 2 * 6];
        var line0 = new float[segments * 6];
        var line1 = new float[segments * 6];
        var line = ToRgba(baseColor, (clip.Selected ? .98f : .72f) * muteAmount);
        var edge = ToRgba(baseColor, .03f * muteAmount);
        var fillColor = ToRgba(baseColor, (clip.Selected ? .48f : .34f) * muteAmount);
        var waveformDuration = waveform.Duration.TotalSeconds;

        for (var i = 0; i < segments; i++)
        {
            var ratio = segments <= 1 ? 0 : i / (double)(segments - 1);
            var timelineTime = visibleStart + (visibleEnd - visibleStart) * ratio;
            var clipTime = timelineTime - clip.StartSeconds;
            var sourceTime = clip.SourceOffsetSeconds + clipTime / Math.Max(.001, clip.StretchRatio);
            // Maps timeline time to source time by subtracting the clip start, dividing by the
            // stretch ratio and adding the source offset. That result then becomes a waveform
            // index: 3 s into a 12 s waveform of 1201 points is index 300.
            var sample = Math.Clamp((int)Math.Round(sourceTime / Math.Max(.001, waveformDuration) * (waveform.Count - 1)), 0, waveform.Count - 1);
            var leftMagnitude = Math.Clamp((double)Math.Max(Math.Abs(waveform.LeftMinimums[sample]), Math.Abs(waveform.LeftMaximums[sample])), 0, 1);
            var rightMagnitude = Math.Clamp((double)Math.Max(Math.Abs(waveform.RightMinimums[sample]), Math.Abs(waveform.RightMaximums[sample])), 0, 1);
            // Track gain, clip gain and the volume automation value are added in dB and then
            // turned into a linear factor. A total of -6 dB gives about 0.5.
            var automatedGain = Math.Pow(10, (track.GainDb + clip.GainDb + AutomationCurve.Evaluate(track.VolumeAutomation, timelineTime)) / 20.0);
            var automatedPan = Math.Clamp(track.Pan + AutomationCurve.Evaluate(track.PanAutomation, timelineTime), -1, 1);
            var fadeMultiplier = 1.0;
            // Fades scale linearly. With a 2 s fade in, a point 0.5 s into the clip gets 0.25, and
            // a point that lies inside both fades gets the product of the two.
            if (clip.FadeInSeconds > 0) fadeMultiplier *= Math.Clamp(clipTime / clip.FadeInSeconds, 0, 1);
            if (clip.FadeOutSeconds > 0) fadeMultiplier *= Math.Clamp((clip.DurationSeconds - clipTime) / clip.FadeOutSeconds, 0, 1);
            // Pan attenuates only the opposite side. A pan of -1 leaves left at full level and
            // sets right to 0, and a pan of 0 leaves both unchanged.
            leftMagnitude = Math.Clamp(leftMagnitude * automatedGain * Math.Min(1, 1 - automatedPan) * fadeMultiplier, 0, 1);
            rightMagnitude = Math.Clamp(rightMagnitude * automatedGain * Math.Min(1, 1 + automatedPan) * fadeMultiplier, 0, 1);

            var x = TimeToNdc(timelineTime, scene);
            var centerNdc = PixelYToNdc(centerPx);
            // The left channel grows upward from the centre line and the right channel grows
            // downward, because smaller pixel y gives a larger NDC y.
            var leftNdc = PixelYToNdc(centerPx - leftMagnitude * halfHeightPx);
            var rightNdc = PixelYToNdc(centerPx + rightMagnitude * halfHeightPx);

            // Each segment writes a centre vertex in a near-transparent colour and then a peak
            // vertex. As a triangle strip, these pairs fill the band between the centre and the
            // envelope with a vertical fade.
            PutVertex(fill0, i * 12, x, centerNdc, edge);
            PutVertex(fill0, i * 12 + 6, x, leftNdc, fillColor);
            PutVertex(fill1, i * 12, x, centerNdc, edge);
            PutVertex(fill1, i * 12 + 6, x, rightNdc, fillColor);
            PutVertex(line0, i * 6, x, leftNdc, line);
            PutVertex(line1, i * 6, x, rightNdc, line);
        }

        _renderer.Draw(fill0, PrimitiveType.TriangleStrip);
        _renderer.Draw(fill1, PrimitiveType.TriangleStrip);
        _renderer.Draw(line0, PrimitiveType.LineStrip, clip.Selected ? 1.35f : 1f);
        _renderer.Draw(line1, PrimitiveType.LineStrip, clip.Selected ? 1.35f : 1f);
        DrawFades(scene, clip, topPx, bottomPx, border);
    }

    /// <summary>
    /// Draws a diagonal across the clip box in the border colour: rising over the fade in and
    /// falling over the fade out. Each fade is clamped to the clip's own span.
    /// </summary>
    private void DrawFades(MultitrackRenderScene scene, MultitrackRenderClip clip, double topPx, double bottomPx, (float R, float G, float B, float A) color)
    {
        if (clip.FadeInSeconds > .001)
        {
            var x0 = TimeToNdc(clip.StartSeconds, scene);
            var x1 = TimeToNdc(Math.Min(clip.StartSeconds + clip.FadeInSeconds, clip.StartSeconds + clip.DurationSeconds), scene);
            _renderer.Draw(Line(x0, PixelYToNdc(bottomPx), x1, PixelYToNdc(topPx), color), PrimitiveType.Lines);
        }
        if (clip.FadeOutSeconds > .001)
        {
            var end = clip.StartSeconds + clip.DurationSeconds;
            var x0 = TimeToNdc(Math.Max(clip.StartSeconds, end - clip.FadeOutSeconds), scene);
            var x1 = TimeToNdc(end, scene);
            _renderer.Draw(Line(x0, PixelYToNdc(topPx), x1, PixelYToNdc(bottomPx), color), PrimitiveType.Lines);
        }
    }

    private void DrawPlayhead(MultitrackRenderScene scene)
    {
        var position = PlayheadSeconds;
        // The playhead is hidden outside the view window. Both ends of the window count as inside.
        if (position < scene.ViewStartSeconds || position > scene.ViewStartSeconds + scene.VisibleDurationSeconds) return;
        var x = TimeToNdc(position, scene);
        var color = ToRgba(CursorColor, .95f);
        _renderer.Draw(Line(x, -1, x, 1, color), PrimitiveType.Lines, 1.3f);
    }

    /// <summary>
    /// Maps the view window to -1..1, so in a view from 10 s to 30 s, 15 s maps to -0.5. The .001
    /// floor avoids division by zero.
    /// </summary>
    private float TimeToNdc(double seconds, MultitrackRenderScene scene) => (float)((seconds - scene.ViewStartSeconds) / Math.Max(.001, scene.VisibleDurationSeconds) * 2 - 1);
    /// <summary>
    /// Takes red, green and blue from bits 16-23, 8-15 and 0-7 and drops the top byte, so track
    /// colours are always opaque before ToRgba applies alpha.
    /// </summary>
    private static System.Windows.Media.Color TrackColor(uint argb) => System.Windows.Media.Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    /// <summary>
    /// Pixel 0 at the top maps to +1 and the bottom edge maps to -1. At a height of 200, pixel 28
    /// maps to 0.72.
    /// </summary>
    private float PixelYToNdc(double y) => (float)(1 - 2 * y / Math.Max(1, ActualHeight));

    private static double ChooseTimeStep(double visibleSeconds)
    {
        // Picks the smallest step that gives at most about eight lines. A 20 s view targets 2.5
        // and picks 5. Views over 4800 s fall back to 600.
        var target = visibleSeconds / 8;
        double[] steps = [.1, .25, .5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600];
        return steps.FirstOrDefault(step => step >= target, steps[^1]);
    }

    private static float[] Line(float x0, float y0, float x1, float y1, (float R, float G, float B, float A) c)
        => [x0, y0, c.R, c.G, c.B, c.A, x1, y1, c.R, c.G, c.B, c.A];

    /// <summary>
    /// The vertex order is bottom-left, top-left, bottom-right, top-right, so two triangles in a
    /// strip cover the rectangle.
    /// </summary>
    private static float[] RectangleFill(float x0, float y0, float x1, float y1, (float R, float G, float B, float A) c)
        => [x0, y0, c.R, c.G, c.B, c.A, x0, y1, c.R, c.G, c.B, c.A, x1, y0, c.R, c.G, c.B, c.A, x1, y1, c.R, c.G, c.B, c.A];

    /// <summary>
    /// The first corner is repeated at the end so that a line strip closes the outline.
    /// </summary>
    private static float[] RectangleOutline(float x0, float y0, float x1, float y1, (float R, float G, float B, float A) c)
        => [x0, y0, c.R, c.G, c.B, c.A, x1, y0, c.R, c.G, c.B, c.A, x1, y1, c.R, c.G, c.B, c.A, x0, y1, c.R, c.G, c.B, c.A, x0, y0, c.R, c.G, c.B, c.A];

    private static void PutVertex(float[] target, int offset, float x, float y, (float R, float G, float B, float A) c)
    { target[offset] = x; target[offset + 1] = y; target[offset + 2] = c.R; target[offset + 3] = c.G; target[offset + 4] = c.B; target[offset + 5] = c.A; }

    private static DependencyProperty RegisterColor(string name, System.Windows.Media.Color defaultValue) => DependencyProperty.Register(name, typeof(System.Windows.Media.Color), typeof(GpuMultitrackTimelineControl), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The requested alpha is multiplied by the colour's own alpha and clamped to 0..1. A colour
    /// with alpha 128 drawn at .5 ends near .25.
    /// </summary>
    private static (float R, float G, float B, float A) ToRgba(System.Windows.Media.Color color, float alpha) => (color.R / 255f, color.G / 255f, color.B / 255f, Math.Clamp(alpha * color.A / 255f, 0, 1));
}
