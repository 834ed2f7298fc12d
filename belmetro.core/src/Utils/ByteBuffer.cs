namespace belmetro.core.Utils
{
    /// <summary>
    /// A first-in, first-out queue of bytes: bytes are added at the end and taken from the front.
    /// </summary>
    public class ByteBuffer
    {
        private byte[] _buffer = [];
        private int _start;

        /// <summary>Bytes added and not yet taken.</summary>
        public int Length { get; private set; }

        public void AddBytes(byte[] data)
        {
            if (data == null)
                return;
            AddBytes(data, 0, data.Length);
        }

        public void AddBytes(byte[] data, int offset, int count)
        {
            if (count <= 0)
                return;
            if (_start + Length + count > _buffer.Length)
            {
                // Grow, or move the unread bytes to the front when that frees enough room.
                byte[] target = Length + count > _buffer.Length
                    ? new byte[Math.Max(Length + count, _buffer.Length * 2)]
                    : _buffer;
                Buffer.BlockCopy(_buffer, _start, target, 0, Length);
                _buffer = target;
                _start = 0;
            }
            Buffer.BlockCopy(data, offset, _buffer, _start + Length, count);
            Length += count;
        }

        /// <summary>
        /// Takes up to <paramref name="count"/> bytes from the front; fewer when fewer are held.
        /// </summary>
        public byte[] GetBytes(int count)
        {
            count = Math.Max(0, Math.Min(count, Length));
            byte[] data = new byte[count];
            Buffer.BlockCopy(_buffer, _start, data, 0, count);
            _start += count;
            Length -= count;
            if (Length == 0)
                _start = 0;
            return data;
        }

        /// <summary>Takes every byte held.</summary>
        public byte[] GetAllBytes() => GetBytes(Length);
    }
}
