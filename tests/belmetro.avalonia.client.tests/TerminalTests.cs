using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using belmetro.avalonia.client.Controls;
using belmetro.core.Common;
using belmetro.server;
using belmetro.server.tests;

namespace belmetro.avalonia.client.tests;

/// <summary>
/// The terminal view fed what ls, top and vi wrote to a pseudo-terminal of the recording's size (recorded
/// with TERM=xterm-256color), its keys, selection and size, and a terminal window on a shell of BelmeTroServer.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class TerminalTests(ServerFixture fixture)
{
    private static TerminalView View(int cols, int rows, string shown = "")
    {
        var view = new TerminalView();
        view.Resize(cols, rows);
        view.WriteLocal(shown);
        return view;
    }

    private static void Feed(TerminalView view, string recording) => view.Write(Encoding.UTF8.GetBytes(recording));

    [Fact]
    public Task LsColor_ColoursTheNames_In16_256AndTrueColour() => HeadlessApp.Session.Dispatch(() =>
    {
        // ls --color=always in a folder of an executable, a link and a folder, then printf of a 256 and a true colour.
        var view = View(30, 6, "$ ls --color\r\n");
        Feed(view,
            "\u001b[0m\u001b[01;32ma.txt\u001b[0m  \u001b[01;36mlink\u001b[0m  \u001b[01;34msub\u001b[0m\r\n" +
            "\u001b[38;5;208m256\u001b[38;2;255;128;0mtrue\u001b[0m\r\n");

        Assert.Equal("a.txt  link  sub", view.RowText(1));
        Assert.Equal(("256true", 0, 3), (view.RowText(2), view.CursorAt.Col, view.CursorAt.Row));
        Assert.Equal((2 + 1, TerminalView.CellStyle.Bold), (view.CellAt(0, 1).Fg, view.CellAt(0, 1).Style));
        Assert.Equal(4 + 1, view.CellAt(13, 1).Fg);
        Assert.Equal(208 + 1, view.CellAt(0, 2).Fg);
        Assert.Equal(0x1000000 | 0xff8000, view.CellAt(3, 2).Fg);
        Assert.Equal(0, view.CellAt(0, 3).Fg);
    }, CancellationToken.None);

    [Fact]
    public Task Top_DrawsItsSummaryAndTable_AndScrollsOnQuit() => HeadlessApp.Session.Dispatch(() =>
    {
        // top in 50 x 3, q at once: every run of its text ends in sgr0, ESC ( B ESC [ m.
        var view = View(50, 3);
        Feed(view,
            "\u001b[?1h\u001b=\u001b[?25l\u001b[H\u001b[2J\u001b(B\u001b[mtop - 17:06:08 up 6 min,  0 user,  load average: 7\u001b(B\u001b[m\u001b[39;49m\u001b(B\u001b[m\u001b[39;49m\u001b[K\r\n" +
            "Tasks:\u001b(B\u001b[m\u001b[39;49m\u001b[1m 118 \u001b(B\u001b[m\u001b[39;49mtotal,\u001b(B\u001b[m\u001b[39;49m\u001b[1m   2 \u001b(B\u001b[m\u001b[39;49mrunning\u001b(B\u001b[m\u001b[39;49m\u001b[K\r\n" +
            "\u001b[7m  PID USER      PR  NI    VIRT    RES    SHR S \u001b(B\u001b[m\u001b[39;49m\u001b[K");
        Assert.StartsWith("top - 17:06:08 up 6 min", view.RowText(0));
        Assert.Equal(["Tasks: 118 total,   2 running", "  PID USER      PR  NI    VIRT    RES    SHR S"], [view.RowText(1), view.RowText(2)]);

        // The quit moves below the last row, clamped to it, and the new line scrolls the screen up.
        Feed(view, "\u001b[?1l\u001b>\u001b[4;1H\r\n\u001b[?12l\u001b[?25h\u001b[K");
        Assert.StartsWith("Tasks: 118 total", view.RowText(0));
        Assert.Equal(("", 0, 2), (view.RowText(2), view.CursorAt.Col, view.CursorAt.Row));
    }, CancellationToken.None);

    [Fact]
    public Task Vi_EditsInAScrollRegionOfTheAlternateScreen_AndIsAnsweredWhereTheCursorIs() => HeadlessApp.Session.Dispatch(() =>
    {
        // vi on "one two three" in 30 x 6: j, x, :wq.
        var view = View(30, 6, "$ vi s.txt\r\n");
        var replies = new StringBuilder();
        view.Input += bytes => replies.Append(Encoding.UTF8.GetString(bytes));
        Feed(view,
            "\u001b[?1006;1000h\u001b[?1002h\u001b[?1049h\u001b[22;0;0t\u001b[>4;2m\u001b[?1h\u001b=\u001b[?2004h\u001b[?1004h\u001b[1;6r\u001b[?12h\u001b[?12l\u001b[22;2t\u001b[22;1t\u001b[27m\u001b[23m\u001b[29m\u001b[m\u001b[H\u001b[2J\u001b[?25l\u001b[6;1H<\u001b[2;1H\u25bd\u001b[6n\u001b[2;1H  \u001b[3;1H\u001bPzz\u001b\\\u001b[0%m\u001b[6n\u001b[3;1H           \u001b[1;1H\u001b[>c\u001b]10;?\a\u001b]11;?\a\u001b[1;1Hone\r\n" +
            "two\u001b[2;4H\u001b[K\u001b[3;1Hthree\u001b[3;6H\u001b[K\u001b[4;1H\u001b[94m~                             \u001b[5;1H~                             \u001b[m\u001b[6;16H1,1\u001b[8CAll\u001b[1;1H\u001b[?25h\u001b[?4m\u001b[?25l\u001b[6;16H2\u001b[2;1H\u001b[?25h\u001b[?25l\u001b[6;3Hx\u001b[2;1H\u001b[6;3H \u001b[2;1H\u001b[6;3Hdl\u001b[2;1H\u001b[6;3H  \u001b[2;1Hwo\u001b[2;3H\u001b[K\u001b[2;1H\u001b[?25h");
        Assert.Equal("\u001b[2;2R\u001b[3;1R", replies.ToString());
        Assert.Equal(["one", "wo", "three", "~", "~", "<" + new string(' ', 14) + "2,1" + new string(' ', 8) + "All"], Enumerable.Range(0, 6).Select(view.RowText));
        Assert.Equal(8 + 4 + 1, view.CellAt(0, 4).Fg);
        Assert.Equal((0, 1), view.CursorAt);

        Feed(view,
            "\u001b[?25l\u001b[6;1H\u001b[K\u001b[6;1H:wq\r\u001b[?1006;1000l\u001b[?1002l\u001b[?2004l\u001b[>4;m<\u001b[6;2H\u001b[K\u001b[6;1H\u001b[23;2t\u001b[23;1t\r\r\n" +
            "\u001b[?1004l\u001b[?2004l\u001b[?1l\u001b>\u001b[?1049l\u001b[23;0;0t\u001b[?25h\u001b[>4;m");
        Assert.False(view.OnAlternateScreen);
        Assert.Equal(["$ vi s.txt", ""], [view.RowText(0), view.RowText(1)]);
        Assert.Equal((0, 1), view.CursorAt);
    }, CancellationToken.None);

    [Fact]
    public Task Resizing_KeepsTheLinesAboveTheCursorInTheScrollback_AndTheControlsSizeSetsTheGrid() => HeadlessApp.Session.Dispatch(() =>
    {
        var view = View(20, 6, string.Join("\r\n", Enumerable.Range(1, 10).Select(i => "line " + i)));
        view.Resize(20, 3);
        Assert.Equal(["line 8", "line 9", "line 10"], Enumerable.Range(0, 3).Select(view.RowText));
        view.Resize(10, 6);
        Assert.Equal(["line 5", "line 6", "line 7", "line 8", "line 9", "line 10"], Enumerable.Range(0, 6).Select(view.RowText));
        Assert.Equal((7, 5), view.CursorAt);

        var window = new Window { Width = 400, Height = 300, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var (cols, rows) = (view.Cols, view.Rows);
        var resized = 0;
        view.GridResized += (_, _) => resized++;
        window.Width = 800;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, resized);
        Assert.InRange(view.Cols, 2 * cols, 2 * cols + 1);
        Assert.Equal(rows, view.Rows);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public Task Keys_BecomeXtermsBytes_AndASelectionIsCopiedAndPasted() => HeadlessApp.Session.Dispatch(async () =>
    {
        var view = View(40, 5, "hello world\r\n$ ");
        var window = new Window { Width = 500, Height = 200, Content = view };
        window.Show();
        view.Focus();
        var sent = new List<string>();
        view.Input += bytes => sent.Add(Encoding.UTF8.GetString(bytes));
        void Press(Key key, RawInputModifiers mods = RawInputModifiers.None, string? symbol = null) =>
            window.KeyPress(key, mods, PhysicalKey.None, symbol);

        Press(Key.Up);
        view.WriteLocal("\u001b[?1h");
        Press(Key.Up);
        Press(Key.Up, RawInputModifiers.Control);
        Press(Key.C, RawInputModifiers.Control, "c");
        Press(Key.X, RawInputModifiers.Alt, "x");
        Press(Key.F5);
        Press(Key.Tab, RawInputModifiers.Shift);
        window.KeyTextInput("é");
        Assert.Equal(["\u001b[A", "\u001bOA", "\u001b[1;5A", "\u0003", "\u001bx", "\u001b[15~", "\u001b[Z", "é"], sent);

        // "world" dragged over, copied, and pasted back into a shell that asked for bracketed pastes.
        var (width, height) = (view.Bounds.Width / view.Cols, view.Bounds.Height / view.Rows);
        window.MouseDown(new Point(6 * width + 1, height / 2), MouseButton.Left);
        window.MouseMove(new Point(11 * width - 1, height / 2));
        window.MouseUp(new Point(11 * width - 1, height / 2), MouseButton.Left);
        Assert.Equal("world", view.SelectedText());
        Press(Key.C, RawInputModifiers.Control | RawInputModifiers.Shift, "C");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("world", await window.Clipboard!.TryGetTextAsync());
        sent.Clear();
        view.WriteLocal("\u001b[?2004h");
        Press(Key.V, RawInputModifiers.Control | RawInputModifiers.Shift, "V");
        await TestClients.Until(() => sent.Count > 0);
        Assert.Equal(["\u001b[200~world\u001b[201~"], sent);
        window.Close();
        return 0;
    }, CancellationToken.None);

    [Fact]
    public async Task ATerminalWindow_RunsAShellOfTheServer_FollowsItsSize_AndShowsItsExitCode()
    {
        Settings();
        var (client, shareId, folder) = await UserAsync(terminal: true);
        using var _ = client;
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RemoteTerminalWindow(client.Channel(Services.Terminal), shareId, "Work", "sub");
            window.Show();
            var view = window.View;
            await TestClients.Until(() => window.IsLive);
            Assert.Contains("@", window.Title);

            Type(window, "echo $((6*7)); stty size\r");
            await TestClients.Until(() => Shown(view, "42") && Shown(view, $"{view.Rows} {view.Cols}"));
            var cols = view.Cols;
            window.Width += 200;
            await Task.Delay(300);
            Dispatcher.UIThread.RunJobs();
            Assert.True(view.Cols > cols);
            Type(window, "stty size\r");
            await TestClients.Until(() => Shown(view, $"{view.Rows} {view.Cols}"));

            Type(window, "exit 3\r");
            await TestClients.Until(() => window.ExitCode == 3);
            Assert.Contains("exit code 3", window.Status);
            Assert.False(view.AcceptsInput);
            window.Close();
            return 0;
        }, CancellationToken.None);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ATerminalWindow_OfAnAccountWithoutTheRight_ShowsTheServersReason()
    {
        Settings();
        var (client, shareId, folder) = await UserAsync(terminal: false);
        using var _ = client;
        await HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RemoteTerminalWindow(client.Channel(Services.Terminal), shareId, "Work", "sub");
            window.Show();
            await TestClients.Until(() => window.Status.Contains("may not open terminals"));
            Assert.True(Shown(window.View, "No terminal"));
            window.Close();
            return 0;
        }, CancellationToken.None);
        Directory.Delete(folder, true);
    }

    private static bool Shown(TerminalView view, string text) =>
        Enumerable.Range(0, view.Rows).Any(row => view.RowText(row).Contains(text));

    private static void Type(Window window, string text)
    {
        foreach (var c in text)
            if (c == '\r') window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            else window.KeyTextInput(c.ToString());
    }

    /// <summary>Terminals on, /bin/sh in the server's own account, as the server's terminal tests set them.</summary>
    private static void Settings()
    {
        foreach (var (key, value) in new[] { ("terminals-enabled", "yes"), ("terminals-allow-privileged", "yes"), ("max-terminals-per-user", "0"), ("terminal-shell", "/bin/sh") })
            Assert.Equal(0, TestClients.Cli(null, "config", "set", key, value));
    }

    /// <summary>A user with a share holding "sub", with or without terminals, logged in for files and terminals.</summary>
    private async Task<(belmetro.core.Client.ClientManager Client, string ShareId, string Folder)> UserAsync(bool terminal)
    {
        var folder = TestClients.TempFolder("term");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        var name = TestClients.CreateUser("term", false, ("Work", folder, false));
        Assert.Equal(0, TestClients.Cli(null, "user", "terminal", name, terminal ? "yes" : "no"));
        var client = await TestClients.ConnectAsync(fixture, name, false, Services.FileServer, Services.Terminal);
        var share = (await TestClients.SharesAsync(client.Channel(Services.FileServer), 1)).Single();
        return (client, share.Id, folder);
    }
}
