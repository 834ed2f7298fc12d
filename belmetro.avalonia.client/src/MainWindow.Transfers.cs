using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.client.ViewModels;
using belmetro.client.Transfers;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client;

/// <summary>The transfer list: starting transfers from the browsers, the jobs, filters, status bins and the list's menu.</summary>
public partial class MainWindow
{
	private void LocalFilebrowser_OnFilesToTransfer(TransferRequest request) =>
		Queue(TransferDirection.Upload, request.Files, request.BasePath, request.TargetFolder ?? RemoteFileBrowser.CurrentPath);

	private void RemoteFileBrowser_OnFilesToTransfer(TransferRequest request) =>
		Queue(TransferDirection.Download, request.Files, request.BasePath, request.TargetFolder ?? LocalFilebrowser.CurrentPath,
			request.ShareId, request.ShareName);

	/// <summary>Rows of one browser dropped on the other: they go to the folder dropped on, else the target's own.</summary>
	private void Browser_OnRowsDropped(FileBrowserView target, FileBrowserView.DraggedRows rows, string? folder)
	{
		if (rows.From != target) rows.From.TransferDropped(target, rows.Rows, folder ?? target.CurrentPath);
	}

	/// <summary>
	/// One job for the files: each goes from under <paramref name="basePath"/> to the same place
	/// under <paramref name="targetFolder"/>. A remote side is <paramref name="shareId"/> (the remote
	/// browser's share when not given), with share paths.
	/// </summary>
	private void Queue(TransferDirection direction, IReadOnlyList<FileItem> files, string basePath, string targetFolder,
		string? shareId = null, string? shareName = null)
	{
		if (files.Count == 0) return;
		shareId ??= RemoteFileBrowser.ShareId;
		shareName ??= RemoteFileBrowser.ShareName;
		bool up = direction == TransferDirection.Upload;
		string remote = RemoteFileBrowser.OnServer(shareName, up ? targetFolder : basePath);
		var job = new TransferJob(_nextJobNumber++, direction, up ? basePath : remote, up ? remote : targetFolder);

		foreach (var file in files)
		{
			// The part under the base folder, in this machine's separators.
			string full = up ? file.FullPath : WirePath.ToLocal(file.FullPath);
			string from = up ? basePath : WirePath.ToLocal(basePath);
			string relative = full.StartsWith(from, StringComparison.Ordinal) ? full[from.Length..].TrimStart(Path.DirectorySeparatorChar) : file.Name;
			string destination = up
				? targetFolder.TrimEnd('\\') + '\\' + WirePath.ToWire(relative)
				: Path.Combine(targetFolder, relative);
			job.Items.Add(new TransferItem
			{
				Job = job,
				SendDirection = direction,
				Direction = up ? "Upload" : "Download",
				Intent = DefaultIntent,
				ShareId = shareId,
				ShareName = shareName,
				FileName = file.Name,
				SourceFile = file.FullPath,
				SourceFolder = up ? Path.GetDirectoryName(file.FullPath) ?? basePath : RemoteParent(file.FullPath),
				DestinationFile = destination,
				DestinationFolder = up ? RemoteParent(destination) : Path.GetDirectoryName(destination) ?? targetFolder,
				ActualSize = file.Size,
				Size = EditorLimits.Size(file.Size),
			});
		}

		Jobs.Add(job);
		_transfers.Add(job.Items);
	}

	private static string RemoteParent(string path) => path.LastIndexOf('\\') is > 0 and var at ? path[..at] : "\\";

	private void LogTransfer(TransferItem item)
	{
		string what = $"{item.Direction} of {item.FileName}";
		switch (item.Status)
		{
			case TransferStatus.Transferring: _activity.Command($"{what}: {item.SourceFile} \u2192 {item.DestinationFile}"); break;
			case TransferStatus.Finished: _activity.Response($"{what} finished ({item.Size})"); break;
			case TransferStatus.Stopped when item.StatusDetail == TransferEngine.Skipped: _activity.Status($"{what} skipped: {item.DestinationFile} is kept as it was"); break;
			case TransferStatus.Stopped: _activity.Status($"{what} stopped at {item.ProgressText}"); break;
			case TransferStatus.Pending when item.StatusDetail is { } detail: _activity.Status($"{what}: {detail}"); break;
			case TransferStatus.Error: _activity.Error($"{what} failed: {item.StatusDetail}"); break;
		}
	}

	/// <summary>Rebuilds the list soon; many changes in a row make one rebuild.</summary>
	private void RequestTransferFilter()
	{
		_filterWanted = true;
		if (!_filterTimer.IsEnabled) _filterTimer.Start();
	}

	private void FilterTimer_Tick(object? sender, EventArgs e)
	{
		_filterTimer.Stop();
		if (_filterWanted) ApplyTransferFilter();
	}

	/// <summary>
	/// Shows the jobs that have items in the ticked bins, with those items under the expanded ones,
	/// and counts each bin. The first call (from the constructor) also sets up the job rows and the
	/// question about existing files.
	/// </summary>
	private void ApplyTransferFilter()
	{
		_filterWanted = false;
		if (!transferGrid.DataTemplates.Any(t => t is FuncDataTemplate<TransferJob>))
		{
			var root = new WindowRoot(this);
			transferGrid.DataTemplates.Add(new FuncDataTemplate<TransferJob>((_, _) => (Control)JobRowTemplate.BuildJobRow(root)));
			_transfers.Ask = AskExistingAsync;
		}

		var ticked = new List<TransferStatus>();
		void Bin(CheckBox box, TextBlock count, params TransferStatus[] statuses)
		{
			count.Text = $"({Transfers.Count(t => statuses.Contains(t.Status))})";
			if (box.IsChecked == true) ticked.AddRange(statuses);
		}
		Bin(chkActive, lblCountActive, TransferStatus.Transferring);
		Bin(chkPending, lblCountPending, TransferStatus.Pending, TransferStatus.Queued);
		Bin(chkStopped, lblCountStopped, TransferStatus.Stopped);
		Bin(chkCompleted, lblCountCompleted, TransferStatus.Finished);
		Bin(chkFailed, lblCountFailed, TransferStatus.Error);

		var visible = new List<object>();
		foreach (var job in Jobs)
		{
			var items = job.Items.Where(i => ticked.Contains(i.Status)).ToList();
			if (items.Count == 0) continue;
			job.Refresh();
			visible.Add(job);
			if (job.IsExpanded) visible.AddRange(items);
		}

		var finished = Transfers.Where(t => t.Status == TransferStatus.Finished).ToList();
		lblTransferStatus.Text = $"Transferred {finished.Count} of {Transfers.Count} files (transferred {EditorLimits.Size(finished.Sum(t => t.ActualSize))} of {EditorLimits.Size(Transfers.Sum(t => t.ActualSize))} )";

		if (visible.SequenceEqual(_visibleTransfers)) return;
		// A new list keeps what was selected and is still there.
		var selected = transferGrid.SelectedItems?.Cast<object>().Where(visible.Contains).ToList() ?? [];
		_visibleTransfers = visible;
		transferGrid.ItemsSource = visible;
		foreach (var row in selected) transferGrid.SelectedItems?.Add(row);
	}

	/// <summary>The root object the job row's builder (BuildJobRow) asks for: this window.</summary>
	private sealed class WindowRoot(MainWindow window) : IServiceProvider, IRootObjectProvider
	{
		public object RootObject => window;
		public object IntermediateRootObject => window;
		public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
	}

	private async Task<FileExcistIntent?> AskExistingAsync(TransferItem item)
	{
		FileExcistIntent? answer = null;
		var dialog = new Window
		{
			Title = "The file exists",
			Width = 460,
			SizeToContent = SizeToContent.Height,
			CanResize = false,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
		};
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
		foreach (var (text, intent) in new (string, FileExcistIntent?)[]
			{ ("Overwrite", FileExcistIntent.Overwrite), ("Resume", FileExcistIntent.Resume), ("Skip", FileExcistIntent.SkipIfExist), ("Stop", null) })
		{
			var button = new Button { Content = text, MinWidth = 80, IsCancel = intent is null };
			button.Click += (_, _) => { answer = intent; dialog.Close(); };
			buttons.Children.Add(button);
		}
		dialog.Content = new StackPanel
		{
			Margin = new Thickness(20),
			Spacing = 20,
			Children =
			{
				new SelectableTextBlock { Text = $"{item.DestinationFile} already exists. What should the {item.Direction.ToLowerInvariant()} of {item.FileName} do?", TextWrapping = Avalonia.Media.TextWrapping.Wrap },
				buttons,
			},
		};
		await dialog.ShowDialog(this);
		return answer;
	}

	private void ParallelTransfers_Changed(object? sender, TextChangedEventArgs e)
	{
		if (_transfers is not null && int.TryParse(tbParallelTransfers.Text, out int parallel) && parallel > 0) _transfers.Parallel = parallel;
	}

	private void TransferFilter_Changed(object? sender, RoutedEventArgs e) => RequestTransferFilter();

	private void BinPending_Click(object? sender, RoutedEventArgs e) => DeleteTransfers(Transfers.Where(t => t.Status is TransferStatus.Pending or TransferStatus.Queued));
	private void BinStopped_Click(object? sender, RoutedEventArgs e) => DeleteTransfers(Transfers.Where(t => t.Status == TransferStatus.Stopped));
	private void BinCompleted_Click(object? sender, RoutedEventArgs e) => DeleteTransfers(Transfers.Where(t => t.Status == TransferStatus.Finished));
	private void BinFailed_Click(object? sender, RoutedEventArgs e) => DeleteTransfers(Transfers.Where(t => t.Status == TransferStatus.Error));

	private void DeleteTransfers(IEnumerable<TransferItem> items)
	{
		var gone = items.ToList();
		_transfers.Delete(gone);
		foreach (var item in gone) (item.Job as TransferJob)?.Items.Remove(item);
		foreach (var job in Jobs.Where(j => j.Items.Count == 0).ToList()) Jobs.Remove(job);
		RequestTransferFilter();
	}

	/// <summary>A press on the empty space below the rows lets go of the selection.</summary>
	private void TransferGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true) is null) transferGrid.SelectedItems?.Clear();
	}

	/// <summary>The selected items, those of selected jobs included.</summary>
	private List<TransferItem> PickedTransfers() =>
		(transferGrid.SelectedItems?.Cast<object>() ?? [])
		.SelectMany(row => row is TransferJob job ? job.Items : row is TransferItem item ? [item] : [])
		.Distinct().ToList();

	/// <summary>Limits the selection to the menu item's Tag in Mbit/s ("0": none); with nothing selected, every transfer and those to come.</summary>
	private void SpeedLimit_Click(object? sender, RoutedEventArgs e)
	{
		if (sender is not MenuItem { Tag: string tag } || !int.TryParse(tag, out int mbit)) return;
		var picked = PickedTransfers();
		if (picked.Count == 0)
		{
			_transfers.SpeedLimitMbit = mbit;
			picked = Transfers.Where(t => t.Status != TransferStatus.Finished).ToList();
			_activity.Status(mbit > 0 ? $"Every transfer is limited to {mbit} Mbit/s" : "Transfers are not limited");
		}
		_transfers.SetSpeedLimit(picked, mbit);
	}

	private void StopTransfer_Click(object? sender, RoutedEventArgs e) => _transfers.Stop(PickedTransfers());

	private void ResumeTransfer_Click(object? sender, RoutedEventArgs e) => _transfers.Resume(PickedTransfers());

	private void DeleteTransfer_Click(object? sender, RoutedEventArgs e) => DeleteTransfers(PickedTransfers());

	private void JobExpander_Click(object? sender, RoutedEventArgs e)
	{
		if ((sender as Control)?.DataContext is not TransferJob job) return;
		job.Toggle();
		e.Handled = true;
		ApplyTransferFilter();
	}
}
