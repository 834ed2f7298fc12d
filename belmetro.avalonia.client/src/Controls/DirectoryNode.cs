using System.Diagnostics.CodeAnalysis;
using System.IO;
using belmetro.avalonia.common;
using belmetro.avalonia.common.Mvvm;

namespace belmetro.avalonia.client.Controls;

/// <summary>One file-browser row. A directory stays collapsed until it is opened for the first time, then
/// scans once and caches the result — a later expand does not rescan, so a slow or unreadable folder costs one
/// traversal, not one per expansion. Empty and unreadable directories are cached the same way.</summary>
public sealed class DirectoryNode : ViewModelBase {
	/// <summary>
	/// One shared sentinel instance; IsPlaceholder compares by reference, so every unloaded node's
	/// single child is this same object.
	/// </summary>
	private static readonly DirectoryNode[] Placeholder = [new()];
	/// <summary>
	/// The shared "loaded, nothing inside" value. ChildrenKnown treats any zero-count list as
	/// loaded, so this must never stand for "not yet scanned".
	/// </summary>
	private static readonly DirectoryNode[] Empty = [];

	private readonly Action<DirectoryNode>? _requestChildren;

	// Awaiters parked until children are loaded, or — for a share — known empty. See WaitForChildrenAsync.
	private TaskCompletionSource<bool>? _childrenReady;
	private bool _isExpanded;
	private bool _isLoading;
	/// <summary>
	/// Claimed by the compare-exchange in LoadAsync. Only a cancelled local scan and ReloadAsync
	/// put it back to 0.
	/// </summary>
	private int _loadState; // 0 fresh, 1 claimed (loading or loaded)
	private string? _name;
	private IReadOnlyList<DirectoryNode> _children = Placeholder;

	/// <summary>The placeholder sentinel row.</summary>
	private DirectoryNode() {
		_name = string.Empty;
		FullPath = null;
	}

	/// <summary>A node rooted at a filesystem path; children are that path's subdirectories.</summary>
	public DirectoryNode(string fullPath, string? displayName = null) {
		FullPath = fullPath;
		_name = displayName;
	}

	/// <summary>A node rooted at a (share, path) handle; children arrive over the wire.</summary>
	public DirectoryNode(string shareId, string sharePath, string displayName, Action<DirectoryNode> requestChildren) {
		ShareId = shareId;
		// An empty share path means the share's root and is stored as a single backslash.
		SharePath = string.IsNullOrEmpty(sharePath) ? "\\" : sharePath;
		_name = displayName;
		_requestChildren = requestChildren ?? throw new ArgumentNullException(nameof(requestChildren));
	}

	/// <summary>What kind of root or entry this node is.</summary>
	public DirectoryNodeKind Kind { get; init; }

	/// <summary>Last path segment, computed lazily on first read.</summary>
	public string Name => _name ??= SafeName(IsRemote ? SharePath! : FullPath!);

	/// <summary>The name shown in the tree — <see cref="Name"/> cleaned by <see cref="DisplayText.Clean"/>.</summary>
	public string DisplayName => DisplayText.Clean(Name);

	public string? FullPath { get; }
	public string? ShareId { get; }

	private static string SafeName(string path) {
		if (string.IsNullOrEmpty(path)) return string.Empty;
		// A backslash is always a separator here, even where the platform uses '/', so share paths
		// split the same way everywhere. For example, "/home/a/b/" trims to "/home/a/b" and yields
		// "b".
		var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\');
		var cut = trimmed.LastIndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\']);
		var segment = cut < 0 ? trimmed : trimmed[(cut + 1)..];
		return segment.Length > 0 ? segment : path; // a bare root ("/") is its own name
	}

	public string? SharePath { get; }

	/// <summary>True for a shared-folder handle, false for an ordinary filesystem directory.</summary>
	[MemberNotNullWhen(true, nameof(SharePath))]
	[MemberNotNullWhen(true, nameof(_requestChildren))]
	public bool IsRemote => _requestChildren is not null;

	/// <summary>Null for root nodes; otherwise the node this one descends from.</summary>
	public DirectoryNode? Parent { get; internal set; }
	/// <summary>True for the sentinel child used to give an expandable node its expander until its children load.</summary>
	public bool IsPlaceholder => ReferenceEquals(this, Placeholder[0]);
	/// <summary>True once children are loaded and there is at least one real (non-placeholder) child.</summary>
	public bool HasRealChildren => _children.Count > 0 && !_children[0].IsPlaceholder;
	/// <summary>True once children have loaded at least once — the row counterpart of <see cref="_childrenReady"/>,
	/// signalled from the <see cref="Children"/> setter. An empty directory loads to the shared empty array and
	/// reads as loaded; an unexpanded node still holds the single <see cref="Placeholder"/> and does not.</summary>
	public bool ChildrenKnown => _children.Count == 0 || !_children[0].IsPlaceholder;
	/// <summary>True while the children are still unknown, or once there is at least one real child.</summary>
	public bool CanExpand => !ChildrenKnown || HasRealChildren;

	/// <summary>Distance from the nearest root; drives row indentation.</summary>
	public int Depth => Parent is { } parent ? parent.Depth + 1 : 0;

	/// <summary>The display source kept in step with this node's expansion and children.</summary>
	internal DirectoryTreeRows? Rows { get; set; }

	/// <summary>Setting it notifies <see cref="CanExpand"/>, re-syncs <see cref="Rows"/>, and releases the
	/// awaiters of <see cref="WaitForChildrenAsync"/> once the children are known.</summary>
	public IReadOnlyList<DirectoryNode> Children {
		get => _children;
		private set {
			if (!SetField(ref _children, value)) return;
			OnPropertyChanged(nameof(CanExpand));
			Rows?.Changed(this);
			// Pairs with the compare-exchange publish in WaitForChildrenAsync. An unexpanded node
			// holds Placeholder, so setting it back never releases awaiters.
			if (ChildrenKnown) Volatile.Read(ref _childrenReady)?.TrySetResult(true);
		}
	}

	/// <summary>Loads this node's children and waits until they are known — or <paramref name="timeout"/>
	/// passes, so a share that never answers cannot block the caller.</summary>
	/// <returns>True when the children are known; false when the wait timed out.</returns>
	public async Task<bool> WaitForChildrenAsync(TimeSpan timeout) {
		if (ChildrenKnown) return true;

		var ready = Volatile.Read(ref _childrenReady);
		if (ready is null) {
			// Continuations run asynchronously, so the Children setter that calls TrySetResult
			// never runs awaiter code inline.
			var created = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			// If another waiter published first, use its source so every waiter is released by the
			// same signal.
			ready = Interlocked.CompareExchange(ref _childrenReady, created, null) ?? created;
		}

		// Children can have landed between the check above and publishing the awaiter just now; such a
		// pass signalled on whatever source was registered then, so the awaiter would sit out the timeout.
		if (ChildrenKnown) ready.TrySetResult(true);
		// This is a no-op when the load is already claimed; the waiter then relies only on the
		// setter's signal.
		_ = LoadAsync();
		// A timeout only stops waiting. The load keeps running and can still fill in the children
		// later.
		return await Task.WhenAny(ready.Task, Task.Delay(timeout)) == ready.Task;
	}

	/// <summary>True while this folder's children are being loaded.</summary>
	public bool IsLoading {
		get => _isLoading;
		private set => SetField(ref _isLoading, value);
	}

	/// <summary>The caret expands and collapses; expanding loads the children on first open.</summary>
	public bool IsExpanded {
		get => _isExpanded;
		set {
			if (!SetField(ref _isExpanded, value)) return;
			Rows?.Changed(this);
			if (_isExpanded) _ = LoadAsync();
		}
	}

	/// <summary>Replace children with the given nodes, parented to this one. Null clears them to empty
	/// (used when a folder can't be read). Safe to call repeatedly.</summary>
	public void SetChildren(DirectoryNode[]? nodes) {
		// Marks the node claimed, so a later expand does not ask the share again once its reply
		// has been applied.
		Volatile.Write(ref _loadState, 1);
		IsLoading = false;
		if (nodes is not null) {
			foreach (var node in nodes) node.Parent = this;
		}
		Children = nodes is null || nodes.Length == 0 ? Empty : nodes;
	}

	/// <summary>Insert a child into this node's cached listing in name order rather than rescanning,
	/// replacing the empty marker when it is the first one.</summary>
	public void AddChild(DirectoryNode child) {
		// Before the first load, the child is left for the scan to find rather than mixed in
		// beside the placeholder. A name already present, ignoring case, is skipped.
		if (child is null || !ChildrenKnown) return;
		var current = _children;
		foreach (var existing in current) {
			if (string.Equals(existing.Name, child.Name, StringComparison.OrdinalIgnoreCase)) return;
		}
		child.Parent = this;
		var inserted = new DirectoryNode[current.Count + 1];
		var at = 0;
		for (; at < current.Count; at++) {
			// The child goes before the first name that sorts at or after it, e.g. [a, c] plus b
			// gives [a, b, c].
			if (string.Compare(current[at].Name, child.Name, StringComparison.OrdinalIgnoreCase) >= 0) break;
			inserted[at] = current[at];
		}
		inserted[at] = child;
		for (var i = at; i < current.Count; i++) inserted[i + 1] = current[i];
		// A new array rather than an in-place edit, so the setter sees a new reference and lists
		// already handed out stay unchanged.
		Children = inserted;
	}

	/// <summary>Drop one child from the cached listing (by segment name, case-insensitively) — the counterpart
	/// to <see cref="AddChild"/> — going back to the empty marker when it was the last.</summary>
	public void RemoveChild(string name) {
		if (string.IsNullOrEmpty(name) || !ChildrenKnown) return;
		var current = _children;
		var index = -1;
		for (var i = 0; i < current.Count; i++) {
			if (string.Equals(current[i].Name, name, StringComparison.OrdinalIgnoreCase)) {
				index = i;
				break;
			}
		}
		if (index < 0) return;
		if (current.Count == 1) {
			Children = Empty;
			return;
		}
		var without = new DirectoryNode[current.Count - 1];
		for (int i = 0, w = 0; i < current.Count; i++) if (i != index) without[w++] = current[i];
		Children = without;
	}

	/// <summary>Drop this node's cached listing. It reloads right away if it is expanded; otherwise it stays
	/// unloaded until it is next expanded.</summary>
	public async Task ReloadAsync(CancellationToken token = default) {
		var wasExpanded = IsExpanded;
		// The load state is reset before the placeholder is restored, so the LoadAsync below can
		// claim the load again.
		Volatile.Write(ref _loadState, 0);
		_childrenReady = null; // a fresh listing is expected
		// Back to unloaded; an expanded node loads again below.
		Children = Placeholder;
		if (!wasExpanded) return;
		await LoadAsync(token);
	}

	/// <summary>Scans the directory once on a background thread; later opens reuse the cached children. The
	/// first caller claims the load; concurrent/repeat callers return immediately. A remote node instead asks
	/// its opener for the share's listing over the wire.</summary>
	public async Task LoadAsync(CancellationToken token = default) {
		if (Interlocked.CompareExchange(ref _loadState, 1, 0) != 0) return;

		if (IsRemote) {
			IsLoading = true;
			// IsLoading stays true until the reply comes in through SetChildren. This method sets
			// no timeout of its own.
			_requestChildren!(this);
			return;
		}

		// Only the placeholder sentinel has no path; it stays claimed and never loads.
		if (FullPath is null) return;
		var path = FullPath;

		IsLoading = true;
		try {
			var listing = await Task.Run(() => DirectoryScanner.ScanDirectories(path, token))
				.ConfigureAwait(continueOnCapturedContext: true);
			if (listing is null) {
				// Cancelled, e.g. slot shutdown. Leave this node unloaded so a later visit retries instead of
				// caching the cancelled attempt as a successful empty listing.
				Volatile.Write(ref _loadState, 0);
				return;
			}

			var children = new DirectoryNode[listing.Count];
			for (var i = 0; i < listing.Count; i++) {
				children[i] = new DirectoryNode(listing[i]) { Parent = this };
			}

			Children = children.Length == 0 ? Empty : children;
		} catch (Exception) {
			// Enumeration errors, such as a missing folder or a denied top-level read, are cached
			// as empty. Only ReloadAsync tries again.
			Children = Empty; // give up quietly: an empty, expanded folder
		} finally {
			IsLoading = false;
		}
	}

	/// <summary>One root per ready drive, labelled with its volume label where that can be read.</summary>
	public static DirectoryNode[] CreateRoots() {
		var nodes = new List<DirectoryNode>();
		foreach (var drive in DriveInfo.GetDrives()) {
			if (!drive.IsReady) continue;
			string name;
			try {
				name = $"{drive.Name} - {drive.VolumeLabel}";
			} catch (Exception) {
				name = drive.Name; // some drives throw on VolumeLabel (eg removable without media)
			}
			nodes.Add(new DirectoryNode(drive.RootDirectory.FullName, name) { Kind = DirectoryNodeKind.Drive });
		}
		return nodes.ToArray();
	}
}
