/*
 * Callback contract for progress reports that carry an opaque async-state object.
 */
namespace belmetro.core.Common;

public interface ISendProgressReceiver
{
    void SendProgress(uint bytesSent, uint totalBytes, object messageAsyncObject);
}
