namespace belmetro.pty;

/// <summary>
/// A program running in a pseudo-terminal, as <see cref="Pty.Start"/> returns it.
/// </summary>
public interface IPty : IDisposable
{
    /// <summary>What the host writes here reaches the program as typed input.</summary>
    Stream Input { get; }

    /// <summary>What the program writes to its terminal, read by the host.</summary>
    Stream Output { get; }

    /// <summary>Sets a new window size; the program is told as a terminal tells it.</summary>
    void Resize(int cols, int rows);

    /// <summary>Completes with the exit code when the process has exited.</summary>
    Task<int> WaitForExitAsync(CancellationToken cancellationToken = default);
}
