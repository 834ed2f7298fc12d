/*
 * Marks which end of a connection acts, Server 0 or Client 1.
 */
namespace belmetro.core.Common;

public enum SenderRole: int
{
    Server = 0,
    Client = 1,
}
