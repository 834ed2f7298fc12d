/*
 * A centered message card stays hidden until Show fills in the title and message and makes it
 * visible. Hide only hides it, so Title and Message still return the last text. Next is a
 * secondary line that Show clears, so a caller sets it after calling Show. The Copy button puts
 * the title and message on the clipboard. TryAgain and CloseWindow have no handlers here, so their
 * Click events are left to the owner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// The centered message card on the desktop window: a server message or a connection problem, with
/// buttons to copy it, try again or close.
/// </summary>
internal sealed class DesktopNotice : Border
{
    private readonly TextBlock _title;
    private readonly TextBox _message;       // selectable and copyable
    private readonly TextBlock _next;
    private readonly Button _copy;
    public Button TryAgain { get; }
    public Button CloseWindow { get; }

    public DesktopNotice()
    {
        _title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        // A read-only TextBox is used instead of a TextBlock so the user can select the text. Its
        // border, background, padding and MinHeight are zeroed so it looks like plain text.
        _message = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, BorderThickness = new Avalonia.Thickness(0), Background = Brushes.Transparent, Foreground = new SolidColorBrush(Color.FromRgb(0xD8, 0xDC, 0xE2)), FontSize = 13, Padding = new Avalonia.Thickness(0), MinHeight = 0 };
        _next = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xB1)), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _copy = new Button { Content = "Copy" };
        TryAgain = new Button { Content = "Try again" };
        CloseWindow = new Button { Content = "Close" };

        Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x1E, 0x22, 0x29));
        CornerRadius = new CornerRadius(12);
        Padding = new Avalonia.Thickness(22, 18);
        MaxWidth = 560;
        Margin = new Avalonia.Thickness(24);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        BoxShadow = BoxShadows.Parse("0 6 24 0 #A0000000");

        ToolTip.SetTip(_copy, "Copy the message");
        _copy.Click += async (_, _) =>
        {
            // The top level is looked up at click time because the card may not be attached when
            // it is built. If there is no top level or no clipboard, the click does nothing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(_title.Text + Environment.NewLine + _message.Text);
        };

        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 14, 0, 0),
            Children = { _copy, TryAgain, CloseWindow },
        };
        // All three buttons get the shared look first; TryAgain's background is then overridden.
        // Swapping the order would lose that highlight.
        foreach (Button b in new[] { _copy, TryAgain, CloseWindow })
        {
            b.Foreground = Brushes.White;
            b.Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x4C));
            b.Padding = new Avalonia.Thickness(14, 6);
        }
        TryAgain.Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
        Child = new StackPanel { Spacing = 8, Children = { _title, _message, _next, buttons } };
        // The card starts hidden until Show is called.
        IsVisible = false;
    }

    public void Show(string title, string message)
    {
        _title.Text = title;
        _message.Text = message;
        // Clearing Next stops a hint from an earlier notice from showing under a new message.
        _next.Text = string.Empty;
        IsVisible = true;
    }
    /// <summary>
    /// The null fallback means callers always get a string, never null.
    /// </summary>
    public string Next { get => _next.Text ?? string.Empty; set => _next.Text = value; }
    public string Title => _title.Text ?? string.Empty;
    public string Message => _message.Text ?? string.Empty;
    public void Hide() => IsVisible = false;
};
