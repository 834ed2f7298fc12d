using System.Buffers;

namespace belmetro.client.Rdp.Codecs;

/// <summary>
/// The pool the drawing path decodes rectangles into. A rented buffer may be longer than asked.
/// </summary>
internal static class PixelBuffers
{
    public static byte[] Rent(int size) => ArrayPool<byte>.Shared.Rent(size);

    public static void Return(byte[] buffer) => ArrayPool<byte>.Shared.Return(buffer);
}
