using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace belmetro.avalonia.admintool.ServerManager;

//
// Folder picker for the machine the server runs on: its roots, then the
// folders inside the one opened, read through the settings store. Modal over
// whatever window opened it.
//
public static class ServerFolderDialog
{
    /// <summary>
    /// The chosen folder's path on the server machine, or null when cancelled. Double-clicking a
    /// folder opens it; Select takes the selected folder, or the open one when none is selected.
    /// </summary>
    public static async Task<string?> PickAsync(Visual owner, SettingsStore store, string title)
    {
        if (TopLevel.GetTopLevel(owner) is not Window parent)
            return null;

        var answer = new TaskCompletionSource<string?>();

        var window = new Window
        {
            Title = title,
            Width = 520,
            Height = 460,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var location = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var problem = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        var folders = new ListBox { SelectionMode = SelectionMode.Single };
        var roots = new Button { Content = "Drives" };
        var up = new Button { Content = "Up" };
        var select = new Button { Content = "Select", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };

        // The folders opened on the way down, so Up needs no knowledge of the server's path
        // syntax: it goes back to the one before. Null stands for the list of roots.
        var opened = new Stack<ServerFolder?>();
        ServerFolder? current = null;

        async Task ShowAsync(ServerFolder? folder)
        {
            problem.Text = string.Empty;
            try
            {
                var list = folder is null ? await store.GetRootsAsync() : await store.GetFoldersAsync(folder.Path);
                current = folder;
                location.Text = folder?.Path ?? "Drives of the server machine";
                folders.ItemsSource = list.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
                up.IsEnabled = opened.Count > 0;
            }
            catch (Exception e)
            {
                problem.Text = "Could not read the folders: " + e.Message;
            }
        }

        folders.DoubleTapped += async (_, _) =>
        {
            if (folders.SelectedItem is not ServerFolder folder) return;
            opened.Push(current);
            await ShowAsync(folder);
        };
        roots.Click += async (_, _) => { opened.Clear(); await ShowAsync(null); };
        up.Click += async (_, _) =>
        {
            if (opened.Count > 0) await ShowAsync(opened.Pop());
        };
        select.Click += (_, _) =>
        {
            // Nothing is chosen while only the roots are listed and none is selected.
            var chosen = (folders.SelectedItem as ServerFolder)?.Path ?? current?.Path;
            if (chosen is null) return;
            answer.TrySetResult(chosen);
            window.Close();
        };
        cancel.Click += (_, _) =>
        {
            answer.TrySetResult(null);
            window.Close();
        };
        // Closing by the title bar counts as cancel.
        window.Closed += (_, _) => answer.TrySetResult(null);

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8), Children = { roots, up, location } };
        var bottom = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 6,
            Children =
            {
                problem,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { select, cancel } },
            },
        };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        window.Content = new DockPanel { Margin = new Thickness(14), Children = { top, bottom, folders } };

        window.Opened += async (_, _) => await ShowAsync(null);

        await window.ShowDialog(parent);
        return await answer.Task;
    }
}
