/*
 * Contract for a message consumer that an IMessageSender delivers messages to, tagged with a
 * round-trip id.
 */
namespace belmetro.core.Common;

public interface IMessageReceiver
{
    public uint RoundtripId { get; set; }
    public IMessageSender Communicator { get; set; }
    public void Initialize();
    public void ReceiveMessage(Message msg);
    public void SendStreamStopped(uint sendId, uint messageId, uint commandId);
}
