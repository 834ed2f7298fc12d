using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace belmetro.server.Desktop.Linux;

// The half of PipeWireAudioCapture that runs on PipeWire's thread: each buffer's samples, handed on.
public sealed partial class PipeWireAudioCapture
{
    /// <summary>pw_stream's process callback: every buffer waiting is copied out and given back.</summary>
    private void OnProcess(IntPtr data)
    {
        IntPtr buffer;
        while ((buffer = PipeWireNative.pw_stream_dequeue_buffer(_stream)) != IntPtr.Zero)
        {
            try
            {
                // pw_buffer → spa_buffer → its first spa_data, and that data's chunk.
                var spaBuffer = Marshal.ReadIntPtr(buffer);
                if (spaBuffer == IntPtr.Zero || Marshal.ReadInt32(spaBuffer, 4) < 1) continue;
                var spaData = Marshal.ReadIntPtr(spaBuffer, 8 + IntPtr.Size);
                var type = (uint)Marshal.ReadInt32(spaData);
                var maxSize = (uint)Marshal.ReadInt32(spaData, 20);
                var samples = Marshal.ReadIntPtr(spaData, 24);
                var chunk = Marshal.ReadIntPtr(spaData, 24 + IntPtr.Size);
                if (type is not (DataMemPtr or DataMemFd) || samples == IntPtr.Zero || chunk == IntPtr.Zero || maxSize == 0) continue;
                // The chunk's offset wraps within the data, and its size never runs past the end.
                var offset = (uint)Marshal.ReadInt32(chunk) % maxSize;
                var size = (int)Math.Min((uint)Marshal.ReadInt32(chunk, 4), maxSize - offset);
                if (size <= 0) continue;
                var pcm = new byte[size];
                Marshal.Copy(samples + (int)offset, pcm, 0, size);
                Captured?.Invoke(pcm, Channels, Rate);
            }
            finally { PipeWireNative.pw_stream_queue_buffer(_stream, buffer); }
        }
    }
}
