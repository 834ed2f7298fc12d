using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using belmetro.core.Client;

namespace belmetro.avalonia.common.Dialogs;

/// <summary>
/// Changes the signed-in account's own password over its session, through
/// <see cref="ClientManager.ChangePasswordAsync"/>. The dialog stays open until the server has
/// taken the new password or the user gives up, and shows the server's reason when it refuses.
/// </summary>
public static class ChangePasswordDialog
{
    /// <summary>
    /// Resolves to the new password once the server has changed it, or to null when the dialog
    /// was closed without a change (or the owner is not in a window). The current password is
    /// asked for only when it is not given. <paramref name="required"/> tells the user the server
    /// asks for a new password before anything else. <paramref name="refusal"/> is the server's
    /// own rule, checked before anything is sent; <paramref name="describe"/> scores the password
    /// as it is typed.
    /// </summary>
    public static async Task<string?> ShowAsync(Visual owner, ClientManager client, string? currentPassword, bool required,
        Func<string?, string?> refusal, Func<string, (string description, bool meetsRequirements)> describe)
    {
        if (TopLevel.GetTopLevel(owner) is not Window parent) return null;
        var answer = new TaskCompletionSource<string?>();

        Window dialog = new()
        {
            Title = "Change password",
            Width = 430,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        TextBox current = new() { PasswordChar = '*', IsVisible = currentPassword is null };
        TextBox fresh = new() { PasswordChar = '*' };
        TextBox repeat = new() { PasswordChar = '*' };
        TextBlock strength = new() { Text = "Strength: -", Foreground = Brushes.Gray };
        TextBlock problem = new() { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        Button ok = new() { Content = "Change", MinWidth = 90, IsDefault = true };
        Button cancel = new() { Content = "Cancel", MinWidth = 90, IsCancel = true };

        void Show(string? text)
        {
            problem.Text = text;
            problem.IsVisible = !string.IsNullOrEmpty(text);
        }

        fresh.TextChanged += (_, _) =>
        {
            // An empty box is not scored.
            if (string.IsNullOrEmpty(fresh.Text)) { strength.Text = "Strength: -"; strength.Foreground = Brushes.Gray; return; }
            var (description, meetsRequirements) = describe(fresh.Text);
            strength.Text = description;
            strength.Foreground = meetsRequirements ? Brushes.Green : Brushes.DarkOrange;
        };

        ok.Click += async (_, _) =>
        {
            var newPassword = fresh.Text ?? string.Empty;
            if (newPassword != (repeat.Text ?? string.Empty)) { Show("The two new passwords differ"); return; }
            // The server's own rule first, so a password it would refuse is not sent at all.
            var refused = refusal(newPassword);
            if (refused is not null) { Show(refused); return; }

            Show(null);
            ok.IsEnabled = false;
            try
            {
                var result = await client.ChangePasswordAsync(currentPassword ?? current.Text ?? string.Empty, newPassword);
                if (result.Changed)
                {
                    answer.TrySetResult(newPassword);
                    dialog.Close();
                    return;
                }
                Show(result.Message);
            }
            catch (Exception e)
            {
                Show(e.Message);
            }
            finally
            {
                ok.IsEnabled = true;
            }
        };
        cancel.Click += (_, _) => { answer.TrySetResult(null); dialog.Close(); };
        // Closing by the title bar or Esc is a cancel; a change already answered is kept.
        dialog.Closed += (_, _) => answer.TrySetResult(null);
        // Activated once open, or the disabled owner may keep the focus and drop the first key.
        dialog.Opened += (_, _) => dialog.Activate();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = required
                        ? "The server asks for a new password before anything else."
                        : "Choose a new password for this account.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock { Text = "Current password", IsVisible = currentPassword is null },
                current,
                new TextBlock { Text = "New password" },
                fresh,
                strength,
                new TextBlock { Text = "New password again" },
                repeat,
                problem,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, cancel },
                },
            },
        };

        await dialog.ShowDialog(parent);
        return await answer.Task;
    }
}
