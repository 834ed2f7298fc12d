using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace belmetro.server.Desktop.Linux;

/// <summary>
/// A plain, synchronous D-Bus connection: enough to call methods on logind and Mutter, read their
/// properties and wait for their signals. Values come back as .NET objects: arrays as
/// <c>List&lt;object&gt;</c>, dictionaries as <c>Dictionary&lt;object, object&gt;</c>, structs as
/// <c>object[]</c>, variants as what they hold, and the scalars as their own types.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class DBusConnection : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(25);

    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly object _lock = new();
    private readonly List<Message> _signals = [];
    private uint _serial;

    [DllImport("libc")] private static extern uint getuid();

    private DBusConnection(string address)
    {
        _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            _socket.Connect(EndPoint(address));
            _stream = new NetworkStream(_socket, ownsSocket: true);
            Authenticate();
            Call("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "Hello", "");
        }
        catch (SocketException ex)
        {
            _socket.Dispose();
            throw new IOException($"D-Bus at {address} cannot be reached: {ex.Message}", ex);
        }
    }

    /// <summary>The machine's bus: logind, GDM.</summary>
    public static DBusConnection System() => new(Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS")
                                                 ?? "unix:path=/var/run/dbus/system_bus_socket");

    /// <summary>This login's bus: the desktop itself (Mutter).</summary>
    public static DBusConnection Session() => new(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")
                                                  ?? $"unix:path=/run/user/{getuid()}/bus");

    private static UnixDomainSocketEndPoint EndPoint(string address)
    {
        // The first unix: address that names a path or an abstract socket.
        foreach (var transport in address.Split(';'))
        {
            if (!transport.StartsWith("unix:", StringComparison.Ordinal)) continue;
            foreach (var pair in transport[5..].Split(','))
            {
                var (key, value) = (pair.Split('=', 2)[0], pair.Contains('=') ? Unescape(pair.Split('=', 2)[1]) : "");
                if (key == "path") return new UnixDomainSocketEndPoint(value);
                if (key == "abstract") return new UnixDomainSocketEndPoint("\0" + value);
            }
        }
        throw new IOException($"no D-Bus address this can use in '{address}'");

        static string Unescape(string value)
        {
            var text = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
                if (value[i] == '%' && i + 2 < value.Length) { text.Append((char)global::System.Convert.ToByte(value.Substring(i + 1, 2), 16)); i += 2; }
                else text.Append(value[i]);
            return text.ToString();
        }
    }

    /// <summary>SASL EXTERNAL: the kernel vouches for this process's uid.</summary>
    private void Authenticate()
    {
        var uid = Convert.ToHexString(Encoding.ASCII.GetBytes(getuid().ToString(CultureInfo.InvariantCulture)));
        _stream.Write("\0"u8);
        _stream.Write(Encoding.ASCII.GetBytes($"AUTH EXTERNAL {uid}\r\n"));
        var reply = ReadLine();
        if (!reply.StartsWith("OK ", StringComparison.Ordinal)) throw new DBusException("org.freedesktop.DBus.Error.AuthFailed", "D-Bus did not accept this process: " + reply);
        _stream.Write("BEGIN\r\n"u8);
    }

    private string ReadLine()
    {
        var line = new StringBuilder();
        while (true)
        {
            var b = _stream.ReadByte();
            if (b < 0) throw new IOException("D-Bus closed the connection");
            if (b == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)b);
        }
    }

    /// <summary>Calls a method and returns its answer's values.</summary>
    /// <exception cref="DBusException">The method answered with an error.</exception>
    public object[] Call(string destination, string path, string iface, string member, string signature, params object[] args)
    {
        lock (_lock)
        {
            var serial = Send(1, destination, path, iface, member, signature, args);
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"D-Bus: {destination} did not answer {member}");
                var message = Receive(deadline);
                if (message.Type == 4) { _signals.Add(message); continue; }
                if (message.ReplySerial != serial) continue;
                if (message.Type == 3)
                    throw new DBusException(message.ErrorName ?? "org.freedesktop.DBus.Error.Failed",
                        message.Body.Length > 0 && message.Body[0] is string text ? text : member + " failed");
                return message.Body;
            }
        }
    }

    /// <summary>A property's value.</summary>
    public object GetProperty(string destination, string path, string iface, string name) =>
        Call(destination, path, "org.freedesktop.DBus.Properties", "Get", "ss", iface, name)[0];

    /// <summary>Waits for a signal from <paramref name="path"/> (after asking the bus for it with an
    /// AddMatch) and returns its values; null when none comes in time.</summary>
    public object[]? WaitForSignal(string path, string iface, string member, TimeSpan timeout)
    {
        lock (_lock)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                var index = _signals.FindIndex(s => s.Path == path && s.Interface == iface && s.Member == member);
                if (index >= 0)
                {
                    var signal = _signals[index];
                    _signals.RemoveAt(index);
                    return signal.Body;
                }
                if (DateTime.UtcNow > deadline) return null;
                Message message;
                try { message = Receive(deadline); }
                catch (TimeoutException) { return null; }
                if (message.Type == 4) _signals.Add(message);
            }
        }
    }

    private uint Send(byte type, string destination, string path, string iface, string member, string signature, object[] args)
    {
        var serial = ++_serial;
        var body = new Writer();
        var types = DBusSignature.Split(signature);
        if (types.Count != args.Length) throw new ArgumentException($"{member}: the signature '{signature}' takes {types.Count} values, not {args.Length}");
        for (var i = 0; i < types.Count; i++) body.Write(types[i], args[i]);

        var header = new Writer();
        header.Byte((byte)'l');
        header.Byte(type);
        header.Byte(0);
        header.Byte(1);
        header.UInt32((uint)body.Length);
        header.UInt32(serial);
        var fields = new List<object>
        {
            new object[] { (byte)1, new Variant("o", path) },
            new object[] { (byte)2, new Variant("s", iface) },
            new object[] { (byte)3, new Variant("s", member) },
            new object[] { (byte)6, new Variant("s", destination) },
        };
        if (signature.Length > 0) fields.Add(new object[] { (byte)8, new Variant("g", signature) });
        header.Write("a(yv)", fields);
        header.Align(8);
        _stream.Write(header.ToArray());
        _stream.Write(body.ToArray());
        return serial;
    }

    private Message Receive(DateTime deadline)
    {
        var left = deadline - DateTime.UtcNow;
        _socket.ReceiveTimeout = (int)Math.Clamp(left.TotalMilliseconds, 1, int.MaxValue);
        var fixedPart = new byte[16];
        try { _stream.ReadExactly(fixedPart); }
        catch (IOException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
        {
            throw new TimeoutException("D-Bus did not answer in time");
        }
        if (fixedPart[0] != 'l') throw new IOException("D-Bus sent a big-endian message, which this connection does not read");
        var bodyLength = BinaryPrimitives.ReadInt32LittleEndian(fixedPart.AsSpan(4));
        var fieldsLength = BinaryPrimitives.ReadInt32LittleEndian(fixedPart.AsSpan(12));
        var headerLength = DBusSignature.Align(16 + fieldsLength, 8);
        var rest = new byte[headerLength - 16 + bodyLength];
        _stream.ReadExactly(rest);
        var whole = new byte[headerLength + bodyLength];
        fixedPart.CopyTo(whole, 0);
        rest.CopyTo(whole, 16);

        var reader = new Reader(whole, 12);
        var message = new Message { Type = fixedPart[1] };
        string signature = "";
        foreach (object[] field in (List<object>)reader.Read("a(yv)"))
        {
            var value = field[1];
            switch ((byte)field[0])
            {
                case 1: message.Path = (string)value; break;
                case 2: message.Interface = (string)value; break;
                case 3: message.Member = (string)value; break;
                case 4: message.ErrorName = (string)value; break;
                case 5: message.ReplySerial = (uint)value; break;
                case 8: signature = (string)value; break;
            }
        }
        var body = new Reader(whole, headerLength);
        message.Body = DBusSignature.Split(signature).Select(body.Read).ToArray();
        return message;
    }

    public void Dispose() => _stream.Dispose();

    private sealed class Message
    {
        public byte Type;
        public string? Path, Interface, Member, ErrorName;
        public uint ReplySerial;
        public object[] Body = [];
    }

    /// <summary>A value with the type it goes on the wire as, for a 'v'.</summary>
    private sealed record Variant(string Signature, object Value);

    private sealed class Writer
    {
        private readonly MemoryStream _bytes = new();
        public int Length => (int)_bytes.Length;
        public byte[] ToArray() => _bytes.ToArray();

        public void Align(int alignment)
        {
            while (_bytes.Length % alignment != 0) _bytes.WriteByte(0);
        }

        public void Byte(byte value) => _bytes.WriteByte(value);

        public void UInt32(uint value)
        {
            Align(4);
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            _bytes.Write(bytes);
        }

        private void UInt64(ulong value)
        {
            Align(8);
            Span<byte> bytes = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
            _bytes.Write(bytes);
        }

        private void Text(string value, bool signature)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            if (signature) Byte((byte)bytes.Length);
            else UInt32((uint)bytes.Length);
            _bytes.Write(bytes);
            Byte(0);
        }

        public void Write(string type, object value)
        {
            switch (type[0])
            {
                case 'y': Byte(global::System.Convert.ToByte(value, CultureInfo.InvariantCulture)); break;
                case 'b': UInt32((bool)value ? 1u : 0u); break;
                case 'i': UInt32(unchecked((uint)global::System.Convert.ToInt32(value, CultureInfo.InvariantCulture))); break;
                case 'u': UInt32(global::System.Convert.ToUInt32(value, CultureInfo.InvariantCulture)); break;
                case 'd': UInt64((ulong)BitConverter.DoubleToInt64Bits(global::System.Convert.ToDouble(value, CultureInfo.InvariantCulture))); break;
                case 's': case 'o': Text((string)value, false); break;
                case 'g': Text((string)value, true); break;
                case 'v':
                {
                    var variant = value as Variant ?? new Variant(DBusSignature.Of(value), value);
                    Text(variant.Signature, true);
                    Write(variant.Signature, variant.Value);
                    break;
                }
                case '(':
                {
                    Align(8);
                    var fields = DBusSignature.Split(type[1..^1]);
                    var values = (object[])value;
                    for (var i = 0; i < fields.Count; i++) Write(fields[i], values[i]);
                    break;
                }
                case 'a':
                {
                    var element = type[1..];
                    UInt32(0);
                    var lengthAt = (int)_bytes.Length - 4;
                    Align(DBusSignature.AlignmentOf(element[0]));
                    var start = (int)_bytes.Length;
                    if (element[0] == '{')
                    {
                        var pair = DBusSignature.Split(element[1..^1]);
                        foreach (global::System.Collections.DictionaryEntry entry in (global::System.Collections.IDictionary)value)
                        {
                            Align(8);
                            Write(pair[0], entry.Key);
                            Write(pair[1], entry.Value!);
                        }
                    }
                    else
                        foreach (var item in (global::System.Collections.IEnumerable)value) Write(element, item!);
                    var length = (int)_bytes.Length - start;
                    var end = _bytes.Position;
                    _bytes.Position = lengthAt;
                    _bytes.Write(BitConverter.GetBytes((uint)length));
                    _bytes.Position = end;
                    break;
                }
                default: throw new ArgumentException($"D-Bus type '{type}' is not one this connection writes");
            }
        }
    }

    private sealed class Reader(byte[] data, int at)
    {
        private int _at = at;

        private void Align(int alignment) => _at = DBusSignature.Align(_at, alignment);

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || _at + count > data.Length) throw new IOException("a D-Bus message ends early");
            var span = data.AsSpan(_at, count);
            _at += count;
            return span;
        }

        private uint UInt32() { Align(4); return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        private ulong UInt64() { Align(8); return BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }

        private string Text(bool signature)
        {
            var length = signature ? Take(1)[0] : (int)UInt32();
            var text = Encoding.UTF8.GetString(Take(length));
            Take(1);
            return text;
        }

        public object Read(string type)
        {
            switch (type[0])
            {
                case 'y': return Take(1)[0];
                case 'b': return UInt32() != 0;
                case 'n': Align(2); return BinaryPrimitives.ReadInt16LittleEndian(Take(2));
                case 'q': Align(2); return BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
                case 'i': return unchecked((int)UInt32());
                case 'u': return UInt32();
                case 'h': return UInt32();
                case 'x': return unchecked((long)UInt64());
                case 't': return UInt64();
                case 'd': return BitConverter.Int64BitsToDouble(unchecked((long)UInt64()));
                case 's': case 'o': return Text(false);
                case 'g': return Text(true);
                case 'v': return Read(Text(true));
                case '(':
                {
                    Align(8);
                    return DBusSignature.Split(type[1..^1]).Select(Read).ToArray();
                }
                case 'a':
                {
                    var element = type[1..];
                    var length = (int)UInt32();
                    Align(DBusSignature.AlignmentOf(element[0]));
                    var end = _at + length;
                    if (element[0] == '{')
                    {
                        var pair = DBusSignature.Split(element[1..^1]);
                        var dictionary = new Dictionary<object, object>();
                        while (_at < end)
                        {
                            Align(8);
                            var key = Read(pair[0]);
                            dictionary[key] = Read(pair[1]);
                        }
                        return dictionary;
                    }
                    var list = new List<object>();
                    while (_at < end) list.Add(Read(element));
                    return list;
                }
                default: throw new IOException($"D-Bus type '{type}' is not one this connection reads");
            }
        }
    }
}

/// <summary>A D-Bus method that answered with an error.</summary>
public sealed class DBusException(string name, string message) : Exception(message)
{
    /// <summary>The error's D-Bus name, e.g. org.freedesktop.DBus.Error.AccessDenied.</summary>
    public string Name { get; } = name;
}

/// <summary>D-Bus type signatures, and the alignment its values (and SPA pods) keep.</summary>
public static class DBusSignature
{
    /// <summary><paramref name="offset"/> rounded up to a multiple of <paramref name="alignment"/>.</summary>
    public static int Align(int offset, int alignment) => (offset + alignment - 1) / alignment * alignment;

    public static int AlignmentOf(char type) => type switch
    {
        'y' or 'g' or 'v' => 1,
        'n' or 'q' => 2,
        'x' or 't' or 'd' or '(' or '{' => 8,
        _ => 4,
    };

    /// <summary>A signature's complete types, e.g. "sa{sv}u" gives s, a{sv}, u.</summary>
    public static List<string> Split(string signature)
    {
        var types = new List<string>();
        for (var i = 0; i < signature.Length;)
        {
            var start = i;
            while (signature[i] == 'a') i++;
            if (signature[i] is '(' or '{')
            {
                var depth = 0;
                do
                {
                    if (signature[i] is '(' or '{') depth++;
                    else if (signature[i] is ')' or '}') depth--;
                    i++;
                } while (depth > 0);
            }
            else i++;
            types.Add(signature[start..i]);
        }
        return types;
    }

    /// <summary>The type a value goes as inside a variant.</summary>
    public static string Of(object value) => value switch
    {
        string => "s",
        bool => "b",
        byte => "y",
        int => "i",
        uint => "u",
        double => "d",
        _ => throw new ArgumentException($"a {value.GetType().Name} has no D-Bus type here"),
    };
}
