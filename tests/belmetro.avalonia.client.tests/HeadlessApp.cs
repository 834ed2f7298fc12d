using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using belmetro.avalonia.client;

namespace belmetro.avalonia.client.tests;

/// <summary>The client program's own App on Avalonia's headless platform: one UI thread for the whole run.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
}

/// <summary>The client's own data (its accounts and the key that protects their passwords) in a folder of this run, not the user's.</summary>
internal static class ClientData
{
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "belmetro-client-" + Guid.NewGuid().ToString("N")));
}
