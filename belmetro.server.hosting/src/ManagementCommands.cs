/*
 * Parses the server's administration subcommands and applies them to its data directory through
 * the user and settings controllers. TryRun returns null when the first word is not one of its
 * commands; otherwise it applies the data-directory option, refuses on Linux and macOS when an
 * unprivileged run would write somewhere other than the service's data, secures the directory, and
 * hands off to User, Share, Tunnel, Config, Identity or Paths. Each handler reads an action word,
 * declares the options it accepts with Allow, reads positional words with Word, and returns an
 * exit code; bad input surfaces as UsageException or NotFoundException. Permission changes go
 * through SetDetails, which copies the user's current details before applying one change. Listings
 * go to standard output and messages to standard error, so output can be piped.
 */
using Newtonsoft.Json;
using belmetro.core.Common;
using belmetro.core.Utils;
using belmetro.core.Utils.Crypto;
using belmetro.server.Settings.Controllers;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.UserModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.hosting;

/// <summary>
/// Administering the server from the command line: users, shares, tunnels, settings, identity and paths.
/// Everything here works on the server's data directory.
/// </summary>
public static class ManagementCommands
{
    /// <summary>
    /// Usage text for the commands below. Config also accepts vnc-enabled and recognises the
    /// retired vnc-host, vnc-port and vnc-source keys only to refuse them; none of these appear
    /// here.
    /// </summary>
    public const string Help =
        "Users:\n" +
        "  user list [--json]\n" +
        "  user add NAME [--admin] [--password-stdin | --no-password] [--must-change]\n" +
        "  user passwd NAME [--password-stdin] [--must-change]\n" +
        "  user remove NAME\n" +
        "  user admin NAME yes|no          may use the admin tool\n" +
        "  user terminal NAME yes|no       may open terminals (once terminals-enabled is yes)\n" +
        "  user login-terminal NAME yes|no may open login terminals (once login-terminals-enabled is yes)\n" +
        "  user rdp NAME yes|no            may see this machine's desktop over RDP (once rdp-enabled is yes)\n" +
        "  user desktop NAME yes|no        may see this machine's desktop (once desktop-enabled is yes)\n" +
        "  user tunnel NAME TUNNEL yes|no  may use that tunnel\n" +
        "  user enable NAME | user disable NAME\n" +
        "  user unlock NAME                clear a lock from failed logins\n" +
        "\n" +
        "Tunnels (TCP services reached through the server; defined here only):\n" +
        "  tunnel list [--json]\n" +
        "  tunnel add NAME HOST:PORT [--rdp] [--description TEXT]\n" +
        "  tunnel add NAME PRESET          a common service on this machine: rdp, ssh, http, https,\n" +
        "                                  web8080, postgres, mysql, mssql, redis, mongodb\n" +
        "  tunnel presets                  the presets, with their ports\n" +
        "  tunnel remove NAME\n" +
        "\n" +
        "Shares (per user; group shares are managed in the admin tool):\n" +
        "  share list USER [--json]\n" +
        "  share add USER NAME PATH [--read-only] [--default] [--description TEXT]\n" +
        "  share remove USER NAME\n" +
        "\n" +
        "Settings:\n" +
        "  config show [--json]\n" +
        "  config set KEY VALUE            file-port, admin-port, private-share-path,\n" +
        "                                  max-sessions-per-user, max-connections-per-session,\n" +
        "                                  log-folder-limit-mb (0: 1024),\n" +
        "                                  terminals-enabled (yes|no), terminal-shell (empty: pick),\n" +
        "                                  terminals-allow-privileged (yes|no: run as root/SYSTEM),\n" +
        "                                  login-terminals-enabled (yes|no), login-terminal-ssh-host (localhost),\n" +
        "                                  login-terminal-ssh-port (0: 22),\n" +
        "                                  rdp-enabled (yes|no), rdp-host (localhost), rdp-port (0: 3389),\n" +
        "                                  desktop-enabled (yes|no: this machine's desktop, for the client),\n" +
        "                                  desktop-user (Linux: whose desktop is shown; none: the screen),\n" +
        "                                  desktop-lock-at-login (Linux: lock an automatic login at once),\n" +
        "                                  max-terminals-per-user (0: 4), max-terminals (0: 32),\n" +
        "                                  terminal-max-processes (0: 256), terminal-max-memory-mb (0: 4096; Windows)\n" +
        "\n" +
        "Identity and files:\n" +
        "  identity                        the fingerprint clients check (made if missing)\n" +
        "  paths                           where the data, identity and logs are\n" +
        "\n" +
        "With no password option, user add and user passwd ask for one, twice.\n" +
        "--must-change: the user has to choose a new password at their next login.";

    /// <summary>Administration mode: the arguments are USER, SHARE, TUNNEL, CONFIG, IDENTITY or PATHS.</summary>
    public static int? TryRun(CommandLine line)
    {
        // No words at all is not an administration command, so null tells the caller to look
        // elsewhere.
        if (line.Words.Count == 0)
            return null;
        // Matching ignores case, and the singular and plural forms of user, share and tunnel are
        // both accepted.
        string command = line.Words[0].ToLowerInvariant();
        if (command is not ("user" or "users" or "share" or "paths" or "shares" or "tunnel" or "config" or "tunnels" or "identity"))
            return null;

        // Applied before any data path is read below, so the service check, the securing step and
        // every handler all work on the directory this selects.
        line.ApplyDataDir();

        // The service keeps its data in its own directory; changes made elsewhere would be ignored.
        if (command != "paths")
        {
            // paths only prints locations, so it is the one command allowed to run against a
            // directory the service does not read.
            string? servedElsewhere = ServiceDataMissed();
            if (servedElsewhere != null)
            {
                Console.Error.WriteLine("error: " + servedElsewhere);
                // A refusal here changes nothing on disk; the message asks for sudo, hence the
                // NotPrivileged exit code rather than a usage error.
                return ExitCodes.NotPrivileged;
            }
        }

        // Made before the first data read, so a fresh or service directory gets the right rights.
        string? secureProblem = ServerDataSecurity.Secure(AppPaths.EnsureServerData());
        // A securing problem is only a warning: the command still goes on to read and change the
        // data.
        if (secureProblem != null)
            Console.Error.WriteLine("warning: " + secureProblem);

        // Anything that passed the name check above and is none of user, share, tunnel, config or
        // identity can only be paths.
        return command is "user" or "users"
            ? User(line)
            : command is "share" or "shares"
                ? Share(line)
                : command is "tunnel" or "tunnels"
                    ? Tunnel(line)
                    : command == "config"
                        ? Config(line)
                        : command == "identity"
                            ? Identity(line)
                            : Paths(line);
    }

    /// <summary>
    /// With no action word this lists users. Each changing action finds the user first, saves the
    /// change and calls Owner.Fix before printing its success message.
    /// </summary>
    private static int User(CommandLine line)
    {
        string action = line.Words.Count > 1 ? line.Words[1].ToLowerInvariant() : "list";
        switch (action)
        {
            case "list":
                line.Allow("json");
                // Sorted by name ignoring case, so "alice", "Bob" and "carol" print in that order
                // however they are stored.
                var users = UserController.GetAllUsers().OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToList();
                if (line.Has("json"))
                {
                    // JSON goes to standard output for scripts; "desktop" reports CanUseVnc,
                    // matching the user desktop command, and "shares" is a count that is 0 when
                    // the list is null.
                    Console.Out.WriteLine(JsonConvert.SerializeObject(
                        from u in users
                        select new
                        {
                            name = u.Username,
                            admin = u.IsAdmin,
                            terminal = u.CanOpenTerminal,
                            loginTerminal = u.CanOpenLoginTerminal,
                            rdp = u.CanUseRdp,
                            desktop = u.CanUseVnc,
                            tunnels = u.AllowedTunnels,
                            enabled = u.IsEnabled,
                            locked = u.IsLocked,
                            hasPassword = u.HasPassword,
                            shares = u.FileShareList == null ? 0 : u.FileShareList.Count
                        }, Formatting.Indented));
                    return ExitCodes.Ok;
                }

                // With no users the hint goes to standard error and standard output stays empty,
                // yet the exit code is still Ok.
                if (users.Count == 0)
                {
                    Console.Error.WriteLine("No users yet. Add one with: user add NAME --admin");
                    return ExitCodes.Ok;
                }

                Console.Out.WriteLine($"{"NAME",-24} {"ADMIN",-6} {"STATE",-10} SHARES");
                foreach (FileServerUser user in users)
                {
                    // The first match wins: a user who is both disabled and locked shows
                    // "disabled", and "no-pass" shows only for enabled, unlocked users without a
                    // password.
                    string state = !user.IsEnabled ? "disabled" : user.IsLocked ? "locked" : !user.HasPassword ? "no-pass" : "ok";
                    // Columns are padded to 24, 6 and 10 characters to line up under the header
                    // printed above.
                    Console.Out.WriteLine($"{user.Username,-24} {(user.IsAdmin ? "yes" : "no"),-6} {state,-10} {user.FileShareList?.Count ?? 0}");
                }
                return ExitCodes.Ok;

            case "add":
            {
                // Options not named here are the ones Allow is meant to keep out of this action.
                line.Allow("admin", "password-stdin", "no-password", "must-change");
                string name = line.Word(2, "user name");
                // Blank or whitespace-only names and names holding path separators, a colon or
                // wildcard characters are refused: "a/b" and "  " fail, while "alice.b" passes.
                if (name.Trim().Length == 0 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                    throw new UsageException($"'{name}' cannot be a user name: no slashes, colons or wildcard characters.");
                // Checked before any password is read, so an existing name never triggers a
                // prompt.
                if (UserController.GetUser(name) != null)
                    return Fail($"There is already a user called {name}.", ExitCodes.Failed);

                // --no-password wins over --password-stdin when both are given: nothing is read
                // and the user is made without a password.
                string? password = line.Has("no-password") ? null : Passwords.Read(line, $"Password for {name}");
                // The user exists from here on, even if setting the password below fails; the
                // message then says it has no password.
                FileServerUser user = UserController.CreateUser(name);

                if (password != null)
                {
                    // Only a response that came back with IsSuccess false counts as a failure; a
                    // null response is taken as success, and either way add carries on.
                    UpdateUserPasswordResponse? set = UserController.UpdateUserPassword(user.UserId, password, line.Has("must-change"));
                    if (set is { IsSuccess: false })
                        Console.Error.WriteLine($"The password was not set: {set.Message}. It has no password until it gets one (user passwd).");
                }

                // Admin rights are a separate save after creation, done through SetDetails so the
                // new user's other fields stay as created.
                if (line.Has("admin"))
                    SetDetails(user.UserId, d => d.IsAdmin = true);

                Owner.Fix();
                Console.Error.WriteLine($"Added {name}{(line.Has("admin") ? ", an administrator" : string.Empty)}." +
                    (password == null ? " It has no password, so it cannot log in until it gets one (user passwd)." : string.Empty));
                // Administrators skip the hint about having no shares.
                if (line.Has("admin"))
                    return ExitCodes.Ok;
                // The user is read again from the controller before its share list is checked; a
                // null list counts as no shares.
                if ((UserController.GetUser(name).FileShareList?.Count ?? 0) == 0)
                    Console.Error.WriteLine($"It has no shares yet: share add {name} NAME PATH");
                return ExitCodes.Ok;
            }

            case "passwd":
            case "password":
            {
                line.Allow("password-stdin", "must-change");
                // Find throws NotFoundException for an unknown name, so no password is asked for a
                // user that does not exist.
                FileServerUser user = Find(line.Word(2, "user name"));
                // Unlike add, a new password is always read here; there is no option to leave the
                // user without one.
                string password = Passwords.Read(line, $"New password for {user.Username}");
                UpdateUserPasswordResponse? set = UserController.UpdateUserPassword(user.UserId, password, line.Has("must-change"));
                if (set is { IsSuccess: false })
                    return Fail($"The password was not changed: {set.Message}.", ExitCodes.Failed);
                Owner.Fix();
                Console.Error.WriteLine($"Password changed for {user.Username}." + (line.Has("must-change") ? " They have to choose a new one at their next login." : string.Empty));
                return ExitCodes.Ok;
            }

            case "remove":
            case "delete":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                // A controller-reported error becomes a Failed exit, and Owner.Fix and the message
                // are skipped.
                UserResponse deleted = UserController.DeleteUser(user.UserId);
                if (deleted.HasError)
                    return Fail(deleted.Error, ExitCodes.Failed);
                Owner.Fix();
                Console.Error.WriteLine($"Removed {user.Username}. Anyone logged in as it stays connected until they log out.");
                return ExitCodes.Ok;
            }

            case "admin":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                // YesNo takes several spellings, so "on", "true", "1" and "y" all grant.
                bool admin = YesNo(line.Word(3, "yes or no"));
                SetDetails(user.UserId, d => d.IsAdmin = admin);
                Owner.Fix();
                Console.Error.WriteLine($"{user.Username} is {(admin ? "now" : "no longer")} an administrator.");
                return ExitCodes.Ok;
            }
            case "tunnel":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                string tunnel = line.Word(3, "tunnel name");
                bool allowed = YesNo(line.Word(4, "yes or no"));
                // Only granting checks that the tunnel is defined; revoking works with any name,
                // removing whatever matching grant the user has.
                if (allowed && !FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().Tunnels.Any(t => string.Equals(t.Name, tunnel, StringComparison.OrdinalIgnoreCase)))
                    return Fail($"No tunnel called {tunnel}: tunnel list shows them.", ExitCodes.Failed);

                // Any existing grant with the same name, in any case, is dropped first and
                // re-added only when granting, so there are never duplicates: ["Web","ssh"] with
                // "user tunnel bob web yes" becomes ["ssh","web"].
                List<string> given = (user.AllowedTunnels ?? []).Where(t => !string.Equals(t, tunnel, StringComparison.OrdinalIgnoreCase)).ToList();
                if (allowed)
                    given.Add(tunnel);
                SetDetails(user.UserId, d => d.AllowedTunnels = given);
                Owner.Fix();
                Console.Error.WriteLine($"{user.Username} {(allowed ? "may now" : "may no longer")} use tunnel {tunnel}.");
                return ExitCodes.Ok;
            }
            case "rdp":
            case "vnc":
            case "desktop":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                bool allowed = YesNo(line.Word(3, "yes or no"));
                // Only "rdp" changes CanUseRdp; "vnc" and "desktop" both change CanUseVnc.
                bool rdp = action == "rdp";
                SetDetails(user.UserId, d => { if (rdp) d.CanUseRdp = allowed; else d.CanUseVnc = allowed; });
                Owner.Fix();
                FileServerCoreConfiguration core = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();
                // The server switch is read only to word the message: the hint to turn it on
                // appears only when granting while that switch is off.
                bool serverOn = rdp ? core.RdpEnabled : core.VncEnabled;
                Console.Error.WriteLine(
                    $"{user.Username} {(allowed ? "may now" : "may no longer")} see this server's desktop{(rdp ? " over RDP" : string.Empty)}"
                    + (allowed && !serverOn ? ", once it is turned on (config set " + (rdp ? "rdp" : "desktop") + "-enabled yes)." : "."));
                return ExitCodes.Ok;
            }

            case "login-terminal":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                bool allowed = YesNo(line.Word(3, "yes or no"));
                SetDetails(user.UserId, d => d.CanOpenLoginTerminal = allowed);
                Owner.Fix();
                // As with desktop access, the hint about the server switch shows only when
                // granting while login terminals are off.
                Console.Error.WriteLine($"{user.Username} {(allowed ? "may now" : "may no longer")} open login terminals"
                    + (allowed && !FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().LoginTerminalsEnabled ? ", once login terminals are turned on (config set login-terminals-enabled yes)." : "."));
                return ExitCodes.Ok;
            }

            case "terminal":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                bool allowed = YesNo(line.Word(3, "yes or no"));
                SetDetails(user.UserId, d => d.CanOpenTerminal = allowed);
                Owner.Fix();
                // The permission is saved either way; terminals-enabled only decides whether the
                // hint is added.
                Console.Error.WriteLine($"{user.Username} {(allowed ? "may now" : "may no longer")} open terminals"
                    + (allowed && !FileServerCoreConfigurationController.LoadFileServerCoreConfiguration().TerminalsEnabled ? ", once terminals are turned on (config set terminals-enabled yes)." : "."));
                return ExitCodes.Ok;
            }

            case "enable":
            case "disable":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                // enable and disable share one path; the action word alone decides the value
                // saved.
                bool enable = action == "enable";
                SetDetails(user.UserId, d => d.IsEnabled = enable);
                Owner.Fix();
                Console.Error.WriteLine($"{user.Username} is {(enable ? "enabled" : "disabled")}.");
                return ExitCodes.Ok;
            }

            case "unlock":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                // Unlocking goes through the controller rather than SetDetails, since the lock is
                // not among the details copied there.
                UserController.UnlockUser(user.UserId);
                Owner.Fix();
                Console.Error.WriteLine($"{user.Username} is unlocked.");
                return ExitCodes.Ok;
            }

            default:
                throw new UsageException(
                    $"No user action '{action}': list, add, passwd, remove, admin, terminal, login-terminal, rdp, desktop, tunnel, enable, disable or unlock.");
        }
    }

    private static int Share(CommandLine line)
    {
        // With no action word this is list, which still reads a user name as its third word.
        string action = line.Words.Count > 1 ? line.Words[1].ToLowerInvariant() : "list";
        switch (action)
        {
            case "list":
            {
                line.Allow("json");
                FileServerUser user = Find(line.Word(2, "user name"));
                // A user whose share list is null is treated as having none.
                var shares = user.FileShareList ?? [];
                if (line.Has("json"))
                {
                    Console.Out.WriteLine(JsonConvert.SerializeObject(
                        from s in shares
                        select new { name = s.Name, path = s.Path, readOnly = s.IsReadOnly, isDefault = s.IsDefault, isPrivate = s.IsPrivateShare, fromGroup = s.GroupId != Guid.Empty, description = s.Description },
                        Formatting.Indented));
                    return ExitCodes.Ok;
                }
                if (shares.Count == 0)
                {
                    Console.Error.WriteLine($"{user.Username} has no shares. Add one with: share add {user.Username} NAME PATH");
                    return ExitCodes.Ok;
                }
                // Printed in DisplayOrder; each share's flags are gathered first so the
                // parenthesis appears only when it has at least one.
                foreach (FileShare share in shares.OrderBy(s => s.DisplayOrder))
                {
                    var flags = new List<string>();
                    if (share.IsDefault) flags.Add("default");
                    if (share.IsReadOnly) flags.Add("read-only");
                    if (share.IsPrivateShare) flags.Add("private");
                    if (share.GroupId != Guid.Empty) flags.Add("from a group");
                    Console.Out.WriteLine($"{share.Name,-24} {share.Path}{(flags.Count > 0 ? "  (" + string.Join(", ", flags) + ")" : string.Empty)}");
                }
                return ExitCodes.Ok;
            }

            case "add":
            {
                line.Allow("read-only", "default", "description");
                FileServerUser user = Find(line.Word(2, "user name"));
                string name = line.Word(3, "share name");
                // A relative folder is resolved against the current directory now, so the stored
                // path is absolute: "docs" run in /home/ann becomes /home/ann/docs.
                string path = Path.GetFullPath(line.Word(4, "folder"));

                // Names are compared ignoring case against all of the user's shares, group shares
                // included.
                if ((user.FileShareList ?? []).Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return Fail($"{user.Username} already has a share called {name}.", ExitCodes.Failed);
                // A missing folder only warns; IsPathValid below records whether it existed when
                // the share was added.
                if (!Directory.Exists(path))
                    Console.Error.WriteLine($"warning: {path} does not exist (yet). The share will be empty until it does.");

                // The controller first makes an empty share for the user, which is then filled in
                // and saved with UpdateUserShare.
                FileShare share = UserController.CreateUserShare(user.UserId, false).UserShare!;
                share.Name = name;
                share.Path = path;
                share.IsReadOnly = line.Has("read-only");
                share.Description = line.Get("description") ?? string.Empty;
                share.IsPathValid = Directory.Exists(path);
                try
                {
                    // The save may refuse the folder with InvalidOperationException, which is
                    // reported as a usage error.
                    UserController.UpdateUserShare(share);
                }
                catch (InvalidOperationException error)
                {
                    // A refused folder takes the empty share made for it away again.
                    UserController.DeleteUserShare(user.UserId, share.ShareId);
                    return Fail(error.Message, ExitCodes.Usage);
                }

                // The default is set only after the share has been saved, so a refused folder
                // never becomes the default.
                if (line.Has("default"))
                    UserController.UpdateDefaultUserShare(user.UserId, share.ShareId);

                Owner.Fix();
                Console.Error.WriteLine($"{user.Username} can now reach {path} as /{name}{(share.IsReadOnly ? ", read-only" : string.Empty)}." +
                    " Sessions already logged in see it at their next login.");
                return ExitCodes.Ok;
            }

            case "remove":
            case "delete":
            {
                line.Allow();
                FileServerUser user = Find(line.Word(2, "user name"));
                string name = line.Word(3, "share name");
                // The first share whose name matches ignoring case is the one removed.
                FileShare? share = (user.FileShareList ?? []).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (share == null)
                    return Fail($"{user.Username} has no share called {name}.", ExitCodes.NotFound);
                // Shares inherited from a group are refused here, since removing them means
                // changing the group.
                if (share.GroupId != Guid.Empty)
                    return Fail($"{name} comes from a group; change the group in the admin tool.", ExitCodes.Failed);

                UserController.DeleteUserShare(user.UserId, share.ShareId);
                Owner.Fix();
                Console.Error.WriteLine($"Removed /{share.Name} from {user.Username}. The folder itself is untouched.");
                return ExitCodes.Ok;
            }

            default:
                throw new UsageException($"No share action '{action}': list, add or remove.");
        }
    }

    /// <summary>
    /// Every kind other than Rdp prints as "tcp".
    /// </summary>
    private static string Kind(TunnelKind kind) => kind == TunnelKind.Rdp ? "rdp" : "tcp";

    private static int Tunnel(CommandLine line)
    {
        string action = line.Words.Count > 1 ? line.Words[1].ToLowerInvariant() : "list";
        // The settings are loaded once for every tunnel action; add and remove change this copy
        // and save it whole.
        FileServerCoreConfiguration core = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();

        switch (action)
        {
            case "presets":
                line.Allow();
                foreach (TunnelPreset preset in TunnelPresets.All)
                    Console.Out.WriteLine($"{preset.Name,-10} localhost:{preset.Port,-6} {Kind(preset.Kind),-4} {preset.Title}");
                return ExitCodes.Ok;

            case "list":
                line.Allow("json");
                if (line.Has("json"))
                    Console.Out.WriteLine(JsonConvert.SerializeObject(
                        from t in core.Tunnels
                        select new { name = t.Name, host = t.Host, port = t.Port, type = t.Kind.ToString().ToLowerInvariant(), description = t.Description }, Formatting.Indented));
                else if (core.Tunnels.Count == 0)
                    Console.Error.WriteLine("No tunnels. tunnel add NAME HOST:PORT [--rdp] makes one; user tunnel USER NAME yes gives it to someone.");
                else
                    foreach (TunnelDefinition tunnel in core.Tunnels)
                        Console.Out.WriteLine($"{tunnel.Name,-20} {tunnel.Host + ":" + tunnel.Port,-28} {Kind(tunnel.Kind),-4} {tunnel.Description}");
                // Owner.Fix runs after listing too, whichever of the three outputs was printed.
                Owner.Fix();
                return ExitCodes.Ok;

            case "add":
            {
                // --vnc is accepted here only so that it can be refused below with a message of
                // its own.
                line.Allow("vnc", "rdp", "description");
                string name = line.Word(2, "tunnel name");
                string target = line.Word(3, "HOST:PORT or a preset");
                if (!FileServerCoreConfigurationController.IsTunnelName(name))
                    throw new UsageException($"'{name}' cannot be a tunnel's name: letters, digits, - and _, up to 40.");

                string host;
                int port;
                // The part before the first colon is looked up as a preset, but used as one only
                // when the target has no colon: "ssh" becomes localhost with the preset's port,
                // while "ssh:2222" is host "ssh", port 2222.
                TunnelPreset? preset = TunnelPresets.Find(target.Split(':')[0]);
                if (preset != null && !target.Contains(':', StringComparison.Ordinal))
                {
                    host = "localhost";
                    port = preset.Port;
                }
                else
                {
                    // Splitting at the last colon lets bracketed IPv6 work: "[::1]:3389" gives
                    // host "::1" and port 3389. A colon at 0, as in ":80", is refused for its
                    // empty host; the port's range is not checked here.
                    int colon = target.LastIndexOf(':');
                    if (colon <= 0 || !int.TryParse(target[(colon + 1)..], out port))
                        throw new UsageException($"'{target}' is not HOST:PORT (e.g. localhost:5900) or a preset ({string.Join(", ", TunnelPresets.All.Select(p => p.Name))}).");
                    host = target[..colon].Trim('[', ']');
                    // The preset is cleared so an explicit HOST:PORT never takes a preset's kind
                    // or description.
                    preset = null;
                }

                // A malformed target is reported before --vnc, since parsing runs first.
                if (line.Has("vnc"))
                    return Fail("--vnc is gone: the client shows only RDP tunnels itself. Add it without --vnc, as a TCP tunnel, for a VNC viewer of your own.", ExitCodes.Usage);
                if (core.Tunnels.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return Fail($"There is already a tunnel called {name}.", ExitCodes.Failed);

                // The new tunnel is stored as RDP when --rdp is given or the preset is an RDP one,
                // and a --description replaces the preset's description.
                core.Tunnels.Add(new TunnelDefinition
                {
                    Name = name,
                    Host = host,
                    Port = port,
                    Kind = line.Has("rdp") || preset?.Kind == TunnelKind.Rdp ? TunnelKind.Rdp : TunnelKind.Tcp,
                    Description = line.Get("description") ?? preset?.Description
                });
                try
                {
                    // A refused tunnel exits with a usage error and is not stored, since only this
                    // in-memory copy held it.
                    FileServerCoreConfigurationController.UpdateFileServerCoreConfiguration(core);
                }
                catch (InvalidOperationException error)
                {
                    return Fail(error.Message, ExitCodes.Usage);
                }
                Owner.Fix();
                Console.Error.WriteLine($"Added tunnel {name} to {host}:{port}. Nobody can use it yet: user tunnel USER {name} yes.");
                return ExitCodes.Ok;
            }

            case "remove":
            case "delete":
            {
                line.Allow();
                string name = line.Word(2, "tunnel name");
                // RemoveAll drops every tunnel whose name matches ignoring case; a count of 0
                // means nothing matched and nothing is saved.
                if (core.Tunnels.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
                    return Fail($"No tunnel called {name}.", ExitCodes.Failed);
                FileServerCoreConfigurationController.UpdateFileServerCoreConfiguration(core);
                Owner.Fix();
                // Existing users' grants for this name are left as they are.
                Console.Error.WriteLine($"Removed tunnel {name}. Connections through it end within 15 seconds.");
                return ExitCodes.Ok;
            }

            default:
                throw new UsageException($"No tunnel command '{action}': list, add, remove or presets.");
        }
    }

    private static int Config(CommandLine line)
    {
        // With no action word this shows the settings.
        string action = line.Words.Count > 1 ? line.Words[1].ToLowerInvariant() : "show";
        FileServerCoreConfiguration config = FileServerCoreConfigurationController.LoadFileServerCoreConfiguration();

        switch (action)
        {
            case "show":
                line.Allow("json");
                // Where a stored value means "use the default", the effective value is shown with
                // a note: a MaxConnectionsPerSession of 0 or above the global maximum shows that
                // maximum with "(the maximum)".
                var settings = new Dictionary<string, object?>
                {
                    ["file-port"] = config.FileServerPort,
                    ["admin-port"] = config.ServerAdminPort,
                    ["private-share-path"] = string.IsNullOrEmpty(config.DefaultPrivateSharePath)
                        ? AppPaths.InServerData("UserShares") + " (default)"
                        : config.DefaultPrivateSharePath,
                    ["max-sessions-per-user"] = config.MaxSessionsPerUser,
                    ["max-connections-per-session"] = config.MaxConnectionsPerSession <= 0 || config.MaxConnectionsPerSession > Globals.MaxConnectionsPerSession
                        ? Globals.MaxConnectionsPerSession + " (the maximum)" : (int?)config.MaxConnectionsPerSession,
                    ["log-folder-limit-mb"] = config.LogFolderLimitMb <= 0 ? FileServerCoreConfiguration.DefaultLogFolderLimitMb + " (the default)" : config.LogFolderLimitMb,
                    ["terminals-enabled"] = config.TerminalsEnabled ? "yes" : "no",
                    ["terminals-allow-privileged"] = config.TerminalsAllowPrivileged ? "yes" : "no",
                    ["login-terminals-enabled"] = config.LoginTerminalsEnabled ? "yes" : "no",
                    ["login-terminal-ssh"] = $"{config.SshHost}:{config.SshPort}",
                    ["rdp-enabled"] = config.RdpEnabled ? "yes" : "no",
                    ["rdp"] = $"{config.RdpTargetHost}:{config.RdpTargetPort}",
                    ["desktop-enabled"] = config.VncEnabled ? "yes" : "no",
                    ["desktop-user"] = string.IsNullOrWhiteSpace(config.DesktopUser) ? "(none: what is on the machine's screen)" : config.DesktopUser,
                    ["desktop-lock-at-login"] = config.DesktopLockAtLogin ? "yes" : "no",
                    ["terminal-shell"] = string.IsNullOrWhiteSpace(config.TerminalShell)
                        ? "(picked: the account's login shell, or the first there of the defaults)"
                        : config.TerminalShell,
                    ["max-terminals-per-user"] = config.TerminalsPerUserLimit + (config.MaxTerminalsPerUser > 0 ? string.Empty : " (the default)"),
                    ["max-terminals"] = config.TerminalsLimit + (config.MaxTerminals > 0 ? string.Empty : " (the default)"),
                    ["terminal-max-processes"] = config.TerminalProcessLimit + (config.TerminalMaxProcesses > 0 ? string.Empty : " (the default)") + (OperatingSystem.IsWindows() ? string.Empty : " (Windows only)"),
                    ["terminal-max-memory-mb"] = config.TerminalMemoryLimitBytes / 1024 / 1024 + (config.TerminalMaxMemoryMb > 0 ? string.Empty : " (the default)") + (OperatingSystem.IsWindows() ? string.Empty : " (Windows only)")
                };
                if (line.Has("json"))
                    Console.Out.WriteLine(JsonConvert.SerializeObject(settings, Formatting.Indented));
                else
                    foreach (var pair in settings)
                        Console.Out.WriteLine($"{pair.Key,-28} {pair.Value}");
                Owner.Fix();
                return ExitCodes.Ok;

            case "set":
            {
                line.Allow();
                // The key is matched ignoring case; the value is kept as typed.
                string key = line.Word(2, "setting").ToLowerInvariant();
                string value = line.Word(3, "value");
                switch (key)
                {
                    // Number checks an inclusive range and throws a usage error otherwise, so
                    // nothing is saved for a bad value.
                    case "file-port": config.FileServerPort = Number(key, value, 1, 65535); break;
                    case "admin-port": config.ServerAdminPort = Number(key, value, 1, 65535); break;
                    // An empty value clears the path so the default under the data directory
                    // applies again; anything else is stored as an absolute path.
                    case "private-share-path": config.DefaultPrivateSharePath = value.Length == 0 ? string.Empty : Path.GetFullPath(value); break;
                    case "max-sessions-per-user": config.MaxSessionsPerUser = Number(key, value, 0, 1000); break;
                    case "max-connections-per-session": config.MaxConnectionsPerSession = Number(key, value, 0, Globals.MaxConnectionsPerSession); break;
                    case "log-folder-limit-mb": config.LogFolderLimitMb = Number(key, value, 0, 10_000_000); break;
                    case "terminals-enabled": config.TerminalsEnabled = YesNo(value); break;
                    case "terminals-allow-privileged": config.TerminalsAllowPrivileged = YesNo(value); break;
                    case "login-terminals-enabled": config.LoginTerminalsEnabled = YesNo(value); break;
                    // A blank value stores null, bringing back the default; otherwise it is
                    // trimmed, so " host " becomes "host".
                    case "login-terminal-ssh-host": config.LoginTerminalSshHost = value.Trim().Length == 0 ? null : value.Trim(); break;
                    case "login-terminal-ssh-port": config.LoginTerminalSshPort = Number(key, value, 0, 65535); break;
                    case "terminal-shell": config.TerminalShell = value.Trim().Length == 0 ? null : value.Trim(); break;
                    case "rdp-enabled": config.RdpEnabled = YesNo(value); break;
                    // vnc-enabled and desktop-enabled set the same switch.
                    case "vnc-enabled": config.VncEnabled = YesNo(value); break;
                    case "rdp-host": config.RdpHost = value.Trim().Length == 0 ? null : value.Trim(); break;
                    case "rdp-port": config.RdpPort = Number(key, value, 0, 65535); break;
                    case "desktop-enabled": config.VncEnabled = YesNo(value); break;
                    case "desktop-lock-at-login": config.DesktopLockAtLogin = YesNo(value); break;
                    // These retired keys get a usage error explaining why, not the generic
                    // unknown-setting message.
                    case "vnc-host":
                    case "vnc-port":
                    case "vnc-source":
                        throw new UsageException(key + " is gone: the server shows its desktop itself, in "
                            + "BelmeTro's own protocol, and uses no VNC server. "
                            + "For another machine's desktop, give users a tunnel to it.");
                    // The value is set before it is checked, but a refusal throws before the save
                    // below, so nothing is stored.
                    case "desktop-user":
                        config.DesktopUser = value.Trim().Length == 0 ? null : value.Trim();
                        string? desktopUserProblem = FileServerCoreConfigurationController.DesktopUserProblem(config.DesktopUser);
                        if (desktopUserProblem != null)
                            throw new UsageException(desktopUserProblem);
                        break;
                    case "max-terminals-per-user": config.MaxTerminalsPerUser = Number(key, value, 0, 100); break;
                    case "max-terminals": config.MaxTerminals = Number(key, value, 0, 1000); break;
                    case "terminal-max-processes": config.TerminalMaxProcesses = Number(key, value, 0, 100_000); break;
                    case "terminal-max-memory-mb": config.TerminalMaxMemoryMb = Number(key, value, 0, 10_000_000); break;

                    default:
                        throw new UsageException($"No setting '{key}': file-port, admin-port, private-share-path, max-sessions-per-user, max-connections-per-session, log-folder-limit-mb, terminals-enabled, terminals-allow-privileged, login-terminals-enabled, login-terminal-ssh-host, login-terminal-ssh-port, rdp-enabled, rdp-host, rdp-port, desktop-enabled, desktop-user, desktop-lock-at-login, terminal-shell, max-terminals-per-user, max-terminals, terminal-max-processes or terminal-max-memory-mb.");
                }

                // Checked on the merged settings, so setting either port to the other's current
                // value fails and nothing is saved.
                if (config.FileServerPort == config.ServerAdminPort)
                    return Fail("The file port and the admin port must differ.", ExitCodes.Usage);

                // The settings check may still refuse a value the range above let through (a log
                // folder limit of 1 to 99 MB): a usage error, as for tunnel add.
                try
                {
                    FileServerCoreConfigurationController.UpdateFileServerCoreConfiguration(config);
                }
                catch (InvalidOperationException error)
                {
                    return Fail(error.Message, ExitCodes.Usage);
                }
                Owner.Fix();
                // Ports and the per-session connection limit take effect only at the next start,
                // so only these three keys get the restart hint.
                Console.Error.WriteLine(key is "file-port" or "admin-port" or "max-connections-per-session"
                    ? $"{key} set. A running server applies it at its next start: sudo systemctl restart belmetro."
                    : $"{key} set. A running server uses it from now on; no restart needed.");
                return ExitCodes.Ok;
            }

            default:
                throw new UsageException($"No config action '{action}': show or set.");
        }
    }

    /// <summary>
    /// On Linux and macOS, when an unprivileged shell would change data other than the service's own
    /// directory, returns why; otherwise null.
    /// </summary>
    private static string? ServiceDataMissed()
    {
        // On any other system, Windows included, there is no check and null is returned.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return null;
        string serviceData = AppPaths.SystemServerData;
        // Any one of these means no conflict: a privileged process, either environment override
        // set, no service directory on this machine, or a data path exactly equal to the
        // service's.
        if (Environment.IsPrivilegedProcess
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BELMETRO_SERVER_DATA"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STATE_DIRECTORY"))
            || !Directory.Exists(serviceData)
            || AppPaths.ServerData == serviceData)
            return null;
        // The suggested command repeats this run's arguments, skipping the first entry, which is
        // the program itself.
        return $"the server on this machine keeps its data in {serviceData}, and this would change {AppPaths.ServerData} instead,"
            + $" which it never reads. Run it with sudo: sudo belmetro-server {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}."
            + $" (For a server of your own in {AppPaths.ServerData}, pass --data-dir {AppPaths.ServerData}.)";
    }

    private static int Identity(CommandLine line)
    {
        line.Allow();
        // The identity is created if missing, and Owner.Fix runs afterwards.
        var identity = ServerIdentity.LoadOrCreate();
        Owner.Fix();
        // Only the fingerprint goes to standard output so scripts can capture it; the advice goes
        // to standard error.
        Console.Out.WriteLine(identity.Fingerprint);
        Console.Error.WriteLine($"Clients see this when they first connect. Compare it before trusting the server,");
        Console.Error.WriteLine("or give it to them ahead: belmetro profile trust NAME FINGERPRINT.");
        return ExitCodes.Ok;
    }

    private static int Paths(CommandLine line)
    {
        line.Allow();
        // Each location is built from the data directory chosen in TryRun, except identity, which
        // comes from ServerIdentity.DefaultPath.
        Console.Out.WriteLine($"data       {AppPaths.ServerData}");
        Console.Out.WriteLine($"users      {AppPaths.InServerData("ServerUserSettings.json")}");
        Console.Out.WriteLine($"settings   {AppPaths.InServerData("ServerCoreSettings.json")}");
        Console.Out.WriteLine($"identity   {ServerIdentity.DefaultPath}");
        Console.Out.WriteLine($"logs       {AppPaths.InServerData("logs")}");
        return ExitCodes.Ok;
    }

    /// <summary>
    /// An unknown name throws NotFoundException instead of returning null, so every caller can use
    /// the result without checking.
    /// </summary>
    private static FileServerUser Find(string name) =>
        UserController.GetUser(name) ?? throw new NotFoundException($"No user called {name}.");

    /// <summary>
    /// Reads the user by id, copies its editable fields into a new UserDetails, applies the one
    /// change and saves it, so the change lands on the user's current values rather than on blank
    /// defaults.
    /// </summary>
    private static void SetDetails(Guid userId, Action<UserDetails> change)
    {
        FileServerUser user = UserController.GetUser(userId);
        var details = new UserDetails
        {
            UserId = user.UserId,
            UserName = user.Username,
            FirstName = user.Firstname,
            LastName = user.Lastname,
            Email = user.Email,
            IsEnabled = user.IsEnabled,
            IsAdmin = user.IsAdmin,
            CanOpenTerminal = user.CanOpenTerminal,
            CanOpenLoginTerminal = user.CanOpenLoginTerminal,
            CanUseRdp = user.CanUseRdp,
            CanUseVnc = user.CanUseVnc,
            AllowedTunnels = user.AllowedTunnels.ToList(),
            AccountNotes = user.AccountNotes,
            HasValidToDate = user.HasValidToDate,
            ValidToDate = user.ValidToDate
        };
        change(details);
        UserController.UpdateUserDetails(details);
    }

    /// <summary>
    /// Matching ignores case: "Y" and "On" give true, "N" and "0" give false, and anything else,
    /// such as "maybe", is a usage error.
    /// </summary>
    private static bool YesNo(string text) => text.ToLowerInvariant() switch
    {
        "yes" or "on" or "true" or "1" or "y" => true,
        "no" or "off" or "false" or "0" or "n" => false,
        _ => throw new UsageException($"Expected yes or no, not '{text}'.")
    };

    /// <summary>
    /// Both ends are inclusive: with 0 to 65535, "0" and "65535" pass, while "70000" or "12a" throw
    /// a usage error naming the key.
    /// </summary>
    private static int Number(string key, string text, int min, int max)
    {
        if (!int.TryParse(text, out int number) || number < min || number > max)
            throw new UsageException($"{key} must be a whole number from {min} to {max}, not '{text}'.");
        return number;
    }

    /// <summary>
    /// Writes "error: " and the message to standard error and returns the code, so callers can end
    /// with a single return Fail(...).
    /// </summary>
    private static int Fail(string message, int code)
    {
        Console.Error.WriteLine("error: " + message);
        return code;
    }
}
