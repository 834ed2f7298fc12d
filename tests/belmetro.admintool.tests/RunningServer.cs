using belmetro.avalonia.admintool.ServerManager;
using belmetro.core.Client;
using belmetro.server.Hosting;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models.UserModels;

namespace belmetro.admintool.tests;

/// <summary>
/// A belmetro server (BelmeTroServer, as the server program runs it) on free loopback ports, on a
/// data folder of its own, with an administrator made through the settings controllers.
/// </summary>
internal sealed class RunningServer : IDisposable
{
    public const string Admin = "admin";
    public const string Password = "Tr4vel-Lamp-Orbit-92!";

    private readonly ServerDataFolder _data = new();

    public RunningServer()
    {
        var admin = UserController.CreateUser(Admin);
        UserController.UpdateUserDetails(new UserDetails { UserId = admin.UserId, UserName = Admin, IsEnabled = true, IsAdmin = true });
        UserController.UpdateUserPassword(admin.UserId, Password, false);

        Server = new BelmeTroServer(new ServerOptions { FilePort = ServerDataFolder.FreePort(), AdminPort = ServerDataFolder.FreePort() });
        Server.Start();
    }

    public BelmeTroServer Server { get; }

    /// <summary>
    /// Connects a store the way the admin tool's server tab does (ServerManagerView.Connect):
    /// services 2, 3 and 4, the store as the receiver of service 2 and channel 4 for the folders.
    /// </summary>
    public async Task<(ClientManager client, RemoteSettingsStore store)> ConnectAsync()
    {
        var store = new RemoteSettingsStore();
        var client = new ClientManager("127.0.0.1", (ushort)Server.AdminPort, 2, Admin, Password);
        client.UseService(2, 1u, 1u, true);
        client.UseService(3, 1u, 1u, true);
        client.UseService(4, 1u, 1u, true);
        // First contact: the fingerprint shown is the one the server has.
        client.ApproveNewServerIdentity = fingerprint => fingerprint == Server.Fingerprint;
        client.SetDefaultMessageReceiver(2, store);
        store.FolderChannel = client.Channel(4);
        Assert.Null(await LogInAsync(client));
        return (client, store);
    }

    /// <summary>Null once the session is validated, else why it failed.</summary>
    public static async Task<string?> LogInAsync(ClientManager client)
    {
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Validated += _ => done.TrySetResult(null);
        client.ConnectionFailed += (_, why) => done.TrySetResult(why);
        client.Connect();
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(20000)));
        return await done.Task;
    }

    public static async Task<T> Until<T>(Func<T?> found) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            if (found() is T value) return value;
        throw new TimeoutException("Never happened.");
    }

    public void Dispose()
    {
        Server.Dispose();
        _data.Dispose();
    }
}
