using belmetro.avalonia.admintool.ServerManager;
using belmetro.server.Settings.Models;

namespace belmetro.admintool.tests;

/// <summary>
/// Local mode: the admin tool edits the settings files of the server's data folder directly,
/// through the settings controllers.
/// </summary>
public sealed class LocalSettingsStoreTests
{
    [Fact]
    public async Task EditsTheSettingsFilesOfTheDataFolder()
    {
        using var data = new ServerDataFolder();
        using var store = new LocalSettingsStore();
        Assert.Null(store.Warning);

        var user = await store.CreateUserAsync("alice");
        Assert.NotNull(user);
        Assert.True(File.Exists(data.File("ServerUserSettings.json")));
        var password = await store.UpdateUserPasswordAsync(user!.UserId, "Tr4vel-Lamp-Orbit-92!", false);
        Assert.True(password!.IsSuccess, password.Message);

        var share = await store.CreateUserShareAsync(user.UserId, false);
        Assert.True(share!.IsSuccess, share.ErrorMessage);
        var group = await store.CreateGroupAsync("staff");
        await store.ConnectGroupToUserAsync(user.UserId, group!.GroupId);
        await store.SetIpFiltersAsync(user.UserId, [new IpFilter { Filter = "127.0.0.1", IsIp = true }]);

        var config = await store.GetCoreConfigurationAsync();
        config.MaxSessionsPerUser = 7;
        await store.SaveCoreConfigurationAsync(config);

        // Read back from the files, not from anything the store kept.
        using var again = new LocalSettingsStore();
        var saved = Assert.Single(await again.GetUsersAsync());
        Assert.Equal("alice", saved.Username);
        Assert.True(saved.HasPassword);
        Assert.NotEmpty(saved.FileShareList);
        Assert.Equal([group.GroupId], saved.ConnectedGroups);
        Assert.Equal("127.0.0.1", Assert.Single(saved.IpFilterList).Filter);
        Assert.Equal("staff", Assert.Single(await again.GetGroupsAsync()).GroupName);
        Assert.Equal(7, (await again.GetCoreConfigurationAsync()).MaxSessionsPerUser);
    }

    [Fact]
    public async Task Tunnels_AreAddedOnce_AndRemovedByName()
    {
        using var data = new ServerDataFolder();
        using var store = new LocalSettingsStore();

        await store.AddTunnelAsync(new TunnelDefinition { Name = "db", Host = "localhost", Port = 5432 });
        // A name is taken whatever its case, and the refused tunnel is not saved.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.AddTunnelAsync(new TunnelDefinition { Name = "DB", Host = "localhost", Port = 5433 }));
        Assert.Contains("db", refused.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(5432, Assert.Single((await store.GetCoreConfigurationAsync()).Tunnels).Port);

        await store.RemoveTunnelAsync("Db");
        Assert.Empty((await store.GetCoreConfigurationAsync()).Tunnels);
    }
}
