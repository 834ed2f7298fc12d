using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Draws speeds (in bytes per second) like graphs. New time columns appear on the
/// right, and the graph scrolls to the left as it passes through time.
/// There are six lines in total: total, payload, and overhead for upload and download.
/// The Seconds property determines how many seconds back the graph shows.
/// </summary>
public sealed class SpeedGraph : Control
{
	public static readonly IReadOnlyList<(SpeedSeries Series, string Name, Color Color)> Lines =
	[
		(SpeedSeries.TotalUpload, "Total Upload", Color.Parse("#3A8EE6")),
		(SpeedSeries.TotalDownload, "Total Download", Color.Parse("#7CB342")),
		(SpeedSeries.PayloadUpload, "Payload Upload", Color.Parse("#9C27B0")),
		(SpeedSeries.PayloadDownload, "Payload Download", Color.Parse("#FB8C00")),
		(SpeedSeries.OverheadUpload, "Overhead Upload", Color.Parse("#E53935")),
		(SpeedSeries.OverheadDownload, "Overhead Download", Color.Parse("#00ACC1")),
	];

	private SpeedHistory? _history;
	private int _seconds = 300;
	private readonly HashSet<SpeedSeries> _shown =
		[SpeedSeries.TotalUpload, SpeedSeries.TotalDownload];
	private Point? _pointer;
	// While the range is still growing, the top of the range follows the data,
	// so the scale only changes when the range starts shrinking or when the unit
	// changes, and never at a steady pace. A moving scale makes it look like
	// there is more going on than there really is.
	private (double Top, double UnitBytes, string Unit, double TickStep)? _scale;

	private static readonly Typeface Face = new(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
	private const double FontSize = 12;
	public const double ShrinkBelow = 0.35;
	private static readonly string[] Units = ["B/s", "KiB/s", "MiB/s", "GiB/s"];

	/// <summary>
	/// The value at the top of the plot area, in bytes per second.
	/// </summary>
	public double ScaleTop { get; private set; }

	static SpeedGraph()
	{
		// Render reads the foreground, so a change to it must trigger a redraw.
		AffectsRender<SpeedGraph>(TextElement.ForegroundProperty);
		ClipToBoundsProperty.OverrideDefaultValue<SpeedGraph>(true);
	}

	public SpeedHistory? History
	{
		get => _history;
		set
		{
			// The old history is unsubscribed so it no longer invalidates this control.
			if (_history is not null) _history.Sampled -= Redraw;
			_history = value;
			if (_history is not null) _history.Sampled += Redraw;
			InvalidateVisual();
		}
	}

	public int Seconds
	{
		get => _seconds;
		// A new time range makes the old scale meaningless, so a new one is picked on the next
		// render.
		set { _seconds = Math.Clamp(value, 1, SpeedHistory.Capacity); _scale = null; InvalidateVisual(); }
	}

	public bool IsShown(SpeedSeries series) => _shown.Contains(series);

	public void Show(SpeedSeries series, bool shown)
	{
		// Add and Remove return false when nothing changes, so a repeated call neither resets the
		// scale nor redraws.
		if (shown ? _shown.Add(series) : _shown.Remove(series))
		{
			// Range of visible data is about to change, so recompute the range.
			// The scale should not be stuck on hidden data.
			_scale = null;
			InvalidateVisual();
		}
	}

	private void Redraw()
	{
		if (IsEffectivelyVisible) InvalidateVisual();
	}

	protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		_pointer = e.GetPosition(this);
		InvalidateVisual();
	}

	protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
	{
		base.OnPointerExited(e);
		_pointer = null;
		InvalidateVisual();
	}

	private FormattedText Text(string text, IBrush brush) =>
		new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, FontSize, brush);

	public override void Render(DrawingContext context)
	{
		base.Render(context);

		Rect bounds = new(Bounds.Size);
		if (bounds.Width < 40 || bounds.Height < 30) return;

		IBrush foreground = GetValue(TextElement.ForegroundProperty) ?? Brushes.Gray;
		Pen gridPen = new(new SolidColorBrush(Color.Parse("#50808080"), 1), 1, new DashStyle([3, 3], 0));
		const double top = 8, bottom = 4;
		double plotHeight = bounds.Height - top - bottom;

		// The transparent fill makes the whole control hit-testable, so moving the pointer over
		// empty parts still updates the readout.
		context.FillRectangle(Brushes.Transparent, bounds);

		// The lines that are shown.
		List<(SpeedSeries Series, string Name, Color Color)> shownLines =
			[.. Lines.Where(l => _shown.Contains(l.Series))];

		// One time column for every two pixels. The number of seconds in one time column
		// grows with the number of seconds shown.
		int columns = Math.Max(1, (int)((bounds.Width - 80) / 2));
		// With 300 columns, 300 seconds gives one second per column and an hour gives 12.
		int span = (int)Math.Ceiling((double)_seconds / columns);
		long now = _history?.Total ?? 0;
		// Average speeds of each line for each time column.
		List<((SpeedSeries Series, string Name, Color Color) Line, Blocks Data)> data = [.. shownLines
			.Select(l => (Line: l, Data: _history?.Averages(l.Series, _seconds, span) ?? new Blocks(0, span, [])))];

		double highest = 0;
		foreach (var (_, blocks) in data)
			foreach (double value in blocks.Values)
				if (!double.IsNaN(value) && value > highest) highest = value;

		_scale = StableScale(_scale, highest);
		var (scaleTop, unitBytes, unitName, tickStep) = _scale.Value;
		ScaleTop = scaleTop;

		// Numbers on the left. The plot starts right of the widest one.
		var labels = Enumerable.Range(0, 5)
			.Select(i => Text(FormatValue(tickStep * i, tickStep) + " " + unitName, foreground)).ToArray();
		double left = labels.Max(l => l.Width) + 8;
		double width = bounds.Width - left - 1;
		if (width < 10) return;

		for (int i = 0; i < 5; i++)
		{
			// Rounding and adding half a pixel puts each 1-pixel line on a pixel centre, so it
			// stays sharp.
			double y = Math.Round(Y(unitBytes * i * tickStep)) + 0.5;
			context.DrawLine(gridPen, new Point(left, y), new Point(left + width, y));
			context.DrawText(labels[i], new Point(left - 4 - labels[i].Width, Math.Clamp(y - labels[i].Height / 2, 0, bounds.Height - labels[i].Height)));
		}

		// Seven vertical lines: one at each edge, and five between them.
		for (int i = 0; i <= 6; i++)
		{
			double x = Math.Round(left + width * i / 6) + 0.5;
			context.DrawLine(gridPen, new Point(x, top), new Point(x, top + plotHeight));
		}

		// The first column can start before the window because its start is rounded down to a
		// multiple of the span. The clip keeps that part off the labels, and the extra pixel keeps
		// the right grid line.
		using (context.PushClip(new Rect(left, 0, width + 1, bounds.Height)))
		{
			foreach (var ((_, _, color), values) in data)
			{
				if (values.Values.Length == 0) continue;
				StreamGeometry geometry = new();
				using (StreamGeometryContext g = geometry.Open())
				{
					bool drawing = false;
					for (int i = 0; i < values.Values.Length; i++)
					{
						if (double.IsNaN(values.Values[i]))
						{
							// A time column with no data. The line stops for a moment here instead of connecting.
							if (drawing) g.EndFigure(false);
							drawing = false;
						}
						else
						{
							// Dots go in the middle of the time column. Their positions are measured using seconds.
							Point position = new(X((values.First + i + 0.5) * values.Span), Y(values.Values[i]));
							if (drawing) g.LineTo(position, true);
							else { g.BeginFigure(position, false); drawing = true; }
						}
					}
					if (drawing) g.EndFigure(false);
				}
				context.DrawGeometry(null, new Pen(new SolidColorBrush(color), 1.5), geometry);
			}
		}

		double rightY = FontSize;
		foreach (var (line, _) in data)
		{
			FormattedText label = Text(line.Name, new SolidColorBrush(line.Color));
			context.DrawText(label, new Point(left + 6, rightY));
			rightY += label.Height + 2;
		}

		if (_pointer is { } p && p.X >= left && p.X <= left + width && data.Count > 0)
		{
			var reference = data[0].Data;
			if (reference.Values.Length > 0)
				DrawReadout(context, data, p, left, width, top, plotHeight, bounds, foreground, now, X);
		}

		// Now maps to the right edge and now minus Seconds to the left edge. With 300 seconds, the
		// point 150 seconds back lands in the middle.
		double X(double second) => left + width * (1 - (now - second) / _seconds);
		// Zero sits at the bottom of the plot and ScaleTop at the top.
		double Y(double value) => top + plotHeight * (1 - value / scaleTop);
	}

	private void DrawReadout(
		DrawingContext context, List<((SpeedSeries Series, string Name, Color Color) Line, Blocks Data)> data,
		Point pointer, double left, double width, double top, double plotHeight, Rect bounds,
		IBrush foreground, long now, Func<double, double> X)
	{
		var reference = data[0].Data;
		// The pointer's x is turned back into a second and then into a column index counted from
		// the reference's First. All shown lines share First and Span because they come from the
		// same Total, seconds and span.
		int age = Math.Clamp((int)(Math.Floor((now - _seconds * (1 - (pointer.X - left) / width)) / reference.Span) - reference.First),
			0, reference.Values.Length - 1);

		double x = Math.Round(X((reference.First + age + 0.5) * reference.Span)) + 0.5;
		context.DrawLine(new Pen(foreground, 1) { DashStyle = new DashStyle([2, 2], 0) },
			new Point(x, top), new Point(x, top + plotHeight));

		// Seconds from the end of the pointed column to now. With now at 1000 and a column ending
		// at 988, the time shown is 12 seconds before NewestAt.
		long seconds = now - (reference.First + age + 1) * reference.Span;
		DateTime when = (_history?.NewestAt ?? DateTime.Now) - TimeSpan.FromSeconds(seconds);
		List<FormattedText> lines = [Text(when.ToString("T", CultureInfo.CurrentCulture), foreground)];
		foreach (var (line, blocks) in data)
		{
			double value = age < blocks.Values.Length ? blocks.Values[age] : double.NaN;
			string text = double.IsNaN(value) ? "-" : FormatSpeed(value);
			lines.Add(Text(line.Name + ": " + text, new SolidColorBrush(line.Color)));
		}

		double panelWidth = lines.Max(l => l.Width) + FontSize;
		double panelHeight = lines.Sum(l => l.Height + 1) + 8;
		// The panel goes to the right of the line unless that would pass the right edge.
		double panelLeft = x + 10 + panelWidth <= bounds.Width ? x + 10 : x - 10 - panelWidth;
		// The Max keeps the clamp range valid when the panel is taller than the control, since
		// Math.Clamp throws when its maximum is below its minimum.
		double panelTop = Math.Clamp(pointer.Y - panelHeight / 2, 0, Math.Max(0, bounds.Height - panelHeight));

		IBrush background = this.TryFindResource("SystemControlBackgroundAltHighBrush",
			ActualThemeVariant, out object? resolved) && resolved is IBrush r ? r : Brushes.White;
		context.DrawRectangle(background, new Pen(new SolidColorBrush(Color.Parse("#80808080")), 1),
			new Rect(panelLeft, panelTop, panelWidth, panelHeight), 3, 3);
		double textTop = panelTop + 4;
		foreach (var text in lines)
		{
			context.DrawText(text, new Point(panelLeft + 6, textTop));
			textTop += text.Height + 1;
		}
	}

	/// <summary>
	/// Picks a scale for the graph so the top doesn't change on a whim.
	/// When the lines grow above the top, a new scale is picked. This way the data
	/// fills the whole graph. Also the ticks change in big steps instead of at a steady pace.
	/// When the lines fall below <see cref="ShrinkBelow"/> of the range, the top steps down
	/// to the closest place the ticks allow, so the graph doesn't stay small when everything goes down.
	/// The unit changes so the numbers stay small.
	/// </summary>
	public static (double Top, double UnitBytes, string Unit, double TickStep) StableScale(
		(double Top, double UnitBytes, string Unit, double TickStep)? current, double highest)
	{
		// The current scale is kept while the highest value lies between ShrinkBelow of the top
		// and the top itself. With a top of 1024, a highest value of 400 keeps it because 400 ≥
		// 358.4. A value of 300 or 1100 picks a new scale.
		if (current is { } c && highest <= c.Top && highest >= c.Top * ShrinkBelow)
			return c;

		return Scale(highest);
	}

	public static (double Top, double UnitBytes, string Unit, double TickStep) Scale(double highest)
	{
		// The axis starts at KiB/s and never shows B/s. At 5 MiB/s the value is at least 1024², so
		// the unit moves to MiB/s. At 500 B/s it stays at KiB/s as about 0.49, which gives a step
		// of 0.2 and a top of 0.8.
		int unit = 1;
		while (unit < Units.Length - 1 && highest >= Math.Pow(1024, unit + 1)) unit++;

		double divisor = Math.Pow(1024, unit);
		double value = highest / divisor;

		// The smallest step of 1, 2, 2.5, 5 or 10 times a power of ten for which four steps reach the value.
		double minimum = Math.Max(value, 1e-9) / 4;
		// Log10 of zero is negative infinity, hence the 1e-9 floor above. The minimum lies between
		// 1 and 10 times this power, so the multiplier 10 always passes and First never throws.
		// For 3.7 the power is 0.1 and the step is 1, so the top is 4.
		double power = Math.Pow(10, Math.Floor(Math.Log10(minimum)));
		double step = new[] { 1.0, 2, 2.5, 5, 10 }.Select(m => m * power).First(s => s * 4 >= value);
		// With no data each tick is 0.25, so the top is one unit. The top is never zero, which
		// matters because Y divides by it.
		if (value == 0) step = 0.25;
		// UnitBytes × TickStep × i is one tick in bytes per second.
		return (step * 4 * divisor, divisor, Units[unit], step);
	}

	/// <summary>
	/// Decimals follow the tick size. A step of 0.25 shows 0.25 and 0.5, while a step of 1 shows
	/// whole numbers.
	/// </summary>
	private static string FormatValue(double value, double step) =>
		value.ToString(step >= 1 ? "0" : step >= 0.1 ? "0.0#" : "0.0##", CultureInfo.CurrentCulture);

	public static string FormatSpeed(double bytesPerSecond)
	{
		int unit = 0;
		double value = bytesPerSecond;
		// 1536 gives "1.5 KiB/s", and 200000 gives "195 KiB/s" with no decimal because the value
		// is at least 100.
		while (unit < Units.Length - 1 && value >= 1024) { value /= 1024; unit++; }
		return value.ToString(unit == 0 || value >= 100 ? "0" : "0.0", CultureInfo.CurrentCulture) + " " + Units[unit];
	}
}
