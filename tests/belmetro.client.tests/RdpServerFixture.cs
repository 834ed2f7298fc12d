using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace belmetro.client.tests;

/// <summary>
/// An RDP server of its own for the RDP tests: Xvfb on a free display, painted in stripes, shown by
/// two FreeRDP shadow servers on loopback, one with NLA against a SAM file and one with TLS only
/// and no login check.
/// </summary>
public sealed class RdpServerFixture : IDisposable
{
    public const string User = "tester", Password = "password";
    /// <summary>The root window's colours (0xRRGGBB), on even and odd rows: the screen's while nothing else is shown.</summary>
    public const uint EvenRows = 0x3366CC, OddRows = 0xFFCC00;
    /// <summary>MD4 of the UTF-16LE password, as the SAM file holds it.</summary>
    private const string NtHash = "8846f7eaee8fb117ad06bdd830b7586c";

    private readonly List<Process> _processes = [];

    public RdpServerFixture()
    {
        Folder = Directory.CreateTempSubdirectory("belmetro-rdp-").FullName;
        // -noreset: the root's colour would otherwise go when xsetroot, the only client yet, leaves.
        var xvfb = Start("Xvfb", "-displayfd 1 -screen 0 640x480x24 -nolisten tcp -noreset", null);
        var number = xvfb.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(number)) throw new InvalidOperationException("Xvfb did not start");
        var display = ":" + number.Trim();
        var stripes = Path.Combine(Folder, "stripes.xbm");
        File.WriteAllText(stripes, "#define s_width 8\n#define s_height 2\nstatic unsigned char s_bits[] = {\n0xff, 0x00 };\n");
        Start("xsetroot", $"-bitmap {stripes} -fg #{EvenRows:x6} -bg #{OddRows:x6}", display).WaitForExit(10_000);

        // SAM lines are user:domain:LM hash:NT hash:::
        var sam = Path.Combine(Folder, "sam");
        File.WriteAllText(sam, $"{User}:::{NtHash}:::\n");
        NlaPort = StartShadow(display, $"/sec:nla /sam-file:{sam}");
        TlsPort = StartShadow(display, "/sec:tls -auth");
    }

    public int NlaPort { get; }
    public int TlsPort { get; }
    /// <summary>A folder for the test's own files (the remembered certificates).</summary>
    public string Folder { get; }

    private int StartShadow(string display, string security)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("freerdp-shadow-cli", $"/port:{port} /bind-address:127.0.0.1 {security}", display);
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    private Process Start(string program, string arguments, string? display)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        if (display is not null) start.Environment["DISPLAY"] = display;
        var process = Process.Start(start)!;
        process.BeginErrorReadLine();
        if (program != "Xvfb") process.BeginOutputReadLine();
        _processes.Add(process);
        return process;
    }

    public void Dispose()
    {
        foreach (var process in Enumerable.Reverse(_processes))
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
        Directory.Delete(Folder, true);
    }
}
