using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace belmetro.avalonia.client.Controls;

/// <summary>The lines of an <see cref="ActivityLog"/>, newest at the bottom, kept in view as they come.</summary>
public sealed class LogView : UserControl
{
	private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#E53935"));
	private static readonly IBrush CommandBrush = new SolidColorBrush(Color.Parse("#3A8EE6"));
	private static readonly IBrush ResponseBrush = new SolidColorBrush(Color.Parse("#7CB342"));

	private readonly ListBox _list = new()
	{
		SelectionMode = SelectionMode.Multiple,
		ItemTemplate = new FuncDataTemplate<ActivityLog.Entry>((entry, _) =>
		{
			// A container the list recycles is given no entry for a moment.
			if (entry is null) return new SelectableTextBlock();
			var line = new SelectableTextBlock { Text = $"{entry.Time:HH:mm:ss}  {entry.Kind,-8}  {entry.Text}", FontFamily = new FontFamily("monospace") };
			// Plain status lines keep the theme's colour.
			IBrush? brush = entry.Kind switch
			{
				ActivityLog.Kind.Error => ErrorBrush,
				ActivityLog.Kind.Command => CommandBrush,
				ActivityLog.Kind.Response => ResponseBrush,
				_ => null,
			};
			if (brush is not null) line.Foreground = brush;
			return line;
		}),
	};

	private ActivityLog? _log;

	public LogView()
	{
		// One line a row, without the list's roomy default padding.
		_list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters = { new Setter(PaddingProperty, new Avalonia.Thickness(4, 0)), new Setter(MinHeightProperty, 0d) },
		});
		Content = _list;
	}

	public ActivityLog? Log
	{
		get => _log;
		set
		{
			if (_log is not null) _log.Entries.CollectionChanged -= Added;
			_log = value;
			if (_log is not null) _log.Entries.CollectionChanged += Added;
			_list.ItemsSource = _log?.Entries;
		}
	}

	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		// Lines that came while another tab was in front were not scrolled to: the newest is shown now.
		if (_log is { Entries.Count: > 0 } log)
			Dispatcher.UIThread.Post(() => _list.ScrollIntoView(log.Entries[^1]), DispatcherPriority.Background);
	}

	private void Added(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// After the list has taken the change in: scrolling from inside the change meets a list that
		// does not hold the new line yet.
		if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems?[0] is { } entry)
			Dispatcher.UIThread.Post(() => _list.ScrollIntoView(entry), DispatcherPriority.Background);
	}
}
