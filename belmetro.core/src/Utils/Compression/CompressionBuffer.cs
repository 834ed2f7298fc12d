using System;
using System.Text;
using Ionic.Zlib;

namespace belmetro.core.Utils.Compression
{
    public class CompressionBuffer
    {
        private readonly ZlibCodec _compressingStream;
        private bool _isDone;
        private const int COMPRESSIONBUFFERSIZE = 102400;
        private byte[]? _compressedBytes;
        private readonly ByteBuffer _compressedBuffer;
        private bool _gotLastBatch;

        public bool IsDone => _isDone;
        public long BufferLength => _compressedBuffer.Length;

        public CompressionBuffer()
        {
            _isDone = false;
            _gotLastBatch = false;

            _compressingStream = new ZlibCodec();
            _compressedBuffer = new ByteBuffer();

            // Favours speed over ratio for data that is streamed as it arrives.
            _compressingStream.InitializeDeflate(CompressionLevel.BestSpeed);
            _compressingStream.SetDeflateParams(CompressionLevel.BestSpeed, CompressionStrategy.Default);

            _compressedBytes = new byte[COMPRESSIONBUFFERSIZE];
            _compressingStream.OutputBuffer = _compressedBytes;

        }

        public void AddData(byte[] data, bool lastData)
        {
            // The message names DecompressionBuffer, but it is raised from this compressor.
            if (_gotLastBatch)
            {
                throw new Exception("DecompressionBuffer can't add more data after lastbatch is added");
            }
            _gotLastBatch = lastData;
            if (data == null)
            {
                // A null batch is compressed as empty input, which still allows a final call to
                // close the stream.
                data = new byte[0];
            }

            Compress(data);
            if (_gotLastBatch)
            {
                _compressingStream.EndDeflate();
                // After the last batch the scratch buffer is dropped; any further Compress call
                // would fail, and AddData stops it first.
                _compressedBytes = null;
            }

        }

        public byte[] GetData()
        {

            byte[] data = _compressedBuffer.GetBytes(_compressedBuffer.Length);
            // The buffer only counts as done once the last batch has arrived and every compressed
            // byte has been taken out.
            if (_gotLastBatch && _compressedBuffer.Length == 0)
            {
                _isDone = true;
            }

            return data;

        }

        public byte[] GetData(int maxNrOfBytes)
        {
            byte[] data = _compressedBuffer.GetBytes(maxNrOfBytes);
            if (_gotLastBatch && _compressedBuffer.Length == 0)
            {
                _isDone = true;
            }
            return data;
        }

        private void Compress(byte[] data)
        {
            // The input is fed to zlib in slices of at most COMPRESSIONBUFFERSIZE bytes; the scratch
            // _compressedBytes holds the output of each call.
            int offset = 0;
            _compressingStream.InputBuffer = data;
            int remaining;
            do
            {
                remaining = Math.Min(COMPRESSIONBUFFERSIZE, data.Length - offset);
                // Last slice of the last batch: finish the stream. An empty last batch still
                // finishes it, so what deflate holds back comes out.
                bool lastSlice = _gotLastBatch && remaining + offset == data.Length;
                if (remaining == 0 && !lastSlice)
                {
                    break;
                }
                _compressingStream.NextIn = offset;
                _compressingStream.AvailableBytesIn = remaining;

                // A full output window leaves input behind (and, when finishing, output), so deflate
                // is called until the slice is consumed and, for the last one, the stream has ended.
                int result;
                do
                {
                    _compressingStream.NextOut = 0;
                    _compressingStream.AvailableBytesOut = _compressedBytes!.Length;

                    // No flush otherwise, so the DEFLATE state carries across calls.
                    result = _compressingStream.Deflate(lastSlice ? FlushType.Finish : FlushType.None);
                    if (result < 0)
                    {
                        throw new InvalidOperationException($"zlib deflate failed ({result}).");
                    }

                    // Copies only what this call produced; NextOut marks the end of the written
                    // output.
                    _compressedBuffer.AddBytes(_compressedBytes, 0, _compressingStream.NextOut);
                }
                while (_compressingStream.AvailableBytesIn > 0 || (lastSlice && result != ZlibConstants.Z_STREAM_END));
                offset += remaining;
            }
            while (offset != data.Length);
        }

    }
}
