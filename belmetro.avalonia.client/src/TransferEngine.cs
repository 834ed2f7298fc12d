using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using belmetro.client.Transfers;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client;

/// <summary>
/// The transfer queue on the file service's channel: it starts the waiting items, at most
/// <see cref="Parallel"/> at a time, each on belmetro.server's wire side (an upload on its own
/// <see cref="FileSendManager"/>, a download on a <see cref="FileReceiver"/> the server's sender is
/// pointed at), and keeps the items' status, progress and speed.
/// <para>
/// Everything but the connection's callbacks runs through <c>post</c> (the UI thread), so the items
/// and the collection change only there. Whatever reached the destination stays: a stopped or lost
/// item goes on from there (a resume) when it starts again, which it does by itself after the next
/// login when the connection was lost.
/// </para>
/// </summary>
public sealed class TransferEngine : IMessageReceiver
{
	/// <summary>How the server says an upload meets a file that is there while the intent is to ask.</summary>
	private static readonly string AlreadyThere = SafeError.Describe(new IOException(null, unchecked((int)0x800700B7)));

	private const int BytesPerMbit = 1000 * 1000 / 8;

	/// <summary>The detail of an item whose destination was there and kept (Skip): nothing was sent.</summary>
	public const string Skipped = "Skipped: the file there is kept as it was";

	private readonly ObservableCollection<TransferItem> _items;
	private readonly Action<Action> _post;
	private readonly Dictionary<TransferItem, Run> _runs = new();
	private readonly ConcurrentDictionary<uint, Run> _byFileId = new();
	private readonly List<TransferItem> _questions = new();
	private readonly Timer _timer;
	private IMessageSender? _communicator;
	private bool _online;
	private bool _asking;
	private int _parallel = 5;
	private int _nextOrder = 1;
	private int _nextFileId;

	/// <summary>One start of an item on the wire.</summary>
	private sealed class Run
	{
		public required TransferItem Item;
		public required uint FileId;
		public FileSendManager? Sender;
		public FileReceiver? Receiver;
		/// <summary>Bytes at the destination; written from the connection's threads.</summary>
		public long Bytes;
		/// <summary>Where this start went on from; -1 until the receiver has said.</summary>
		public long Offset = -1;
		public readonly DateTime Started = DateTime.Now;
		public DateTime LastAt = DateTime.Now;
		public long LastBytes;
	}

	public TransferEngine(ObservableCollection<TransferItem> items, Action<Action> post)
	{
		_items = items;
		_post = post;
		_timer = new Timer(_ => _post(Tick), null, 500, 500);
	}

	/// <summary>The list changed: an item was added, removed, changed status, or moved on.</summary>
	public event Action? Changed;

	public event Action<TransferItem>? ItemStatusChanged;

	/// <summary>Asks what to do with a file that is already at the destination; null leaves the item stopped.</summary>
	public Func<TransferItem, Task<FileExcistIntent?>>? Ask { get; set; }

	/// <summary>How many items are on the wire at once.</summary>
	public int Parallel
	{
		get => _parallel;
		set { _parallel = Math.Max(1, value); Pump(); }
	}

	/// <summary>The limit in Mbit/s new items start with; 0 for none.</summary>
	public int SpeedLimitMbit { get; set; }

	public uint RoundtripId { get; set; }

	public IMessageSender Communicator
	{
		get => _communicator!;
		set
		{
			// An upload's progress comes from the transport it goes out on.
			if (_communicator is not null) _communicator.SendProgress -= SendProgress;
			_communicator = value;
			if (_communicator is not null) _communicator.SendProgress += SendProgress;
		}
	}

	/// <summary>Subscribed on a logged-in channel: what waits goes out.</summary>
	public void Initialize() => _post(() =>
	{
		_online = true;
		Pump();
	});

	public void ReceiveMessage(Message msg)
	{
		// The server refuses a download whose source is not in the share, under the file's id.
		if ((Commands)msg.CommandId != Commands.BadPath) return;
		var refusal = msg.Decode<RequestRefusal>();
		if (_byFileId.TryGetValue((uint)refusal.Reference, out var run)) _post(() => End(run, TransferStatus.Error, refusal.Reason));
	}

	public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

	/// <summary>Queues new items behind the others.</summary>
	public void Add(IEnumerable<TransferItem> items)
	{
		foreach (var item in items)
		{
			item.Order = _nextOrder++;
			if (SpeedLimitMbit > 0) item.SetSpeedLimit(true, SpeedLimitMbit);
			_items.Add(item);
			SetStatus(item, TransferStatus.Queued);
		}
		Pump();
	}

	/// <summary>Stops the items that run or wait; what arrived stays for a resume.</summary>
	public void Stop(IEnumerable<TransferItem> items)
	{
		foreach (var item in items.ToList())
		{
			if (_runs.TryGetValue(item, out var run)) End(run, TransferStatus.Stopped);
			else if (item.Status is TransferStatus.Queued or TransferStatus.Pending)
			{
				// An open question about it is no longer heeded.
				_questions.Remove(item);
				SetStatus(item, TransferStatus.Stopped);
			}
		}
	}

	/// <summary>Queues stopped and failed items again.</summary>
	public void Resume(IEnumerable<TransferItem> items)
	{
		foreach (var item in items.Where(i => i.Status is TransferStatus.Stopped or TransferStatus.Error).ToList())
		{
			item.StatusDetail = null;
			SetStatus(item, TransferStatus.Queued);
		}
		Pump();
	}

	/// <summary>Takes the items off the list, stopping those that run.</summary>
	public void Delete(IEnumerable<TransferItem> items)
	{
		foreach (var item in items.ToList())
		{
			if (_runs.TryGetValue(item, out var run)) Release(run);
			_questions.Remove(item);
			_items.Remove(item);
		}
		Changed?.Invoke();
		Pump();
	}

	/// <summary>Sets the items' limit (0 for none), on the wire too for those that run.</summary>
	public void SetSpeedLimit(IEnumerable<TransferItem> items, int mbit)
	{
		foreach (var item in items)
		{
			item.SetSpeedLimit(mbit > 0, mbit);
			if (!_runs.TryGetValue(item, out var run)) continue;
			var limit = new SetSpeedLimitObject { FileId = run.FileId, HasSpeedLimit = mbit > 0, SpeedLimit = mbit * BytesPerMbit };
			// An upload's sender takes the limit as its receiver would send it; a download's
			// receiver asks the server's sender for it.
			run.Sender?.ReceiveMessage(new Message { CommandId = (uint)Commands.FileReceiverSetSpeedLimit, Data = Wire.Encode(limit) });
			run.Receiver?.SetSpeedLimit(limit.HasSpeedLimit, limit.SpeedLimit);
		}
	}

	/// <summary>The connection is gone: what runs waits (pending) for the next login, with what waits.</summary>
	public void ConnectionLost()
	{
		_online = false;
		foreach (var run in _runs.Values.ToList()) End(run, TransferStatus.Pending, "Waiting for the connection");
	}

	/// <summary>A deliberate disconnect: everything that runs or waits is stopped.</summary>
	public void StopAll()
	{
		_online = false;
		Stop(_items);
	}

	private void Pump()
	{
		while (_online && _runs.Count < _parallel)
		{
			var next = _items.FirstOrDefault(i => i.Status is TransferStatus.Queued or TransferStatus.Pending && !_runs.ContainsKey(i) && !_questions.Contains(i));
			if (next is null) return;
			Start(next);
		}
	}

	private void Start(TransferItem item)
	{
		// A download onto a file that is there asks here; an upload hears it from the server.
		if (item.Intent == FileExcistIntent.ShowUserOptions && item.SendDirection == TransferDirection.Download && File.Exists(item.DestinationFile))
		{
			AskAbout(item);
			return;
		}

		var channel = _communicator!;
		var run = new Run { Item = item, FileId = (uint)Interlocked.Increment(ref _nextFileId) };
		_runs[item] = run;
		_byFileId[run.FileId] = run;
		item.FileId = run.FileId;
		if (item.StartTime == DateTime.MinValue) item.StartTime = DateTime.Now;
		item.StopTime = DateTime.MinValue;
		item.StatusDetail = null;
		SetStatus(item, TransferStatus.Transferring);

		var init = new FileReceiverInit
		{
			ShareId = item.ShareId, ShareName = item.ShareName, FileId = run.FileId,
			SrcFilePath = item.SourceFile, DestFilePath = item.DestinationFile, Size = item.ActualSize,
			// A download asked above: the receiver makes the file before the server's word reaches it.
			Intent = item.Intent == FileExcistIntent.ShowUserOptions && item.SendDirection == TransferDirection.Download ? FileExcistIntent.Overwrite : item.Intent,
			HasSpeedLimit = item.SpeedLimitMbit is not null, SpeedLimit = (item.SpeedLimitMbit ?? 0) * BytesPerMbit,
		};

		if (item.SendDirection == TransferDirection.Upload)
		{
			run.Sender = new FileSendManager();
			run.Sender.FileDone += done => _post(() => Uploaded(run, done));
			channel.SubscribeMessages(run.Sender);
			run.Sender.AddFileToUpload([init]);
			return;
		}

		var receiver = run.Receiver = new FileReceiver(init, 0) { ReplyOnInitialize = false };
		receiver.FileReceiveData += _ =>
		{
			Interlocked.CompareExchange(ref run.Offset, receiver.Offset, -1);
			Interlocked.Exchange(ref run.Bytes, receiver.BytesOnDisk);
		};
		receiver.FileReceived += _ => _post(() => End(run, TransferStatus.Finished));
		receiver.FileReceiveError += (_, why) => _post(() => End(run, TransferStatus.Error, why));
		receiver.TransferStopped += _ => _post(() => End(run, TransferStatus.Stopped, "Stopped by the server"));
		channel.SubscribeMessages(receiver);
		if (receiver.HasError) return;   // the error event has ended it

		// The server's sender is pointed at the receiver set up here.
		init.ReceiverRoundtripId = receiver.RoundtripId;
		init.ReceiverReady = true;
		channel.Send(Wire.Encode(new[] { init }), (uint)Commands.FileReceiverServerInit, RoundtripId);
	}

	private void Uploaded(Run run, FileTransferItem done)
	{
		Interlocked.CompareExchange(ref run.Offset, done.Offset, -1);
		if (done.Landed) End(run, TransferStatus.Finished);
		else if (done.HasError && done.ErrorText == AlreadyThere && run.Item.Intent == FileExcistIntent.ShowUserOptions)
		{
			if (Release(run)) AskAbout(run.Item);
		}
		else End(run, done.HasError ? TransferStatus.Error : TransferStatus.Stopped, done.ErrorText);
	}

	private void End(Run run, TransferStatus status, string? why = null)
	{
		if (!Release(run)) return;
		var item = run.Item;
		item.StopTime = DateTime.Now;
		item.StatusDetail = why;
		item.ActualSpeed = 0;
		if (run.Offset >= 0) item.Offset = run.Offset;
		// A skip starts at the end of the file there: it stops with nothing sent, and a resume skips it again.
		bool skipped = status == TransferStatus.Finished && item.Intent == FileExcistIntent.SkipIfExist && run.Offset > 0;
		if (skipped)
		{
			status = TransferStatus.Stopped;
			item.StatusDetail = Skipped;
			item.TransferredBytes = 0;
			item.Progress = 0;
		}
		else if (status == TransferStatus.Finished)
		{
			item.TransferredBytes = item.ActualSize;
			item.Progress = 100;
		}
		// What this start wrote is this file's beginning: the next start goes on from it.
		else if (run.Bytes > 0 && item.Intent != FileExcistIntent.ResumeMd5) item.Intent = FileExcistIntent.Resume;
		SetStatus(item, status);
		if (skipped) item.StatusText = "Skipped";
		Pump();
	}

	/// <summary>Takes the run off the wire and the list; false when it has already ended.</summary>
	private bool Release(Run run)
	{
		if (!_runs.TryGetValue(run.Item, out var current) || current != run) return false;
		_runs.Remove(run.Item);
		_byFileId.TryRemove(run.FileId, out _);
		Sample(run);
		try
		{
			// Either tells the other side to stop when the file is still under way.
			run.Sender?.Dispose();
			run.Receiver?.Dispose("Released");
		}
		catch (Exception ex)
		{
			// The connection may be gone already; there is nobody left to tell.
			TransferLog.Error("transfers", run.FileId, "release", ex);
		}
		return true;
	}

	private async void AskAbout(TransferItem item)
	{
		item.StatusDetail = "The file exists: waiting for an answer";
		_questions.Add(item);
		SetStatus(item, TransferStatus.Pending);
		if (_asking) return;

		// One question at a time, in the order they came.
		_asking = true;
		while (_questions.Count > 0)
		{
			var asked = _questions[0];
			FileExcistIntent? answer = Ask is { } ask ? await ask(asked) : null;
			// Taken off only now, so the queue does not start it while the question is open.
			if (!_questions.Remove(asked)) continue;
			asked.StatusDetail = null;
			if (answer is { } intent) asked.Intent = intent;
			SetStatus(asked, answer is null ? TransferStatus.Stopped : TransferStatus.Queued);
			Pump();
		}
		_asking = false;
	}

	private void SetStatus(TransferItem item, TransferStatus status)
	{
		if (item.Status != status)
		{
			item.Status = status;
			ItemStatusChanged?.Invoke(item);
		}
		Changed?.Invoke();
	}

	private void SendProgress(uint messageReference, ulong totalBytes, ulong sentBytes, int lastMessageDataSize, bool isDone)
	{
		// An upload's data goes out under its file id; totalBytes is what was left at its start.
		if (!_byFileId.TryGetValue(messageReference, out var run) || run.Sender is null) return;
		long offset = run.Item.ActualSize - (long)totalBytes;
		Interlocked.CompareExchange(ref run.Offset, offset, -1);
		Interlocked.Exchange(ref run.Bytes, offset + (long)sentBytes);
	}

	private void Tick()
	{
		if (_runs.Count == 0) return;
		foreach (var run in _runs.Values) Sample(run);
		Changed?.Invoke();
	}

	/// <summary>Brings the item's bytes, progress and speeds up to the run's.</summary>
	private static void Sample(Run run)
	{
		var item = run.Item;
		var now = DateTime.Now;
		long bytes = Interlocked.Read(ref run.Bytes);
		long offset = Interlocked.Read(ref run.Offset);
		if (offset >= 0)
		{
			// What a resume found there is not counted as speed; the data comes in blocks, so the
			// current speed is smoothed over the last samples.
			double seconds = (now - run.LastAt).TotalSeconds;
			if (seconds > 0) item.ActualSpeed = (item.ActualSpeed + (bytes - Math.Max(run.LastBytes, offset)) / seconds) / 2;
			item.ActualAvgSpeed = (bytes - offset) / Math.Max(0.001, (now - run.Started).TotalSeconds);
		}
		run.LastBytes = bytes;
		run.LastAt = now;
		item.TransferredBytes = bytes;
		if (item.ActualSize > 0) item.Progress = Math.Round(100.0 * bytes / item.ActualSize, 1);
	}
}
