using System.IO;

namespace belmetro.avalonia.client.Controls;

/// <summary>Enumerates one directory. A per-entry attribute read (<see cref="FileSystemInfo.LastWriteTime"/> /
/// length) can throw between listing the entries and classifying them; such a read falls back to a default
/// rather than aborting the whole scan, so one bad file does not blank every sibling.</summary>
public static class DirectoryScanner {
	/// <summary>
	/// No recursion, no "." or "..", System entries skipped, and entries that cannot be opened are
	/// left out instead of throwing.
	/// </summary>
	private static readonly EnumerationOptions Options = new() {
		IgnoreInaccessible = true,
		RecurseSubdirectories = false,
		ReturnSpecialDirectories = false,
		AttributesToSkip = FileAttributes.System,
	};
	private static readonly Comparison<FileItem> NameComparer = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
	private static readonly Comparison<string> PathComparer = (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>Returns the child directories as paths under <paramref name="path"/>, sorted. Files and special
	/// entries are ignored, so this is cheap enough for every node the user peeks at.</summary>
	public static List<string>? ScanDirectories(string path, CancellationToken token) {
		var directories = new List<string>();

		foreach (var directory in Directory.EnumerateDirectories(path, "*", Options)) {
			// Null means cancelled and must stay distinct from an empty list; DirectoryNode relies
			// on that to avoid caching the attempt. Other enumeration errors propagate.
			if (token.IsCancellationRequested) return null;
			directories.Add(directory);
		}

		// All paths share one parent, so sorting full paths ignoring case gives name order.
		directories.Sort(PathComparer);
		return directories;
	}

	/// <summary>Full listing — directories then files, each sorted by name.</summary>
	public static FileItem[]? Scan(string path, CancellationToken token) {
		var directories = new List<FileItem>();
		var files = new List<FileItem>();

		foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", Options)) {
			if (token.IsCancellationRequested) return null;

			if (entry is DirectoryInfo dir) {
				// Directories carry no length.
				directories.Add(new FileItem(path, dir.Name, 0, SafeWriteTime(dir), isDirectory: true));
				continue;
			}

			// Any entry that is not a directory is handled as a file.
			var file = (FileInfo) entry;
			files.Add(new FileItem(path, file.Name, SafeLength(file), SafeWriteTime(file), isDirectory: false));
		}

		directories.Sort(NameComparer);
		files.Sort(NameComparer);

		var merged = new FileItem[directories.Count + files.Count];
		directories.CopyTo(merged, 0);
		files.CopyTo(merged, directories.Count);
		return merged;
	}

	private static long SafeLength(FileInfo file) {
		try { return file.Length; } catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; }
	}

	private static DateTime SafeWriteTime(FileSystemInfo entry) {
		try { return entry.LastWriteTime; } catch (IOException) { return DateTime.MinValue; } catch (UnauthorizedAccessException) { return DateTime.MinValue; }
	}
}
