using belmetro.client.Rdp.Wire;
using belmetro.client.RemoteDesktop;

namespace belmetro.client.Rdp.Codecs;

/// <summary>
/// The pointer shapes the server sends (MS-RDPBCGR 2.2.9.1.1.4): colour, new and large pointers
/// decoded into premultiplied BGRA and kept in the slot the server names, so that a cached
/// pointer PDU can bring one back.
///
/// A shape is an XOR mask (1, 16, 24 or 32 bits a pixel) and a 1-bit AND mask, both bottom-up
/// with rows padded to two bytes. Where the AND bit is set, a black XOR pixel is clear and any
/// other one inverts the screen, which a drawn cursor cannot do: it is shown black. A 32-bit
/// mask with any alpha in it is an alpha cursor, and its AND mask is not used.
/// </summary>
internal sealed class PointerCache
{
    /// <summary>The largest pointer the capabilities allow (384 x 384).</summary>
    private const int MaxSide = 384;

    private readonly RemoteCursor?[] _slots;

    public PointerCache(int capacity) => _slots = new RemoteCursor?[capacity];

    /// <summary>A large pointer: the new pointer's fields with 32-bit mask lengths.</summary>
    public RemoteCursor? Large(ref PduReader r)
    {
        var xorBpp = r.U16();
        var index = r.U16();
        int hotX = r.U16(), hotY = r.U16(), width = r.U16(), height = r.U16();
        var andLength = r.U32();
        var xorLength = r.U32();
        return Store(index, Shape(ref r, xorBpp, hotX, hotY, width, height, andLength, xorLength));
    }

    /// <summary>A colour pointer: a 24-bit XOR mask.</summary>
    public RemoteCursor? Color(ref PduReader r) => Attribute(ref r, 24);

    /// <summary>A new pointer: the depth of its XOR mask, then a colour pointer at that depth.</summary>
    public RemoteCursor? New(ref PduReader r)
    {
        var xorBpp = r.U16();
        return Attribute(ref r, xorBpp);
    }

    /// <summary>The shape kept in a slot, or null (no pointer) for a slot nothing was put in.</summary>
    public RemoteCursor? Cached(ushort index) => index < _slots.Length ? _slots[index] : null;

    private RemoteCursor Attribute(ref PduReader r, int xorBpp)
    {
        var index = r.U16();
        int hotX = r.U16(), hotY = r.U16(), width = r.U16(), height = r.U16();
        var andLength = r.U16();
        var xorLength = r.U16();
        return Store(index, Shape(ref r, xorBpp, hotX, hotY, width, height, andLength, xorLength));
    }

    private RemoteCursor Store(ushort index, RemoteCursor cursor)
    {
        if (index < _slots.Length)
        {
            _slots[index] = cursor;
        }

        return cursor;
    }

    private static RemoteCursor Shape(ref PduReader r, int xorBpp, int hotX, int hotY, int width, int height, uint andLength, uint xorLength)
    {
        if (width > MaxSide || height > MaxSide || xorLength > r.Remaining || andLength > r.Remaining - xorLength)
        {
            throw r.Short();
        }

        var xor = r.Bytes((int)xorLength);
        var and = r.Bytes((int)andLength);
        // An empty shape, or a depth without a palette to read it by (4 and 8 bits), is the local system's pointer.
        if (width == 0 || height == 0 || xorBpp is not (1 or 16 or 24 or 32))
        {
            return new RemoteCursor(0, 0, 0, 0, []);
        }

        var xorStride = (width * xorBpp + 15) / 16 * 2;
        var andStride = (width + 15) / 16 * 2;
        if (xor.Length < xorStride * height)
        {
            throw r.Short();
        }

        var hasAnd = and.Length >= andStride * height;
        var alpha = false;
        for (var i = 3; xorBpp == 32 && !alpha && i < xorStride * height; i += 4)
        {
            alpha = xor[i] != 0;
        }

        var table = xorBpp == 16 ? HighColor.Table(16) : null;
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            // Bottom-up: the last row of the masks is the top of the shape.
            var xorRow = xor.Slice((height - 1 - y) * xorStride, xorStride);
            var andRow = hasAnd ? and.Slice((height - 1 - y) * andStride, andStride) : default;
            for (var x = 0; x < width; x++)
            {
                uint color; // 0xRRGGBB
                int a = 255;
                switch (xorBpp)
                {
                    case 1:
                        color = (xorRow[x >> 3] & (0x80 >> (x & 7))) != 0 ? 0xFFFFFFu : 0;
                        break;
                    case 16:
                        color = table![xorRow[x * 2] | (xorRow[x * 2 + 1] << 8)] & 0xFFFFFF;
                        break;
                    case 24:
                        color = (uint)(xorRow[x * 3] | (xorRow[x * 3 + 1] << 8) | (xorRow[x * 3 + 2] << 16));
                        break;
                    default:
                        color = (uint)(xorRow[x * 4] | (xorRow[x * 4 + 1] << 8) | (xorRow[x * 4 + 2] << 16));
                        a = xorRow[x * 4 + 3];
                        break;
                }

                if (!alpha)
                {
                    a = 255;
                    if (hasAnd && (andRow[x >> 3] & (0x80 >> (x & 7))) != 0)
                    {
                        // Clear where the XOR pixel is black; inverted, shown black, where it is not.
                        a = color == 0 ? 0 : 255;
                        color = 0;
                    }
                }

                var at = (y * width + x) * 4;
                pixels[at] = (byte)((color & 0xFF) * a / 255);
                pixels[at + 1] = (byte)(((color >> 8) & 0xFF) * a / 255);
                pixels[at + 2] = (byte)((color >> 16) * a / 255);
                pixels[at + 3] = (byte)a;
            }
        }

        return new RemoteCursor(width, height, hotX, hotY, pixels);
    }
}
