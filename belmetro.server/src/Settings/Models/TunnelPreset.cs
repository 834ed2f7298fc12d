/*
 * Holds one immutable, value-compared tunnel preset: name, title, port, kind and description.
 */
namespace belmetro.server.Settings.Models;

public sealed record TunnelPreset(
    string Name,
    string Title,
    int Port,
    TunnelKind Kind,
    string Description);
