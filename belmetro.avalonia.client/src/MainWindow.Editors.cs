using Avalonia.Controls;
using belmetro.avalonia.client.Controls;
using belmetro.server;

namespace belmetro.avalonia.client;

public partial class MainWindow
{
	/// <summary>A file of a share in an editor window; a file already open brings its window to the front.</summary>
	private void OpenEditor(string? shareId, string? shareName, string path)
	{
		if (shareId == null) return;
		if (_clientManager?.GrantedVersion(Services.FileServer) is not uint version)
		{
			_activity.Error("Not connected: " + path + " cannot be opened");
			return;
		}
		if (!RaiseEditor(RemoteEditorWindow.KeyFor(shareId, path)))
			ShowEditor(new RemoteEditorWindow(_clientManager.Channel(Services.FileServer), shareId, shareName ?? shareId, path, _activity, version));
	}

	/// <summary>A file on this computer in an editor window, one window a file as for the server's.</summary>
	private void OpenLocalEditor(string path)
	{
		if (!RaiseEditor(RemoteEditorWindow.LocalKeyFor(path)))
			ShowEditor(RemoteEditorWindow.ForLocalFile(path, _activity));
	}

	private bool RaiseEditor(string key)
	{
		if (!_editors.TryGetValue(key, out var open)) return false;
		if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
		open.Activate();
		return true;
	}

	private void ShowEditor(RemoteEditorWindow editor)
	{
		// Kept under its FileKey, which SharesMoved keeps up to date when its share moves.
		_editors[editor.FileKey] = editor;
		editor.Closed += (_, _) =>
		{
			if (_editors.TryGetValue(editor.FileKey, out var kept) && kept == editor) _editors.Remove(editor.FileKey);
		};
		editor.Show();
	}
}
