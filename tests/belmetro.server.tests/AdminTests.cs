using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.Models.Performance;
using belmetro.server.Settings;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.UserModels;
using Newtonsoft.Json.Linq;
using SettingsShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.tests;

/// <summary>
/// The admin port as the admin tool uses it: settings changes (service 2) and the performance
/// feed (service 3), by an administrator logged in through core's ClientManager.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class AdminTests
{
    private readonly ServerFixture _fixture;

    public AdminTests(ServerFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task AdminCommands_CreateAUserAddAShareAndChangeASetting_InTheStoredJson()
    {
        var admin = TestClients.CreateUser("root", admin: true);
        using var client = await TestClients.ConnectAsync(_fixture, admin, true, Services.Admin);
        // Changes are answered to every administrator alike, on the service's own receiver.
        var broadcasts = new Inbox();
        client.SetDefaultMessageReceiver(Services.Admin, broadcasts);
        var channel = client.Channel(Services.Admin);
        var folder = TestClients.TempFolder("projects");
        try
        {
            var name = "bob" + Guid.NewGuid().ToString("N")[..6];
            channel.Send(Wire.Encode(name), (uint)AdminCommands.CreateUser);
            var user = Wire.Decode<FileServerUser>(Assert.IsType<Message>(broadcasts.Next((uint)AdminCommands.CreateUser)));
            Assert.Equal(name, user.Username);
            Assert.Contains(Users(), u => (string?)u["Username"] == name);

            channel.Send(Wire.Encode(new CreateUserShare { UserId = user.UserId }), (uint)AdminCommands.CreateUserShare);
            var created = Wire.Decode<CreateUserShareResponse>(Assert.IsType<Message>(broadcasts.Next((uint)AdminCommands.CreateUserShare)));
            SettingsShare share = created.UserShare;
            share.Name = "Projects";
            share.Path = folder;
            share.IsPathValid = true;
            channel.Send(Wire.Encode(share), (uint)AdminCommands.UpdateUserShare);
            Assert.NotNull(broadcasts.Next((uint)AdminCommands.UpdateUserShare));
            var stored = Users().Single(u => (string?)u["Username"] == name)["FileShareList"]!.Single();
            Assert.Equal(("Projects", folder, true), ((string?)stored["Name"], (string?)stored["Path"], (bool)stored["IsPathValid"]!));

            var settings = Wire.Decode<FileServerSettings>(await TestClients.AskAsync(channel, (uint)AdminCommands.LoadSettings, Array.Empty<byte>()));
            var config = settings.CoreConfiguration;
            config.LogFolderLimitMb = config.LogFolderLimitMb == 2048 ? 4096 : 2048;
            channel.Send(Wire.Encode(config), (uint)AdminCommands.UpdateFileServerCoreSettings);
            Assert.NotNull(broadcasts.Next((uint)AdminCommands.UpdateFileServerCoreSettings));
            Assert.Equal(config.LogFolderLimitMb, (int)Json("ServerCoreSettings.json")["LogFolderLimitMb"]!);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task APerformanceSubscriber_ReceivesTheSessionsAndTheirTotals()
    {
        var admin = TestClients.CreateUser("watch", admin: true);
        using var client = await TestClients.ConnectAsync(_fixture, admin, true, Services.Performance);
        var channel = client.Channel(Services.Performance);
        var feed = new Inbox();
        channel.SubscribeMessages(feed);
        channel.Send(Array.Empty<byte>(), (uint)PerformanceCommands.SubscribePerformance, feed.RoundtripId);

        var sessions = Wire.Decode<List<ServerSession>>(Assert.IsType<Message>(feed.Next((uint)PerformanceCommands.ListAllSessions)));
        var own = Assert.Single(sessions, s => s.UserName == admin);
        Assert.True(own.IsAdminUser);
        // The totals come every two seconds, each session's speeds among them.
        var totals = Wire.Decode<List<SessionTransferSpeed>>(Assert.IsType<Message>(feed.Next((uint)PerformanceCommands.SessionTotals, 6000)));
        Assert.Contains(totals, t => t.SessionId == own.SessionId);
    }

    [Fact]
    public async Task AGroupShareSentAsPrivate_IsStillRefusedTheServersDataFolder()
    {
        var admin = TestClients.CreateUser("groups", admin: true);
        using var client = await TestClients.ConnectAsync(_fixture, admin, true, Services.Admin);
        var group = GroupController.CreateGroup("staff" + Guid.NewGuid().ToString("N")[..6]);
        SettingsShare share = GroupController.CreateGroupShare(group.GroupId, "Data");
        // Group shares are never private; the flag as a client may send it must not pass the policy.
        share.Path = _fixture.DataFolder;
        share.IsPrivateShare = true;

        var answer = await TestClients.AskAsync(client.Channel(Services.Admin), (uint)AdminCommands.UpdateGroupShare, share);
        Assert.Equal((uint)AdminCommands.CommandRefused, answer.CommandId);
        Assert.Equal("", GroupController.GetGroups().Single(g => g.GroupId == group.GroupId).GroupShares.Single().Path);
    }

    [Fact]
    public async Task AGroupConnectedToTwoUsers_GivesEachItsOwnDefaultAndOrder()
    {
        var admin = TestClients.CreateUser("connect", admin: true);
        using var client = await TestClients.ConnectAsync(_fixture, admin, true, Services.Admin);
        var broadcasts = new Inbox();
        client.SetDefaultMessageReceiver(Services.Admin, broadcasts);
        var group = GroupController.CreateGroup("team" + Guid.NewGuid().ToString("N")[..6]);
        GroupController.CreateGroupShare(group.GroupId, "Team");
        // The first user has no share yet, the second one has one.
        var first = TestClients.CreateUser("first");
        var second = TestClients.CreateUser("second", false, ("Own", Path.GetTempPath(), false));

        var request = new ConnectGroupsToUsers { UserIds = [UserController.GetUser(first)!.UserId, UserController.GetUser(second)!.UserId], GroupIds = [group.GroupId] };
        client.Channel(Services.Admin).Send(Wire.Encode(request), (uint)AdminCommands.ConnectGroupsToUsers);
        Assert.NotNull(broadcasts.Next((uint)AdminCommands.ConnectGroupsToUsers));
        (bool, int) Team(string user) => Users().Single(u => (string?)u["Username"] == user)["FileShareList"]!
            .Where(s => (string?)s["Name"] == "Team").Select(s => ((bool)s["IsDefault"]!, (int)s["DisplayOrder"]!)).Single();
        Assert.Equal((true, 1), Team(first));
        Assert.Equal((false, 2), Team(second));
    }

    private JArray Users() => (JArray)JToken.Parse(File.ReadAllText(Path.Combine(_fixture.DataFolder, "ServerUserSettings.json")));

    private JObject Json(string file) => JObject.Parse(File.ReadAllText(Path.Combine(_fixture.DataFolder, file)));
}
