using System;
using System.Collections.Generic;
using System.Linq;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.common.Mvvm;
using belmetro.client.Transfers;

namespace belmetro.avalonia.client.ViewModels;

/// <summary>
/// One request's files (a button press or a drop) as a row of the transfer list: the sums of its
/// items, which it shows under it while expanded.
/// </summary>
public sealed class TransferJob : ViewModelBase
{
	public TransferJob(int number, TransferDirection direction, string from, string to)
	{
		Title = $"{(direction == TransferDirection.Upload ? "Upload" : "Download")} {number}";
		Dim = $"{from} \u2192 {to}";
	}

	public List<TransferItem> Items { get; } = new();

	public bool IsExpanded { get; private set; }

	/// <summary>The expander's glyph.</summary>
	public string Expanded => IsExpanded ? "\u25BE" : "\u25B8";

	public string Title { get; }
	public string Dim { get; }
	public string Tooltip { get; private set; } = string.Empty;
	public double ProgressUp { get; private set; }
	public double ProgressDown { get; private set; }
	public string SpeedUp { get; private set; } = string.Empty;
	public string BytesUp { get; private set; } = string.Empty;
	public string SpeedCurUp { get; private set; } = string.Empty;
	public string SpeedAvgUp { get; private set; } = string.Empty;
	public string Dim0 { get; private set; } = string.Empty;
	public string Dim1 { get; private set; } = string.Empty;
	public string Dim2 { get; private set; } = string.Empty;
	public string Dim3 { get; private set; } = string.Empty;
	public string Dim4 { get; private set; } = string.Empty;
	public bool IsDim2Warn { get; private set; }

	public void Toggle()
	{
		IsExpanded = !IsExpanded;
		OnPropertyChanged(nameof(Expanded));
	}

	/// <summary>Sums the items again and tells every binding.</summary>
	public void Refresh()
	{
		long size = Items.Sum(i => i.ActualSize);
		long done = Items.Sum(i => i.Status == TransferStatus.Finished ? i.ActualSize : i.TransferredBytes);
		double percent = size > 0 ? 100.0 * done / size : Items.All(i => i.Status == TransferStatus.Finished) ? 100 : 0;
		var running = Items.Where(i => i.Status == TransferStatus.Transferring).ToList();
		double speed = running.Sum(i => i.ActualSpeed);
		double average = running.Sum(i => i.ActualAvgSpeed);
		int Count(params TransferStatus[] statuses) => Items.Count(i => statuses.Contains(i.Status));

		bool up = Items.FirstOrDefault()?.SendDirection == TransferDirection.Upload;
		ProgressUp = up ? percent : 0;
		ProgressDown = up ? 0 : percent;
		SpeedUp = $"{percent:0}%";
		BytesUp = EditorLimits.Size(done);
		SpeedCurUp = Mbps(speed);
		SpeedAvgUp = Mbps(average);
		Tooltip = $"{EditorLimits.Size(done)} of {EditorLimits.Size(size)}";
		Dim0 = $"{Items.Count} file{(Items.Count == 1 ? "" : "s")}";
		Dim1 = $"{Count(TransferStatus.Finished)} finished";
		int failed = Count(TransferStatus.Error);
		Dim2 = failed > 0 ? $"{failed} failed" : string.Empty;
		IsDim2Warn = failed > 0;
		Dim3 = string.Join(", ", new[]
		{
			(running.Count, "running"), (Count(TransferStatus.Queued, TransferStatus.Pending), "waiting"), (Count(TransferStatus.Stopped), "stopped"),
		}.Where(p => p.Item1 > 0).Select(p => $"{p.Item1} {p.Item2}"));
		Dim4 = speed > 0 ? "ETA " + TimeSpan.FromSeconds(Math.Round((size - done) / speed)).ToString("c") : string.Empty;
		// An empty name tells every binding of this row.
		OnPropertyChanged(string.Empty);
	}

	private static string Mbps(double bytesPerSecond) => $"{bytesPerSecond * 8 / 1000 / 1000:0.0}Mbps";
}
