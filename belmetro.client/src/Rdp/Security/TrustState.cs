namespace belmetro.client.Rdp.Security;

/// <summary>What the store says about something a connection is about to be shown</summary>
public enum TrustState
{
    /// <summary>Seen before and unchanged</summary>
    Known,

    /// <summary>Never told of before</summary>
    New,

    /// <summary>Told of before, which is what the alert is about</summary>
    Changed,
}
