using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common.Threading;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.ClientProfileManager;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;

namespace belmetro.avalonia.client;

// The window and the session: channel 1's default receiver, closing, connecting and the
// account's password.
public partial class MainWindow
{
	/// <summary>How long the transfer list waits for more changes before it is filtered again.</summary>
	private static TimeSpan FilterCoalescing => TimeSpan.FromMilliseconds(200);

	public uint RoundtripId { get; set; }
	public IMessageSender Communicator { get; set; } = null!;

	public void Initialize() { }

	/// <summary>
	/// What reaches channel 1 with no roundtrip id: every view asks through its own subscription,
	/// so only a refusal of something sent without one lands here; it goes to the log.
	/// </summary>
	public void ReceiveMessage(Message msg)
	{
		if ((Commands)msg.CommandId is Commands.BadPath or Commands.NotAllowedShareIsReadOnly)
		{
			_activity.Error("The server refused: " + Wire.Decode<RequestRefusal>(msg).Reason);
		}
	}

	// The window sends no streams, so no stream of its own can stop.
	public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

	/// <summary>Ends the session and the window's timers.</summary>
	public void Dispose()
	{
		Disconnect();
		_speedTimer.Stop();
		_filterTimer.Stop();
	}

	protected override async void OnClosing(WindowClosingEventArgs e)
	{
		base.OnClosing(e);
		if (e.Cancel) return;

		var unsaved = _editors.Values.Where(editor => editor.IsDirty).ToList();
		if (!_closingEditorsAsked && unsaved.Count > 0)
		{
			// The answer comes after this handler has returned, so the close waits and is
			// started again once it is given.
			e.Cancel = true;
			string names = string.Join(", ", unsaved.Select(editor => editor.FileName));
			if (!await ConfirmDialog.AskAsync(this, "Unsaved changes",
					$"{names} {(unsaved.Count == 1 ? "has" : "have")} unsaved changes. Close anyway and lose them?", "Close and lose them"))
				return;
			_closingEditorsAsked = true;
			Close();
			return;
		}

		foreach (var editor in _editors.Values.ToList()) editor.CloseDiscarding();
		foreach (var terminal in _terminals.ToList()) terminal.Close();
		foreach (var desktop in _desktops.Concat(_directDesktops).ToList()) desktop.Close();
		Dispose();
	}

	private void BtnConnectDisconnect_Click(object? sender, RoutedEventArgs e)
	{
		// While reconnecting the button says Disconnect too: it stops the trying.
		if (_wanted)
		{
			Disconnect();
			_activity.Status("Disconnected");
		}
		else if (cbAccounts.SelectedItem is ClientProfile profile) Connect(profile);
	}

	private void _clientManager_Validated(string connectionId)
	{
		Ui.Post(RestartAfterLogin);
	}

	/// <summary>
	/// The session could not be made. Once this account has logged in, it is a lost connection
	/// and is tried again; before that it is the server's (or the network's) answer to this
	/// connect, and trying again would only repeat it.
	/// </summary>
	private void _clientManager_ConnectionFailed(string? connectionId, string message)
	{
		if (_everLoggedIn)
		{
			ConnectionLost(message);
			return;
		}

		Ui.Post(() =>
		{
			_activity.Error("Could not connect: " + message);
			Disconnect();
			// after Disconnect's own reset of the browser, which is posted too
			Ui.Post(() => RemoteFileBrowser.SetConnected(false, "Could not connect: " + message));
		});
	}

	private void _clientManager_Disconnected()
	{
		ConnectionLost("the server ended the session");
	}

	private async void BtnChangePassword_Click(object? sender, RoutedEventArgs e)
	{
		var client = _clientManager;
		if (client == null) return;
		var newPassword = await ChangePasswordDialog.ShowAsync(
			this, client, _profile?.Password, false,
			UserController.OwnPasswordRefusal,
			PasswordAnalyzer.Describe);
		if (newPassword != null) PasswordChanged(newPassword);
	}

	/// <summary>The server took a new password: the account keeps it for the next login.</summary>
	private void PasswordChanged(string newPassword)
	{
		if (_profile == null) return;
		_profile.Password = newPassword;
		try
		{
			ClientProfileManager.SaveProfile(_profile);
			_activity.Status($"Password changed; the account '{_profile.Name}' keeps the new one");
		}
		catch (Exception ex)
		{
			_activity.Error($"Password changed, but the account '{_profile.Name}' could not be saved: {ex.Message}");
		}
	}

	/// <summary>
	/// The share list after a reconnect: a share that now has another id (found by its name) takes
	/// its open editors, terminals and waiting transfers along.
	/// </summary>
	private void SharesMoved(IReadOnlyList<(string Id, string Name)> shares)
	{
		string? Moved(string? shareId)
		{
			var name = _lostShares.FirstOrDefault(share => share.Id == shareId).Name;
			if (name == null) return null;
			var now = shares.FirstOrDefault(share => share.Name == name).Id;
			return now != null && now != shareId ? now : null;
		}

		foreach (var (key, editor) in _editors.ToList())
		{
			if (Moved(editor.ShareId) is not { } id) continue;
			editor.ShareMoved(id);
			// the editors are kept under a key made of the share id
			_editors.Remove(key);
			_editors[editor.FileKey] = editor;
		}
		foreach (var terminal in _terminals)
		{
			if (Moved(terminal.ShareId) is { } id) terminal.ShareMoved(id);
		}
		foreach (var item in Transfers)
		{
			if (Moved(item.ShareId) is { } id) item.ShareId = id;
		}
	}
}
