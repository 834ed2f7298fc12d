using belmetro.avalonia.client.UserAccounts;
using belmetro.server.FileServer.ClientProfileManager;

namespace belmetro.avalonia.client.tests;

/// <summary>The rules the accounts tree keeps when folders are named and rows are moved.</summary>
public sealed class AccountsTests
{
    [Fact]
    public void AFolderName_IsRefused_WhenBlankOrHoldingTheSeparator()
    {
        Assert.NotNull(FolderViewModel.NameRefusal("  "));
        Assert.NotNull(FolderViewModel.NameRefusal("Work/Lab"));
        Assert.Null(FolderViewModel.NameRefusal("Work"));
    }

    [Fact]
    public void AMove_KeepsAFolderOutOfItself_AndOneFolderNamePerFolder_AndTheAccountsFollow()
    {
        var accounts = new UserAccountsViewModel();
        accounts.SetFromModel(new Profiles { Folders = ["Work", "Work/Lab", "Lab"], ClientProfiles = { new ClientProfile { Id = "1", Name = "box" } } });
        var work = accounts.Folders.Single(folder => folder.Path == "Work");
        var lab = accounts.Folders.Single(folder => folder.Path == "Work/Lab");

        Assert.False(accounts.Move(work, lab));
        Assert.False(accounts.Move(lab, null));
        Assert.True(accounts.Move(accounts.Accounts.Single(), lab));
        Assert.True(accounts.Move(work, accounts.Folders.Single(folder => folder.Path == "Lab")));
        Assert.Equal("Lab/Work/Lab", accounts.CreateModel().ClientProfiles.Single().Folder);
    }
}
