using System;
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace belmetro.avalonia.client;

/// <summary>
/// The session's log: what the program did, what it asked the server and what came back. Lines
/// may be written from any thread; <see cref="Entries"/> changes only on the UI thread, so a view
/// can bind to it.
/// </summary>
public sealed class ActivityLog
{
	/// <summary>The oldest lines go once there are more than this.</summary>
	private const int Kept = 5000;

	public enum Kind { Status, Error, Command, Response }

	public sealed record Entry(DateTime Time, Kind Kind, string Text);

	public ObservableCollection<Entry> Entries { get; } = new();

	public void Status(string text) => Add(Kind.Status, text);
	public void Error(string text) => Add(Kind.Error, text);
	public void Command(string text) => Add(Kind.Command, text);
	public void Response(string text) => Add(Kind.Response, text);

	private void Add(Kind kind, string text)
	{
		var entry = new Entry(DateTime.Now, kind, text);
		Dispatcher.UIThread.Post(() =>
		{
			Entries.Add(entry);
			if (Entries.Count > Kept) Entries.RemoveAt(0);
		});
	}
}
