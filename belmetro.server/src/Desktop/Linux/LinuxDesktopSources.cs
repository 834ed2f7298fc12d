using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace belmetro.server.Desktop.Linux;

// The Linux desktop sources of the session the agent runs in: GNOME on Wayland, or an X11 display.
[SupportedOSPlatform("linux")]
public static class LinuxDesktopSources
{
    // Whether the process of the agent is in a session with a desktop of its own.
    // WAYLAND_DISPLAY for GNOME, DISPLAY for everything else.
    public static bool InDesktopSession
        => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) ||
           !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

    // Whether this is a Wayland session: WAYLAND_DISPLAY is set, or XDG_SESSION_TYPE says so.
    private static bool Wayland
        => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")) ||
           Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland";

    // This session's sound, captured through PipeWire.
    public static IDesktopAudio? OpenAudio()
    {
        try { return new PipeWireAudioCapture(); }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            // No PipeWire: the session still shows, without sound.
            Console.Error.WriteLine("No sound: " + ex.Message);
            return null;
        }
    }

    // Which desktop this session has - 'GNOME on Wayland', or 'X11 display' and its name - for the
    // agent's startup line; null, with the reason, when there is none.
    public static string? Describe(out string? why)
    {
        why = null;
        if (Wayland) return "GNOME on Wayland";
        if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 } display) return "X11 display " + display;
        why = "this session has no desktop (neither WAYLAND_DISPLAY nor DISPLAY is set)";
        return null;
    }

    // The desktop of the session the agent is running in: GNOME on Wayland, or the X11 display.
    public static IDesktopSource? ForThisSession(out string? why)
    {
        try
        {
            why = null;
            // Wayland comes first: a GNOME Wayland session can also set DISPLAY for Xwayland, and
            // that display does not show the desktop.
            if (Wayland) return new GnomeDesktopSource(bundled: false);
            if (Environment.GetEnvironmentVariable("DISPLAY") is not { Length: > 0 } display)
            {
                why = "this session has no desktop (neither WAYLAND_DISPLAY nor DISPLAY is set)";
                return null;
            }
            return new X11DesktopSource(display);
        }
        // A desktop that cannot be reached yet is reported with its reason, so that the agent can
        // keep waiting for it.
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or IOException or DBusException or TimeoutException)
        {
            // The exception's message becomes the reason, which the agent passes on to the server
            // in its FAIL reply.
            why = ex.Message;
            return null;
        }
    }
}
