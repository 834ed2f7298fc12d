/*
 * Internal uint ids for connection-level control messages: handshake, heartbeat, partition
 * confirmation, authentication, transfer stops, speed limit, session join and password change.
 * Each value is set explicitly.
 */
namespace belmetro.core.Common;

internal enum SystemMessages : uint
{
    InitConnection = 0,
    ConfirmConnection = 1,
    Heartbeat = 2,
    ConnectionReady = 5,
    ConfirmMessagePartition = 7,
    ConfirmMessagePartitionResponse = 8,
    AuthenticateCredentials = 9,
    AuthenticationResponse = 10,
    StopSendTransfer = 11,
    StopReceiveTransfer = 12,
    LostSession = 13,
    SetClientSpeedLimit = 14,
    JoinSession = 16,
    VersionRejected = 17,
    ChangePassword = 18,
    ChangePasswordResponse = 19
}
