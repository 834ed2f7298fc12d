using System.Text;
using belmetro.pty;

namespace belmetro.core.tests;

/// <summary>
/// Pty.Start on this machine: the shell runs in a real pseudo-terminal through belmetro-pty-helper.
/// </summary>
public class PtyTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    private static IPty Shell(string script, string? directory = null, int cols = 80, int rows = 24) =>
        Pty.Start(new PtyStartInfo
        {
            Program = "/bin/sh",
            Arguments = ["-c", script],
            WorkingDirectory = directory ?? Path.GetTempPath(),
            Cols = cols,
            Rows = rows,
        });

    /// <summary>
    /// The terminal's output until it holds <paramref name="until"/>, or until the end of the
    /// session when that is null. Reading stops with an error once the slave side is gone.
    /// </summary>
    private static async Task<string> ReadAsync(IPty pty, string? until = null)
    {
        var text = new StringBuilder();
        await Task.Run(() =>
        {
            var buffer = new byte[4096];
            while (until is null || !text.ToString().Contains(until))
            {
                int read;
                try { read = pty.Output.Read(buffer, 0, buffer.Length); }
                catch (IOException) { break; }
                if (read == 0) break;
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
        }).WaitAsync(Limit);
        return text.ToString();
    }

    [Fact]
    public async Task StartRunsTheCommandInTheDirectoryAndReturnsItsOutputAndExitCode()
    {
        string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ptytest-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            using IPty pty = Shell("echo \"answer $((6*7)) in $(pwd)\"; exit 3", directory);

            Assert.Contains($"answer 42 in {directory}", await ReadAsync(pty));
            Assert.Equal(3, await pty.WaitForExitAsync().WaitAsync(Limit));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task ResizeReachesTheShell()
    {
        using IPty pty = Shell("stty size; trap 'stty size; exit 0' WINCH; echo ready; while :; do sleep 0.05; done", cols: 80, rows: 24);
        Assert.Contains("24 80", await ReadAsync(pty, "ready"));

        pty.Resize(100, 40);

        // The kernel tells the shell's foreground group with SIGWINCH; its trap prints the new size.
        Assert.Contains("40 100", await ReadAsync(pty, "40 100"));
        Assert.Equal(0, await pty.WaitForExitAsync().WaitAsync(Limit));
    }

    [Fact]
    public void StartRejectsAnEmptyWindow()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Shell("true", cols: 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Shell("true", rows: 0));
    }

    [Theory]
    [InlineData("/no/such/program", "/", 127, "exec /no/such/program")]
    [InlineData("/bin/sh", "/no/such/directory", 1, "chdir /no/such/directory")]
    public async Task AProgramThatCannotStartEndsTheSessionWithTheReasonOnTheTerminal(
        string program, string directory, int exitCode, string message)
    {
        using IPty pty = Pty.Start(new PtyStartInfo { Program = program, WorkingDirectory = directory });

        Assert.Contains(message, await ReadAsync(pty));
        Assert.Equal(exitCode, await pty.WaitForExitAsync().WaitAsync(Limit));
    }

    [Fact]
    public async Task WithoutInheritanceTheShellSeesOnlyTheGivenEnvironment()
    {
        Environment.SetEnvironmentVariable("PTYTEST_INHERITED", "inherited");
        using IPty pty = Pty.Start(new PtyStartInfo
        {
            Program = "/bin/sh",
            Arguments = ["-c", "echo \"[$PTYTEST_GIVEN][$PTYTEST_INHERITED]\""],
            WorkingDirectory = "/",
            InheritEnvironment = false,
            Environment = new Dictionary<string, string?> { ["PTYTEST_GIVEN"] = "given", ["PTYTEST_REMOVED"] = null },
        });

        Assert.Contains("[given][]", await ReadAsync(pty));
    }

    [Fact]
    public async Task ProcessAndMemoryLimitsApplyToTheShell()
    {
        using IPty pty = Pty.Start(new PtyStartInfo
        {
            Program = "/bin/bash",
            Arguments = ["-c", "echo \"limits $(ulimit -u) $(ulimit -v) [$BELMETRO_PTY_MAX_MEMORY]\""],
            WorkingDirectory = "/",
            MaxProcesses = 100,
            MaxMemoryBytes = 512L * 1024 * 1024,
        });

        Assert.Contains("limits 100 524288 []", await ReadAsync(pty));
    }

    [Fact]
    public async Task DisposeEndsEveryProcessOfTheSession()
    {
        // With job control on, the background job gets a process group of its own, and nohup makes
        // it ignore the hangup: only the kill by session reaches it.
        using IPty pty = Shell("set -m; nohup sleep 60 >/dev/null 2>&1 & echo \"job $!.\"; wait");
        string output = await ReadAsync(pty, ".");
        int job = int.Parse(output[(output.IndexOf("job ", StringComparison.Ordinal) + 4)..output.IndexOf('.')]);

        pty.Dispose();

        // A killed job may linger as a zombie until it is reaped; it no longer runs.
        string stat = Path.Combine("/proc", job.ToString(), "stat");
        for (int i = 0; i < 50 && Runs(stat); i++) await Task.Delay(100);
        Assert.False(Runs(stat), "the background job still runs");
    }

    private static bool Runs(string stat)
    {
        try { return !File.ReadAllText(stat).Contains(") Z "); }
        catch (IOException) { return false; }
    }
}
