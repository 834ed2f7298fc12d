using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Interactivity;
using belmetro.avalonia.client.Controls;
using belmetro.client.Forwarding;
using belmetro.core.Client;
using belmetro.server;
using belmetro.server.Desktop;
using belmetro.server.Desktop.Linux;
using belmetro.server.FileServer.ClientProfileManager;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>The tunnels tab of a main window logged in to BelmeTroServer, and a desktop window on the server's built-in desktop.</summary>
[Collection(ServerCollection.Name)]
public sealed class DesktopTests(ServerFixture fixture)
{
    [Fact]
    public async Task TheTunnelsTab_ListsTheAccountsTunnel_CarriesItsPort_AndClosesItOnDisconnect()
    {
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = Task.Run(async () =>
        {
            using var served = await echo.AcceptTcpClientAsync();
            await served.GetStream().CopyToAsync(served.GetStream());
        });
        var tunnel = "echo" + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(0, TestClients.Cli(null, "tunnel", "add", tunnel, $"127.0.0.1:{((IPEndPoint)echo.LocalEndpoint).Port}"));
        var user = TestClients.CreateUser("tabs");
        Assert.Equal(0, TestClients.Cli(null, "user", "tunnel", user, tunnel, "yes"));
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new MainWindow();
            window.Show();
            window.Connect(new ClientProfile
            {
                HostName = "127.0.0.1", Port = (ushort)fixture.Server.FilePort, Connections = 1,
                UserName = user, Password = TestClients.Password, ServerFingerprint = fixture.Server.Fingerprint
            });
            var tab = window.FindControl<TunnelsView>("tunnelsView")!;
            await TestClients.Until(() => tab.Tunnels.Count == 1);
            Assert.Equal(tunnel, tab.Tunnels[0].Name);
            // the account has no desktop of the server's
            Assert.False(window.FindControl<Button>("btnVnc")!.IsEnabled);

            var port = tab.Connect(tunnel)!.Port;
            using (var tcp = new TcpClient())
            {
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                await tcp.GetStream().WriteAsync("ping"u8.ToArray());
                var back = new byte[4];
                await tcp.GetStream().ReadExactlyAsync(back);
                Assert.Equal("ping"u8.ToArray(), back);
            }

            window.FindControl<Button>("btnConnectDisconnect")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Empty(tab.Open);
            using var closed = new TcpClient();
            await Assert.ThrowsAsync<SocketException>(() => closed.ConnectAsync(IPAddress.Loopback, port));
            window.Close();
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task TheDesktopWindow_ShowsTheServersDisplay_ThroughTheDesktopTunnel()
    {
        // The server's display: an Xvfb of its own, shown by the desktop agent as a service's desktop is
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 640x480x24 -nolisten tcp") { RedirectStandardOutput = true })!;
        var display = ":" + (await xvfb.StandardOutput.ReadLineAsync())!.Trim();
        var user = TestClients.CreateUser("desk");
        Assert.Equal(0, TestClients.Cli(null, "config", "set", "desktop-enabled", "yes"));
        Assert.Equal(0, TestClients.Cli(null, "user", "desktop", user, "yes"));
        var saved = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_NO_LOCK", "1");
        using var stop = new CancellationTokenSource();
        var agent = Task.Run(() => LinuxDesktopAgent.Run(null, stop.Token));
        ClientManager? client = null;
        try
        {
            client = await TestClients.ConnectAsync(fixture, user, false, Services.Forwarding);
            using var tunnels = new ForwardClient(client.Channel(Services.Forwarding));
            await HeadlessApp.Session.Dispatch(async () =>
            {
                var window = new RemoteDesktopWindow(cancel => tunnels.OpenAsync(DesktopSources.BuiltInTunnelPrefix + "Desktop", cancel),
                    "desktop:Desktop", "the server", null);
                window.Show();
                // until the agent has come, the tunnel is refused and the window tries again
                await TestClients.Until(() => window.IsLive, 30);
                Assert.Equal("X11 display " + display + " - desktop:Desktop on the server", window.Title);
                Assert.Equal(640, window.Client!.Width);
                window.Close();
                return 0;
            }, CancellationToken.None);
        }
        finally
        {
            client?.Dispose();
            stop.Cancel();
            await agent;
            Environment.SetEnvironmentVariable("DISPLAY", saved);
            Environment.SetEnvironmentVariable("BELMETRO_DESKTOP_NO_LOCK", null);
            TestClients.Cli(null, "config", "set", "desktop-enabled", "no");
            kill(xvfb.Id, 15); // SIGTERM: Xvfb takes its lock file with it
        }
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int kill(int pid, int signal);
}
