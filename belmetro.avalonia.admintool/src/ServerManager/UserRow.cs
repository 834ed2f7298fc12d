using belmetro.server.Settings.Models;

namespace belmetro.avalonia.admintool.ServerManager;

public sealed class UserRow
{
    public UserRow(FileServerUser user)
    {
        User = user;
    }

    public FileServerUser User { get; }

    public string Username => User.Username;

    public string Kind
    {
        get
        {
            // A locked account is reported as locked, even when it is also switched off.
            var kind = User.IsAdmin ? "admin" : "user";
            // Locked is checked before enabled, so a locked account that is also off reads "admin,
            // locked", not "admin, off".
            if (User.IsLocked)
            {
                return kind + ", locked";
            }

            return User.IsEnabled ? kind : kind + ", off";
        }
    }
}
