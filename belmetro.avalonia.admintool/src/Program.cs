using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;


namespace belmetro.avalonia.admintool
{
    internal static class Program
    {
        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            // The version, and nothing else - so tests and scripts can ask out of a
            // real terminal, which is the only place it can be checked.
            if (args.Length == 1 && args[0] == "--version")
            {
                // Printed before Avalonia is built, so no window or platform setup happens.
                Console.WriteLine(Version());
                return;
            }
            // Anything else, including --version with more arguments, starts the UI.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        // The informational version (without what follows a '+' after the release
        // version), or the assembly version when there is none.
        private static string Version()
        {
            foreach (var attribute in Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false))
            {
                if (attribute is AssemblyInformationalVersionAttribute informational)
                {
                    // Only the part before the first '+' is kept; without a '+' the whole value is
                    // returned.
                    return informational.InformationalVersion.Split('+')[0];
                }
            }

            // With neither attribute nor assembly version, 'unknown' is printed.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
