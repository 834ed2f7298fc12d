using System.Collections.Generic;
using belmetro.server.FileServer;

namespace belmetro.avalonia.client.ViewModels;

/// <summary>One choice of what a transfer does with a file that already exists at the destination.</summary>
public sealed class FileExistIntentItem
{
	private FileExistIntentItem(FileExcistIntent value, string text)
	{
		Value = value;
		Text = text;
	}

	/// <summary>The choices offered; index 2 (ask) is the initial default.</summary>
	public static IReadOnlyList<FileExistIntentItem> All { get; } =
	[
		new(FileExcistIntent.Overwrite, "Overwrite"),
		new(FileExcistIntent.Resume, "Resume"),
		new(FileExcistIntent.ShowUserOptions, "Ask"),
		new(FileExcistIntent.ResumeMd5, "Resume (check)"),
		new(FileExcistIntent.SkipIfExist, "Skip"),
	];

	public FileExcistIntent Value { get; }

	public string Text { get; }
}
