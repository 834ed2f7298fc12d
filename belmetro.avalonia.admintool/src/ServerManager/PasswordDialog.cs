/*
 * Builds a modal password-reset window in code, shows it over the owner's window and turns the
 * user's action into one awaited result through a TaskCompletionSource. OK gives the entered text
 * and the checkbox state; Cancel, or closing the window any other way, gives null. The strength
 * label is rescored on every text change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using belmetro.server.Settings;

namespace belmetro.avalonia.admintool.ServerManager;

/// <summary>
/// Asks for a new password for a user. The current password is not asked for.
/// </summary>
public static class PasswordDialog
{
    public sealed class Answer
    {
        public string Password { get; init; } = "";
        public bool MustChangeAtNextLogon { get; init; }
    }

    public static async Task<Answer?> AskAsync(Visual owner, string username)
    {
        // When the owner's top level is not a Window, or there is none, no dialog is shown and the
        // caller gets null.
        var parent = TopLevel.GetTopLevel(owner) as Window;
        if (parent == null) return null;

        // All handlers use TrySetResult, so the first of OK, Cancel or Closed decides; after OK,
        // the Closed event's null is ignored.
        var answer = new TaskCompletionSource<Answer?>();
        var dialog = new Window { Title = "Reset User Password", Width = 430, SizeToContent = SizeToContent.Height, CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };

        var input = new TextBox { Name = "TbNewPassword", PasswordChar = '*' };
        var strength = new TextBlock { Text = "Strength: -", Foreground = Brushes.Gray };
        var mustChange = new CheckBox { Content = "User must change password at next logon" };
        var generate = new Button { Content = "Generate Safe Password" };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };

        void UpdateStrength()
        {
            // Empty text resets the label to its neutral grey state without scoring.
            if (string.IsNullOrEmpty(input.Text)) { strength.Text = "Strength: -"; strength.Foreground = Brushes.Gray; return; }
            var score = PasswordAnalyzer.ScorePassword(input.Text);
            strength.Text = $"Strength: {score.PasswordStrength}" + (score.MeetsRequirements ? "" : " - does not meet the requirements");
            strength.Foreground = score.MeetsRequirements ? Brushes.Green : Brushes.DarkOrange;
        }

        input.TextChanged += (_, _) => UpdateStrength();
        // Clearing PasswordChar makes the generated 16-character password readable, and it stays
        // unmasked for anything typed afterwards.
        generate.Click += (_, _) => { input.PasswordChar = '\0'; input.Text = RandomPassword.Generate(16); UpdateStrength(); };
        ok.Click += (_, _) => { answer.TrySetResult(new Answer { Password = input.Text!, MustChangeAtNextLogon = mustChange.IsChecked == true }); dialog.Close(); };
        cancel.Click += (_, _) => { answer.TrySetResult(null); dialog.Close(); };
        dialog.Closed += (_, _) => answer.TrySetResult(null);

        dialog.Content = new StackPanel { Margin = new Thickness(18), Spacing = 8, Children =
        {
            new TextBlock { Text = username, FontWeight = FontWeight.Bold, FontSize = 15 },
            new TextBlock { Text = "New password" },
            input,
            strength,
            generate,
            mustChange,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 8, 0, 0), Children = { ok, cancel } },
        } };

        // ShowDialog completes only once the window has closed, when the answer has already been
        // set, so the second await does not wait further.
        await dialog.ShowDialog(parent);
        return await answer.Task;
    }
}
