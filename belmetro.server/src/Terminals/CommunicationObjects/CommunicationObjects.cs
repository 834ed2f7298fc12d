using ProtoBuf;

namespace belmetro.server.Terminals.CommunicationObjects;

/// <summary>Ask for a shell in a folder of one of the session's shares.</summary>
[ProtoContract]
public class TerminalOpen
{
    /// <summary>
    /// Echoed in TerminalOpened or TerminalRefused, so the asker can match the answer to its request.
    /// </summary>
    [ProtoMember(1)] public int Reference { get; set; }

    [ProtoMember(2)] public string? ShareId { get; set; }

    /// <summary>The folder the shell starts in, relative to the share.</summary>
    [ProtoMember(3)] public string? Path { get; set; }

    [ProtoMember(4)] public int Cols { get; set; }

    [ProtoMember(5)] public int Rows { get; set; }

    [ProtoMember(6)] public TerminalMode Mode { get; set; }

    /// <summary>The account a login terminal logs in as; unused for the server's own account.</summary>
    [ProtoMember(7)] public string? LoginUser { get; set; }
}

/// <summary>The shell runs: what it is, as whom and where.</summary>
[ProtoContract]
public class TerminalOpened
{
    [ProtoMember(1)] public int Reference { get; set; }

    /// <summary>
    /// Every later TerminalData, TerminalResize, TerminalAck, TerminalExit and TerminalClose of this
    /// terminal carries this value; never 0.
    /// </summary>
    [ProtoMember(2)] public uint Session { get; set; }

    [ProtoMember(3)] public string? Account { get; set; }

    [ProtoMember(4)] public string? Host { get; set; }

    [ProtoMember(5)] public string? Shell { get; set; }
}

[ProtoContract]
public class TerminalRefused
{
    [ProtoMember(1)] public int Reference { get; set; }

    [ProtoMember(2)] public string? Reason { get; set; }
}

/// <summary>Output of the shell to the client, or what was typed to the shell.</summary>
[ProtoContract]
public class TerminalData
{
    [ProtoMember(1)] public uint Session { get; set; }

    /// <summary>
    /// Orders the chunks of one direction; each side counts its own from zero.
    /// </summary>
    [ProtoMember(2)] public long Sequence { get; set; }

    [ProtoMember(3)] public byte[]? Data { get; set; }
}

[ProtoContract]
public class TerminalResize
{
    [ProtoMember(1)] public uint Session { get; set; }

    [ProtoMember(2)] public int Cols { get; set; }

    [ProtoMember(3)] public int Rows { get; set; }
}

/// <summary>The client has shown this many bytes of output - the server's cue to send more.</summary>
[ProtoContract]
public class TerminalAck
{
    [ProtoMember(1)] public uint Session { get; set; }

    [ProtoMember(2)] public long Bytes { get; set; }
}

/// <summary>The shell has ended, or the server ended it.</summary>
[ProtoContract]
public class TerminalExit
{
    [ProtoMember(1)] public uint Session { get; set; }

    /// <summary>How many output chunks were sent, so the client knows when it has them all.</summary>
    [ProtoMember(2)] public long Sequences { get; set; }

    /// <summary>The shell's exit code; null when it was ended rather than exited.</summary>
    [ProtoMember(3)] public int? Code { get; set; }

    /// <summary>Why the server ended the terminal; null when the shell exited by itself.</summary>
    [ProtoMember(4)] public string? Reason { get; set; }
}

/// <summary>The client closes the terminal: the shell is ended.</summary>
[ProtoContract]
public class TerminalClose
{
    [ProtoMember(1)] public uint Session { get; set; }
}
