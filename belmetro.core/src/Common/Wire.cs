using System.IO;
using ProtoBuf;

namespace belmetro.core.Common;

/// <summary>
/// Protobuf payload coding for message commands.
/// </summary>
public static class Wire
{
    /// <summary>Serializes a payload type for a message command.</summary>
    /// <param name="message">The payload; an <c>object</c> payload is serialized as its concrete type.</param>
    public static byte[] Encode<T>(T message)
    {
        using MemoryStream ms = new();
        // An <object> payload is whatever it currently holds, and the generic serializer refuses
        // objects outright, so it goes through the non-generic serializer.
        if (typeof(T) == typeof(object) && message is not null) Serializer.NonGeneric.Serialize(ms, message);
        else Serializer.Serialize(ms, message);
        // ToArray copies the buffer, so the returned array is still valid after the stream is
        // disposed.
        return ms.ToArray();
    }

    /// <summary>
    /// Deserializes a payload type from raw bytes of a message command
    /// </summary>
    /// <exception cref="InvalidDataException">The bytes are not the requested type.</exception>
    public static T Decode<T>(byte[] data) => Decode<T>(data.AsMemory());

    /// <inheritdoc cref="Decode{T}(byte[])"/>
    public static T Decode<T>(ReadOnlyMemory<byte> data)
    {
        try
        {
            // Starting from default gives protobuf-net no existing instance, so it builds a new
            // one.
            T? decoded = default;
            decoded = Serializer.Deserialize(data, decoded, null);
            // Empty data decodes to an object with every field at its default, not to an
            // exception.
            return decoded!;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { throw new InvalidDataException("Not a valid " + typeof(T).Name + ": " + ex.Message, ex); }
    }

    /// <summary>Decodes the complete frame of a received message.</summary>
    /// <exception cref="InvalidDataException">The frame holds something other than T.</exception>
    public static T Decode<T>(this Message message) => Decode<T>(message.RequiredData);
}
