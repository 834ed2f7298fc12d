using System.IO;

namespace belmetro.avalonia.client.Controls;

public sealed class EditSourceException(string message) : IOException(message);

public static class EditFileSources {
	/// <summary>Chunk size for whole-file reads.</summary>
	public const int RangeBytes = 4194304;

	public static async Task<(byte[] Content, EditFileStat Stat)> ReadWholeAsync(IEditFileSource source, EditFileStat stat, CancellationToken cancellationToken = default) {
		for (var attempt = 0; ; attempt++) {
			// Re-checked on each attempt, because a retry uses the size the last chunk reported.
			if (stat.Size > 26214400L) throw new EditSourceException("Too large to load whole: " + EditorLimits.Size(stat.Size));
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
