using System.Collections;
using System.Collections.Specialized;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The flattened visible rows of a directory tree, kept in step with the nodes' expansion state. Only the
/// nodes on a visible expanded path are listed, so expanding a folder touches the rows below it rather than
/// rebuilding the whole list. Only the display source moves: the nodes' expansion is tracked, never changed.
/// </summary>
public sealed class DirectoryTreeRows : IList, IReadOnlyList<DirectoryNode>, INotifyCollectionChanged {
	private List<DirectoryNode> _rows = new();
	private IReadOnlyList<DirectoryNode> _roots = Array.Empty<DirectoryNode>();

	/// <summary>The current root set.</summary>
	public IReadOnlyList<DirectoryNode> Roots => _roots;

	/// <summary>Re-seed the visible rows from new roots and their expansion state.</summary>
	public void SetRoots(IReadOnlyList<DirectoryNode>? roots) {
		// A replaced root set is leaving for good; let a stale splice no-op rather than pile up more rows.
		foreach (var node in _rows) if (ReferenceEquals(node.Rows, this)) node.Rows = null;
		_roots = roots ?? Array.Empty<DirectoryNode>();
		var rows = new List<DirectoryNode>();
		foreach (var root in _roots) Flatten(root, rows);
		_rows = rows;
		CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Reset));
	}

	private void Flatten(DirectoryNode node, List<DirectoryNode> into) {
		// Gives each visible node a way back here, so its expansion and Children setters can
		// splice their own rows.
		node.Rows = this;
		into.Add(node);
		// An unloaded node never lists its placeholder, because HasRealChildren is false while it
		// holds one.
		if (node.IsExpanded && node.HasRealChildren) {
			foreach (var child in node.Children) Flatten(child, into);
		}
	}

	public event NotifyCollectionChangedEventHandler? CollectionChanged;

	public int IndexOf(DirectoryNode node) => _rows.IndexOf(node);

	/// <summary>A node's expansion or children changed; splice its rows in or out to match. Work stays within
	/// the node's subtree: the rows below it are removed, then re-added if it is expanded.</summary>
	internal void Changed(DirectoryNode node) {
		if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) {
			// Children can be set off the UI thread, for example from SetChildren. The rows and
			// CollectionChanged are only touched on the UI thread, and the node's index is looked
			// up again when the posted call runs.
			Avalonia.Threading.Dispatcher.UIThread.Post(() => Changed(node));
			return;
		}
		var at = _rows.IndexOf(node);
		// A node that is not visible, such as one under a collapsed ancestor or one already
		// removed, has no rows to splice.
		if (at < 0) return;

		// Descendants sit contiguously right after the node. For [A, A/x, A/x/y, B], Changed(A)
		// stops at B and removes two rows.
		var below = at + 1;
		while (below < _rows.Count && IsBelow(_rows[below], node)) below++;

		if (below > at + 1) {
			var removed = _rows.GetRange(at + 1, below - at - 1);
			_rows.RemoveRange(at + 1, removed.Count);
			// Remove is raised before the insert, so each event's index matches the list at that
			// moment.
			CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Remove, removed, at + 1));
		}

		if (node.IsExpanded && node.HasRealChildren) {
			var fresh = new List<DirectoryNode>();
			// Recursing restores grandchildren that are still expanded.
			foreach (var child in node.Children) Flatten(child, fresh);
			_rows.InsertRange(at + 1, fresh);
			CollectionChanged?.Invoke(this, new(NotifyCollectionChangedAction.Add, fresh, at + 1));
		}
	}

	/// <summary>
	/// Walks the Parent chain, so the cost grows with the row's depth.
	/// </summary>
	private static bool IsBelow(DirectoryNode row, DirectoryNode node) {
		for (var p = row.Parent; p is not null; p = p.Parent) if (ReferenceEquals(p, node)) return true;
		return false;
	}

	// Read-only list access; mutation through IList is not supported.
	public int Count => _rows.Count;
	public DirectoryNode this[int index] => _rows[index];
	public IEnumerator<DirectoryNode> GetEnumerator() => _rows.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _rows.GetEnumerator();

	object? IList.this[int index] { get => _rows[index]; set => throw new NotSupportedException(); }
	bool IList.IsFixedSize => false;
	bool IList.IsReadOnly => true;
	bool ICollection.IsSynchronized => false;
	object ICollection.SyncRoot => this;
	int IList.Add(object? value) => throw new NotSupportedException();
	void IList.Clear() => throw new NotSupportedException();
	bool IList.Contains(object? value) => value is DirectoryNode node && _rows.Contains(node);
	int IList.IndexOf(object? value) => value is DirectoryNode node ? _rows.IndexOf(node) : -1;
	void IList.Insert(int index, object? value) => throw new NotSupportedException();
	void IList.Remove(object? value) => throw new NotSupportedException();
	void IList.RemoveAt(int index) => throw new NotSupportedException();
	void ICollection.CopyTo(Array array, int index) => ((IList)_rows).CopyTo(array, index);
}
