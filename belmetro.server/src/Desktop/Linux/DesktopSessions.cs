/*
 * Bundles three independent boolean flags into one immutable value-equality struct.
 */
namespace belmetro.server.Desktop.Linux;

public readonly record struct DesktopSessions(bool AtScreen, bool Greeter, bool Headless);
