namespace belmetro.core.Common;

/// <summary>Bits of a frame's first byte (see <see cref="Message.ParseHeader"/>).</summary>
[Flags]
internal enum MessageHeaderFlags : byte
{
    LastMessage = 0x01,
    FirstPackage = 0x02,
    HasData = 0x04,
    HasServerRoundTripId = 0x08,
    HasClientRoundTripId = 0x10,
    SystemMessage = 0x20,
    Stream = 0x40,
    MultiPackage = 0x80
}

/// <summary>Bits of a frame's second byte.</summary>
[Flags]
internal enum MessageTransportFlags : byte
{
    ConfirmWithChecksum = 0x10,
    DoConfirm = 0x20,
    IsEncrypted = 0x40,
    IsCompressed = 0x80
}
