/*
 * Stand-in for OpenTK's GLWpfControl (package not served here). It creates no OpenGL context: after
 * Start it raises Render once per WPF frame on the UI thread, with the time since the previous
 * frame, so the controls that derive from it run their frame code; their GL calls do nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace OpenTK.Wpf;

public class GLWpfControl : FrameworkElement
{
    private GLWpfControlSettings? _settings;
    private TimeSpan? _lastRenderingTime;

    public event Action<TimeSpan>? Render;

    public void Start(GLWpfControlSettings settings)
    {
        _settings = settings;
        if (!settings.RenderContinuously) return;
        Loaded += (_, _) => CompositionTarget.Rendering += OnCompositionTargetRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnCompositionTargetRendering;
    }

    /// <summary>
    /// Without continuous rendering a frame is drawn whenever WPF renders the element. A transparent
    /// fill stands where the real control shows its image, so the element takes the mouse as that does.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_settings is { RenderContinuously: false }) RaiseRender(TimeSpan.Zero);
    }

    /// <summary>
    /// WPF may raise Rendering more than once for one frame; the frame's RenderingTime tells them
    /// apart, so Render runs once per frame.
    /// </summary>
    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        var renderingTime = ((RenderingEventArgs)e).RenderingTime;
        if (renderingTime == _lastRenderingTime) return;
        var elapsed = _lastRenderingTime is { } last ? renderingTime - last : TimeSpan.Zero;
        _lastRenderingTime = renderingTime;
        RaiseRender(elapsed);
    }

    private void RaiseRender(TimeSpan elapsed) => Render?.Invoke(elapsed);
}

public sealed class GLWpfControlSettings
{
    public int MajorVersion { get; set; } = 3;
    public int MinorVersion { get; set; } = 3;
    public bool RenderContinuously { get; set; } = true;
}
