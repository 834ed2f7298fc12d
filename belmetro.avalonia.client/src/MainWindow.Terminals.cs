using System.Threading.Tasks;
using belmetro.avalonia.client.Controls;
using belmetro.avalonia.common.Dialogs;
using belmetro.server;

namespace belmetro.avalonia.client;

public partial class MainWindow
{
	/// <summary>A terminal window with a shell of the server's account in a folder of a share.</summary>
	private void OpenTerminal(string shareId, string shareName, string path) => ShowTerminal(shareId, shareName, path, null);

	/// <summary>
	/// A terminal that logs in on the server machine: asks the login name, the last one given offered again, and the
	/// server machine asks the password in the terminal.
	/// </summary>
	private async Task OpenLoginTerminalAsync(string shareId, string shareName, string path)
	{
		var user = await PromptDialog.AskAsync(this, "Login terminal", $"Log in on the server machine, in {shareName}:{path}, as:", _lastLoginUser ?? string.Empty);
		if (string.IsNullOrWhiteSpace(user))
		{
			return;
		}
		_lastLoginUser = user.Trim();
		ShowTerminal(shareId, shareName, path, _lastLoginUser);
	}

	private void ShowTerminal(string shareId, string shareName, string path, string? loginUser)
	{
		// Terminals are an optional service: a server that did not grant it has none to open.
		if (_clientManager?.GrantedVersion(Services.Terminal) is null)
		{
			_activity.Error("The server offers no terminals on this connection");
			return;
		}
		var window = new RemoteTerminalWindow(_clientManager.Channel(Services.Terminal), shareId, shareName, path, _activity, loginUser);
		_terminals.Add(window);
		window.Closed += (_, _) => _terminals.Remove(window);
		window.Show();
	}
}
