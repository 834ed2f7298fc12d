using belmetro.core.Client;
using belmetro.server.FileServer.Controllers;
using belmetro.server.Hosting;
using belmetro.server.Settings.Controllers;

namespace belmetro.server.tests;

/// <summary>
/// The server as BelmeTroServer starts it, with users made by the CLI's own code
/// (ManagementCommands), and a real core ClientManager logging in on 127.0.0.1.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class ServerProgramTests
{
    private const string Password = TestClients.Password;
    private readonly ServerFixture _fixture;

    public ServerProgramTests(ServerFixture fixture) => _fixture = fixture;

    private BelmeTroServer Server => _fixture.Server;

    [Fact]
    public async Task ACliMadeUser_LogsIn_WithItsSharesPublishedForTheSession()
    {
        Assert.True(Server.FilePort > 0 && Server.AdminPort > 0 && Server.FilePort != Server.AdminPort);
        var name = Unique("alice");
        Assert.Equal(0, TestClients.Cli(Password, "user", "add", name, "--password-stdin"));
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belmetro-docs-" + name)).FullName;
        try
        {
            Assert.Equal(0, TestClients.Cli(null, "share", "add", name, "Docs", folder));
            UserController.CreateUserShare(UserController.GetUser(name)!.UserId, isPrivateShare: true);

            using var client = Client(name, Password);
            Assert.Null(await TestClients.LogIn(client, Services.FileServer));
            var session = await TestClients.Until(() => Server.GetSessions().SingleOrDefault(s => s.UserName == name && FileManager.Shares.GetShares(name, s.SessionId).Count == 2));
            Assert.False(session.IsAdmin);
            var shares = FileManager.Shares.GetShares(name, session.SessionId);
            Assert.Equal(folder, shares.Single(s => s.Name == "Docs").RootPath);
            // "[UserShares]\NAME" is the user's folder under the data folder, made when first used.
            var own = shares.Single(s => s.Name != "Docs").RootPath;
            Assert.Equal(Path.Combine(BelmeTroServer.DataFolder, "UserShares", name), own);
            Assert.True(Directory.Exists(own));

            // The admin port takes administrators only, with the admin tool's three services.
            using (var notAdmin = Client(name, Password, admin: true))
                Assert.NotNull(await TestClients.LogIn(notAdmin, Services.Admin, Services.Performance, Services.ServerFolders));
            Assert.Equal(0, TestClients.Cli(null, "user", "admin", name, "yes"));
            using (var admin = Client(name, Password, admin: true))
            {
                Assert.Null(await TestClients.LogIn(admin, Services.Admin, Services.Performance, Services.ServerFolders));
                Assert.Contains(Server.GetSessions(), s => s.UserName == name && s.IsAdmin);
            }

            // The session's shares go with it.
            client.Disconnect();
            await TestClients.Until(() => FileManager.Shares.GetShares(name, session.SessionId).Count == 0);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Logins_AreRefused_ForAWrongPassword_OverTheSessionLimit_AndForADisabledAccount()
    {
        var name = Unique("erin");
        Assert.Equal(0, TestClients.Cli(Password, "user", "add", name, "--password-stdin"));
        using (var wrong = Client(name, "not-" + Password))
            Assert.Equal("Username or password is wrong", await TestClients.LogIn(wrong, Services.FileServer));

        Assert.Equal(0, TestClients.Cli(null, "config", "set", "max-sessions-per-user", "1"));
        try
        {
            using var first = Client(name, Password);
            Assert.Null(await TestClients.LogIn(first, Services.FileServer));
            using var second = Client(name, Password);
            Assert.Contains("the most this server allows", await TestClients.LogIn(second, Services.FileServer));
        }
        finally { Assert.Equal(0, TestClients.Cli(null, "config", "set", "max-sessions-per-user", "3")); }

        Assert.Equal(0, TestClients.Cli(null, "user", "disable", name));
        using var disabled = Client(name, Password);
        Assert.Equal("Username or password is wrong", await TestClients.LogIn(disabled, Services.FileServer));
    }

    [Fact]
    public async Task AMustChangePassword_IsChangedBeforeAnythingElse()
    {
        var name = Unique("carol");
        Assert.Equal(0, TestClients.Cli(Password, "user", "add", name, "--password-stdin", "--must-change"));
        using var client = Client(name, Password);
        Assert.Null(await TestClients.LogIn(client, Services.FileServer));
        Assert.True(client.MustChangePassword);

        var weak = await client.ChangePasswordAsync(Password, "abc", TimeSpan.FromSeconds(20));
        Assert.False(weak.Changed);
        var changed = await client.ChangePasswordAsync(Password, "Quiet-Harbor-Lantern-57?", TimeSpan.FromSeconds(20));
        Assert.True(changed.Changed, changed.Message);
        Assert.False(UserController.MustChangePassword(name));

        using var again = Client(name, "Quiet-Harbor-Lantern-57?");
        Assert.Null(await TestClients.LogIn(again, Services.FileServer));
        Assert.False(again.MustChangePassword);
    }

    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..6];

    private ClientManager Client(string user, string password, bool admin = false) =>
        new("127.0.0.1", admin ? Server.AdminPort : Server.FilePort, 1, user, password) { TrustedServerFingerprint = Server.Fingerprint };
}
