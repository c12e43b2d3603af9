/*
 * Draws a scrolling heat map of the analysis feed's spectrogram on each OpenGL frame, then layers
 * a fixed grid, the dominant-pitch line and the playhead on top of it. The spectrogram is turned
 * into an RGBA texture only when the feed's data object or version changes, or when a color
 * property changes, because the heat colors are stored in the texture pixels. On each frame a
 * playhead position is smoothed from the feed's reported time. A visible time window centered on
 * that playhead selects the horizontal slice of the texture to draw. The mouse wheel and the
 * WindowSeconds coercion both keep that window within the same bounds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ixtalin.Analysis.Pitch;
using Ixtalin.Gpu.Feeds;
using Ixtalin.Gpu.Rendering;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;

namespace Ixtalin.Gpu.Controls;

// Scrolling pitch spectrogram: output height is frequency, output width is time,
// and the dominant pitch is drawn as a line overlay on top of the heat map.
public sealed class GpuPitchHistoryControl : GLWpfControl
{
	/// <summary>
	/// These bounds are applied in three places: by the coercion callback, by wheel zooming and
	/// again in the render pass.
	/// </summary>
	private const double MinimumWindowSeconds = 5.0;
	private const double MaximumWindowSeconds = 120.0;

	/// <summary>
	/// The default is the widest window, and the coerce callback keeps any value a binding or
	/// setter supplies inside the bounds.
	/// </summary>
	public static readonly DependencyProperty WindowSecondsProperty =
		DependencyProperty.Register(
			nameof(WindowSeconds),
			typeof(double),
			typeof(GpuPitchHistoryControl),
			new FrameworkPropertyMetadata(
				MaximumWindowSeconds,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				null,
				CoerceWindowSeconds));

	private readonly GlTextureVboRenderer _textureRenderer = new();
	private readonly GlColorVboRenderer _lineRenderer = new();
	/// <summary>
	/// Together with the version and dirty flag, this records what the current texture was built
	/// from, so the costly rebuild runs only on change.
	/// </summary>
	private SpectrogramData? _uploadedData;
	private long _uploadedVersion = -1;
	private bool _textureDirty = true;
	/// <summary>
	/// NaN means no frame has been rendered yet, so the first call to GetSmoothPosition adopts the
	/// feed position directly.
	/// </summary>
	private double _displayPositionSeconds = double.NaN;
	private double _lastSourcePositionSeconds = double.NaN;
	private bool _wasPlaying;

	public GpuPitchHistoryControl()
	{
		Focusable = true;
		Render += OnRenderFrame;
		// Continuous rendering raises Render on every frame, so the playhead keeps moving without
		// any invalidation.
		Start(new GLWpfControlSettings
		{
			MajorVersion = 3,
			MinorVersion = 3,
			RenderContinuously = true
		});
	}

	public IGpuAnalysisFeed? AnalysisFeed { get; set; }

	public double WindowSeconds
	{
		get => (double)GetValue(WindowSecondsProperty);
		set => SetValue(WindowSecondsProperty, value);
	}

	public Color ColdColor { get => (Color)GetValue(ColdColorProperty); set => SetValue(ColdColorProperty, value); }
	public Color LowColor { get => (Color)GetValue(LowColorProperty); set => SetValue(LowColorProperty, value); }
	public Color MidColor { get => (Color)GetValue(MidColorProperty); set => SetValue(MidColorProperty, value); }
	public Color HotColor { get => (Color)GetValue(HotColorProperty); set => SetValue(HotColorProperty, value); }
	public Color GridColor { get => (Color)GetValue(GridColorProperty); set => SetValue(GridColorProperty, value); }
	public Color PlayheadColor { get => (Color)GetValue(PlayheadColorProperty); set => SetValue(PlayheadColorProperty, value); }
	public Color PitchColor { get => (Color)GetValue(PitchColorProperty); set => SetValue(PitchColorProperty, value); }
	public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		// Each notch scales the window by 0.8 or 1.25, so scrolling up from 60 s gives 48 s and
		// scrolling down gives 75 s, with a cap at 120 s.
		double zoomFactor = e.Delta > 0 ? 0.80 : 1.25;
		double next = Math.Clamp(
			WindowSeconds * zoomFactor,
			MinimumWindowSeconds,
			MaximumWindowSeconds);
		// Values below 10 s are rounded to tenths and larger ones to whole seconds, so 5 × 1.25 =
		// 6.25 becomes 6.3. SetCurrentValue changes the value without replacing a binding.
		SetCurrentValue(WindowSecondsProperty, next < 10.0 ? Math.Round(next, 1) : Math.Round(next));
		e.Handled = true;
	}

	/// <summary>
	/// Draw order decides layering: texture first, then grid, pitch line and playhead on top.
	/// Blending lets the partly transparent overlays show the heat map through them.
	/// </summary>
	private void OnRenderFrame(TimeSpan delta)
	{
		(float red, float green, float blue, float alpha) background = ToRgba(BackgroundColor, 1f);
		GL.ClearColor(background.red, background.green, background.blue, background.alpha);
		GL.Clear(ClearBufferMask.ColorBufferBit);
		GL.Disable(EnableCap.DepthTest);
		GL.Enable(EnableCap.Blend);
		GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);

		IGpuAnalysisFeed? feed = AnalysisFeed;
		SpectrogramData? data = feed?.Spectrogram;
		// With no feed or no frames, only the grid is drawn and the texture and smoothing state
		// stay untouched.
		if (feed == null || data == null || data.FrameCount == 0)
		{
			DrawGrid();
			return;
		}

		long version = feed.SpectrogramVersion;
		if (data != _uploadedData || version != _uploadedVersion || _textureDirty)
		{
			UploadSpectrogram(data, feed);
			_uploadedData = data;
			_uploadedVersion = version;
			_textureDirty = false;
		}

		// The floor of 1 ms prevents division by zero in the u and x mappings below.
		double duration = Math.Max(0.001, data.Duration.TotalSeconds);
		// The window never exceeds the recording, so short recordings fill the width.
		double visibleWindow = Math.Min(Math.Clamp(WindowSeconds, MinimumWindowSeconds, MaximumWindowSeconds), duration);
		double position = GetSmoothPosition(feed, duration, delta.TotalSeconds);
		double maximumStart = Math.Max(0, duration - visibleWindow);
		// The view is centered on the playhead but pinned at the ends. With 100 s duration and a
		// 20 s window, position 5 gives a start of 0, and position 95 gives a start of 80 instead
		// of 85.
		double viewStart = Math.Clamp(position - visibleWindow * 0.5, 0, maximumStart);
		double viewEnd = viewStart + visibleWindow;
		// These are fractions of the full duration, used as horizontal texture coordinates because
		// the texture spans the whole recording.
		float u0 = (float)(viewStart / duration);
		float u1 = (float)(viewEnd / duration);

		_textureRenderer.Draw(u0, u1);
		DrawGrid();
		DrawPitchLine(data, viewStart, viewEnd);
		DrawPlayhead(position, viewStart, viewEnd);
	}

	private double GetSmoothPosition(IGpuAnalysisFeed feed, double duration, double deltaSeconds)
	{
		double sourcePosition = Math.Clamp(feed.PositionSeconds, 0, duration);
		bool playing = feed.IsPlaying;
		// Capping elapsed time at 0.1 s stops a stalled frame from pushing the display far ahead
		// of the source.
		double elapsedSeconds = Math.Clamp(deltaSeconds, 0d, 0.1d);

		if (!double.IsFinite(_displayPositionSeconds))
		{
			_displayPositionSeconds = sourcePosition;
		}
		else if (!playing)
		{
			_displayPositionSeconds = sourcePosition;
		}
		else
		{
			double sourceDelta = double.IsFinite(_lastSourcePositionSeconds)
				? sourcePosition - _lastSourcePositionSeconds
				: 0d;
			// This is the drift of the displayed position from the feed before this frame's
			// advance.
			double beforeRender = sourcePosition - _displayPositionSeconds;

			// Seeks, async result updates and stutters snap immediately. Normal playback
			// advances with the render clock and receives gentle small corrections.
			if (!_wasPlaying || Math.Abs(sourceDelta) > 0.35 || Math.Abs(beforeRender) > 0.45)
			{
				_displayPositionSeconds = sourcePosition;
			}
			else
			{
				_displayPositionSeconds += elapsedSeconds;
				beforeRender = sourcePosition - _displayPositionSeconds;
				// The display drifts toward the source by a fraction of the gap, capped at 12 ms
				// per frame. At 60 fps, 1/60 × 7 ≈ 0.117, so a 0.05 s gap yields about 0.006 s of
				// correction.
				double correction = Math.Clamp(
					beforeRender * Math.Min(1d, elapsedSeconds * 7d),
					-0.012,
					0.012);
				_displayPositionSeconds += correction;
			}
		}

		_displayPositionSeconds = Math.Clamp(_displayPositionSeconds, 0, duration);
		// The source position is stored so the next frame can tell a seek (a jump above 0.35 s)
		// from normal progress.
		_lastSourcePositionSeconds = sourcePosition;
		_wasPlaying = playing;
		return _displayPositionSeconds;
	}

	private void UploadSpectrogram(SpectrogramData data, IGpuAnalysisFeed feed)
	{
		// The width is capped at the renderer's maximum texture size, with a floor of 64. Longer
		// recordings are resampled rather than split.
		int maximumWidth = Math.Max(64, _textureRenderer.MaxTextureSize);
		int textureWidth = Math.Min(data.FrameCount, maximumWidth);
		int textureHeight = data.BandCount;
		var pixels = new byte[textureWidth * textureHeight * 4];

		for (int x = 0; x < textureWidth; x++)
		{
			// When downsampling, columns map evenly onto frames 0 to FrameCount−1. For example,
			// 20000 frames at width 16384 map x = 16383 to frame 19999.
			int sourceFrame = textureWidth == data.FrameCount
				? x
				: (int)Math.Round((double)x / Math.Max(1, textureWidth - 1) * (data.FrameCount - 1));
			double timeSeconds = sourceFrame * data.FrameStepSeconds;

			for (int band = 0; band < textureHeight; band++)
			{
				float sourceLevel = data.GetLevel(sourceFrame, band);
				// The feed can reshape each level by time and band frequency. The result is then
				// clamped to 0–1 before being colored.
				float adjustedLevel = feed.AdjustSpectrogramLevel(
					sourceLevel,
					timeSeconds,
					data.FrequenciesHz[band]);
				float level = Math.Clamp(adjustedLevel, 0f, 1f);

				Color color = HeatColor(level, data.IsClipped(sourceFrame));
				// Rows are bands and columns are time, with band 0 in row 0 and four bytes per
				// texel.
				int target = (band * textureWidth + x) * 4;
				pixels[target] = color.R;
				pixels[target + 1] = color.G;
				pixels[target + 2] = color.B;
				pixels[target + 3] = 255;
			}
		}

		_textureRenderer.UploadRgba(textureWidth, textureHeight, pixels);
	}

	private void DrawGrid()
	{
		(float red, float green, float blue, float alpha) = ToRgba(GridColor, 0.28f);
		// The grid sits at fixed quarter steps in clip space and does not move with time or
		// frequency.
		var vertices = new List<float>(180);
		float[] horizontal = [-0.75f, -0.50f, -0.25f, 0f, 0.25f, 0.50f, 0.75f];
		float[] vertical = [-0.75f, -0.50f, -0.25f, 0f, 0.25f, 0.50f, 0.75f];
		foreach (float y in horizontal)
		{
			AddLine(vertices, -1f, y, 1f, y, (red, green, blue, alpha));
		}

		foreach (float x in vertical)
		{
			AddLine(vertices, x, -1f, x, 1f, (red, green, blue, alpha));
		}

		_lineRenderer.Draw(vertices.ToArray(), PrimitiveType.Lines);
	}

	private void DrawPitchLine(SpectrogramData data, double viewStart, double viewEnd)
	{
		// lastFrame is exclusive and always at least firstFrame + 1. A view that covers fewer than
		// two frames therefore draws no pitch line.
		int firstFrame = Math.Clamp((int)Math.Floor(viewStart / data.FrameStepSeconds), 0, data.FrameCount - 1);
		int lastFrame = Math.Clamp((int)Math.Ceiling(viewEnd / data.FrameStepSeconds), firstFrame + 1, data.FrameCount);
		if (lastFrame - firstFrame < 2)
		{
			return;
		}

		(float red, float green, float blue, float alpha) = ToRgba(PitchColor, 0.42f);
		var vertices = new List<float>((lastFrame - firstFrame) * 12);
		bool hasPrevious = false;
		float previousX = 0f;
		float previousY = 0f;
		double previousFrequency = 0.0;

		for (int frame = firstFrame; frame < lastFrame; frame++)
		{
			double frequency = data.DominantFrequenciesHz[frame];
			// Frames without a pitch break the line, so unvoiced gaps are not bridged.
			if (frequency <= 0.0)
			{
				hasPrevious = false;
				continue;
			}

			double timeSeconds = frame * data.FrameStepSeconds;
			float x = (float)(-1.0 + ((timeSeconds - viewStart) / Math.Max(0.001, viewEnd - viewStart)) * 2.0);
			float y = FrequencyToClipY(frequency);

			if (hasPrevious)
			{
				// Jumps above a 1.8 ratio are not joined. 200 → 300 Hz (1.5) is drawn, but 200 →
				// 400 Hz (2.0) leaves a gap. Max(1.0, …) avoids dividing by tiny values.
				double ratio = frequency > previousFrequency
					? frequency / Math.Max(1.0, previousFrequency)
					: previousFrequency / Math.Max(1.0, frequency);
				if (ratio <= 1.8)
				{
					vertices.AddRange(
					[
						previousX, previousY, red, green, blue, alpha,
						x, y, red, green, blue, alpha
					]);
				}
			}

			previousX = x;
			previousY = y;
			previousFrequency = frequency;
			hasPrevious = true;
		}

		// Twelve floats make one segment, which is two vertices of six floats each.
		if (vertices.Count >= 12)
		{
			_lineRenderer.Draw(vertices.ToArray(), PrimitiveType.Lines, lineWidth: 0.85f);
		}
	}

	private void DrawPlayhead(double position, double viewStart, double viewEnd)
	{
		float x = (float)(-1.0 + ((position - viewStart) / Math.Max(0.001, viewEnd - viewStart)) * 2.0);
		// Clamping keeps the playhead on screen when the smoothed position falls outside the view.
		x = Math.Clamp(x, -1f, 1f);
		(float red, float green, float blue, float alpha) = ToRgba(PlayheadColor, 0.96f);
		float[] vertices =
		[
			x, -1f, red, green, blue, alpha,
			x, 1f, red, green, blue, alpha
		];
		_lineRenderer.Draw(vertices, PrimitiveType.Lines, lineWidth: 1.4f);
	}

	private Color HeatColor(float value, bool clipped)
	{
		value = Math.Clamp(value, 0f, 1f);
		// Only clipped frames at 0.96 or above blend from HotColor toward white, reaching pure
		// white at 1.0.
		if (clipped && value >= 0.96f)
		{
			float clipMix = Math.Clamp((value - 0.96f) / 0.04f, 0f, 1f);
			return Interpolate(HotColor, Colors.White, clipMix);
		}

		if (value < 0.25f)
		{
			return Interpolate(ColdColor, LowColor, value / 0.25f);
		}

		if (value < 0.70f)
		{
			return Interpolate(LowColor, MidColor, (value - 0.25f) / 0.45f);
		}

		float hotMix = Math.Clamp((value - 0.70f) / 0.30f, 0f, 1f);
		// Scaling by 0.88 means unclipped cells never quite reach pure HotColor.
		return Interpolate(MidColor, HotColor, hotMix * 0.88f);
	}

	private static Color Interpolate(Color a, Color b, double t)
	{
		// Channels are blended linearly and rounded, and the result is always fully opaque.
		t = Math.Clamp(t, 0, 1);
		return Color.FromRgb(
			(byte)Math.Round(a.R + ((b.R - a.R) * t)),
			(byte)Math.Round(a.G + ((b.G - a.G) * t)),
			(byte)Math.Round(a.B + ((b.B - a.B) * t)));
	}

	private static float FrequencyToClipY(double frequency)
	{
		if (frequency <= 0.0)
		{
			return -1f;
		}

		// Frequency is mapped on a log scale from 40 Hz to 12000 Hz. 40 Hz maps to −1, 12000 Hz to
		// +1, and about 693 Hz, their geometric mean, to 0. Values outside the range pin to the
		// edges.
		double clamped = Math.Clamp(frequency, 40.0, 12000.0);
		double normalized = Math.Log(clamped / 40.0)
			/ Math.Log(12000.0 / 40.0);
		return (float)(-1.0 + normalized * 2.0);
	}

	private static void AddLine(List<float> vertices, float x1, float y1, float x2, float y2, (float r, float g, float b, float a) c)
	{
		vertices.AddRange(
		[
			x1, y1, c.r, c.g, c.b, c.a,
			x2, y2, c.r, c.g, c.b, c.a
		]);
	}

	/// <summary>
	/// The Color's own alpha is ignored, and the caller supplies the opacity instead.
	/// </summary>
	private static (float r, float g, float b, float a) ToRgba(Color color, float alpha) =>
		(color.R / 255f, color.G / 255f, color.B / 255f, alpha);

	private static object CoerceWindowSeconds(DependencyObject d, object baseValue) =>
		Math.Clamp((double)baseValue, MinimumWindowSeconds, MaximumWindowSeconds);

	public static readonly DependencyProperty ColdColorProperty = RegisterColor("ColdColor", Color.FromRgb(5, 6, 12));
	public static readonly DependencyProperty LowColorProperty = RegisterColor("LowColor", Color.FromRgb(62, 18, 112));
	public static readonly DependencyProperty MidColorProperty = RegisterColor("MidColor", Color.FromRgb(196, 32, 72));
	public static readonly DependencyProperty HotColorProperty = RegisterColor("HotColor", Color.FromRgb(255, 202, 66));
	public static readonly DependencyProperty GridColorProperty = RegisterColor("GridColor", Color.FromRgb(45, 55, 70));
	public static readonly DependencyProperty PlayheadColorProperty = RegisterColor("PlayheadColor", Colors.White);
	public static readonly DependencyProperty PitchColorProperty = RegisterColor("PitchColor", Color.FromRgb(91, 216, 255));
	public static readonly DependencyProperty BackgroundColorProperty = RegisterColor("BackgroundColor", Color.FromRgb(7, 11, 17));

	/// <summary>
	/// Every color property shares OnColorChanged, so changing any one of them rebuilds the
	/// texture.
	/// </summary>
	private static DependencyProperty RegisterColor(string name, Color defaultValue) =>
		DependencyProperty.Register(name, typeof(Color), typeof(GpuPitchHistoryControl),
			new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender, OnColorChanged));

	private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is GpuPitchHistoryControl control)
		{
			// The flag is only read on the next render, which then rebuilds the pixels with the
			// new heat colors.
			control._textureDirty = true;
		}
	}
}
