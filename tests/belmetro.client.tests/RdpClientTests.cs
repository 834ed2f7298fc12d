using System.Net;
using System.Net.Sockets;
using belmetro.client.Rdp;
using belmetro.client.Rdp.Security;

namespace belmetro.client.tests;

/// <summary>RdpClient against FreeRDP's shadow server: the login, the activation and the screen it draws.</summary>
public sealed class RdpClientTests(RdpServerFixture server) : IClassFixture<RdpServerFixture>
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Connect_DrawsTheRemoteScreen(bool nla)
    {
        CertificatePrompt? asked = null;
        using var client = await ConnectAsync(nla ? server.NlaPort : server.TlsPort, RdpServerFixture.Password, prompt => asked = prompt);
        var run = client.RunAsync();

        Assert.Equal((640, 480), (client.Width, client.Height));
        Assert.Equal((TrustState.New, nla), (asked!.State, asked.Nla));
        // Two rows at the centre, an even one and the odd one under it: their colours, and that they are the right way up.
        var expected = BitConverter.GetBytes(RdpServerFixture.EvenRows | 0xFF000000).Concat(BitConverter.GetBytes(RdpServerFixture.OddRows | 0xFF000000)).ToArray();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Centre(client).SequenceEqual(expected) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(expected, Centre(client));

        client.Dispose();
        await run;
    }

    [Fact]
    public async Task WrongPassword_IsRefused()
    {
        var refused = await Assert.ThrowsAsync<RdpException>(() => ConnectAsync(server.NlaPort, "not the password", _ => { }));
        Assert.Contains("password", refused.Message);
    }

    private async Task<RdpClient> ConnectAsync(int port, string password, Action<CertificatePrompt> asked)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var trust = new CertificateTrust(Path.Combine(server.Folder, Guid.NewGuid() + ".json"));
        return await RdpClient.ConnectAsync(tcp.GetStream(), new RdpCredentials(RdpServerFixture.User, password), $"127.0.0.1:{port}",
            prompt => { asked(prompt); return Task.FromResult(true); }, trust, audio: false);
    }

    private static byte[] Centre(RdpClient client)
    {
        lock (client.FrameLock)
        {
            var at = (client.Height / 2 * client.Width + client.Width / 2) * 4;
            return [.. client.Pixels.AsSpan(at, 4), .. client.Pixels.AsSpan(at + client.Width * 4, 4)];
        }
    }
}
