using System.Collections.Concurrent;
using belmetro.core.Client;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using belmetro.server.hosting;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models.UserModels;
using SettingsShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.tests;

/// <summary>Users made on the server's stored settings, and clients that log in as them the way the client program does.</summary>
internal static class TestClients
{
    public const string Password = "Tr4vel-Lamp-Orbit-92!";

    /// <summary>A new, enabled user with a password and the given shares; returns the user name.</summary>
    public static string CreateUser(string prefix, bool admin = false, params (string Name, string Path, bool ReadOnly)[] shares)
    {
        var name = prefix + Guid.NewGuid().ToString("N")[..6];
        var user = UserController.CreateUser(name);
        UserController.UpdateUserDetails(new UserDetails
        {
            UserId = user.UserId, UserName = name, FirstName = "", LastName = "", Email = "",
            IsEnabled = true, IsAdmin = admin, AccountNotes = ""
        });
        Assert.True(UserController.UpdateUserPassword(user.UserId, Password, false).IsSuccess);
        foreach (var (shareName, path, readOnly) in shares)
        {
            SettingsShare share = UserController.CreateUserShare(user.UserId, false).UserShare;
            share.Name = shareName;
            share.Path = path;
            share.IsReadOnly = readOnly;
            share.IsPathValid = true;
            UserController.UpdateUserShare(share);
        }
        return name;
    }

    /// <summary>A client logged in on the file port (or the admin port) with the given services.</summary>
    public static async Task<ClientManager> ConnectAsync(ServerFixture fixture, string user, bool admin, params ushort[] services)
    {
        var client = new ClientManager("127.0.0.1", admin ? fixture.Server.AdminPort : fixture.Server.FilePort, 1, user, Password)
        {
            TrustedServerFingerprint = fixture.Server.Fingerprint
        };
        Assert.Null(await LogIn(client, services));
        return client;
    }

    /// <summary>Connects with the given services; null once logged in, else why not.</summary>
    public static async Task<string?> LogIn(ClientManager client, params ushort[] services)
    {
        foreach (var service in services) client.UseService(service, 1, service == Services.FileServer ? Services.FileServerVersion : 1);
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Validated += _ => done.TrySetResult(null);
        client.ConnectionFailed += (_, why) => done.TrySetResult(why);
        client.Connect();
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(20000)));
        return await done.Task;
    }

    /// <summary>The CLI's management commands, in this process: the data folder is the server's.</summary>
    public static int Cli(string? stdin, params string[] args)
    {
        var saved = Console.In;
        Console.SetIn(new StringReader(stdin + "\n"));
        try { return ManagementCommands.TryRun(CommandLine.Parse(args)) ?? -1; }
        finally { Console.SetIn(saved); }
    }

    /// <summary>Sends a request and waits for its one answer.</summary>
    public static Task<Message> AskAsync(IMessageSender channel, uint command, byte[] data) =>
        channel.SendSync(data, command, false, false, false, false, false, 10000);

    public static Task<Message> AskAsync<T>(IMessageSender channel, uint command, T request) where T : class =>
        AskAsync(channel, command, Wire.Encode(request));

    /// <summary>The session's shares, once the server has published them all.</summary>
    public static async Task<List<ShareRootItem>> SharesAsync(IMessageSender channel, int count)
    {
        // The shares are published as the session starts, so the first listing may come early.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(50))
        {
            var shares = Wire.Decode<List<ShareRootItem>>(await AskAsync(channel, (uint)Commands.GetDriveList, Array.Empty<byte>()));
            if (shares.Count == count || DateTime.UtcNow > until) return shares;
        }
    }

    public static async Task<T> Until<T>(Func<T?> found, int seconds = 20) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(50))
            if (found() is T value) return value;
        throw new TimeoutException("Never happened.");
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(50))
            if (done()) return;
        throw new TimeoutException("Never happened.");
    }

    public static string TempFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"belmetro-{name}-{Guid.NewGuid():N}")).FullName;
}

/// <summary>A receiver on the client's side that keeps what the server sends it, as a client window would take it.</summary>
internal sealed class Inbox : IMessageReceiver
{
    private readonly BlockingCollection<Message> _messages = new();

    public uint RoundtripId { get; set; }
    public IMessageSender Communicator { get; set; } = null!;
    public void Initialize() { }
    public void ReceiveMessage(Message msg) => _messages.Add(msg);
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId) { }

    /// <summary>The next message with this command, skipping others; null when none comes in time.</summary>
    public Message? Next(uint command, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (true)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !_messages.TryTake(out var msg, left)) return null;
            if (msg.CommandId == command) return msg;
        }
    }
}
