/*
 * Opens one text file from a shared folder on a file server, or from this computer, in a window
 * that edits it or shows it read-only. When the window opens it subscribes to the server's
 * answers; a local file is read right away. RequestFile then reads the file through a file source
 * (a local file, or a server from version 2) or with one request to an older server. Answers
 * arrive in ReceiveMessage, are posted to the UI thread and are matched against the pending read,
 * open or save by a roundtrip reference taken from one shared counter. ShowContent picks the
 * editor or the BigFileViewer from the size and the longest line. Save sends the version the text
 * was read at, so that a change made in the meantime comes back as a conflict, and one timer ends
 * any read or save that gets no answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;
using belmetro.core.Common;
using belmetro.server.FileServer;
using belmetro.server.FileServer.CommunicationObjects;
using Message = belmetro.core.Common.Message;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// A text file opened from a shared folder on a server or from this computer, with syntax
/// highlighting, folding, line numbers and a check for changes on save. Files too large to edit
/// are shown read-only in a big file viewer.
/// </summary>
public sealed class RemoteEditorWindow : Window, IMessageReceiver
{
    // The share id of a file on this computer.
    public const string LocalShareId = "|local|";

    readonly ActivityLog? _log;
    private IMessageSender? _channel;

    // The path of a file on this computer, read and saved directly; null for a file on the server.
    readonly string? _localPath;

    // The file server's protocol version: from 2 the file is read through the remote source and
    // large saves go in pieces; from 3 the server also scans the file for the big file viewer.
    readonly uint _fileServerVersion;

    // Reads the file on the server piece by piece; null for a file on this computer or an older server.
    readonly RemoteEditFileSource? _remoteSource;

    // What is open: the most recently read or saved copy of the file.
    private EditorText? _loaded;
    /// <summary>
    /// The version the shown text was read at. It comes from the server's Version after a
    /// single-request read, from the hash of the bytes after an open through a source, and from
    /// each successful save's answer. It is null in the viewer. Save sends it as the expected
    /// version unless the save is forced.
    /// </summary>
    private string? _version;
    /// <summary>
    /// Taken from the file's stat when it is shown. It is true in the viewer; Save does nothing
    /// while it is set.
    /// </summary>
    private bool _readOnly;
    /// <summary>
    /// Set once the file is judged binary, and nothing in this class clears it. It keeps Initialize
    /// from reading the file again and keeps Reload disabled.
    /// </summary>
    private bool _binary;

    // Ends an open or a save that got no answer.
    private readonly DispatcherTimer _answerTimer = new();

    // One reference per roundtrip: the answers to the latest of each are acted on, older ones dropped
    private int _reference;
    /// <summary>
    /// Reference of the outstanding single-request read, or 0 when there is none. ShowFile and
    /// Refused act only on an answer that carries this value.
    /// </summary>
    private int _pendingRead;
    /// <summary>
    /// Reference of the OpenAsync under way, or 0. A newer open overwrites it, so an older open
    /// sees the mismatch after its await and drops its result.
    /// </summary>
    private int _opening;
    /// <summary>
    /// Reference of the outstanding save, or 0. While it is set, Save returns at once and the Save
    /// button stays disabled.
    /// </summary>
    private int _pendingSave;
    /// <summary>
    /// Set when the user picks Save in the closing dialog, so that a successful save closes the
    /// window. A conflict, refusal, timeout or lost connection clears it.
    /// </summary>
    private bool _closeAfterSave;
    /// <summary>
    /// Lets Window_Closing pass without asking about unsaved changes.
    /// </summary>
    private bool _closing;

    // Writes to a file on this computer are serialised.
    static readonly object LocalWriteLock = new();

    /// <summary>
    /// The TextMate registry, created with the theme for the current light or dark variant.
    /// ApplyLanguage uses it to look up grammar scopes.
    /// </summary>
    private readonly RegistryOptions _registry;
    /// <summary>
    /// Disposed and set to null in Detach; the null-conditional calls then make any later theme
    /// change harmless.
    /// </summary>
    private TextMate.Installation? _textMate;
    /// <summary>
    /// Null while folding is off: in reduced mode, in the viewer, or for a language without
    /// folding.
    /// </summary>
    private FoldingManager? _folding;
    private readonly DispatcherTimer _foldTimer = new();

    private readonly Button _save;
    private readonly Button _reload;
    private readonly CheckBox _wrap;
    private readonly ComboBox _languageBox;
    private readonly TextBlock _message;
    private readonly TextBlock _position;
    private readonly TextBlock _encoding;
    private readonly TextBlock _endings;
    private readonly TextBlock _access;
    private readonly TextBlock _modeText;
    private readonly Border _notice;
    private readonly TextBlock _noticeText;
    private readonly BigFileViewer _viewer;
    private readonly StackPanel _languagePanel;

    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.Parse("#E53935"));
    private static readonly IBrush NoteBrush = new SolidColorBrush(Color.Parse("#E08E00"));

    /// <summary>
    /// Changes only through ShareMoved, and FileKey changes with it because it is built from
    /// ShareId.
    /// </summary>
    public string ShareId { get; private set; }

    /// <summary>The share was moved: the open file now lives there.</summary>
    public void ShareMoved(string id)
    {
        ShareId = id;
    }

    public string ShareName { get; }
    public string RemotePath { get; }
    /// <summary>
    /// Server paths have their backslashes turned into '/' before the name is taken, so a path such
    /// as "docs\a.txt" gives "a.txt" on every platform.
    /// </summary>
    public string FileName => IsLocal ? System.IO.Path.GetFileName(RemotePath) : System.IO.Path.GetFileName(RemotePath.Replace('\\', '/'));
    public bool IsLocal => _localPath != null;
    /// <summary>
    /// Only the path is lowercased, so keys compare paths case-insensitively but share ids exactly.
    /// For example, KeyFor("s1", "Dir\A.txt") gives "s1|dir\a.txt".
    /// </summary>
    public static string KeyFor(string shareId, string remotePath) => shareId + "|" + remotePath.ToLowerInvariant();

    /// <summary>The key of a file on this computer.</summary>
    public static string LocalKeyFor(string path) => KeyFor(LocalShareId, Path.GetFullPath(path));

    private string Origin => IsLocal ? "disk" : "the server";
    public string FileKey => KeyFor(ShareId, RemotePath);
    public TextEditor Editor { get; }

    /// <summary>How the file is coloured and folded: the language it is shown as.</summary>
    public EditorLanguage Language { get; private set; } = EditorLanguage.PlainText;

    public bool IsFileLoaded => _loaded != null;
    /// <summary>
    /// False until a file is loaded, and false in the viewer, where _loaded is null, even though
    /// the viewer's empty document has an undo stack.
    /// </summary>
    public bool IsDirty => _loaded != null && !Editor.Document.UndoStack.IsOriginalFile;

    public string StatusMessage => _message.Text ?? string.Empty;
    /// <summary>
    /// Zero while there is no folding manager.
    /// </summary>
    public int FoldCount => _folding?.AllFoldings.Count() ?? 0;

    /// <summary>How much of the file the editor works on: all of it, with a note, or read-only in a viewer.</summary>
    public EditorMode Mode { get; private set; }

    /// <summary>The big file viewer - shown instead of the editor while <see cref="IsInViewer"/>.</summary>
    public BigFileViewer Viewer => _viewer;

    /// <summary>The shared-folder reader and scanner of a remote file; null for this computer or an older server.</summary>
    internal RemoteEditFileSource? RemoteSource => _remoteSource;

    public bool IsInViewer => _viewer.IsVisible;
    public string ModeMessage => _modeText.Text ?? string.Empty;

    /// <summary>
    /// A file on the server: there is no local path, and the server version defaults to 1, the
    /// oldest protocol.
    /// </summary>
    public RemoteEditorWindow(IMessageSender channel, string shareId, string shareName, string remotePath, ActivityLog? log = null, uint fileServerVersion = 1)
            : this(channel, shareId, shareName, remotePath, null, log, fileServerVersion)
    {
    }

    /// <summary>A file on this computer, editor and all. Saving writes it back.</summary>
    public static RemoteEditorWindow ForLocalFile(string path, ActivityLog? log = null)
    {
        // The full path makes the same file reached by different relative paths share one
        // RemotePath, and so the same key as LocalKeyFor gives. The version 0 passed with it is
        // never compared, because no remote source is made for a local file.
        string full = Path.GetFullPath(path);
        return new RemoteEditorWindow(null, LocalShareId, "this computer", full, full, log, 0);
    }

    private RemoteEditorWindow(IMessageSender? channel, string shareId, string shareName, string remotePath, string? localPath, ActivityLog? log, uint fileServerVersion)
    {
        _channel = channel;
        ShareId = shareId;
        ShareName = shareName;
        RemotePath = remotePath;
        _localPath = localPath;
        _log = log;
        _fileServerVersion = fileServerVersion;
        // Only a server from version 2 gets a remote source. Its lambdas read Communicator and
        // RoundtripId each time they are called, so they follow reconnects. They also take their
        // references from the same counter as the window, so a source request and a window request
        // never share a reference.
        if (localPath == null && fileServerVersion >= 2)
            _remoteSource = new RemoteEditFileSource(() => Communicator,
                () => RoundtripId,
                () => Interlocked.Increment(ref _reference),
                shareId,
                remotePath);

        Width = 960;
        Height = 680;
        MinWidth = 420;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Styles.Add(new StyleInclude(new Uri("avares://belmetro.avalonia.client/"))
        {
            Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml")
        });

        // The editor starts read-only and empty; ShowContent sets IsReadOnly from the file once it
        // is loaded.
        Editor = new TextEditor
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, Menlo, Liberation Mono, monospace"),
            FontSize = 13,
            WordWrap = false,
            IsReadOnly = true,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            ShowLineNumbers = true,
            Padding = new Thickness(2, 0, 0, 0)
        };
        Editor.Options.ConvertTabsToSpaces = false;
        Editor.Options.HighlightCurrentLine = true;
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;
        Editor.TextArea.Caret.PositionChanged += (_, _) => ShowPosition();
        // This handler follows the document: ShowContent and ShowViewerAsync move it onto each new
        // document's undo stack.
        Editor.Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;

        _registry = new RegistryOptions(ThemeFor(ActualThemeVariant));
        _textMate = Editor.InstallTextMate(_registry);
        // Switching between light and dark reloads the matching TextMate theme, as long as the
        // installation is not disposed.
        ActualThemeVariantChanged += (_, _) => _textMate?.SetTheme(_registry.LoadTheme(ThemeFor(ActualThemeVariant)));

        // The folds are brought up to date a moment after the typing stops, not on every change.
        _foldTimer.Tick += (_, _) =>
        {
            _foldTimer.Stop();
            UpdateFoldings();
        };

        // An open or a save nobody answers is given up once this passes
        _answerTimer.Tick += (_, _) => NoAnswer();


        // Origin is fixed for the window's life, because IsLocal never changes, so the tooltips
        // built here stay correct.
        _save = ToolButton("Save", "Save to " + Origin + " (Ctrl+S)");
        _save.Click += (_, _) => Save(false);
        _reload = ToolButton("Reload", "Read the file from " + Origin + " again (F5)");
        _reload.Click += async (_, _) => await ReloadAsync();
        _wrap = new CheckBox { Content = "Word wrap", MinWidth = 0, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _wrap.IsCheckedChanged += (_, _) => Editor.WordWrap = _wrap.IsChecked == true;

        _languageBox = new ComboBox
        {
            ItemsSource = EditorLanguage.All,
            Height = 24,
            MinHeight = 24,
            Width = 130,
            FontSize = 12,
            Padding = new Thickness(6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(_languageBox, "How the file is coloured and folded");
        _languageBox.SelectionChanged += (_, _) =>
        {
            // ApplyLanguage sets SelectedItem itself; the check against Language keeps that change
            // from applying the language a second time.
            if (_languageBox.SelectedItem is EditorLanguage language && language != Language)
                ApplyLanguage(language);
        };

        var toolbar = new DockPanel { Margin = new Thickness(6, 4) };
        toolbar.LastChildFill = false;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        tools.Children.Add(_save);
        tools.Children.Add(_reload);
        tools.Children.Add(_wrap);
        toolbar.Children.Add(tools);

        var languagePanel = new StackPanel { Orientation = Orientation.Horizontal };
        _languagePanel = languagePanel;
        languagePanel.Children.Add(new TextBlock { Text = "Language:", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        languagePanel.Children.Add(_languageBox);
        DockPanel.SetDock(languagePanel, Dock.Right);
        toolbar.Children.Add(languagePanel);

        _message = StatusText();
        _position = StatusText();
        _encoding = StatusText();
        _endings = StatusText();
        _access = StatusText();
        _modeText = StatusText();
        _modeText.Foreground = NoteBrush;
        // The status message takes the remaining width and is trimmed with an ellipsis; the other
        // five columns size to their text.
        var status = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
            Height = 22,
            Background = new SolidColorBrush(Color.Parse("#18808080"))
        };
        Place(status, _message, 0);
        Place(status, _modeText, 1);
        Place(status, _access, 2);
        Place(status, _position, 3);
        Place(status, _encoding, 4);
        Place(status, _endings, 5);

        _noticeText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            FontSize = 13
        };
        _notice = new Border { Child = _noticeText, IsVisible = false };

        // The editor, the viewer and the notice share one Panel cell and are switched by
        // visibility. The notice is added last, so it is drawn on top.
        _viewer = new BigFileViewer { IsVisible = false };
        var area = new Panel();
        area.Children.Add(Editor);
        area.Children.Add(_viewer);
        area.Children.Add(_notice);

        var panel = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(toolbar);
        panel.Children.Add(status);
        panel.Children.Add(area);
        Content = panel;

        // Handled on the tunnel route, so Ctrl+S and F5 reach the window before the editor's text
        // area sees them.
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);
        Closing += Window_Closing;
        // Opened attaches and Closed detaches, so messages are received only while the window is
        // on screen.
        Closed += (_, _) => Detach();
        Opened += (_, _) => Attach();

        UpdateTitle();
        SetButtons();
        Say("Opening...");
    }

    private static ThemeName ThemeFor(ThemeVariant variant) =>
            variant == ThemeVariant.Dark ? ThemeName.DarkPlus : ThemeName.LightPlus;

    static Button ToolButton(string text, string tip)
    {
        var button = new Button
        {
            Content = text,
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(10, 0),
            FontSize = 12,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    static TextBlock StatusText()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    static void Place(Grid grid, Control control, int column)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    // The file as it is named in messages and in the log
    private string Where => IsLocal ? RemotePath : ShareName + ":" + RemotePath;

    /// <summary>The file can be read and saved: it is on this computer, or there is a connection to the server.</summary>
    private bool CanReach => IsLocal || Communicator != null;

    /// <summary>The roundtrip id the requests of this editor are sent with.</summary>
    public uint RoundtripId { get; set; }

    /// <summary>The client connection requests are sent on; null while there is none.</summary>
    public IMessageSender Communicator { get; set; }

    /// <summary>
    /// For a file on the server this only subscribes to messages; reading starts when Initialize is
    /// called.
    /// </summary>
    private void Attach()
    {
        if (IsLocal)
        {
            // A local file is read by the window itself, not answered over a connection
            Initialize();
            return;
        }
        try
        {
            // A failure to subscribe is shown as a notice over the editor rather than thrown into
            // the Opened event.
            _channel?.SubscribeMessages(this);
        }
        catch (Exception ex)
        {
            ShowNotice("Could not reach the server: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops both timers, lets go of the connection and fails every request the remote source still
    /// waits on, so its awaiting opens and viewer reads end. It then releases the viewer, TextMate
    /// and folding. An error while unsubscribing is ignored because the window is going away.
    /// </summary>
    private void Detach()
    {
        _foldTimer.Stop();
        _answerTimer.Stop();
        try
        {
            _channel?.UnSubscribeMessages(this);
        }
        catch (Exception)
        {
        }
        _channel = null;
        Communicator = null;
        _remoteSource?.FailAll("The editor was closed");
        _viewer.Close();
        _textMate?.Dispose();
        _textMate = null;
        if (_folding != null)
            FoldingManager.Uninstall(_folding);
        _folding = null;
    }

    /// <summary>
    /// The connection ended underneath the open file: it stays open, but it cannot be read again or
    /// saved onto the server until the connection is back.
    /// </summary>
    public void ConnectionLost()
    {
        // A local file does not depend on the connection.
        if (IsLocal)
            return;
        try
        {
            _channel?.UnSubscribeMessages(this);
        }
        catch (Exception)
        {
        }
        _channel = null;
        Communicator = null;
        // With the pending references cleared, a late answer from the old connection matches
        // nothing and is dropped, and Save and Reload can be used again once the client
        // reconnects.
        _pendingRead = _pendingSave = 0;
        _closeAfterSave = false;
        _answerTimer.Stop();
        _remoteSource?.FailAll("Not connected to the server");
        SetButtons();
        Say("Not connected: the file cannot be saved until the client connects again", error: true);
    }

    /// <summary>The client reconnected: this editor's channel is the new one.</summary>
    public void Reattach(IMessageSender channel)
    {
        // A local file has no channel to replace.
        if (IsLocal)
            return;
        _channel = channel;
        // Subscribes on the new channel. If no file has been loaded yet, nothing is read here;
        // Initialize does that.
        Attach();
        if (_loaded != null)
            Say("Connected again");
        SetButtons();
    }

    /// <summary>
    /// Reads the file once the window is ready, unless it is already open, being opened or
    /// shown in the viewer.
    /// </summary>
    public void Initialize()
    {
        // Posted so that it runs on the UI thread after the current work, whatever thread it is
        // called from.
        Dispatcher.UIThread.Post(() =>
        {
            SetButtons();
            // A file shown in the viewer is not read whole again
            if (_loaded == null && !_binary && !IsInViewer && _opening == 0)
                RequestFile();
        });
    }

    /// <summary>
    /// Nothing to do here: the editor takes no action when a stream stops.
    /// </summary>
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId)
    {
    }

    /// <summary>Opens the file: through a file source where there is one, or with a single request to an older server.</summary>
    private void RequestFile()
    {
        // A local file gets a fresh LocalEditFileSource for each open, while the remote source is
        // shared for the life of the window. Only a server older than version 2 leaves this null
        // and falls back to the single request below.
        IEditFileSource? source =
            _localPath != null ? new LocalEditFileSource(_localPath) :
            _remoteSource;
        if (source != null)
        {
            _ = OpenAsync(source);
            return;
        }
        var communicator = Communicator;
        if (communicator == null)
            return;
        // The read's reference is stored before the request goes out, so an answer can never
        // arrive before _pendingRead holds the value it is matched against.
        _pendingRead = Interlocked.Increment(ref _reference);
        byte[] payload = Wire.Encode(new EditFileRequest
        {
            RoundtripReference = _pendingRead,
            ShareId = ShareId,
            Path = RemotePath
        });
        _log?.Command("Open " + Where + " for editing");
        communicator.Send(payload, (uint)Commands.CmdEditRead, RoundtripId, null, false, false, false, true, false, null);
        // A single read gets 30 seconds; NoAnswer ends it after that.
        _answerTimer.Interval = TimeSpan.FromSeconds(30);
        _answerTimer.Start();
        Say("Reading...");
        SetButtons();
    }

    /// <summary>
    /// Each answer is decoded on the calling thread. Answers that change the window are posted to
    /// the UI thread, while info, range and scan answers go straight to the remote source, which
    /// matches them by their roundtrip reference.
    /// </summary>
    public void ReceiveMessage(Message msg)
    {
        var command = (Commands)msg.CommandId;
        switch (command)
        {
            case Commands.CmdEditRead:
                {
                    var content = Wire.Decode<EditFileContent>(msg);
                    Dispatcher.UIThread.Post(() => ShowFile(content));
                }
                break;
            case Commands.CmdEditWrite:
            case Commands.CmdEditWriteChunk:
                {
                    var saved = Wire.Decode<EditFileSaved>(msg);
                    Dispatcher.UIThread.Post(() => _ = SavedAsync(saved));
                }
                break;
            case Commands.CmdEditInfo:
                {
                    var info = Wire.Decode<EditFileInfo>(msg);
                    _remoteSource?.Complete(info.RoundtripReference, info);
                }
                break;
            case Commands.CmdEditReadRange:
                {
                    var range = Wire.Decode<EditFileRange>(msg);
                    _remoteSource?.Complete(range.RoundtripReference, range);
                }
                break;
            case Commands.CmdBigScan:
                {
                    var result = Wire.Decode<BigScanResult>(msg);
                    _remoteSource?.Complete(result.RoundtripReference, result);
                }
                break;
            // Both refusal kinds carry a RequestRefusal. Data that cannot be decoded leaves it
            // null, and the message is then ignored.
            case Commands.BadPath:
            case Commands.NotAllowedShareIsReadOnly:
                {
                    RequestRefusal? refusal = null;
                    try
                    {
                        using var stream = new System.IO.MemoryStream(msg.Data ?? System.Array.Empty<byte>());
                        refusal = ProtoBuf.Serializer.Deserialize<RequestRefusal>(stream);
                    }
                    catch (Exception)
                    {
                    }
                    // A refusal of a request the file source made is the source's; the rest are the window's
                    if (refusal != null && _remoteSource?.Fail(refusal.Reference, string.IsNullOrEmpty(refusal.Reason) ? "The server refused" : refusal.Reason) != true)
                        Dispatcher.UIThread.Post(() => Refused(refusal));
                }
                break;
        }
    }

    /// <summary>An answer nobody will give: the open or the save is ended and said in words instead.</summary>
    private void NoAnswer()
    {
        _answerTimer.Stop();
        if (_pendingRead == 0 && _pendingSave == 0)
            return;
        bool saving = _pendingSave != 0;
        _pendingRead = _pendingSave = 0;
        _closeAfterSave = false;
        _log?.Error("No answer from " + Origin + " about " + Where);
        Say(saving ? "No answer from " + Origin + ": the file may not have been saved" : "No answer from " + Origin, error: true);
        // A notice replaces the editor only when a first read failed; a failed save or a failed
        // re-read keeps the text that is shown.
        if (_loaded == null && !saving)
            ShowNotice(FileName + " could not be opened: " + Origin + " did not answer.");
        SetButtons();
    }

    /// <summary>Loads the file read into the editor; larger files open in the viewer.</summary>
    private void ShowFile(EditFileContent content)
    {
        // An answer to an older or ended read is dropped.
        if (content.RoundtripReference != _pendingRead)
            return;
        _pendingRead = 0;
        _answerTimer.Stop();
        byte[] bytes = content.Content ?? System.Array.Empty<byte>();
        // The stat is built from the answer: its size is the byte count, its second field is 0,
        // and its read-only flag is the share's.
        ShowContent(bytes, new EditFileStat(bytes.Length, 0, content.IsReadOnly), content.Version, null);
    }

    /// <summary>
    /// Reads a file from any source and either shows it in the editor, where the whole file is held,
    /// or shows it read-only in the <see cref="BigFileViewer"/>, a page at a time. Local files and
    /// server files from version 2 are one opening path - the source decides where the bytes come from.
    /// </summary>
    private async Task OpenAsync(IEditFileSource source)
    {
        // Each await is followed by a check of _opening. If a later open has replaced this one's
        // reference, this result is discarded and the newer open owns the window.
        int opening = _opening = Interlocked.Increment(ref _reference);
        _log?.Command("Open " + Where + " for editing");
        Say("Reading...");
        SetButtons();
        try
        {
            var stat = await source.StatAsync();
            if (opening != _opening)
                return;
            // A file over the viewer threshold is never read whole: the viewer reads only the
            // pages it shows.
            if (EditorLimits.ForSize(stat.Size) == EditorMode.Viewer)
            {
                _opening = 0;
                await ShowViewerAsync(source, stat,
                        $"{EditorLimits.Size(stat.Size)} is more than the editor loads ({EditorLimits.Size(EditorLimits.FullLoadBytes)}): " +
                        $"it is shown read-only, and only the part on screen is read from {Origin}.");
                return;
            }
            Say("Reading " + EditorLimits.Size(stat.Size) + "...");
            // The stat returned with the bytes, not the one read first, is what ShowContent uses
            // for size and read-only.
            var (bytes, final) = await EditFileSources.ReadWholeAsync(source, stat);
            if (opening != _opening)
                return;
            _opening = 0;
            // The version is the SHA-256 of the bytes read, as LocalVersion computes it, for local
            // and remote sources alike.
            ShowContent(bytes, final, LocalVersion(bytes), source);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            if (opening != _opening)
                return;
            _opening = 0;
            _log?.Error("Could not open " + Where + ": " + ex.Message);
            // If nothing is shown yet, the failure becomes a notice over the editor; otherwise the
            // open text or viewer stays, and the failure is reported in the status bar.
            if (_loaded == null && !IsInViewer)
                ShowNotice(FileName + " could not be opened: " + ex.Message);
            else
                Say("Could not read the file again: " + ex.Message, error: true);
            SetButtons();
        }
    }

    /// <summary>
    /// The viewer passes its own reason when it refuses a file; otherwise the reason is the zero
    /// bytes found in the content.
    /// </summary>
    private void ShowBinary(string why = "it contains zero bytes")
    {
        _binary = true;
        _log?.Error(Where + " looks like a binary file and was not opened");
        ShowNotice(FileName + " looks like a binary file - " + why + " - so it is not opened here. " +
                "Shown or edited as text it would be garbled, and saved it would be damaged.");
        SetButtons();
    }

    /// <summary>
    /// Checks the bytes in order: binary content first, then the mode from the size, then the
    /// longest line, which can push the mode further. A file that passes all three replaces the
    /// editor's document, and its state is set from the stat and version given.
    /// </summary>
    private void ShowContent(byte[] bytes, EditFileStat stat, string? version, IEditFileSource? source)
    {
        if (EditorText.LooksBinary(bytes))
        {
            ShowBinary();
            return;
        }
        var text = EditorText.Decode(bytes);
        int longest = EditorLimits.LongestLine(text.Text);
        // The size gives the mode, and a line too long for it can move the file on to a stricter one
        var bySize = EditorLimits.ForSize(bytes.Length);
        var byLine = EditorLimits.ForText(bySize, longest);
        if (byLine == EditorMode.Viewer)
        {
            // When the bytes came from a single server read there is no source, so the bytes
            // already in memory are wrapped in one for the viewer.
            _ = ShowViewerAsync(source ?? new MemoryEditFileSource(bytes, stat),
                stat, $"A line in it is {longest:N0} characters long - too long to edit: " +
                $"it is shown read-only, the long line in rows of up to {EditorLimits.BigFileRowChars:N0} characters.");
            return;
        }
        _viewer.Close();
        _viewer.IsVisible = false;
        _loaded = text;
        _version = version;
        _readOnly = stat.IsReadOnly;
        // The handler is taken off the old undo stack before the document is replaced; otherwise
        // the old stack would keep calling it.
        Editor.Document.UndoStack.PropertyChanged -= UndoStack_PropertyChanged;
        // Folds belong to the old document: ApplyLanguage installs them again on the new one.
        if (_folding != null)
            FoldingManager.Uninstall(_folding);
        _folding = null;
        Editor.Document = new TextDocument(text.Text);
        // Each new document gets its own TextChanged handler, which restarts the fold timer so
        // folds are updated only once typing pauses.
        Editor.Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        Editor.Document.TextChanged += (_, _) => _foldTimer.Start();
        // Marks the freshly loaded text as the saved state, so IsDirty is false until the first
        // edit.
        Editor.Document.UndoStack.MarkAsOriginalFile();
        Editor.IsReadOnly = _readOnly;
        var mode = byLine;
        // The longest line is passed only when it, not the size, set the mode, so the tooltip can
        // name the long line.
        ApplyMode(mode, bytes.Length, byLine != bySize ? longest : null);
        int newline = text.Text.IndexOf('\n');
        // The first line, without a trailing carriage return, helps detection. For example,
        // "#!/bin/sh\r\necho" gives "#!/bin/sh".
        string firstLine = (newline < 0 ? text.Text : text.Text[..newline]).TrimEnd('\r');
        // A language other than plain text that is already chosen is kept on reload; otherwise it
        // is detected again from the name and the first line.
        var language = Language != EditorLanguage.PlainText && _languageBox.SelectedItem != null
                ? Language
                : EditorLanguage.Detect(FileName, firstLine);
        ApplyLanguage(language);
        _notice.IsVisible = false;
        Editor.IsVisible = true;
        _encoding.Text = text.EncodingName;
        _endings.Text = EditorText.LineEndings(text.Text);
        // Empty when the file is writable; otherwise it says whether the file itself or the share
        // is read-only.
        _access.Text = _readOnly ? IsLocal ? "Read-only file" : "Read-only share" : string.Empty;
        _access.Foreground = ErrorBrush;
        ShowPosition();
        UpdateTitle();
        SetButtons();
        _log?.Response($"Opened {FileName}: {bytes.Length:N0} bytes, {text.EncodingName}, {_endings.Text}{(_readOnly ? ", read-only" : string.Empty)}{(mode == EditorMode.Normal ? string.Empty : ", " + _modeText.Text)}");
        Say(_readOnly
            ? IsLocal ? "Opened read-only: the file is marked read-only" : "Opened read-only: the share does not allow changes"
            : mode >= EditorMode.Reduced ? "Opened in large-file mode: " + ToolTip.GetTip(_modeText)?.ToString() : "Opened");
        // The caret goes back to the start, which also refreshes the position shown in the status
        // bar.
        Editor.TextArea.Caret.Offset = 0;
        Editor.TextArea.Focus();
    }

    /// <summary>
    /// Shows a file in the big file viewer: the editor is replaced by <see cref="BigFileViewer"/>,
    /// which reads the file a page at a time.
    /// </summary>
    private async Task ShowViewerAsync(IEditFileSource source, EditFileStat stat, string reason)
    {
        // The file is scanned where it is: on this computer, on a server from version 3, or else through the source
        IBigFileScanner scanner = _localPath != null && source is LocalEditFileSource
            ? new LocalBigFileScanner(_localPath)
            : _fileServerVersion >= 3 && source == _remoteSource
                ? _remoteSource
                : new SourceBigFileScanner(source);
        Say("Opening in the big file viewer...");
        string? failure;
        try
        {
            // A non-null result is the viewer's reason for refusing the file, which is then
            // reported as binary.
            failure = await _viewer.OpenAsync(source, scanner, stat, reason);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ShowNotice(FileName + " could not be opened: " + ex.Message);
            return;
        }
        if (failure != null)
        {
            _viewer.IsVisible = false;
            ShowBinary(failure);
            return;
        }
        // With _loaded null, IsDirty is false and Save stays disabled. The empty document frees
        // the old text, and turning off the grammar and folding leaves nothing working on the
        // hidden editor.
        _loaded = null;
        _version = null;
        _readOnly = true;
        Editor.Document.UndoStack.PropertyChanged -= UndoStack_PropertyChanged;
        Editor.Document = new TextDocument();
        Editor.Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        if (_folding != null)
            FoldingManager.Uninstall(_folding);
        _folding = null;
        _textMate?.SetGrammar(null);
        _notice.IsVisible = false;
        Editor.IsVisible = false;
        _viewer.IsVisible = true;
        // Sets the mode text, tooltips and controls for the viewer, which hides word wrap and the
        // language box.
        ApplyMode(EditorMode.Viewer, stat.Size, null);
        _access.Text = "Read-only";
        _access.Foreground = ErrorBrush;
        _endings.Text = string.Empty;
        _position.Text = string.Empty;
        UpdateTitle();
        SetButtons();
        // The encoding is the one the viewer found, or empty when it has no document.
        _encoding.Text = _viewer.Document?.Text.Name ?? string.Empty;
        _log?.Response($"Opened {FileName} in the big file viewer: {stat.Size:N0} bytes");
        Say("Opened read-only in the big file viewer");
        _viewer.View.Focus();
    }

    /// <summary>
    /// Sets the controls and limits for a mode. Reduced mode and above turn off word wrap and the
    /// language box and cap the undo history. The larger mode only slows the fold refresh.
    /// </summary>
    private void ApplyMode(EditorMode mode, long size, int? longest)
    {
        Mode = mode;
        bool reduced = mode >= EditorMode.Reduced;
        _wrap.IsVisible = mode != EditorMode.Viewer;
        _languagePanel.IsVisible = mode != EditorMode.Viewer;
        _wrap.IsEnabled = !reduced;
        if (reduced)
        {
            _wrap.IsChecked = false;
            Editor.WordWrap = false;
        }
        _languageBox.IsEnabled = !reduced;
        // Outside reduced mode, int.MaxValue leaves the undo history with no practical limit.
        Editor.Document.UndoStack.SizeLimit = reduced ? EditorLimits.ReducedUndoSteps : int.MaxValue;
        // Folds are refreshed 1.5 seconds after typing stops for a larger file, and after half a
        // second otherwise.
        _foldTimer.Interval = TimeSpan.FromMilliseconds(mode == EditorMode.Larger ? 1500 : 500);
        (_modeText.Text, string? tip) = mode switch
        {
            EditorMode.Larger => ("Larger file (" + EditorLimits.Size(size) + ")",
                "A larger file: everything still works, folding is refreshed less often while typing."),
            EditorMode.Reduced => longest is int chars
                ? ("Long lines: reduced mode", $"The longest line is {chars:N0} characters: no highlighting, folding or word wrap, and only the last {EditorLimits.ReducedUndoSteps} changes can be undone.")
                : ("Large file (" + EditorLimits.Size(size) + "): reduced mode",
                   $"No highlighting, folding or word wrap, and only the last {EditorLimits.ReducedUndoSteps} changes can be undone."),
            EditorMode.Viewer => ("Large file (" + EditorLimits.Size(size) + "): viewer",
                "Read-only; only the part on screen is held in memory."),
            _ => (string.Empty, (string?)null)
        };
        // A mode with no text, the normal mode, also removes the tooltip.
        ToolTip.SetTip(_modeText, tip);
        ToolTip.SetTip(_wrap, reduced ? "Off for large files and long lines" : null);
        ToolTip.SetTip(_languageBox, reduced ? "No highlighting or folding for large files and long lines" : "How the file is coloured and folded");
    }

    /// <summary>
    /// Reference 0 never matches, because 0 means nothing is pending. A refusal of neither the
    /// pending read nor the pending save is stale and leaves the buttons as they are.
    /// </summary>
    private void Refused(RequestRefusal refusal)
    {
        string reason = string.IsNullOrEmpty(refusal.Reason) ? "The server refused" : refusal.Reason;
        if (refusal.Reference != 0 && refusal.Reference == _pendingRead)
        {
            _pendingRead = 0;
            _answerTimer.Stop();
            _log?.Error("Could not open " + Where + ": " + reason);
            if (_loaded == null)
                ShowNotice(FileName + " could not be opened: " + reason);
            else
                Say("Could not read the file again: " + reason, error: true);
        }
        else if (refusal.Reference != 0 && refusal.Reference == _pendingSave)
        {
            _pendingSave = 0;
            _closeAfterSave = false;
            _answerTimer.Stop();
            _log?.Error("Could not save " + Where + ": " + reason);
            Say("Not saved: " + reason, error: true);
        }
        else
        {
            return;
        }
        SetButtons();
    }

    /// <summary>
    /// The notice covers the editor, which is hidden, and the same text goes to the status bar in
    /// red.
    /// </summary>
    private void ShowNotice(string text)
    {
        _noticeText.Text = text;
        _notice.IsVisible = true;
        Editor.IsVisible = false;
        Say(text, error: true);
    }

    /// <summary>
    /// The SHA-256 of the bytes as 64 uppercase hex characters. SaveLocal compares these strings to
    /// find changes made on disk.
    /// </summary>
    static string LocalVersion(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    /// <summary>Writes a file on this computer, or declines when it changed since what is shown was read.</summary>
    private void SaveLocal(byte[] bytes, string? expected)
    {
        // The save's reference is captured now, so the background work answers this save even if
        // _pendingSave changes meanwhile.
        int reference = _pendingSave;
        string path = _localPath!;
        _log?.Command($"Save {Where} ({bytes.Length:N0} bytes){(expected == null ? ", overwriting changes made meanwhile" : string.Empty)}");
        _answerTimer.Interval = TimeSpan.FromSeconds(30);
        _answerTimer.Start();
        Say("Saving...");
        SetButtons();
        // The disk work runs on a thread-pool thread. Its outcome is posted back as the same
        // EditFileSaved or refusal a server would send, so SavedAsync and Refused handle both
        // cases alike.
        _ = Task.Run(() =>
        {
            try
            {
                // A missing file gives a null version, which SavedAsync reads as a removed file.
                // For example, if the file was opened at hash H1 and another program then wrote
                // H2, the two differ and a conflict carrying H2 is reported as changed by another
                // program.
                string? current = File.Exists(path) ? LocalVersion(File.ReadAllBytes(path)) : null;
                if (expected != null && current != expected)
                {
                    Dispatcher.UIThread.Post(() => _ = SavedAsync(new EditFileSaved { RoundtripReference = reference, Conflict = true, Version = current }));
                    return;
                }
                // The lock is static, so writes from every editor window in the process happen one
                // at a time.
                lock (LocalWriteLock)
                {
                    // The text is written to a random name in the same folder and then moved over
                    // the file. If the write fails, the old file is left in place.
                    string temp = Path.Combine(Path.GetDirectoryName(path)!, Path.GetRandomFileName());
                    File.WriteAllBytes(temp, bytes);
                    File.Move(temp, path, overwrite: true);
                    string written = LocalVersion(bytes);
                    Dispatcher.UIThread.Post(() => _ = SavedAsync(new EditFileSaved { RoundtripReference = reference, Version = written }));
                }
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => Refused(new RequestRefusal { Reference = reference, Reason = ex.Message }));
            }
        });
    }

    /// <summary>
    /// Records the language and makes the combo box show it, then sets the grammar and folding to
    /// match, both turned off in reduced mode.
    /// </summary>
    private void ApplyLanguage(EditorLanguage language)
    {
        Language = language;
        if (!Equals(_languageBox.SelectedItem, language))
            _languageBox.SelectedItem = language;

        // A file in reduced mode is not highlighted
        bool reduced = Mode >= EditorMode.Reduced;
        string? grammar = language.Grammar != null && !reduced ? _registry.GetScopeByLanguageId(language.Grammar) : null;
        try
        {
            // A grammar that fails to load leaves the file uncoloured instead of failing the open.
            _textMate?.SetGrammar(grammar);
        }
        catch (Exception)
        {
            _textMate?.SetGrammar(null);
        }

        // Folding is per language, and off in reduced mode
        if (language.Folding == FoldingKind.None || reduced)
        {
            if (_folding != null)
                FoldingManager.Uninstall(_folding);
            _folding = null;
            return;
        }
        // An existing folding manager is reused, so switching between two languages that both fold
        // does not install a second one.
        _folding ??= FoldingManager.Install(Editor.TextArea);
        UpdateFoldings();
    }

    /// <summary>
    /// Any exception from the folding strategy is swallowed, and the previous folds stay.
    /// </summary>
    private void UpdateFoldings()
    {
        if (_folding == null)
            return;
        try
        {
            _folding.UpdateFoldings(EditorFolding.For(Language, Editor.Document), firstErrorOffset: -1);
        }
        catch (Exception)
        {
        }
    }

    /// <param name="force">Save even if the file changed on the server since it was opened.</param>
    public void Save(bool force)
    {
        // Returns without a word when nothing is loaded, the file is read-only, a save is under
        // way or the file cannot be reached. The Save button is disabled in these same cases.
        var communicator = Communicator;
        if (_loaded == null || _readOnly || _pendingSave != 0 || !CanReach)
            return;
        string text = Editor.Document.Text;
        // Text that the file's encoding cannot hold is refused before any bytes are produced.
        if (!_loaded.CanHold(text))
        {
            Say("Not saved: the text has characters the file's encoding (Latin-1) cannot hold", error: true);
            return;
        }
        byte[] bytes = _loaded.Encode(text);
        // The limit is checked on the encoded bytes, so text that grew past the load limit while
        // it was edited is not saved.
        if (bytes.Length > EditorLimits.FullLoadBytes)
        {
            Say($"Not saved: {EditorLimits.Size(bytes.Length)} is more than the editor saves ({EditorLimits.Size(EditorLimits.FullLoadBytes)})", error: true);
            return;
        }
        // A file over 8 MB goes to the server in 4 MB pieces, which servers from version 2 put together
        bool chunked = !IsLocal && bytes.Length > FileCommandManager.MaxEditBytes;
        if (chunked && _fileServerVersion < 2)
        {
            Say("Not saved: this server takes saves of up to " + EditorLimits.Size(FileCommandManager.MaxEditBytes), error: true);
            return;
        }
        // The reference is taken before the branch so that SaveLocal captures it too.
        _pendingSave = Interlocked.Increment(ref _reference);
        if (IsLocal || communicator == null)
        {
            SaveLocal(bytes, force ? null : _version);
            return;
        }
        _log?.Command($"Save {Where} ({bytes.Length:N0} bytes){(force ? ", overwriting the server's changes" : string.Empty)}");
        if (chunked)
        {
            // For example, 10 MB goes as pieces at offsets 0, 4 MB and 8 MB, the last one 2 MB.
            // Every piece carries the same reference, total length and expected version. The
            // answer arrives as CmdEditWriteChunk and is handled like a single save.
            for (int offset = 0; offset < bytes.Length; offset += FileCommandManager.MaxEditRangeBytes)
            {
                // Each piece is a copy of at most MaxEditRangeBytes starting at its offset; the
                // last one takes whatever remains.
                byte[] piece = bytes.AsSpan(offset, Math.Min(FileCommandManager.MaxEditRangeBytes, bytes.Length - offset)).ToArray();
                communicator.Send(Wire.Encode(new EditFileSaveChunk
                {
                    RoundtripReference = _pendingSave,
                    ShareId = ShareId,
                    Path = RemotePath,
                    Offset = offset,
                    Content = piece,
                    TotalLength = bytes.Length,
                    ExpectedVersion = force ? null : _version
                }), (uint)Commands.CmdEditWriteChunk, RoundtripId, null, false, true, false, true, false, null);
            }
        }
        else
        {
            byte[] payload = Wire.Encode(new EditFileSave
            {
                RoundtripReference = _pendingSave,
                ShareId = ShareId,
                Path = RemotePath,
                Content = bytes,
                ExpectedVersion = force ? null : _version
            });
            communicator.Send(payload, (uint)Commands.CmdEditWrite, RoundtripId, null, false, true, false, true, false, null);
        }
        // 30 seconds, and a second more for every 256 KB sent
        _answerTimer.Interval = TimeSpan.FromSeconds(30 + bytes.Length / (256 * 1024));
        _answerTimer.Start();
        Say("Saving...");
        SetButtons();
    }

    /// <summary>
    /// Handles the answer to a save, whether it came from the server or from SaveLocal. Answers to
    /// older saves are dropped.
    /// </summary>
    private async Task SavedAsync(EditFileSaved saved)
    {
        if (saved.RoundtripReference != _pendingSave)
            return;
        _pendingSave = 0;
        _answerTimer.Stop();
        if (saved.Conflict)
        {
            _closeAfterSave = false;
            // A null version in a conflict means the file is gone; any other version means it was
            // changed.
            string gone = IsLocal
                ? saved.Version == null ? "was removed from the disk" : "was changed by another program"
                : saved.Version == null ? "was removed from the server" : "was changed on the server";
            _log?.Error(Where + " " + gone + " since it was opened; not saved");
            Say("Not saved: the file " + gone + " since it was opened", error: true);
            SetButtons();
            // Overwrite saves again with force, so no expected version is sent. Reload reads the
            // file again, and the edits are lost. Cancel, or closing the dialog, keeps the edited
            // text unsaved.
            int choice = await ChooseAsync(this, IsLocal ? "Changed on disk" : "Changed on the server",
                FileName + " " + gone + " since you opened it.\n\nOverwrite it with your version, or reload it and lose your changes?",
                "Overwrite", "Reload", "Cancel");
            if (choice == 0)
                Save(force: true);
            else if (choice == 1)
                RequestFile();
            return;
        }
        // The version from the answer becomes the expected version of the next save, so saving
        // twice in a row is not a conflict.
        _version = saved.Version;
        // Marks the saved text as original, which clears the title's asterisk and disables Save
        // through the undo stack handler.
        Editor.Document.UndoStack.MarkAsOriginalFile();
        _log?.Response("Saved " + FileName);
        Say("Saved at " + DateTime.Now.ToString("T"));
        UpdateTitle();
        SetButtons();
        if (_closeAfterSave)
        {
            _closing = true;
            Close();
        }
    }

    private async Task ReloadAsync()
    {
        // Not while a read is under way
        if (!CanReach || _pendingRead != 0 || _opening != 0)
            return;
        // Only unsaved edits ask first. Closing the dialog returns its last answer, Cancel, so
        // nothing is reloaded.
        if (IsDirty && await ChooseAsync(this, "Reload", $"Reload {FileName} from {Origin} and lose your changes?",
                "Reload", "Cancel") != 0)
            return;
        RequestFile();
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            Save(false);
            e.Handled = true;
        }
        else if (e.Key == Key.F5)
        {
            _ = ReloadAsync();
            e.Handled = true;
        }
    }

    /// <summary>
    /// e.Cancel has to be set before the first await, because the close goes ahead as soon as the
    /// handler returns. After the user answers, the window is closed again with _closing set, or
    /// closed by a successful save.
    /// </summary>
    private async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_closing || !IsDirty)
            return;
        e.Cancel = true;
        // A file that cannot be saved now only asks whether to close it and lose the changes
        int choice = CanReach && !_readOnly
            ? await ChooseAsync(this, "Unsaved changes", "Save the changes to " + FileName + " before closing?",
                "Save", "Don't save", "Cancel")
            : await ChooseAsync(this, "Unsaved changes", FileName + " has changes that cannot be saved now. Close it and lose them?",
                        "Close", "Cancel") == 0
                    ? 1
                    : 2;
        if (choice == 0)
        {
            _closeAfterSave = true;
            Save(false);
        }
        else if (choice == 1)
        {
            _closing = true;
            Close();
        }
    }

    /// <summary>Closes without asking about unsaved changes.</summary>
    public void CloseDiscarding()
    {
        _closing = true;
        Close();
    }

    private void UndoStack_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the saved state matters here, because it drives the title's asterisk
        // and the Save button.
        if (e.PropertyName == "IsOriginalFile")
        {
            UpdateTitle();
            SetButtons();
        }
    }

    private void UpdateTitle()
    {
        string dirty = IsDirty ? "* " : string.Empty;
        // For a server path, backslashes become '/' so the folder can be taken on any platform,
        // and it is shown with backslashes again. For example, "docs\notes\a.txt" on share S gives
        // the title "a.txt - S:docs\notes" and the suffix.
        Title = IsLocal
            ? $"{dirty}{FileName} - {Path.GetDirectoryName(RemotePath)} - BelmeTro Editor"
            : $"{dirty}{FileName} - {ShareName}:{Path.GetDirectoryName(RemotePath.Replace('\\', '/'))?.Replace('/', '\\')} - BelmeTro Editor";
    }

    private void SetButtons()
    {
        bool reachable = CanReach;
        // Save needs an editable, loaded, unsaved file with no save under way; Reload needs no
        // read or open under way and a file that is not binary.
        _save.IsEnabled = reachable && _loaded != null && !_readOnly && _pendingSave == 0 && IsDirty;
        _reload.IsEnabled = reachable && _pendingRead == 0 && _opening == 0 && !_binary;
    }

    private void ShowPosition()
    {
        var position = Editor.TextArea.Caret.Position;
        _position.Text = $"Ln {position.Line}, Col {position.Column}";
    }

    /// <summary>
    /// Error text is red; any other text clears the colour back to the theme's. The tooltip shows
    /// the full message when the status bar trims it.
    /// </summary>
    private void Say(string text, bool error = false)
    {
        _message.Text = text;
        if (error)
            _message.Foreground = ErrorBrush;
        else
            _message.ClearValue(TextBlock.ForegroundProperty);
        ToolTip.SetTip(_message, text);
    }

    /// <summary>A yes/no/whatever modal, since Avalonia has no MessageBox.</summary>
    public static async Task<int> ChooseAsync(Window owner, string title, string question, params string[] answers)
    {
        var dialog = new Window { Title = title, Width = 440, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        // The last answer is the default, so closing the dialog without clicking counts as the
        // last choice, which the callers make Cancel.
        int chosen = answers.Length - 1;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < answers.Length; i++)
        {
            // The index is copied into each loop pass so that every button's handler reports its
            // own position.
            int index = i;
            var button = new Button { Content = answers[i], MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) =>
            {
                chosen = index;
                dialog.Close();
            };
            buttons.Children.Add(button);
        }
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(buttons);
        dialog.Content = panel;
        await dialog.ShowDialog(owner);
        return chosen;
    }
}
