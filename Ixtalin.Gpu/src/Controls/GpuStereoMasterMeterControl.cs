/*
 * Draws a stereo level meter every frame on an OpenGL 3.3 context that renders continuously. Each
 * frame reads left and right peak dBFS from an optional feed and clamps them into the -60 to +12
 * dB range. It then advances the falling bars and held peak markers using the frame time, rebuilds
 * vertex lists and hands them to the renderer back to front: lane fills, ticks, bars, then
 * markers. The six ballistics fields are changed only by the render handler. Decibels map linearly
 * to clip-space x from -1 to 1, with the left lane above the centre line and the right lane below
 * it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Ixtalin.Gpu.Feeds;
using Ixtalin.Gpu.Rendering;
using OpenTK.Wpf;
using GL = OpenTK.Graphics.OpenGL4.GL;
using WpfColor = System.Windows.Media.Color;

namespace Ixtalin.Gpu.Controls
{
    public sealed class GpuStereoMasterMeterControl : GLWpfControl
    {
        /// <summary>
        /// Defaults to true; while false, markers are hidden and simply track the input level.
        /// </summary>
        public static readonly DependencyProperty PeakMarkersEnabledProperty = DependencyProperty.Register(
            nameof(PeakMarkersEnabled),
            typeof(bool),
            typeof(GpuStereoMasterMeterControl),
            new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Zone colours are dependency properties read fresh each frame, so a style change shows on
        /// the next frame. Their alpha is ignored because ToRgba replaces it with a fixed
        /// per-element alpha.
        /// </summary>
        public static readonly DependencyProperty LowColorProperty = RegisterColor(
            nameof(LowColor),
            WpfColor.FromRgb(52, 152, 255));

        public static readonly DependencyProperty MeterColorProperty = RegisterColor(
            nameof(MeterColor),
            WpfColor.FromRgb(125, 226, 167));

        public static readonly DependencyProperty WarningColorProperty = RegisterColor(
            nameof(WarningColor),
            WpfColor.FromRgb(255, 214, 74));

        public static readonly DependencyProperty HotColorProperty = RegisterColor(
            nameof(HotColor),
            WpfColor.FromRgb(255, 154, 61));

        public static readonly DependencyProperty ClipColorProperty = RegisterColor(
            nameof(ClipColor),
            WpfColor.FromRgb(255, 48, 56));

        public static readonly DependencyProperty PeakMarkerColorProperty = RegisterColor(
            nameof(PeakMarkerColor),
            WpfColor.FromRgb(245, 250, 255));

        public static readonly DependencyProperty GridColorProperty = RegisterColor(
            nameof(GridColor),
            WpfColor.FromRgb(50, 64, 80));

        public static readonly DependencyProperty BackgroundColorProperty = RegisterColor(
            nameof(BackgroundColor),
            WpfColor.FromRgb(7, 11, 17));

        /// <summary>
        /// The scale is 72 dB wide; DbToClipX maps MinimumDb to x = -1 and MaximumDb to x = +1.
        /// </summary>
        public const double MinimumDb = -60.0;
        public const double MaximumDb = 12.0;
        /// <summary>
        /// Zone boundaries: below -36 is LowColor, -36 to -14 blends LowColor into MeterColor, -14
        /// to -10 is WarningColor, -10 to 0 blends WarningColor into HotColor, and above 0 is
        /// ClipColor.
        /// </summary>
        private const double LowEndDb = -36.0;
        private const double WarningStartDb = -14.0;
        private const double WarningEndDb = -10.0;
        private const double ClipDb = 0.0;
        /// <summary>
        /// Bars fall at 42 dB/s, which is 0.7 dB per frame at 60 fps. Markers hold for 1.4 s and
        /// then fall at 24 dB/s.
        /// </summary>
        private const double MeterReleaseDbPerSecond = 42.0;
        private const double PeakHoldSeconds = 1.4;
        private const double PeakReleaseDbPerSecond = 24.0;

        /// <summary>
        /// Must stay within MinimumDb..MaximumDb to land on the scale; DrawTicks picks major or
        /// minor styling by exact value.
        /// </summary>
        private static readonly double[] TickDb = [-60, -48, -36, -24, -18, -14, -10, -6, -3, 0, 3, 6, 12];

        private readonly GlColorVboRenderer _renderer;
        /// <summary>
        /// Bars and markers start at MinimumDb, so the meter opens empty; the hold timers start at
        /// zero.
        /// </summary>
        private double _displayLeftDb;
        private double _displayRightDb;
        private double _leftPeakMarkerDb;
        private double _rightPeakMarkerDb;
        private double _leftPeakHoldRemaining;
        private double _rightPeakHoldRemaining;

        public GpuStereoMasterMeterControl()
        {
            _renderer = new GlColorVboRenderer();
            _displayLeftDb = MinimumDb;
            _displayRightDb = MinimumDb;
            _leftPeakMarkerDb = MinimumDb;
            _rightPeakMarkerDb = MinimumDb;
            Focusable = false;
            Render += OnRenderFrame;
            // RenderContinuously makes OnRenderFrame run every frame, so release and hold keep
            // advancing even when the input does not change.
            Start(new GLWpfControlSettings { MajorVersion = 3, MinorVersion = 3, RenderContinuously = true });
        }

        /// <summary>
        /// May be null; a missing feed reads as negative infinity, which sanitizes to MinimumDb, so
        /// the meter falls to empty.
        /// </summary>
        public IGpuMasterMeterFeed? MeterFeed { get; set; }

        public bool PeakMarkersEnabled
        {
            get => (bool)GetValue(PeakMarkersEnabledProperty);
            set => SetValue(PeakMarkersEnabledProperty, value);
        }

        public WpfColor LowColor
        {
            get => (WpfColor)GetValue(LowColorProperty);
            set => SetValue(LowColorProperty, value);
        }

        public WpfColor MeterColor
        {
            get => (WpfColor)GetValue(MeterColorProperty);
            set => SetValue(MeterColorProperty, value);
        }

        public WpfColor WarningColor
        {
            get => (WpfColor)GetValue(WarningColorProperty);
            set => SetValue(WarningColorProperty, value);
        }

        public WpfColor HotColor
        {
            get => (WpfColor)GetValue(HotColorProperty);
            set => SetValue(HotColorProperty, value);
        }

        public WpfColor ClipColor
        {
            get => (WpfColor)GetValue(ClipColorProperty);
            set => SetValue(ClipColorProperty, value);
        }

        public WpfColor PeakMarkerColor
        {
            get => (WpfColor)GetValue(PeakMarkerColorProperty);
            set => SetValue(PeakMarkerColorProperty, value);
        }

        public WpfColor GridColor
        {
            get => (WpfColor)GetValue(GridColorProperty);
            set => SetValue(GridColorProperty, value);
        }

        public WpfColor BackgroundColor
        {
            get => (WpfColor)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        private void OnRenderFrame(TimeSpan delta)
        {
            // The clamp keeps the ballistics stable after a stall: a 2 s pause counts as 0.1 s,
            // moving a bar at most 4.2 dB instead of dropping it to empty.
            var dt = Math.Clamp(delta.TotalSeconds, 0.001, 0.1);
            var background = ToRgba(BackgroundColor, 1f);
            GL.ClearColor(background.Red, background.Green, background.Blue, background.Alpha);
            GL.Clear(OpenTK.Graphics.OpenGL4.ClearBufferMask.ColorBufferBit);
            GL.Disable(OpenTK.Graphics.OpenGL4.EnableCap.DepthTest);
            // Blending is required because every fill, tick and marker is drawn with alpha below
            // 1.
            GL.Enable(OpenTK.Graphics.OpenGL4.EnableCap.Blend);
            GL.BlendFunc(OpenTK.Graphics.OpenGL4.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL4.BlendingFactor.OneMinusSrcAlpha);

            // Sanitizing first keeps NaN and infinities out of the stored ballistics state.
            var leftDb = SanitizeDb(MeterFeed?.LeftPeakDbfs ?? double.NegativeInfinity);
            var rightDb = SanitizeDb(MeterFeed?.RightPeakDbfs ?? double.NegativeInfinity);
            _displayLeftDb = UpdateMeter(_displayLeftDb, leftDb, dt);
            _displayRightDb = UpdateMeter(_displayRightDb, rightDb, dt);
            UpdatePeakMarker(ref _leftPeakMarkerDb, ref _leftPeakHoldRemaining, leftDb, dt);
            UpdatePeakMarker(ref _rightPeakMarkerDb, ref _rightPeakHoldRemaining, rightDb, dt);

            // Later draws cover earlier ones, so this order puts bars over ticks and markers over
            // bars.
            DrawLaneBackgrounds();
            DrawTicks();
            // These lane y ranges must match the quads in DrawLaneBackgrounds and the marker calls
            // below.
            DrawMeterBar(_displayLeftDb, 0.12f, 0.64f);
            DrawMeterBar(_displayRightDb, -0.64f, -0.12f);

            if (PeakMarkersEnabled)
            {
                DrawPeakMarker(_leftPeakMarkerDb, 0.12f, 0.64f);
                DrawPeakMarker(_rightPeakMarkerDb, -0.64f, -0.12f);
            }
            else
            {
                // Keeping markers at the live level with no hold means re-enabling them starts
                // from the current signal rather than a stale peak.
                _leftPeakMarkerDb = leftDb;
                _rightPeakMarkerDb = rightDb;
                _leftPeakHoldRemaining = 0;
                _rightPeakHoldRemaining = 0;
            }
        }

        private void DrawLaneBackgrounds()
        {
            var grid = ToRgba(GridColor, 0.13f);
            var vertices = new List<float>(6 * 6 * 2);
            AddQuad(vertices, -1f, 0.12f, 1f, 0.64f, grid);
            AddQuad(vertices, -1f, -0.64f, 1f, -0.12f, grid);
            _renderer.Draw(vertices.ToArray(), OpenTK.Graphics.OpenGL4.PrimitiveType.Triangles);
        }

        private void DrawTicks()
        {
            // Capacity is only an initial size; the list grows if more ticks are added.
            var vertices = new List<float>(TickDb.Length * 2 * 6 + 24);
            var minor = ToRgba(GridColor, 0.42f);
            var major = ToRgba(GridColor, 0.72f);
            var clip = ToRgba(ClipColor, 0.76f);
            foreach (var db in TickDb)
            {
                var x = DbToClipX(db);
                // Zero uses a tolerance and gets the clip colour so the 0 dBFS line stands out.
                var isZero = Math.Abs(db) < 0.001;
                // With the current table, -48, -18, -6, -3, 3 and 6 fall through to minor styling.
                var isMajor = isZero || db == WarningStartDb || db == WarningEndDb || db == -24 || db == LowEndDb || db == MinimumDb || db == MaximumDb;
                var color = isZero ? clip : isMajor ? major : minor;
                // Ticks run from -0.86 to 0.86, past both lanes, so they show above and below the
                // bars.
                AddLine(vertices, x, -0.86f, x, 0.86f, color);
            }

            var laneBorder = ToRgba(GridColor, 0.52f);
            // The horizontal centre line separates the left lane above from the right lane below.
            AddLine(vertices, -1f, 0f, 1f, 0f, laneBorder);
            _renderer.Draw(vertices.ToArray(), OpenTK.Graphics.OpenGL4.PrimitiveType.Lines);
        }

        private void DrawMeterBar(double db, float yBottom, float yTop)
        {
            // A level at or below the floor draws nothing.
            var clamped = Math.Clamp(db, MinimumDb, MaximumDb);
            if (clamped <= MinimumDb)
            {
                return;
            }

            // Each zone is drawn only up to the clamped level, and DrawGradientRange skips zones
            // that end before they start. For -20 dB, zone one fills -60..-36 and zone two draws
            // -36..-20; the gradient spans only the drawn part, so the bar tip reaches full
            // MeterColor. Zones three and four are skipped.
            DrawGradientRange(MinimumDb, Math.Min(clamped, LowEndDb), yBottom, yTop, LowColor, LowColor, 0.94f);
            DrawGradientRange(LowEndDb, Math.Min(clamped, WarningStartDb), yBottom, yTop, LowColor, MeterColor, 0.95f);
            DrawGradientRange(WarningStartDb, Math.Min(clamped, WarningEndDb), yBottom, yTop, WarningColor, WarningColor, 0.98f);
            DrawGradientRange(WarningEndDb, Math.Min(clamped, ClipDb), yBottom, yTop, WarningColor, HotColor, 0.99f);
            // The clip zone draws only above 0 dB.
            if (clamped > ClipDb)
            {
                DrawGradientRange(ClipDb, clamped, yBottom, yTop, ClipColor, ClipColor, 1f);
            }
        }

        private void DrawGradientRange(double dbStart, double dbEnd, float yBottom, float yTop, WpfColor startColor, WpfColor endColor, float alpha)
        {
            // An empty or inverted range yields no quad.
            if (dbEnd <= dbStart)
            {
                return;
            }

            var x1 = DbToClipX(dbStart);
            var x2 = DbToClipX(dbEnd);
            // A second check catches ranges whose float x positions coincide after conversion.
            if (x2 <= x1)
            {
                return;
            }

            var start = ToRgba(startColor, alpha);
            var end = ToRgba(endColor, alpha);
            // Each zone is a separate draw call with its own small vertex array.
            var vertices = new List<float>(6 * 6);
            AddGradientQuad(vertices, x1, yBottom, x2, yTop, start, end);
            _renderer.Draw(vertices.ToArray(), OpenTK.Graphics.OpenGL4.PrimitiveType.Triangles);
        }

        private void DrawPeakMarker(double db, float yBottom, float yTop)
        {
            var x = DbToClipX(db);
            // A marker at or above 0 dB switches to ClipColor.
            var color = ToRgba(db >= ClipDb ? ClipColor : PeakMarkerColor, 0.98f);
            var vertices = new List<float>(2 * 6);
            // The marker overshoots the lane by 0.035 on each side so it stays visible over the
            // bar.
            AddLine(vertices, x, yBottom - 0.035f, x, yTop + 0.035f, color);
            _renderer.Draw(vertices.ToArray(), OpenTK.Graphics.OpenGL4.PrimitiveType.Lines, lineWidth: 2.2f);
        }

        private static double UpdateMeter(double current, double target, double dt)
        {
            // Attack is instant and release is linear. Example: current -10, target -40, dt 0.1
            // gives max(-40, -14.2) = -14.2.
            if (target >= current)
            {
                return target;
            }

            return Math.Max(target, current - (MeterReleaseDbPerSecond * dt));
        }

        private static void UpdatePeakMarker(ref double marker, ref double holdRemaining, double target, double dt)
        {
            // A new or equal peak jumps the marker up and restarts the 1.4 s hold, so a steady
            // level keeps the marker fixed.
            if (target >= marker)
            {
                marker = target;
                holdRemaining = PeakHoldSeconds;
                return;
            }

            // The frame in which the hold runs out does not move the marker; the fall starts on
            // the next frame.
            if (holdRemaining > 0)
            {
                holdRemaining = Math.Max(0, holdRemaining - dt);
                return;
            }

            // After the hold, the marker falls but never below the live level. Example: -6 with
            // target -30 and dt 0.05 gives -7.2.
            marker = Math.Max(target, marker - (PeakReleaseDbPerSecond * dt));
        }

        private static double SanitizeDb(double db)
        {
            // NaN and negative infinity pin to the floor and positive infinity to the ceiling;
            // finite values are clamped.
            if (double.IsNaN(db) || double.IsNegativeInfinity(db))
            {
                return MinimumDb;
            }

            if (double.IsPositiveInfinity(db))
            {
                return MaximumDb;
            }

            return Math.Clamp(db, MinimumDb, MaximumDb);
        }

        public static float DbToClipX(double db)
        {
            // Example: -24 dB gives (36 / 72) = 0.5, which maps to x = 0. 0 dB gives 60 / 72 ≈
            // 0.833, which maps to x ≈ 0.667.
            var normalized = (Math.Clamp(db, MinimumDb, MaximumDb) - MinimumDb) / (MaximumDb - MinimumDb);
            return (float)((normalized * 2.0) - 1.0);
        }

        /// <summary>
        /// The quad is two triangles that share the (x1,y1)-(x2,y2) diagonal, for
        /// PrimitiveType.Triangles.
        /// </summary>
        private static void AddQuad(List<float> vertices, float x1, float y1, float x2, float y2, (float Red, float Green, float Blue, float Alpha) c)
        {
            AddVertex(vertices, x1, y1, c);
            AddVertex(vertices, x2, y1, c);
            AddVertex(vertices, x2, y2, c);
            AddVertex(vertices, x1, y1, c);
            AddVertex(vertices, x2, y2, c);
            AddVertex(vertices, x1, y2, c);
        }

        private static void AddGradientQuad(
            List<float> vertices,
            float x1,
            float y1,
            float x2,
            float y2,
            (float Red, float Green, float Blue, float Alpha) left,
            (float Red, float Green, float Blue, float Alpha) right)
        {
            // Left-edge vertices take the start colour and right-edge vertices the end colour; the
            // GPU interpolates across, giving a horizontal gradient.
            AddVertex(vertices, x1, y1, left);
            AddVertex(vertices, x2, y1, right);
            AddVertex(vertices, x2, y2, right);
            AddVertex(vertices, x1, y1, left);
            AddVertex(vertices, x2, y2, right);
            AddVertex(vertices, x1, y2, left);
        }

        private static void AddLine(List<float> vertices, float x1, float y1, float x2, float y2, (float Red, float Green, float Blue, float Alpha) c)
        {
            AddVertex(vertices, x1, y1, c);
            AddVertex(vertices, x2, y2, c);
        }

        private static void AddVertex(List<float> vertices, float x, float y, (float Red, float Green, float Blue, float Alpha) c)
        {
            // Every vertex list here uses six interleaved floats per vertex: x, y, red, green,
            // blue, alpha.
            vertices.Add(x);
            vertices.Add(y);
            vertices.Add(c.Red);
            vertices.Add(c.Green);
            vertices.Add(c.Blue);
            vertices.Add(c.Alpha);
        }

        private static (float Red, float Green, float Blue, float Alpha) ToRgba(WpfColor color, float alpha)
        {
            // Channels are scaled from 0-255 to 0-1, and the colour's own alpha is dropped in
            // favour of the caller's.
            return (color.R / 255f, color.G / 255f, color.B / 255f, alpha);
        }

        private static DependencyProperty RegisterColor(string name, WpfColor defaultValue)
        {
            // No change callback is registered; the render loop reads the current values each
            // frame.
            return DependencyProperty.Register(
                name,
                typeof(WpfColor),
                typeof(GpuStereoMasterMeterControl),
                new FrameworkPropertyMetadata(defaultValue));
        }
    }
}
