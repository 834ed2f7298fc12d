/*
 * The states a file transfer can be reported as being in.
 */
namespace belmetro.client.Transfers;

public enum TransferStatus
{
    Pending,
    Queued,
    Transferring,
    Finished,
    Stopped,
    Error,
}
