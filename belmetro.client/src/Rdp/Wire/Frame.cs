namespace belmetro.client.Rdp.Wire;

/// <summary>One PDU from the server: a fast-path one, or the X.224 payload of a TPKT. The body is
/// a view into the reader's buffer and lasts until the next read.</summary>
internal readonly record struct Frame(bool FastPath, ReadOnlyMemory<byte> Body);
