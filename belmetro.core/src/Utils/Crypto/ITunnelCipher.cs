using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace belmetro.core.Utils.Crypto
{
	/// <summary>
	/// What a tunnel needs to protect records: encrypt one frame, and take the frames back out of the
	/// byte stream it arrives in.
	/// </summary>
	internal interface ITunnelCipher : IDisposable
	{
		byte[] Seal(byte[]? plaintext);

		void Add(byte[] data);
		bool TryOpen([NotNullWhen(true)] out byte[]? plaintext);

		/// <summary>Open every complete record in <paramref name="data"/> and buffer any trailing partial one.</summary>
		public void Open(ReadOnlySpan<byte> data, List<byte[]> frames)
		{
			// This is the fallback for ciphers without their own Open. It copies the data into an
			// array for Add, then drains frames until TryOpen finds none complete, leaving a
			// partial record buffered.
			Add(data.ToArray());
			while (TryOpen(out var frame)) frames.Add(frame);
		}
	}
}
