/*
 * The main window holds one tab per server connection, each showing a ServerManagerView. The add
 * button opens ServerConnectWindow as a modal dialog. If the user chooses Connect and connection
 * data is returned, a view is built from that data and three callbacks: one saves a fingerprint
 * seen for the first time to the stored account, and two ask the user to trust a new or changed
 * server identity through Ui.AskAndWait. The window owns these views and disposes them when a tab
 * is removed or when it closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using belmetro.avalonia.common.Dialogs;
using belmetro.avalonia.admintool.ServerConnectScreen;
using belmetro.avalonia.admintool.ServerManager;


namespace belmetro.avalonia.admintool
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This async void handler stops at the await until the modal dialog closes, so the rest of
        /// the method only ever sees the dialog's final Result and ConnectionData.
        /// </summary>
        private async void BtnAdd_Click(object? sender, RoutedEventArgs e)
        {
            var connectScreen = new ServerConnectWindow();
            await connectScreen.ShowDialog(this);
            // Closing the dialog any other way, or getting no connection data, leaves the tabs
            // unchanged.
            if (connectScreen.Result != ServerConnectWindow.ScreenResult.Connect) return;

            var connectionData = connectScreen.ConnectionData;
            if (connectionData == null) return;

            // The callbacks capture connectionData, so the saved fingerprint goes to the Id of the
            // account picked in this dialog, and the prompts name that account's host and port.
            var serverManagerView = new ServerManagerView(
                connectionData.IsServerSettings,
                connectionData.HostName,
                connectionData.Port,
                connectionData.Username,
                connectionData.Password,
                connectionData.ServerFingerprint,
                serverIdentityFirstSeen: fingerprint =>
                    RememberServerIdentity(connectionData.Id, fingerprint),
                // First contact: the server's identity is shown and the user confirms it is
                // the right one - on the UI thread, where the dialog lives.
                approveNewServerIdentity: fingerprint =>
                    belmetro.avalonia.common.Threading.Ui.AskAndWait(() =>
                        ConfirmDialog.AskAsync(this, "New server",
                            $"This is the first connection to " +
                            $"{connectionData.HostName}:{connectionData.Port}. Its identity is\n\n" +
                            $"{fingerprint}\n\n" +
                            "If you can, compare it with the fingerprint the server shows (in its " +
                            "window, log, or 'belmetro-server status'). Trust it and log in? It is " +
                            "kept, and checked on every later connection.",
                            "Trust and log in", 420)),
                // The identity changed - possibly a man in the middle who would get the
                // administrator's password, so this asks louder.
                approveChangedServerIdentity: (was, now) =>
                    belmetro.avalonia.common.Threading.Ui.AskAndWait(() =>
                        ConfirmDialog.AskAsync(this, "Server identity changed",
                            $"WARNING: the identity of {connectionData.HostName}:{connectionData.Port} has " +
                            $"CHANGED since this account last connected.\n\n" +
                            $"It was:\n{was}\n\n" +
                            $"It is now:\n{now}\n\n" +
                            "This is expected if the server was reinstalled or moved to a new data folder. " +
                            "Otherwise someone may be intercepting the connection, and would get the " +
                            "administrator's password. Compare with the server's own (sudo " +
                            "belmetro-server identity on the server machine). Trust the new identity and " +
                            "log in?",
                            "Trust the new identity", 560)));
            // The tab header is the account's Name, and selecting the tab brings the new
            // connection into view at once.
            var connectTab = new TabItem
            {
                Header = connectionData.Name,
                Content = serverManagerView,
            };
            TabServers.Items.Add(connectTab);
            TabServers.SelectedItem = connectTab;
        }

        /// <summary>Saves the fingerprint of the server a list account connected to, so
        /// the next connection of that account is checked against it.</summary>
        private static void RememberServerIdentity(string accountId, string fingerprint)
        {
            // A fresh model is loaded from storage on every call, so the account list is the one
            // currently saved. If that account is no longer there, nothing is written.
            try
            {
                var model = new ServerConnectScreenModel();
                model.Load();
                // Find gives the first account whose Id matches, or null when none does.
                var account = model.Accounts.Find(a => a.Id == accountId);
                if (account == null) return;

                account.ServerFingerprint = fingerprint;
                model.Save();
            }
            catch (Exception ex)
            {
                // The failure is only written to the console and goes no further, so the
                // connection that reported the fingerprint is not interrupted.
                Console.WriteLine($"Could not save the server identity: {ex.Message}");
            }
        }

        /// <summary>
        /// With no tab selected, the handler does nothing.
        /// </summary>
        private void BtnRemove_Click(object? sender, RoutedEventArgs e)
        {
            if (TabServers.SelectedItem is not TabItem serverTab) return;

            if (serverTab.Content is ServerManagerView view)
            {
                // The view is disposed before its tab is detached. After that, the tab no longer
                // holds a view that is still alive.
                view.Dispose();
            }

            serverTab.Content = null;
            TabServers.Items.Remove(serverTab);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Every tab still open when the window closes has its view disposed here, before the
            // base close handling runs.
            foreach (var item in TabServers.Items)
            {
                if (item is TabItem tab && tab.Content is ServerManagerView view)
                {
                    view.Dispose();
                }
            }
            base.OnClosed(e);
        }
    }
}
