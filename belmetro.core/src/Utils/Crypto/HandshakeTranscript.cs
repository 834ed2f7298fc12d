using System.Buffers.Binary;
using System.Text;
using belmetro.core.CommunicationObjects;

namespace belmetro.core.Utils.Crypto
{
	/// <summary>
	/// Bytes both ends sign over in the protected handshake. They cover both handshake messages rather
	/// than only the nonces, so a network attacker cannot alter the RSA key, the tunnel keys or the
	/// negotiated services and still satisfy the signature check.
	/// </summary>
	internal static class HandshakeTranscript
	{
		/// <summary>
		/// The label leads the transcript so these bytes cannot pass for another signed structure.
		/// Changing its text or any field order breaks agreement with a peer that builds the old
		/// layout.
		/// </summary>
		private static readonly byte[] Label = Encoding.UTF8.GetBytes("belmetro handshake v1\n");

		public static byte[] Build(TunnelInitObject request, TunnelResponseObject response)
		{
			using var stream = new MemoryStream();
			stream.Write(Label, 0, Label.Length);

			// Both ends must write the same fields in the same order. Byte arrays and strings are
			// length-prefixed, so bytes cannot move between neighbouring fields without changing
			// the encoding.
			Field(stream, Encoding.UTF8.GetBytes(request.PublicRsaKey ?? string.Empty));
			Field(stream, request.ClientNonce);
			Field(stream, [(byte)(request.Join ? 1 : 0)]);
			Number(stream, request.ProtocolMin);
			Number(stream, request.ProtocolMax);
			// Counts come before the lists, so a different number of entries changes the prefix as
			// well as the entry bytes.
			Number(stream, (uint)request.Services.Count);
			foreach (var offer in request.Services)
			{
				Number(stream, offer.ServiceId);
				Number(stream, offer.MinVersion);
				Number(stream, offer.MaxVersion);
			}

			Field(stream, response.ServerIdentityKey);
			Field(stream, response.TunnelClientSendKey);
			Field(stream, response.TunnelClientSendNonce);
			Field(stream, response.TunnelClientReceiveKey);
			Field(stream, response.TunnelClientReceiveNonce);
			Field(stream, Encoding.UTF8.GetBytes(response.SessionId ?? string.Empty));
			Field(stream, [(byte)(response.NeedAuthentication ? 1 : 0)]);
			Field(stream, response.JoinChallenge);
			Number(stream, response.Protocol);
			Number(stream, (uint)response.Services.Count);
			foreach (var grant in response.Services)
			{
				Number(stream, grant.ServiceId);
				Number(stream, grant.Version);
			}

			return stream.ToArray();
		}

		private static void Number(Stream stream, uint value)
		{
			Span<byte> data = stackalloc byte[4];
			BinaryPrimitives.WriteUInt32LittleEndian(data, value);
			stream.Write(data);
		}

		private static void Field(Stream stream, byte[]? value)
		{
			// Null and empty both encode as a zero length. For example, "ab" becomes 02 00 00 00
			// 61 62.
			value ??= [];
			Span<byte> length = stackalloc byte[4];
			BinaryPrimitives.WriteInt32LittleEndian(length, value.Length);
			stream.Write(length);
			stream.Write(value, 0, value.Length);
		}
	}
}
