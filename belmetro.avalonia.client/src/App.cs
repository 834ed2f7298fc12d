/*
 * Starts the Avalonia app by loading its XAML, installing UI error handling, then opening a
 * MainWindow under a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using belmetro.avalonia.common.Threading;

namespace belmetro.avalonia.client
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            UiErrors.Install();

            // Setup the main window here
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime Desktop)
            {
                // Only the classic desktop lifetime gets a main window here; other lifetimes get
                // none from this code.
                Desktop.MainWindow = new MainWindow();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
