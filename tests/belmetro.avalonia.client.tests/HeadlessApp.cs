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
