using Avalonia.Threading;

namespace belmetro.avalonia.common.Threading;

/// <summary>
/// One place for the errors nobody caught: an exception thrown out of a UI handler (an async void
/// one included) or left in a task nobody awaited is written to the error output, and the
/// program stays up instead of closing under the user's hands.
/// </summary>
public static class UiErrors
{
    /// <summary>
    /// Called once, when the application has started.
    /// </summary>
    public static void Install()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write("UI", e.Exception);
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("task", e.Exception);
            e.SetObserved();
        };
        // Off the UI thread nothing can keep the process alive; the reason is at least written.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("thread", e.ExceptionObject as Exception);
    }

    private static void Write(string where, Exception? exception)
    {
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} unhandled {where} error: {exception}");
    }
}
