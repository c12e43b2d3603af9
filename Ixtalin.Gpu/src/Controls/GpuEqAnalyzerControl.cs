/*
 * Draws the live spectrum of the analysis feed with OpenGL in the EQ lane, under the band sliders
 * and the frequency captions. Each frame clears the surface and draws a faint grid; when the
 * feed's SpectrumVersion differs from the last one seen, the control takes the feed's
 * LatestSpectrum, which stays null until the first analysis. The kept spectrum is drawn as an area
 * filled from the bottom edge up to each band's level, coloured from bass through mid to high
 * across the width, with an outline on top. Frequency maps to x on the same 20 Hz to 20 kHz log
 * axis as FrequencyScaleOverlay, and level maps to y from -90 dB at the bottom to 0 dB at the top.
 * The control draws no text and takes no mouse input.
 */
using System.Windows;
using System.Windows.Media;
using Ixtalin.Analysis.Spectrum;
using Ixtalin.Gpu.Feeds;
using Ixtalin.Gpu.Rendering;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;

namespace Ixtalin.Gpu.Controls;

public sealed class GpuEqAnalyzerControl : GLWpfControl
{
    public static readonly DependencyProperty BassColorProperty = RegisterColor(nameof(BassColor), Color.FromRgb(255, 107, 74));
    public static readonly DependencyProperty MidColorProperty = RegisterColor(nameof(MidColor), Color.FromRgb(165, 100, 255));
    public static readonly DependencyProperty HighColorProperty = RegisterColor(nameof(HighColor), Color.FromRgb(91, 216, 255));
    public static readonly DependencyProperty GridColorProperty = RegisterColor(nameof(GridColor), Color.FromRgb(45, 55, 70));
    public static readonly DependencyProperty BackgroundColorProperty = RegisterColor(nameof(BackgroundColor), Color.FromRgb(7, 11, 17));

    private const double MinimumFrequency = 20;
    private const double MaximumFrequency = 20_000;
    private const double MinimumDb = -90;
    /// <summary>
    /// Vertical lines sit under FrequencyScaleOverlay's captions; horizontal lines every 20 dB.
    /// </summary>
    private static readonly double[] GridFrequencies = [50, 100, 200, 500, 1_000, 2_000, 5_000, 10_000];
    private static readonly double[] GridDb = [-20, -40, -60, -80];

    private readonly GlColorVboRenderer _renderer = new();
    /// <summary>
    /// The feed and version the kept spectrum was read from; -1 means nothing has been read.
    /// </summary>
    private IGpuAnalysisFeed? _readFeed;
    private long _readVersion = -1;
    private FrequencySpectrum? _spectrum;

    /// <summary>
    /// Renders continuously on a GL 3.3 context. The control takes no focus and ignores hit
    /// testing, so the EQ sliders above it keep the mouse.
    /// </summary>
    public GpuEqAnalyzerControl()
    {
        Focusable = false;
        IsHitTestVisible = false;
        Render += OnRenderFrame;
        Start(new GLWpfControlSettings { MajorVersion = 3, MinorVersion = 3, RenderContinuously = true });
    }

    public IGpuAnalysisFeed? AnalysisFeed { get; set; }

    public Color BassColor { get => (Color)GetValue(BassColorProperty); set => SetValue(BassColorProperty, value); }
    public Color MidColor { get => (Color)GetValue(MidColorProperty); set => SetValue(MidColorProperty, value); }
    public Color HighColor { get => (Color)GetValue(HighColorProperty); set => SetValue(HighColorProperty, value); }
    public Color GridColor { get => (Color)GetValue(GridColorProperty); set => SetValue(GridColorProperty, value); }
    public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }

    private void OnRenderFrame(TimeSpan _)
    {
        var background = ToRgba(BackgroundColor, 1f);
        GL.ClearColor(background.R, background.G, background.B, background.A);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        GL.Disable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

        ReadSpectrum();
        DrawGrid();
        // Fewer than two bands cannot form an area, so only the grid shows.
        if (_spectrum is { Count: >= 2 } spectrum) DrawSpectrum(spectrum);
    }

    /// <summary>
    /// The version is read before the spectrum: a spectrum published between the two reads is
    /// taken now and read once more on the next frame, so none is missed.
    /// </summary>
    private void ReadSpectrum()
    {
        var feed = AnalysisFeed;
        if (feed is null)
        {
            _readFeed = null;
            _spectrum = null;
            return;
        }

        var version = feed.SpectrumVersion;
        if (ReferenceEquals(feed, _readFeed) && version == _readVersion) return;
        _spectrum = feed.LatestSpectrum;
        _readFeed = feed;
        _readVersion = version;
    }

    private void DrawGrid()
    {
        var color = ToRgba(GridColor, .35f);
        var vertices = new float[(GridFrequencies.Length + GridDb.Length) * 12];
        var offset = 0;
        foreach (var frequency in GridFrequencies)
        {
            var x = FrequencyToNdc(frequency);
            PutVertex(vertices, offset, x, -1f, color);
            PutVertex(vertices, offset + 6, x, 1f, color);
            offset += 12;
        }

        foreach (var db in GridDb)
        {
            var y = DbToNdc(db);
            PutVertex(vertices, offset, -1f, y, color);
            PutVertex(vertices, offset + 6, 1f, y, color);
            offset += 12;
        }

        _renderer.Draw(vertices, PrimitiveType.Lines);
    }

    private void DrawSpectrum(FrequencySpectrum spectrum)
    {
        var bass = BassColor;
        var mid = MidColor;
        var high = HighColor;
        var outlineColor = ToRgba(high, .9f);
        // Each band writes a bottom and a level vertex for the filled strip and one outline vertex.
        var fill = new float[spectrum.Count * 12];
        var outline = new float[spectrum.Count * 6];
        for (var i = 0; i < spectrum.Count; i++)
        {
            var x = FrequencyToNdc(spectrum.FrequenciesHz[i]);
            var y = DbToNdc(spectrum.MagnitudesDb[i]);
            var color = ToRgba(SpectrumColor((x + 1) / 2, bass, mid, high), .42f);
            PutVertex(fill, i * 12, x, -1f, color);
            PutVertex(fill, i * 12 + 6, x, y, color);
            PutVertex(outline, i * 6, x, y, outlineColor);
        }

        _renderer.Draw(fill, PrimitiveType.TriangleStrip);
        _renderer.Draw(outline, PrimitiveType.LineStrip, 1.1f);
    }

    /// <summary>
    /// Bass colour up to 36 % of the width, blending into mid at 60 % and into high at the right
    /// edge, the stops of the App's FrequencyAnalyzerControl.
    /// </summary>
    private static Color SpectrumColor(double position, Color bass, Color mid, Color high) =>
        position <= .36 ? bass
        : position <= .60 ? Interpolate(bass, mid, (position - .36) / .24)
        : Interpolate(mid, high, (position - .60) / .40);

    private static Color Interpolate(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// 20 Hz maps to -1 and 20 kHz to +1 on a log scale, so 632 Hz lands at 0; frequencies outside
    /// pin to the edges.
    /// </summary>
    private static float FrequencyToNdc(double frequency) =>
        (float)(Math.Log(Math.Clamp(frequency, MinimumFrequency, MaximumFrequency) / MinimumFrequency) / Math.Log(MaximumFrequency / MinimumFrequency) * 2 - 1);

    /// <summary>
    /// 0 dB maps to the top edge and -90 dB to the bottom, so -45 dB lands at 0; levels outside pin
    /// to the edges.
    /// </summary>
    private static float DbToNdc(double db) => (float)(1 - Math.Clamp(db, MinimumDb, 0) / MinimumDb * 2);

    private static void PutVertex(float[] target, int offset, float x, float y, (float R, float G, float B, float A) c)
    { target[offset] = x; target[offset + 1] = y; target[offset + 2] = c.R; target[offset + 3] = c.G; target[offset + 4] = c.B; target[offset + 5] = c.A; }

    /// <summary>
    /// The colour's own alpha is replaced by the caller's.
    /// </summary>
    private static (float R, float G, float B, float A) ToRgba(Color color, float alpha) => (color.R / 255f, color.G / 255f, color.B / 255f, alpha);

    /// <summary>
    /// No change callback: the continuous render loop reads the colours every frame.
    /// </summary>
    private static DependencyProperty RegisterColor(string name, Color defaultValue) =>
        DependencyProperty.Register(name, typeof(Color), typeof(GpuEqAnalyzerControl), new FrameworkPropertyMetadata(defaultValue));
}
