using System.Runtime.Versioning;

namespace belmetro.server.Desktop.Windows;

/// <summary>
/// The built-in desktop of a server running as a Windows service. A service runs in session 0,
/// which has no desktop of its own; the signed-in user's desktop would be shown by an agent the
/// service starts in that user's session. This server has no such agent, so this desktop says it
/// is unavailable, and why.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAgentDesktop(string? agent) : IBuiltInDesktop
{
    /// <summary>Where the agent would be reached (its pipe's name), or null for the default.</summary>
    public string? Agent { get; } = agent;

    public bool Available => false;

    public Stream? Open(out string? why)
    {
        why = "this server runs as a Windows service, whose session has no desktop: run belmetro-server in the signed-in user's session to show that desktop";
        return null;
    }
}
