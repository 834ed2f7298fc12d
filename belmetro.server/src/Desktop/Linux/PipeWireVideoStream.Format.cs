using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static belmetro.server.Desktop.Linux.PipeWireNative;

namespace belmetro.server.Desktop.Linux;

// The half of PipeWireVideoStream that hears the format the node settled on.
internal sealed partial class PipeWireVideoStream
{
    /// <summary>pw_stream's param_changed callback: the agreed format's size and pixel layout are
    /// kept for Take, and the pointer is asked for now that the stream has a format.</summary>
    void OnParamChanged(nint data, uint id, nint param)
    {
        if (id != ParamFormat || param == 0) return;
        // A pod is its 8-byte header (body size, type) and the body.
        var size = 8 + Marshal.ReadInt32(param);
        var pod = new byte[size];
        Marshal.Copy(param, pod, 0, size);
        try
        {
            var (format, width, height) = ReadFormat(pod);
            lock (_lock)
            {
                _format = format;
                _width = width;
                _height = height;
            }
        }
        catch (InvalidDataException exception)
        {
            Error = "PipeWire: the screen's format cannot be used: " + exception.Message;
            return;
        }
        AskForCursor();
    }
}
