using System;
using System.Reflection;
using Avalonia;

namespace belmetro.avalonia.client
{
    internal static class Program
    {
        /// <summary>A local folder whose listing the browser benchmark times (--benchmark PATH).</summary>
        public static string? BenchmarkPath { get; private set; }

        /// <summary>A local folder whose tree expansion the tree benchmark times (--benchmark-tree PATH).</summary>
        public static string? BenchmarkTreePath { get; private set; }

        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--version")
            {
                Console.WriteLine(Version());
                return;
            }
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--benchmark") BenchmarkPath = args[i + 1];
                else if (args[i] == "--benchmark-tree") BenchmarkTreePath = args[i + 1];
            }
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        // The informational version (without what follows a '+'), or the assembly version.
        private static string Version()
        {
            var informational = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return informational?.InformationalVersion.Split('+')[0]
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
