using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace belmetro.avalonia.client.Controls;

/// <summary>The lines a <see cref="SpeedHistory"/> keeps and a <see cref="SpeedGraph"/> draws.</summary>
public enum SpeedSeries { TotalUpload, TotalDownload, PayloadUpload, PayloadDownload, OverheadUpload, OverheadDownload }

/// <summary>
/// The session's traffic: the <see cref="SpeedGraph"/> with a legend that picks the lines shown and
/// the time range it covers.
/// </summary>
public sealed class SpeedView : UserControl
{
	private static readonly (string Text, int Seconds)[] Ranges =
		[("1 minute", 60), ("5 minutes", 300), ("15 minutes", 900), ("1 hour", 3600), ("6 hours", 6 * 3600), ("24 hours", SpeedHistory.Capacity)];

	private readonly SpeedGraph _graph = new();

	public SpeedView()
	{
		var legend = new WrapPanel { Margin = new Avalonia.Thickness(5, 2) };
		foreach (var (series, name, color) in SpeedGraph.Lines)
		{
			var box = new CheckBox
			{
				Content = new TextBlock { Text = name, Foreground = new SolidColorBrush(color) },
				IsChecked = _graph.IsShown(series),
				Margin = new Avalonia.Thickness(0, 0, 12, 0),
			};
			box.IsCheckedChanged += (_, _) => _graph.Show(series, box.IsChecked == true);
			legend.Children.Add(box);
		}

		var range = new ComboBox { ItemsSource = Array.ConvertAll(Ranges, r => r.Text), SelectedIndex = 1, VerticalAlignment = VerticalAlignment.Center };
		range.SelectionChanged += (_, _) => _graph.Seconds = Ranges[Math.Max(0, range.SelectedIndex)].Seconds;
		legend.Children.Add(range);

		var panel = new DockPanel();
		DockPanel.SetDock(legend, Dock.Top);
		panel.Children.Add(legend);
		panel.Children.Add(_graph);
		Content = panel;
	}

	public SpeedHistory? History
	{
		get => _graph.History;
		set => _graph.History = value;
	}
}
