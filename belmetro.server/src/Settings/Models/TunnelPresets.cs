using System;
using System.Collections.Generic;
using System.Linq;

namespace belmetro.server.Settings.Models;

/// <summary>
/// Ready-made tunnel service types for the Settings UI's preset picker.
/// </summary>
public static class TunnelPresets
{
    /// <summary>
    /// Listed in the order the picker shows them. Names are lookup keys for Find and must stay
    /// unique when compared without case. PORT in Description is a placeholder text.
    /// </summary>
    public static IReadOnlyList<TunnelPreset> All { get; } =
    [
        new TunnelPreset(
            "rdp", "RDP (Windows Remote Desktop)", 3389, TunnelKind.Rdp,
            "Windows Remote Desktop: View shows it in the client, or connect mstsc to the address shown"),
        new TunnelPreset(
            "ssh", "SSH", 22, TunnelKind.Tcp,
            "SSH: ssh -p PORT user@127.0.0.1"),
        new TunnelPreset(
            "http", "HTTP (web page)", 80, TunnelKind.Tcp,
            "A web page: open http://127.0.0.1:PORT"),
        new TunnelPreset(
            "https", "HTTPS (web page)", 443, TunnelKind.Tcp,
            "A web page: open https://127.0.0.1:PORT"),
        new TunnelPreset(
            "web8080", "Web app on 8080", 8080, TunnelKind.Tcp,
            "A web app or admin page on port 8080"),
        new TunnelPreset(
            "postgres", "PostgreSQL", 5432, TunnelKind.Tcp,
            "PostgreSQL database"),
        new TunnelPreset(
            "mysql", "MySQL / MariaDB", 3306, TunnelKind.Tcp,
            "MySQL or MariaDB database"),
        new TunnelPreset(
            "mssql", "Microsoft SQL Server", 1433, TunnelKind.Tcp,
            "Microsoft SQL Server database"),
        new TunnelPreset(
            "redis", "Redis", 6379, TunnelKind.Tcp,
            "Redis"),
        new TunnelPreset(
            "mongodb", "MongoDB", 27017, TunnelKind.Tcp,
            "MongoDB database")
    ];

    /// <summary>
    /// Matching ignores case, so "SSH" finds "ssh". Returns null when nothing matches, including
    /// for a null name.
    /// </summary>
    public static TunnelPreset? Find(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
