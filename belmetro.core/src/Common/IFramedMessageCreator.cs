/*
 * Contract for an object that splits one outgoing message into framed pieces sized to a socket
 * buffer. Callers fetch pieces through GetNextFramedMessage or TryGetNextFramedMessage until
 * IsDone. The object also reports total and actual sizes, its message id and any reference, and is
 * disposable.
 */
using System.Runtime.CompilerServices;

namespace belmetro.core.Common;

public interface IFramedMessageCreator: IDisposable
{
    public bool IsDone { get; }
    public ulong TotalDataSize { get; }

    public ulong ActualDataSize { get; }
    public bool IsMultiPackage { get; }
    public uint MessageId { get; }

    public uint? MessageReference { get; set; }

    public bool DoConfirmMessage { get; }

    public CreatedMessage GetNextFramedMessage(int socketBufferSize);

    public bool TryGetNextFramedMessage(int socketBufferSize, Action ready, out CreatedMessage message);

    public void PrepareMessage(int socketBufferSize);

    public uint PeekNextPackageNr();
}
