using System.Net;
using System.Net.Sockets;

// Every test here points the settings at a data folder of its own through the one process-wide
// BELMETRO_SERVER_DATA, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace belmetro.admintool.tests;

/// <summary>
/// A temporary server data folder, made the one the settings controllers and the server read
/// (BELMETRO_SERVER_DATA) for as long as it lives; removed afterwards.
/// </summary>
internal sealed class ServerDataFolder : IDisposable
{
    private const string Variable = "BELMETRO_SERVER_DATA";
    private readonly string? _was;

    public ServerDataFolder()
    {
        Path = Directory.CreateTempSubdirectory("belmetro-admintool-").FullName;
        _was = Environment.GetEnvironmentVariable(Variable);
        Environment.SetEnvironmentVariable(Variable, Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, _was);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
