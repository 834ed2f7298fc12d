using System.IO;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;

namespace belmetro.avalonia.client.Controls;

/// <summary>Where the editor and the big file viewer read a file from, a range at a time.</summary>
public interface IEditFileSource {
	Task<EditFileRange> ReadAsync(long offset, int length, CancellationToken cancellationToken = default);
	Task<EditFileStat> StatAsync(CancellationToken cancellationToken = default);
}

/// <summary>A file's size, last write time (UTC ticks) and whether it may be written.</summary>
public sealed record EditFileStat(long Size, long Modified, bool IsReadOnly);

/// <summary>A file on this computer.</summary>
public sealed class LocalEditFileSource(string path) : IEditFileSource {
	public Task<EditFileStat> StatAsync(CancellationToken cancellationToken = default) => Task.Run(() => {
		var info = new FileInfo(path);
		if (!info.Exists) throw new FileNotFoundException("The file is not there", path);
		return new EditFileStat(info.Length, info.LastWriteTimeUtc.Ticks, info.IsReadOnly);
	}, cancellationToken);

	public async Task<EditFileRange> ReadAsync(long offset, int length, CancellationToken cancellationToken = default) {
		// Shared as the server shares a file it reads, so a file still being written can be read.
		await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 4096, true);
		var size = file.Length;
		var content = new byte[Math.Clamp(size - offset, 0, length)];
		file.Position = Math.Min(offset, size);
		var read = await file.ReadAtLeastAsync(content, content.Length, false, cancellationToken).ConfigureAwait(false);
		return new EditFileRange { Offset = offset, Content = read == content.Length ? content : content[..read], Size = size, Modified = File.GetLastWriteTimeUtc(path).Ticks };
	}
}

/// <summary>Bytes already read whole, for the viewer: a file from a server that sends files only whole.</summary>
public sealed class MemoryEditFileSource(byte[] bytes, EditFileStat stat) : IEditFileSource {
	public Task<EditFileStat> StatAsync(CancellationToken cancellationToken = default) => Task.FromResult(stat);

	public Task<EditFileRange> ReadAsync(long offset, int length, CancellationToken cancellationToken = default) {
		var from = (int)Math.Min(offset, bytes.Length);
		return Task.FromResult(new EditFileRange { Offset = offset, Content = bytes[from..(int)Math.Min(bytes.Length, from + (long)length)], Size = stat.Size, Modified = stat.Modified });
	}
}

public sealed class EditSourceException(string message) : IOException(message);

public static class EditFileSources {
	/// <summary>Chunk size for whole-file reads.</summary>
	public const int RangeBytes = FileCommandManager.MaxEditRangeBytes;

	public static async Task<(byte[] Content, EditFileStat Stat)> ReadWholeAsync(IEditFileSource source, EditFileStat stat, CancellationToken cancellationToken = default) {
		for (var attempt = 0; ; attempt++) {
			// Re-checked on each attempt, because a retry uses the size the last chunk reported.
			if (stat.Size > EditorLimits.FullLoadBytes) throw new EditSourceException("Too large to load whole: " + EditorLimits.Size(stat.Size));
			// A zero-size file skips the read loop and returns an empty array.
			var content = new byte[stat.Size];
			var torn = false;
			for (long offset = 0; offset < stat.Size;) {
				// A 10,000,000-byte file is read as 4194304, 4194304 and 1611392 bytes.
				var chunk = await source.ReadAsync(offset, (int) Math.Min(RangeBytes, stat.Size - offset), cancellationToken).ConfigureAwait(false);
				// A changed size or timestamp restarts the read from offset 0 with the new stat.
				// An empty chunk also restarts it, because the offset could not advance.
				if (chunk.Size != stat.Size || chunk.Modified != stat.Modified || chunk.Content.Length == 0) {
					torn = true;
					stat = stat with { Size = chunk.Size, Modified = chunk.Modified };
					break;
				}
				chunk.Content.CopyTo(content, offset);
				offset += chunk.Content.Length;
			}
			if (!torn) return (content, stat);
			// Attempts 0, 1 and 2 give three full reads at most.
			if (attempt >= 2) throw new EditSourceException("The file kept changing while it was read");
		}
	}
}
