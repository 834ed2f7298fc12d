using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace belmetro.avalonia.common.Dialogs;

//
// One-line prompt: a label, a text box, OK/Cancel. Modal over whatever
// window opened it. A width of null keeps the usual 380; a secret answer
// (a password) is shown as dots.
//
public static class PromptDialog
{
    public static async Task<string?> AskAsync(Avalonia.Visual owner,
        string title, string label, string initial, double? width = null, bool secret = false)
    {
        if (TopLevel.GetTopLevel(owner) is not Window parent)
            return null;

        var answer = new TaskCompletionSource<string?>();

        var window = new Window
        {
            Title = title,
            Width = width ?? 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // A null initial value shows an empty box instead.
        var input = new TextBox { Text = initial ?? string.Empty, PasswordChar = secret ? '\u2022' : default };

        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };

        ok.Click += (_, _) =>
        {
            // OK returns whatever text is in the box, including an empty string; only cancel or
            // closing gives null.
            answer.TrySetResult(input.Text);
            window.Close();
        };
        cancel.Click += (_, _) =>
        {
            answer.TrySetResult(null);
            window.Close();
        };
        // Closing by the title bar counts as cancel. TrySetResult keeps an answer already given by
        // OK or Cancel.
        window.Closed += (_, _) => answer.TrySetResult(null);

        window.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = label },
                input,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel },
                },
            },
        };

        // Selects the initial text once the window is open, so typing replaces it. The window is
        // activated too: a window manager may leave the focus on the owner after a mouse click, and
        // the owner, disabled while the dialog is up, drops the first key it gets.
        window.Opened += (_, _) => { window.Activate(); input.SelectAll(); input.Focus(); };

        await window.ShowDialog(parent);
        return await answer.Task;
    }
}
