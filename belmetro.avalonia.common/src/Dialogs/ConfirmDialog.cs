/*
 * Asks a yes/no question in a modal window over the owner and returns true only if the confirm
 * button was clicked. The answer flows through a TaskCompletionSource. Each button sets the result
 * and closes the window, and Closed sets false. Because every path uses TrySetResult, the first
 * result wins.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace belmetro.avalonia.common.Dialogs;

/// <summary>
/// A small modal yes/no dialog (two buttons, Esc cancels). Avalonia has no built-in confirm dialog.
/// </summary>
public static class ConfirmDialog
{
    public static async Task<bool> AskAsync(Avalonia.Visual owner, string title, string question,
                                            string confirmText, double width = 420)
    {
        // Returns false without showing anything when the owner's top level is not a Window,
        // including when the owner is not attached.
        if (TopLevel.GetTopLevel(owner) is not Window owner_window) return false;
        var answer = new TaskCompletionSource<bool>();

        Window dialog = new()
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        Button confirm = new() { Content = confirmText, MinWidth = 90, IsDefault = false };
        // Cancel is both the cancel and the default button, so Esc and Enter both answer false.
        // Confirming needs an explicit click.
        Button cancel = new() { Content = "Cancel", MinWidth = 90, IsCancel = true, IsDefault = true };
        confirm.Click += (_, _) => { answer.TrySetResult(true); dialog.Close(); };
        cancel.Click += (_, _) => { answer.TrySetResult(false); dialog.Close(); };
        // Closing from the title bar resolves as false. After a button click the result is already
        // set, so this call changes nothing.
        dialog.Closed += (_, _) => answer.TrySetResult(false);
        // Activated once open, or the disabled owner may keep the focus and drop the first key.
        dialog.Opened += (_, _) => dialog.Activate();

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 20,
            Children =
                {
                new SelectableTextBlock { Text = question, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { confirm, cancel },
                    },
                },
        };

        // ShowDialog completes only once the dialog closes, and by then one of the handlers has
        // set the answer.
        await dialog.ShowDialog(owner_window);
        return await answer.Task;
    }
}
