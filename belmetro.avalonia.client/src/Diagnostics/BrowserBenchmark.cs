using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using belmetro.avalonia.client.Controls;

namespace belmetro.avalonia.client.Diagnostics;

/// <summary>
/// The --benchmark and --benchmark-tree command lines: time the local browser on a folder, print
/// the figures and end the program.
/// </summary>
public static class BrowserBenchmark
{
    /// <summary>Lists the folder in the browser: the time to read it, and to show its rows.</summary>
    public static async Task Run(Window owner, FileBrowserView browser, string path)
    {
        var clock = Stopwatch.StartNew();
        await browser.NavigateAsync(path, fromTree: true);
        TimeSpan read = clock.Elapsed;
        await Rendered();

        Console.WriteLine($"{path}: {browser.lblCount.Text}; read in {read.TotalMilliseconds:F0} ms, shown in {clock.Elapsed.TotalMilliseconds:F0} ms");
        owner.Close();
    }

    /// <summary>
    /// Opens the browser's tree from its root down to the folder, then expands every folder in
    /// it: the time of each.
    /// </summary>
    public static async Task RunTree(Window owner, FileBrowserView browser, string path)
    {
        var clock = Stopwatch.StartNew();
        await browser.NavigateAsync(path);
        await Rendered();
        TimeSpan opened = clock.Elapsed;
        int expanded = 0;

        if (browser.DirectoryTree.SelectedItem is DirectoryNode node)
        {
            var children = node.Children.Where(c => !c.IsPlaceholder).ToList();
            expanded = children.Count;
            children.ForEach(c => c.IsExpanded = true);
            await Task.WhenAll(children.Select(c => c.WaitForChildrenAsync(TimeSpan.FromSeconds(30))));
            await Rendered();
        }

        Console.WriteLine($"{path}: tree opened down to it in {opened.TotalMilliseconds:F0} ms; its {expanded} folders expanded in "
            + $"{(clock.Elapsed - opened).TotalMilliseconds:F0} ms; {browser.DirectoryTree.ItemCount} rows in the tree");
        owner.Close();
    }

    /// <summary>Waits until the work queued before it (selecting in the tree, layout, drawing) has run.</summary>
    private static async Task Rendered()
    {
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }
}
