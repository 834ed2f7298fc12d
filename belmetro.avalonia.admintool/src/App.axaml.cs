/*
 * Loads the application's XAML and, once the framework is ready, installs the shared UiErrors
 * handling before a desktop lifetime gets its main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;


namespace belmetro.avalonia.admintool
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Installed before any window is created, so it is in place for everything the app
            // shows.
            belmetro.avalonia.common.Threading.UiErrors.Install();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
