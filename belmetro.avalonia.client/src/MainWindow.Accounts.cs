using System.Linq;
using Avalonia.Interactivity;
using belmetro.avalonia.common.Dialogs;
using belmetro.server.FileServer.ClientProfileManager;

namespace belmetro.avalonia.client;

// The accounts popup: the editor works on its own copy of the accounts file, which Save writes.
public partial class MainWindow
{
	private void BtnEditAccounts_Click(object? sender, RoutedEventArgs e)
	{
		UserAccountsView.ViewModel.Reload((cbAccounts.SelectedItem as ClientProfile)?.Id);
		UserAccountsView.ShowRefusal(null);
		EditAccountsPopup.IsVisible = true;
	}

	private void BtnSave_Click(object? sender, RoutedEventArgs e)
	{
		SaveAccounts();
		EditAccountsPopup.IsVisible = false;
	}

	/// <summary>Writes the accounts and shows them in the account list, the edited one chosen.</summary>
	private void SaveAccounts()
	{
		var accounts = UserAccountsView.ViewModel;
		accounts.Save();
		PopulateAccounts(accounts.SelectedUserAccount?.Id ?? (cbAccounts.SelectedItem as ClientProfile)?.Id);
	}

	private async void BtnCancel_Click(object? sender, RoutedEventArgs e)
	{
		if (UserAccountsView.ViewModel.HasChanges
			&& !await ConfirmDialog.AskAsync(this, "Unsaved changes", "Close the accounts and lose the changes?", "Lose the changes"))
			return;
		EditAccountsPopup.IsVisible = false;
	}

	private void XbtnBrowse_Click(object? sender, RoutedEventArgs e) => BtnCancel_Click(sender, e);

	/// <summary>Saves, then connects with the chosen account (ending the session there is).</summary>
	private void BtnConnect_Click(object? sender, RoutedEventArgs e)
	{
		if (UserAccountsView.ViewModel.GetSelectedAccount() is not { } chosen) return;
		SaveAccounts();
		EditAccountsPopup.IsVisible = false;
		var profile = Accounts.FirstOrDefault(account => account.Id == chosen.Id);
		if (profile == null) return;
		if (_wanted)
		{
			_wanted = false;
			TearDown(lost: false);
		}
		Connect(profile);
	}
}
