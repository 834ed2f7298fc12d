/*
 * Sets up the server and its desktop on Linux by writing systemd unit files and GDM settings, and
 * by running systemctl, useradd, runuser and getent as child processes. Each public command first
 * calls Preflight, which requires Linux, root and a running systemd, and returns 4 if any of these
 * is missing. Install creates the account and the state directory, writes the text from Unit,
 * reloads systemd and enables the service; Uninstall removes only the unit. DesktopSetup stores
 * the desktop user and enables the agent's user unit in that account's graphical sessions. It then
 * either wants a headless GNOME session from multi-user.target or hands off to LoginAtBoot for GDM
 * automatic login. Exec and Output pass arguments as a list with no shell, so a value containing
 * spaces reaches the program as one argument.
 */
using System;
using System.Linq;
using System.Text;
using belmetro.server.Desktop.Linux;
using belmetro.server.hosting;
using belmetro.server.Settings.Controllers;

namespace BelmeTro.Server.Cli;

/// <summary>
/// The systemd half of the Linux installers: <c>install</c>, <c>uninstall</c> and
/// <c>desktop-setup</c>. No dbus calls into systemd: the installers shell out to
/// <c>systemctl</c> and <c>useradd</c>.
/// </summary>
internal static class Systemd
{
    /// <summary>The system account the file server runs as.</summary>
    public const string DefaultUser = "belmetro";

    /// <summary>The unit name and the service's name.</summary>
    public const string DefaultName = "belmetro";

    /// <summary>
    /// The systemd template an always-on desktop starts from: one graphical
    /// session, headless, per account.
    /// </summary>
    private const string HeadlessSession = "gnome-headless-session@";

    /// <summary>
    /// Used for the unit's file path, for the symlink name in the account's wants directory and for
    /// the edit hint printed at the end; systemd --user only finds the unit if all three agree.
    /// </summary>
    private const string AgentUnitName = "belmetro-desktop-agent.service";

    /// <summary>The unit file the service runs.</summary>
    public static string Unit(string user, string name = DefaultName, string exec = null)
    {
        // StateDirectory={name} makes systemd create /var/lib/{name}, so BELMETRO_SERVER_DATA
        // points at that directory; for the default name this is /var/lib/belmetro.
        var data = "/var/lib/" + name;
        // When exec is given it is only quoted; otherwise ExecStart() works out how this binary
        // was started. The closing Replace turns CRLF into LF, so the unit text comes out the same
        // whichever line endings the source carried.
        return $@"# BelmeTro file server - written by belmetro-server.
[Unit]
Description=BelmeTro file server
After=network-online.target
Wants=network-online.target

[Service]
# Ready once it is listening: systemctl start waits for that, and fails if the
# ports cannot be had.
Type=notify
ExecStart={(exec != null ? Quote(exec) : ExecStart())} run
User={user}
Group={user}

# Settings, users and the server's identity key. systemd creates it, owned by
# the service account. ""sudo belmetro-server user add ..."" edits the same files.
StateDirectory={name}
StateDirectoryMode=0750
# /run/{name}: the socket desktop agents connect to (belmetro-server desktop-agent).
RuntimeDirectory={name}
RuntimeDirectoryMode=0755
Environment=BELMETRO_SERVER_DATA={data}
Environment=DOTNET_NOLOGO=1

Restart=on-failure
RestartSec=5
# 2: bad command line, 3: cannot start (a port taken, an unreadable identity).
# Restarting changes neither; journalctl -u {name} says which.
RestartPreventExitStatus=2 3
TimeoutStopSec=30
LimitNOFILE=65536
# Terminals run in this unit too (see TerminalService): a fork bomb in one stops at
# this many tasks for the server and its terminals together, instead of filling the
# machine's process table.
TasksMax=8192

# The server needs to read and write its shares - wherever they are - and its
# state directory; nothing else.
NoNewPrivileges=yes
PrivateTmp=yes
ProtectSystem=full
ProtectKernelTunables=yes
ProtectControlGroups=yes
RestrictSUIDSGID=yes

[Install]
WantedBy=multi-user.target
".Replace("\r\n", "\n");
    }

    /// <summary>How ExecStart should start this binary: directly, or as <c>dotnet &lt;assembly&gt;</c>.</summary>
    private static string ExecStart()
    {
        // Falls back to the bare program name when the runtime cannot report this process's path.
        var process = Environment.ProcessPath ?? "belmetro-server";
        // When started as "dotnet assembly.dll", the running process is the dotnet host, so the
        // unit must name the host and then the assembly, for example "/usr/bin/dotnet
        // /opt/belmetro/belmetro-server.dll".
        if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(process), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return Quote(process) + " " + Quote(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        return Quote(process);
    }

    /// <summary>
    /// Quotes are added only when the path contains a space, because systemd splits ExecStart on
    /// whitespace; "/opt/my app/server" becomes "\"/opt/my app/server\"".
    /// </summary>
    private static string Quote(string path) => path.Contains(' ') ? "\"" + path + "\"" : path;

    // -- install / uninstall -------------------------------------------------

    /// <summary>
    /// <c>install</c>: the system account the server runs as (created with
    /// <c>useradd --system</c>: no login, its home under <c>/var/lib</c>), its
    /// state directory and the unit; then enable it and, unless told not to, start it.
    /// </summary>
    public static int Install(CommandLine line)
    {
        // Preflight has already printed the reason.
        if (!Preflight())
        {
            return 4;
        }

        var user = line.Get("user") ?? DefaultUser;
        var name = line.Get("name") ?? DefaultName;
        // Both paths are derived from name, so --name installs a second instance with its own unit
        // and its own state beside the default one.
        var dataDir = "/var/lib/" + name;
        var unitPath = "/etc/systemd/system/" + name + ".service";

        var exe = Environment.ProcessPath ?? string.Empty;
        // Only a warning is printed; the installation continues.
        if (exe.StartsWith("/home/", StringComparison.Ordinal) || exe.StartsWith("/root/", StringComparison.Ordinal))
        {
            System.Console.Error.WriteLine($"warning: {exe} is in a home folder, which the {user} account usually cannot read. Copy the server to /opt/belmetro and install from there.");
        }

        // id -u exits nonzero for an unknown account. A -1 result, when id could not be run at
        // all, also leads to useradd.
        if (Exec("id", "-u", user) != 0)
        {
            System.Console.Error.WriteLine("Creating the system account " + user + ".");
            // Uses /usr/sbin/nologin when it exists and otherwise /sbin/nologin, without checking
            // the second path.
            var nologin = System.IO.File.Exists("/usr/sbin/nologin") ? "/usr/sbin/nologin" : "/sbin/nologin";
            // The home directory is the state directory, and --no-create-home is passed because
            // the steps below create that directory and give it to the account.
            if (Exec("useradd", "--system", "--home-dir", dataDir, "--no-create-home", "--shell", nologin, user) != 0)
            {
                return Fail($"Could not create the account {user}. Create it yourself, then run this again.");
            }
        }

        // The directory is created and handed to the account before anything starts, so it is
        // ready even with --no-start; the exit codes of chown and chmod are not checked.
        System.IO.Directory.CreateDirectory(dataDir);
        Exec("chown", "-R", user + ":" + user, dataDir);
        Exec("chmod", "0750", dataDir);
        // Writes UTF-8 without a byte order mark, so the first line of the unit starts cleanly.
        // Any existing unit is overwritten, which means running install again refreshes it.
        System.IO.File.WriteAllText(unitPath, Unit(user, name), new UTF8Encoding(false));
        System.Console.Error.WriteLine("Wrote " + unitPath + ".");

        // daemon-reload has to come before enable so that systemd reads the new or changed unit
        // file.
        if (Exec("systemctl", "daemon-reload") != 0)
        {
            return Fail("systemctl daemon-reload failed.");
        }

        // With --no-start the unit is still enabled, so it starts at the next boot.
        var now = !line.Has("no-start");
        if (Exec("systemctl", now ? new[] { "enable", "--now", name } : new[] { "enable", name }) != 0)
        {
            return Fail($"Could not {(now ? "enable and start" : "enable")} {name}. See: systemctl status {name}");
        }

        System.Console.Error.WriteLine(now ? $"{name} is enabled and running." : $"{name} is enabled; it starts at boot, or with: systemctl start {name}");
        System.Console.Error.WriteLine();
        System.Console.Error.WriteLine("Next:");
        System.Console.Error.WriteLine("  sudo " + Self(name) + " user add NAME --admin      an administrator, for the admin tool");
        System.Console.Error.WriteLine("  sudo " + Self(name) + " share add NAME Files /srv/files");
        System.Console.Error.WriteLine("  sudo " + Self(name) + " identity                   the fingerprint clients will see");
        System.Console.Error.WriteLine("  journalctl -u " + name + " -f                                 the log");
        return ExitCodes.Ok;
    }

    /// <summary>
    /// For a name other than the default, the hint adds --data-dir; for example, "belmetro2" gives
    /// "belmetro-server --data-dir /var/lib/belmetro2".
    /// </summary>
    private static string Self(string name) => name == DefaultName ? "belmetro-server" : "belmetro-server --data-dir /var/lib/" + name;

    /// <summary>
    /// <c>uninstall</c>: stop and remove the service only - the account stays,
    /// and the state directory keeps the identity.
    /// </summary>
    public static int Uninstall(CommandLine line)
    {
        if (!Preflight())
        {
            return 4;
        }

        var name = line.Get("name") ?? DefaultName;
        var unitPath = "/etc/systemd/system/" + name + ".service";
        // The exit code is ignored, so uninstall carries on even when the service is not installed
        // or already stopped.
        Exec("systemctl", "disable", "--now", name);
        if (System.IO.File.Exists(unitPath))
        {
            System.IO.File.Delete(unitPath);
            System.Console.Error.WriteLine("Removed " + unitPath + ".");
        }

        // Reloading after the delete makes systemd drop the unit it had loaded from the removed
        // file.
        Exec("systemctl", "daemon-reload");
        System.Console.Error.WriteLine($"{name} is stopped and removed. Its data is still in /var/lib/" + name + ", and the account still exists;");
        System.Console.Error.WriteLine("delete them yourself if the server is gone for good - the data holds its identity, which clients remember.");
        return ExitCodes.Ok;
    }

    // -- desktop-setup -------------------------------------------------------

    /// <summary>
    /// <c>desktop-setup USER</c>: the account's always-on desktop - the desktop
    /// agent in its sessions, and either a headless GNOME session started at boot
    /// or, with <c>--login</c>, GDM's automatic login at the screen.
    /// <c>--off</c> turns the always-on desktop off again.
    /// </summary>
    public static int DesktopSetup(CommandLine line)
    {
        if (!Preflight())
        {
            return 4;
        }

        line.ApplyDataDir();
        var off = line.Has("off");
        // Turning the desktop on always needs the account as word 1. With --off, word 1 is used
        // when it is given; otherwise the stored DesktopUser is used, and a UsageException is
        // thrown if no user is stored.
        var user = !off || line.Words.Count >= 2
            ? line.Word(1, "the account whose desktop it is")
            : FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().DesktopUser
                ?? throw new UsageException("No desktop user is set: name the account, desktop-setup --off USER");

        if (off)
        {
            // This is the symlink that systemctl add-wants creates. File.Exists follows links and
            // reports false for a link whose target is gone, so LinkTarget is also checked to
            // catch such a dangling link.
            var marker = "/etc/systemd/system/multi-user.target.wants/" + HeadlessSession + user + ".service";
            var marked = System.IO.File.Exists(marker) || new System.IO.FileInfo(marker).LinkTarget != null;
            if (marked)
            {
                System.IO.File.Delete(marker);
            }

            // Neither exit code is checked, so --off still finishes when the session was never set
            // up.
            Exec("systemctl", "daemon-reload");
            Exec("systemctl", "stop", HeadlessSession + user + ".service");
            // Changes the GDM file only when AutomaticLogin names this account.
            var loggedIn = GdmAutomaticLogin(user, false);
            // The lock-at-login setting is reset to no in every --off case, and the result of
            // TryRun is ignored.
            ManagementCommands.TryRun(CommandLine.Parse(new[] { "config", "set", "desktop-lock-at-login", "no" }));
            if (marked)
            {
                System.Console.Error.WriteLine("The always-on desktop of " + user + " is stopped and will not start at boot.");
            }

            if (loggedIn)
            {
                System.Console.Error.WriteLine("GDM no longer logs " + user + " in at boot.");
            }

            System.Console.Error.WriteLine("The agent still offers the desktop whenever they log in at the machine.");
            return ExitCodes.Ok;
        }

        // A passwd line has seven colon-separated fields, and index 5 is the home directory;
        // "user1:x:1000:1000::/home/user1:/bin/bash" gives /home/user1. A failed getent returns
        // null, which becomes "no account".
        var passwd = Output("getent", "passwd", user)?.Split(':');
        var home = passwd is { Length: >= 7 } ? passwd[5] : null;
        if (home is null || user == "root")
        {
            return Fail(user == "root" ? "The desktop cannot be root's: name an ordinary account." : $"There is no account {user}.");
        }

        // Fedora and RHEL brand it; Debian and Ubuntu do not (no `gnome-shell --headless`).
        if (!line.Has("login") && Exec("systemctl", "cat", "gnome-headless-session@.service") != 0)
        {
            return Fail($"This machine has no GNOME headless session (gnome-headless-session@.service: part of GDM on Fedora and RHEL, not on Debian or Ubuntu). Instead, have GDM log the account in at boot, locked at once: desktop-setup {user} --login");
        }

        // TryRun returns a nullable code: null or 0 lets the command continue, and any other value
        // ends it with that code before any unit is touched.
        if (ManagementCommands.TryRun(CommandLine.Parse(new[] { "config", "set", "desktop-user", user })) is { } failure && failure != 0)
        {
            return failure;
        }

        // A packaged agent unit under /usr/lib is used when present. Otherwise one is written to
        // /etc/systemd/user with this binary's start command, and it is rewritten on each run.
        var agentPath = "/usr/lib/systemd/user/" + AgentUnitName;
        if (!System.IO.File.Exists(agentPath))
        {
            agentPath = "/etc/systemd/user/" + AgentUnitName;
            System.IO.Directory.CreateDirectory("/etc/systemd/user");
            System.IO.File.WriteAllText(agentPath, AgentUnit(ExecStart()), new UTF8Encoding(false));
            System.Console.Error.WriteLine("Wrote " + agentPath + ".");
        }

        var wants = System.IO.Path.Combine(home, ".config/systemd/user/graphical-session.target.wants");
        // runuser creates the directory and the link as the account, so the account owns them. ln
        // -sf replaces an existing link, so running the command again does no harm, and the
        // account's user manager does not need to be running.
        if (Exec("runuser", "-u", user, "--", "mkdir", "-p", wants) != 0
            || Exec("runuser", "-u", user, "--", "ln", "-sf", agentPath, System.IO.Path.Combine(wants, AgentUnitName)) != 0)
        {
            return Fail($"Could not enable the desktop agent for {user} (in {wants}).");
        }

        System.Console.Error.WriteLine($"The desktop agent runs in {user}'s desktop sessions.");
        // With --login, the agent is enabled but no headless session is wanted; LoginAtBoot takes
        // over from here.
        if (line.Has("login"))
        {
            return LoginAtBoot(user);
        }

        var start = !line.Has("no-start");
        var session = HeadlessSession + user + ".service";
        // add-wants creates the marker symlink that --off and LoginAtBoot look for and remove. It
        // runs even with --no-start, so the session still starts at boot.
        if (Exec("systemctl", "add-wants", "multi-user.target", session) != 0)
        {
            return Fail($"Could not have {session} start at boot (systemctl add-wants multi-user.target {session}).");
        }

        if (start && Exec("systemctl", "start", session) != 0)
        {
            return Fail($"Could not start {session}. See: systemctl status {session}");
        }

        System.Console.Error.WriteLine(start ? $"{user}'s always-on desktop is running, and starts at boot. It is locked: a viewer unlocks it with {user}'s password." : $"{user}'s always-on desktop starts at boot, or with: systemctl start {session}");
        System.Console.Error.WriteLine("Its size is 1920x1080; for another, set BELMETRO_DESKTOP_SIZE (e.g. 2560x1440) for the agent:");
        System.Console.Error.WriteLine("  sudo -u " + user + " systemctl --user edit " + AgentUnitName);
        return ExitCodes.Ok;
    }

    /// <summary>
    /// <c>desktop-setup USER --login</c>: GDM logs the account in at boot and the
    /// agent locks the session at once; the headless session's boot marker goes.
    /// </summary>
    private static int LoginAtBoot(string user)
    {
        // This is the same marker that --off checks. Removing it means that at boot the GDM login
        // takes the place of the headless session.
        var marker = "/etc/systemd/system/multi-user.target.wants/" + HeadlessSession + user + ".service";
        if (System.IO.File.Exists(marker) || new System.IO.FileInfo(marker).LinkTarget != null)
        {
            System.IO.File.Delete(marker);
            Exec("systemctl", "daemon-reload");
            System.Console.Error.WriteLine("The always-on desktop of " + user + " no longer starts at boot: the login at the screen takes its place.");
        }

        // False here can only mean that no GDM directory was found, because turning the login on
        // never rejects the file's current user.
        if (!GdmAutomaticLogin(user, true))
        {
            return Fail("This machine has no GDM settings to change (/etc/gdm/custom.conf, /etc/gdm3/custom.conf or /etc/gdm3/daemon.conf): automatic login is GDM's.");
        }

        // desktop-lock-at-login is set to yes only after the GDM file has been written.
        if (ManagementCommands.TryRun(CommandLine.Parse(new[] { "config", "set", "desktop-lock-at-login", "yes" })) is { } failure && failure != 0)
        {
            return failure;
        }

        System.Console.Error.WriteLine("At every boot, GDM logs " + user + " in on the machine's screen, and the desktop agent locks it at once.");
        System.Console.Error.WriteLine("A viewer shows it from the start, and unlocks it with " + user + "'s password; so can someone at the machine.");
        System.Console.Error.WriteLine("Lock the session rather than logging out: GNOME shares no login screen.");
        System.Console.Error.WriteLine("To try it now: sudo systemctl reboot");
        return ExitCodes.Ok;
    }

    /// <summary>
    /// Turns GDM's automatic login of <paramref name="user"/> on or off. False when
    /// there is no GDM configuration, or (turning off) when it logs in someone else.
    /// </summary>
    internal static bool GdmAutomaticLogin(string user, bool on)
    {
        // Takes the first of the three files that exists. If none exists, it uses custom.conf in
        // /etc/gdm, or else in /etc/gdm3, or null when neither directory exists. For example, an
        // empty /etc/gdm3 gives /etc/gdm3/custom.conf, built up from empty text.
        var path = new[] { "/etc/gdm/custom.conf", "/etc/gdm3/custom.conf", "/etc/gdm3/daemon.conf" }.FirstOrDefault(System.IO.File.Exists)
            ?? (System.IO.Directory.Exists("/etc/gdm") ? "/etc/gdm/custom.conf" : System.IO.Directory.Exists("/etc/gdm3") ? "/etc/gdm3/custom.conf" : null);
        if (path == null)
        {
            return false;
        }

        var text = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;
        // A file that logs in some other account is left alone, so --off for one user never turns
        // off another user's automatic login.
        if (!on && GdmSettings.Get(text, "AutomaticLogin") != user)
        {
            return false;
        }

        // Turning on sets both keys. Turning off changes only AutomaticLoginEnable and leaves the
        // AutomaticLogin name in place.
        var changed = on
            ? GdmSettings.Set(GdmSettings.Set(text, "AutomaticLoginEnable", "True"), "AutomaticLogin", user)
            : GdmSettings.Set(text, "AutomaticLoginEnable", "False");
        System.IO.File.WriteAllText(path, changed, new UTF8Encoding(false));
        System.Console.Error.WriteLine("Wrote " + path + ".");
        return true;
    }

    /// <summary>The user unit that runs the desktop agent in a graphical session.</summary>
    private static string AgentUnit(string exec) =>
        ("# The BelmeTro desktop agent - written by belmetro-server desktop-setup.\n"
        + "[Unit]\n"
        + "Description=BelmeTro desktop agent\n"
        + "PartOf=graphical-session.target\n"
        + "After=graphical-session.target\n"
        + "\n"
        + "[Service]\n"
        + "ExecStart=" + exec + " desktop-agent\n"
        + "Restart=on-failure\n"
        + "RestartSec=5\n"
        + "\n"
        + "[Install]\n"
        + "WantedBy=graphical-session.target\n").Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>A program's trimmed output, or null if it failed or could not run.</summary>
    private static string Output(string program, params string[] args)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            using var process = System.Diagnostics.Process.Start(info);
            // Standard output is read to the end before WaitForExit, so the child cannot block on
            // a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Output is returned only for exit code 0. Only a failure to start (Win32Exception) or
            // an InvalidOperationException is turned into null; any other exception propagates to
            // the caller.
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
        {
            return null;
        }
    }

    private static bool Preflight()
    {
        // The checks run in this order: operating system, root, then systemd. Each failure prints
        // its own message, and the callers return 4.
        if (!OperatingSystem.IsLinux())
        {
            System.Console.Error.WriteLine("error: systemd is Linux. On Windows, use belmetro-service install.");
            return false;
        }

        if (!Environment.IsPrivilegedProcess)
        {
            System.Console.Error.WriteLine("error: installing a service needs root: run it with sudo.");
            return false;
        }

        // /run/systemd/system exists only when systemd is the running init system.
        if (!System.IO.Directory.Exists("/run/systemd/system"))
        {
            System.Console.Error.WriteLine("error: this system is not running systemd. Print the unit with systemd-unit and adapt it, or start the server from your init system.");
            return false;
        }

        return true;
    }

    /// <summary>Runs a program, its output discarded; its exit code, or -1 if it could not run.</summary>
    private static int Exec(string program, params string[] args)
    {
        try
        {
            // Only standard output is redirected, and it is discarded; standard error is
            // inherited, so the child's own error messages still reach the terminal.
            var info = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            using var process = System.Diagnostics.Process.Start(info);
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("warning: could not run " + program + ": " + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Prints the message with an "error: " prefix and returns ExitCodes.Failed, so callers can
    /// return it directly.
    /// </summary>
    private static int Fail(string message)
    {
        System.Console.Error.WriteLine("error: " + message);
        return ExitCodes.Failed;
    }
}
