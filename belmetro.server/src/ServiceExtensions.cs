using belmetro.core.Client;

namespace belmetro.server;

/// <summary>
/// The services a client program offers at login, each with the data versions it understands.
/// Only the file server is required: terminals and tunnels are used when the server grants them.
/// </summary>
public static class ServiceExtensions
{
    public static void UseFileServer(this ClientManager client) =>
        client.UseService(Services.FileServer, Services.FileServerMinVersion, Services.FileServerVersion);

    public static void UseTerminals(this ClientManager client) =>
        client.UseService(Services.Terminal, 1, Services.TerminalVersion, required: false);

    public static void UseForwarding(this ClientManager client) =>
        client.UseService(Services.Forwarding, 1, Services.ForwardingVersion, required: false);
}
