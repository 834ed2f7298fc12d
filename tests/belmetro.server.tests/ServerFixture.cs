using belmetro.server.Hosting;

namespace belmetro.server.tests;

/// <summary>The tests that share one running server.</summary>
[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "BelmeTro server";
}

/// <summary>
/// One server for the collection, started as the program starts it: <see cref="BelmeTroServer"/>
/// on ports the system picks, reached on 127.0.0.1, its data folder (BELMETRO_SERVER_DATA) a
/// temporary folder that goes away with it, run as the service manager runs it (INVOCATION_ID), so
/// its desktop goes through the desktop agent whatever display the caller has.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public ServerFixture()
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "belmetro-server-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("BELMETRO_SERVER_DATA", DataFolder);
        // The desktop agents' socket of this server alone (the built-in desktop's tests dial it).
        Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_SOCKET", Path.Combine(Path.GetTempPath(), $"belmetro-desktop-{Guid.NewGuid():N}.sock"));
        Environment.SetEnvironmentVariable("INVOCATION_ID", Guid.NewGuid().ToString("N"));
        Server = new BelmeTroServer(new ServerOptions { FilePort = 0, AdminPort = 0 });
        Server.Start();
    }

    public BelmeTroServer Server { get; }

    /// <summary>Where the server keeps its users, settings and identity.</summary>
    public string DataFolder { get; }

    public void Dispose()
    {
        Server.Stop();
        Environment.SetEnvironmentVariable("BELMETRO_SERVER_DATA", null);
        Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_SOCKET", null);
        Environment.SetEnvironmentVariable("INVOCATION_ID", null);
        try { Directory.Delete(DataFolder, true); }
        catch (IOException) { }
    }
}
