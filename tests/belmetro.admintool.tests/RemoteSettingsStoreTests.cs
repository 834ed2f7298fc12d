using System.Diagnostics;
using System.Reflection;
using belmetro.core.Common;
using belmetro.core.Client;
using belmetro.server;
using belmetro.server.FileServer.Controllers;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;

namespace belmetro.admintool.tests;

/// <summary>
/// Remote mode: the admin tool's RemoteSettingsStore against a running server, over the
/// administration port.
/// </summary>
public sealed class RemoteSettingsStoreTests : IDisposable
{
    private readonly RunningServer _running = new();
    private readonly DirectoryInfo _shareRoot = Directory.CreateTempSubdirectory("belmetro-shares-");

    [Fact]
    public async Task ChangesTheRunningServer_AndTheNewUserLogsInWithTheShare()
    {
        var (client, store) = await _running.ConnectAsync();
        using var _ = client;
        Assert.Contains(await store.GetUsersAsync(), u => u.Username == RunningServer.Admin && u.IsAdmin);

        var bob = await store.CreateUserAsync("bob");
        Assert.Equal("bob", bob!.Username);
        var password = await store.UpdateUserPasswordAsync(bob.UserId, "Quiet-Harbor-Lantern-57?", false);
        Assert.True(password!.IsSuccess, password.Message);

        // A share with a folder picked through the server's folder listing (service 4).
        var folder = Directory.CreateDirectory(Path.Combine(_shareRoot.FullName, "docs")).FullName;
        Assert.NotEmpty(await store.GetRootsAsync());
        var picked = Assert.Single(await store.GetFoldersAsync(_shareRoot.FullName));
        Assert.Equal(folder, picked.Path);
        var created = await store.CreateUserShareAsync(bob.UserId, false);
        Assert.True(created!.IsSuccess, created.ErrorMessage);
        var share = Assert.Single((await store.GetUsersAsync()).Single(u => u.Username == "bob").FileShareList, s => !s.IsPrivateShare);
        share.Name = "Docs";
        share.Path = picked.Path;
        await store.UpdateUserShareAsync(share);

        var group = await store.CreateGroupAsync("staff");
        await store.ConnectGroupToUserAsync(bob.UserId, group!.GroupId);
        await store.SetIpFiltersAsync(bob.UserId, [new IpFilter { Filter = "127.0.0.0/8", IsCidr = true }]);
        await store.UpdateUserSpeedSettingsAsync(new() { UserId = bob.UserId, HasDlSpeedLimit = true, DlSpeedLimit = 40 });
        var config = await store.GetCoreConfigurationAsync();
        config.MaxSessionsPerUser = 5;
        await store.SaveCoreConfigurationAsync(config);

        // The server holds what was sent, and the store reads it back.
        var saved = UserController.GetUser("bob")!;
        Assert.Equal([group.GroupId], saved.ConnectedGroups);
        Assert.Equal("127.0.0.0/8", Assert.Single(saved.IpFilterList).Filter);
        Assert.True(saved.HasDlSpeedLimit);
        Assert.Equal(40, saved.DlSpeedLimit);
        Assert.Equal(5, FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().MaxSessionsPerUser);
        Assert.Equal(5, (await store.GetCoreConfigurationAsync()).MaxSessionsPerUser);

        // The new user logs in on the file port and is given the share.
        using var user = new ClientManager("127.0.0.1", (ushort)_running.Server.FilePort, 1, "bob", "Quiet-Harbor-Lantern-57?")
            { TrustedServerFingerprint = _running.Server.Fingerprint };
        user.UseService(Services.FileServer, 1, 1);
        Assert.Null(await RunningServer.LogInAsync(user));
        var published = await RunningServer.Until(() =>
            _running.Server.GetSessions().Where(s => s.UserName == "bob")
                .Select(s => FileManager.Shares.GetShares("bob", s.SessionId).FirstOrDefault(x => x.Name == "Docs"))
                .FirstOrDefault(x => x is not null));
        Assert.Equal(folder, published.RootPath);
    }

    [Fact]
    public async Task ARefusedChange_ReturnsTheServersReasonAtOnce()
    {
        var (client, store) = await _running.ConnectAsync();
        using var _ = client;

        var config = await store.GetCoreConfigurationAsync();
        config.FileServerPort = config.ServerAdminPort;
        var watch = Stopwatch.StartNew();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveCoreConfigurationAsync(config));
        Assert.Contains("must differ", refused.Message);
        // Not the store's 30 s patience running out.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), watch.Elapsed.ToString());

        // Nothing refused was stored.
        Assert.NotEqual(FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().FileServerPort, config.FileServerPort);
    }

    [Fact]
    public async Task ACommandThatIsNeverAnswered_TimesOut_AndTheNextOneGetsItsOwnAnswer()
    {
        var (client, store) = await _running.ConnectAsync();
        using var _ = client;
        // The first command is lost on its way, so the server never answers it.
        var lossy = DispatchProxy.Create<IMessageSender, LosesTheFirstSend>();
        ((LosesTheFirstSend)(object)lossy).Channel = store.Communicator!;
        store.Communicator = lossy;

        await Assert.ThrowsAsync<TimeoutException>(() => store.CreateGroupAsync("lost"));
        Assert.Equal("staff", (await store.CreateGroupAsync("staff"))!.GroupName);
    }

    public class LosesTheFirstSend : DispatchProxy
    {
        public IMessageSender Channel = null!;
        private bool _lost;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name != nameof(IMessageSender.Send) || _lost) return method.Invoke(Channel, args);
            _lost = true;
            return 0u;
        }
    }

    public void Dispose()
    {
        _running.Dispose();
        _shareRoot.Delete(true);
    }
}
