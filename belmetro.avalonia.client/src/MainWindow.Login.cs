/*
 * Resumes a session after a successful login, as part of the main window. A forced password change
 * comes first, and if no new password comes back the client disconnects. The reconnect state is
 * then cleared. The restore steps run only when this login ends a reconnect: the file browser goes
 * back to its lost location, the code waits for the share list, and lost tunnels, terminals and
 * desktops are brought back. The file server channel subscriptions are renewed on every login.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.avalonia.common.Columns;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Controls.Templates;
using belmetro.server;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.common;
using belmetro.avalonia.client.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace belmetro.avalonia.client
{
    public partial class MainWindow : Window, IMessageReceiver, IColumnScope, IDisposable
    {
        /// <summary>
        /// Picks the session up after a login: asks first for a new password when the
        /// server demands one, then walks the file browser back to where it was and
        /// puts the tunnels, terminals and desktops that were lost back up again.
        /// </summary>
        private async void RestartAfterLogin()
        {
            // A local copy, so the same manager is used for the check and for the password dialog
            // across the await.
            var client = _clientManager;
            if (client == null) return;
            if (client.MustChangePassword)
            {
                _activity.Status("The server asks for a new password before anything else");
                var newPassword = await ChangePasswordDialog.ShowAsync(
                    this, client, _profile?.Password, true,
                    UserController.OwnPasswordRefusal,
                    PasswordAnalyzer.Describe);
                // A null result means no new password was set, so the session is dropped rather
                // than left logged in halfway.
                if (newPassword == null) { Disconnect(); return; }
                PasswordChanged(newPassword);
            }

            // Read before the flag is reset below, because every later restore step depends on
            // whether this login ends a reconnect.
            bool wasReconnecting = _reconnecting;
            _everLoggedIn = true;
            _reconnecting = false;
            _reconnectAttempt = 0;
            _reconnectTimer.Stop();
            ToolTip.SetTip(btnConnectDisconnect, null);
            _activity.Status(wasReconnecting ? $"Connected again, as {_profile?.UserName}"
                                             : $"Logged in as {_profile?.UserName}");
            btnChangePassword.IsEnabled = true;

            // Walk back to where it was when it dropped.
            if (wasReconnecting)
            {
                RemoteFileBrowser.SetConnected(true);
                RemoteFileBrowser.ReturnTo(_lostLocation);
            }
            _lostLocation = null;

            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // the SharesListed handler that completes the task.
            var shares = new TaskCompletionSource<IReadOnlyList<(string Id, string Name)>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult ignores any later share list instead of throwing, so only the first one
            // counts.
            Action<IReadOnlyList<(string Id, string Name)>> onShares = list => shares.TrySetResult(list);
            // The handler is attached before subscribing, so a share list that arrives right after
            // the subscription is still caught.
            if (wasReconnecting)
                RemoteFileBrowser.SharesListed += onShares;

            _clientManager?.Channel(Services.FileServer).SubscribeMessages(RemoteFileBrowser);

            // Waits up to 15 seconds for the share list before moving the shares.
            if (wasReconnecting)
            {
                // If the 15000 ms delay wins, the handler is still removed and SharesMoved is
                // skipped.
                await Task.WhenAny(shares.Task, Task.Delay(15000));
                RemoteFileBrowser.SharesListed -= onShares;
                if (shares.Task.IsCompleted) SharesMoved(shares.Task.Result);
            }

            _clientManager?.Channel(Services.FileServer).SubscribeMessages(_transfers);
            if (_clientManager != null)
            {
                foreach (var editor in _editors.Values)
                    editor.Reattach(_clientManager.Channel(Services.FileServer));
            }
            await StartTunnelsAsync();

            // Tunnels that were lost are opened again.
            if (wasReconnecting)
            {
                var tunnelClient = _clientManager;
                if (tunnelClient != null)
                {
                    foreach (var (remote, local) in _lostTunnels)
                    {
                        // A null from Connect means the tunnel failed. It is reported, and the
                        // remaining tunnels are still tried.
                        if (tunnelsView.Connect(remote, local) == null)
                            _activity.Error($"Tunnel {remote} could not be opened again on port {local}");
                    }
                    _lostTunnels.Clear();

                    // Terminals are reattached only when the server granted the terminal service.
                    if (tunnelClient.GrantedVersion(Services.Terminal) is not null)
                        foreach (var w in _terminals)
                            w.Reattach(tunnelClient.Channel(Services.Terminal));

                    // Desktops are retried whether or not the terminals were reattached.
                    foreach (var w in _desktops)
                        w.RetryNow();
                }
            }
        }
    }
}
