using System;

namespace belmetro.client.Rdp.Security;

/// <summary>A session's authentication</summary>
internal interface IAuthenticator : IDisposable
{
    /// <returns>What to send next, possibly empty, and whether nothing more is expected</returns>
    byte[] Step(ReadOnlySpan<byte> incoming, out bool done);

    /// <summary>
    /// Wrap is used on outgoing data and Unwrap on incoming data, once Step is done.
    /// </summary>
    byte[] Wrap(ReadOnlySpan<byte> data);
    byte[] Unwrap(ReadOnlySpan<byte> data);
}
