/*
 * Inflates a zlib stream that arrives in batches and holds the output until callers drain it.
 * AddData sends each batch to DeCompress, which calls Inflate repeatedly over one fixed output
 * window and copies each window's output into a growing ByteBuffer; GetData takes bytes from the
 * front of that buffer. A running count of inflated bytes is checked against a cap, and that count
 * restarts with each batch when perBatch is set. The expected order is batches with lastData
 * false, then one with lastData true, then GetData until IsDone.
 */
using System;
using System.Text;
using Ionic.Zlib;

namespace belmetro.core.Utils.Compression
{
    public class DecompressionBuffer
    {
        private readonly ZlibCodec _decompressingStream;
        private const int DECOMPRESSIONBUFFERSIZE = 102400;
        /// <summary>
        /// These match zlib's Z_STREAM_END, Z_OK and Z_BUF_ERROR codes. A buffer error only means a
        /// call could make no progress, so it is not treated as corrupt data.
        /// </summary>
        private const int ZStreamEnd = 1;
        private const int ZOk = 0;
        private const int ZBufError = -5;
        private byte[]? _decompressedBytes;
        private readonly ByteBuffer _decompressedBuffer;
        private bool _gotLastBatch;
        private bool _isDone;
        /// <summary>
        /// Set once inflate reports the end of the stream; any input still left after that throws.
        /// </summary>
        private bool _streamEnded;
        private readonly long _maxOutput;               // inflated bytes allowed before the data is refused
        private long _produced;
        private readonly bool _perBatch;    // the cap counts per batch rather than per stream

        /// <summary>The default cap on what a compressed stream may inflate to.</summary>
        public const long DefaultMaxOutput = 64L * 1024 * 1024;

        public bool IsDone => _isDone;
        public long BufferLength => _decompressedBuffer.Length;

        public DecompressionBuffer(long maxOutput = DefaultMaxOutput, bool perBatch = false)
        {
            _maxOutput = maxOutput;
            _perBatch = perBatch;
            _gotLastBatch = false;
            _isDone = false;

            _decompressedBuffer = new ByteBuffer();
            _decompressingStream = new ZlibCodec(CompressionMode.Decompress);
            _decompressedBytes = new byte[DECOMPRESSIONBUFFERSIZE];

            _decompressingStream.OutputBuffer = _decompressedBytes;
        }

        public void AddData(byte[] data, bool lastData)
        {
            if (_gotLastBatch)
            {
                throw new Exception("DecompressionBuffer can't add more data after lastbatch is added");
            }
            _gotLastBatch = lastData;
            if (_perBatch)
                _produced = 0; // the cap judges one batch, not the whole stream

            DeCompress(data);
            // The window is dropped only after the last batch, and any later AddData throws at the
            // check above, so the window is never needed again.
            if (lastData)
            {
                _decompressingStream.EndInflate();
                _decompressedBytes = null;
            }
        }

        public byte[] GetData()
        {
            return GetData(_decompressedBuffer.Length);
        }

        public byte[] GetData(int maxNrOfBytes)
        {
            byte[] data = _decompressedBuffer.GetBytes(maxNrOfBytes);
            // IsDone turns true only once the last batch is in and a GetData call leaves the
            // buffer empty; draining before the last batch never sets it.
            if (_gotLastBatch && _decompressedBuffer.Length == 0)
            {
                _isDone = true;
            }
            return data;
        }

        private void DeCompress(byte[] compressedBytes)
        {
            _decompressingStream.InputBuffer = compressedBytes;
            _decompressingStream.NextIn = 0;
            _decompressingStream.AvailableBytesIn = compressedBytes.Length;

            // Walk the whole input with the cursor, emptying the output window after each call.
            bool outputFull = false;
            // The loop goes on after the input is used up when the previous call filled the window
            // exactly, because inflate may still hold output that did not fit.
            while (_decompressingStream.AvailableBytesIn > 0 || (outputFull && !_streamEnded))
            {
                if (_streamEnded)
                    // Anything after the end of the compressed stream is refused.
                    throw new System.IO.InvalidDataException("Data follows the end of the compressed stream; refused.");

                int inBefore = _decompressingStream.AvailableBytesIn;
                _decompressingStream.NextOut = 0;
                _decompressingStream.AvailableBytesOut = _decompressedBytes!.Length;
                int result = _decompressingStream.Inflate(FlushType.None);
                int produced = _decompressingStream.NextOut;
                // With a 102,400-byte window, a call that yields exactly 102,400 bytes forces one
                // more pass even with no input left; a shorter yield ends the loop once input is
                // gone.
                outputFull = produced == _decompressedBytes.Length;

                // With perBatch false and the default cap, a stream whose total output passes
                // 67,108,864 bytes throws partway, and everything inflated before that stays in
                // the buffer.
                _produced += produced;
                if (_produced > _maxOutput)
                    // Refused before more is buffered; the message carries nothing from the input.
                    throw new System.IO.InvalidDataException($"Compressed data inflates to more than {_maxOutput} bytes; refused.");

                if (produced > 0)
                {
                    // The copy is needed because the next Inflate call overwrites the window from
                    // offset zero.
                    byte[] chunk = new byte[produced];
                    Buffer.BlockCopy(_decompressedBytes, 0, chunk, 0, produced);
                    _decompressedBuffer.AddBytes(chunk);
                }

                if (result == ZStreamEnd)
                {
                    _streamEnded = true;
                }
                else if (result != ZOk && result != ZBufError)
                {
                    throw new System.IO.InvalidDataException($"The compressed data is not valid (zlib {result}).");
                }
                else if (produced == 0 && inBefore > 0 && _decompressingStream.AvailableBytesIn == inBefore)
                {
                    // Input remains, none was consumed and nothing came out: refuse rather than loop forever.
                    throw new System.IO.InvalidDataException("The compressed data makes no progress; refused.");
                }
            }
        }
    }
}
