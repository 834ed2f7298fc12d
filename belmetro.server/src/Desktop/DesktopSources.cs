using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using belmetro.server.Desktop.Linux;
using belmetro.server.Desktop.Mac;
using belmetro.server.Desktop.Windows;
using belmetro.server.Settings.Controllers;

namespace belmetro.server.Desktop;

/// <summary>Which desktop this process can show, decided from how it was launched.</summary>
public static partial class DesktopSources
{
    /// <summary>The desktop this server can show, chosen by platform and by how this process was launched.</summary>
    public static IBuiltInDesktop ForThisMachine()
    {
        if (OperatingSystem.IsWindows())
        {
            // Session 0: an ordinary service, no desktop of its own; the console the user is at is another session.
            return Process.GetCurrentProcess().SessionId != 0
                ? new BuiltInDesktop(ThisSession, () => true)
                : new WindowsAgentDesktop(null);
        }

        if (OperatingSystem.IsMacOS())
        {
            // A privileged run goes through the desktop agent; an ordinary run captures this session itself.
            return !Environment.IsPrivilegedProcess
                ? new BuiltInDesktop(MacDesktopSources.ForThisSession, () => true)
                : AgentDesktop();
        }

        if (OperatingSystem.IsLinux())
        {
            // A plain run inside a graphical session captures it itself; a run started by the service manager carries
            // INVOCATION_ID and goes through the desktop agent.
            return LinuxDesktopSources.InDesktopSession && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID"))
                ? new BuiltInDesktop(LinuxDesktopSources.ForThisSession, () => true)
                : AgentDesktop();
        }

        // Other platforms get a desktop reported as unavailable, and its Open explains why.
        return new BuiltInDesktop(None, () => false);
    }

    /// <summary>The desktop agent in the user's session, for a service that cannot show a screen itself.</summary>
    [SupportedOSPlatform("linux"), SupportedOSPlatform("macos")]
    private static IBuiltInDesktop AgentDesktop()
    {
        try
        {
            // The desktop user and lock setting are read fresh from configuration on every call,
            // not once at startup.
            return new LinuxAgentDesktop(() => FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().DesktopUser,
                lockAtLogin: () => FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().DesktopLockAtLogin);
        }
        catch (Exception ex) when (ex is SocketException or IOException or UnauthorizedAccessException)
        {
            var reason = "the desktop agent socket cannot be opened: " + ex.Message;
            return new BuiltInDesktop((out string? why) => { why = reason; return null; }, () => false);
        }
    }

    [SupportedOSPlatform("windows")]
    private static IDesktopSource? ThisSession(out string? why)
    {
        why = null;
        return new WindowsDesktopSource();
    }

    private static IDesktopSource? None(out string? why)
    {
        why = "this server cannot show its desktop on " + RuntimeInformation.OSDescription + " yet";
        return null;
    }
}
