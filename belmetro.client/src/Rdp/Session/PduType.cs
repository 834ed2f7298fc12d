namespace belmetro.client.Rdp.Session;

/// <summary>The PDU types TS_SHARECONTROL_HEADER (2.2.8.1.1.1.1) can carry</summary>
internal enum PduType : ushort
{
    /// <summary>
    /// These are values sent on the wire, so they keep their numbers.
    /// </summary>
    DemandActive = 1,
    ConfirmActive = 3,
    DeactivateAll = 6,
    Data = 7,
    ServerRedirect = 10,
}
