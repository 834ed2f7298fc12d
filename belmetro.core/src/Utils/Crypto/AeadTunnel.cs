using System.Security.Cryptography;
using System.Buffers.Binary;

namespace belmetro.core.Utils.Crypto
{
	/// <summary>
	/// Record protection for the encrypted tunnel, AES-256 in GCM mode.
	///
	/// Each record on the wire is a 4 byte plaintext length, the encrypted payload and a 16 byte tag.
	/// The length goes in as associated data, so forging it fails authentication. The nonce is a fixed
	/// 4 byte prefix followed by a sequential counter.
	/// </summary>
	internal sealed class AeadTunnel : ITunnelCipher
	{
		/// <summary>
		/// Wire layout per record: a 4-byte little-endian plaintext length, the ciphertext of that
		/// length, then the 16-byte tag. For example, 100 plaintext bytes travel as 4 + 100 + 16 =
		/// 120 bytes.
		/// </summary>
		private const int HeaderSize = 4;
		private const int TagSize = 16;

		/// <summary>Upper bound on a record's plaintext.</summary>
		public const int MaxRecord = 1 << 20;

		private readonly AesGcm _cipher;
		private readonly byte[] _nonce = new byte[12];
		/// <summary>
		/// Sealing and opening share this counter, so one instance serves a single direction. Each
		/// record uses one value, so records must be opened in exactly the order the peer sealed
		/// them.
		/// </summary>
		private ulong _counter;
		private byte[] _pending = [];
		// Where the unparsed bytes start. Consumed records advance this instead of shifting the whole buffer.
		private int _start;
		private int _end;
		private bool _disposed;
		// Decrypt output for records below the pooling threshold, reused across records.
		private byte[] _opened = [];

	/// <summary>
	/// Largest record plaintext accepted on receive.
	/// </summary>
	public int MaxRecordSize { get; set; } = MaxRecord;

	/// <summary>
	/// Only the first 4 bytes of the prefix are used. The other 8 nonce bytes hold the counter.
	/// </summary>
	public AeadTunnel(byte[] key, byte[] noncePrefix)
	{
		if (!AesGcm.IsSupported)
			throw new PlatformNotSupportedException("AES-GCM is not available on this machine");
		if (key == null || key.Length != 32)
			throw new ArgumentException("The tunnel key must be 32 bytes", nameof(key));
		if (noncePrefix == null || noncePrefix.Length < 4)
			throw new ArgumentException("The tunnel nonce must be at least 4 bytes", nameof(noncePrefix));

		_cipher = new AesGcm(key, TagSize);
		// One direction of the tunnel: its dedicated random prefix, then a sequential counter.
		Buffer.BlockCopy(noncePrefix, 0, _nonce, 0, 4);
	}

	private void NextNonce()
	{
		// The counter is written little-endian into nonce bytes 4 to 11 before each Encrypt or
		// Decrypt.
		BinaryPrimitives.WriteUInt64LittleEndian(_nonce.AsSpan(4), _counter++);
	}

	public byte[] Seal(byte[]? plaintext)
	{
		int length = plaintext?.Length ?? 0;
		byte[] record = new byte[HeaderSize + length + TagSize];
		BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(0, HeaderSize), length);

		NextNonce();
		// The header is both the first 4 output bytes and the associated data, so the length is
		// authenticated without being encrypted.
		_cipher.Encrypt(_nonce, plaintext ?? [], record.AsSpan(HeaderSize, length), record.AsSpan(HeaderSize + length, TagSize), record.AsSpan(0, HeaderSize));
		return record;
	}

	/// <summary>On-wire size of a record carrying <paramref name="plaintextLength"/> bytes.</summary>
	internal static int RecordLength(int plaintextLength) => HeaderSize + plaintextLength + TagSize;

	/// <summary>Encrypt into <paramref name="destination"/>, which must be <see cref="RecordLength(int)"/> bytes, and return the number of bytes used.</summary>
	internal int SealInto(ReadOnlySpan<byte> plaintext, Span<byte> destination)
	{
		int length = plaintext.Length;
		BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(0, HeaderSize), length);

		NextNonce();
		_cipher.Encrypt(_nonce, plaintext, destination.Slice(HeaderSize, length), destination.Slice(HeaderSize + length, TagSize), destination.Slice(0, HeaderSize));
		return HeaderSize + length + TagSize;
	}

	/// <summary>Encrypt into a shared pool buffer rented for the caller; <paramref name="rented"/> is caller-returned.</summary>
	internal int SealPooled(ReadOnlySpan<byte> plaintext, out byte[] rented)
	{
		int recordLength = RecordLength(plaintext.Length);
		// ArrayPool may return a longer array, so only the returned count of bytes forms the
		// record.
		rented = System.Buffers.ArrayPool<byte>.Shared.Rent(recordLength);
		SealInto(plaintext, rented);
		return recordLength;
	}

		public void Add(byte[] data)
		{
			if (data == null || data.Length == 0) return;
			MakeRoomFor(data.Length);
			Buffer.BlockCopy(data, 0, _pending, _end, data.Length);
			_end += data.Length;
		}

		public bool TryOpen([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? plaintext)
		{
			plaintext = null;
			if (_end - _start < HeaderSize) return false;

			// The length is checked before waiting for the body, so a bad header fails at once
			// instead of stalling until its claimed size arrives.
			int length = BinaryPrimitives.ReadInt32LittleEndian(_pending.AsSpan(_start, HeaderSize));
			if (length < 0 || length > MaxRecordSize)
				throw new CryptographicException($"Tunnel record of {length} bytes is not plausible");

			int recordLength = HeaderSize + length + TagSize;
			if (_end - _start < recordLength) return false; // wait for the rest of the record

			byte[] result = new byte[length];
			NextNonce();
			// Throws if the tag does not verify.
			_cipher.Decrypt(_nonce, _pending.AsSpan(_start + HeaderSize, length), _pending.AsSpan(_start + HeaderSize + length, TagSize), result, _pending.AsSpan(_start, HeaderSize));

			_start += recordLength;
			// Once everything is consumed the buffer rewinds to its start, so later appends need
			// no compaction.
			if (_start == _end)
			{
				_start = 0;
				_end = 0;
			}
			plaintext = result;
			return true;
		}

		/// <summary>
		/// Decrypt every complete record in <paramref name="data"/>, add a copy of each authenticated frame to
		/// <paramref name="frames"/>, and keep any trailing partial record for the next datagram.
		/// </summary>
		public void Open(ReadOnlySpan<byte> data, List<byte[]> frames)
		{
			OpenEach(data, (buffer, length, adoptable) =>
			{
				// The frame is copied because small frames sit in a buffer the next record
				// overwrites. Returning false lets pooled buffers go back to the pool.
				frames.Add(buffer.AsSpan(0, length).ToArray());
				return false;
			});
		}

		/// <summary>The receiver for a decrypted frame; returning true adopts the buffer into the message, so it is never returned to the pool.</summary>
		internal delegate bool FrameSink(byte[] buffer, int length, bool adoptable);

		internal void OpenEach(ReadOnlySpan<byte> data, FrameSink sink)
		{
			// This finishes a record left partial by an earlier call. Only the bytes that record
			// still needs are copied, so after delivery the buffer holds nothing else and can
			// reset.
			while (_end > _start && data.Length > 0)
			{
				int pending = _end - _start;
				int recordLength = HeaderSize;
				// While fewer than 4 bytes are held, recordLength stays at HeaderSize and only the
				// header is gathered. The next pass reads the real length.
				if (pending >= HeaderSize)
					recordLength = HeaderSize + PayloadLength(_pending.AsSpan(_start, HeaderSize)) + TagSize;

				int grab = Math.Min(recordLength - pending, data.Length);
				Append(data.Slice(0, grab));
				data = data.Slice(grab);

				// The HeaderSize check stops a just-completed header from counting as a whole
				// record. An empty record is 20 bytes, so it never matches.
				if (_end - _start >= recordLength && recordLength != HeaderSize)
				{
					Deliver(_pending.AsSpan(_start, recordLength), sink);
					_start = 0;
					_end = 0;
				}
			}

			// Whole records in the input are opened in place, without copying into the pending
			// buffer.
			while (data.Length >= HeaderSize)
			{
				int payloadLength = PayloadLength(data.Slice(0, HeaderSize));
				int totalLength = HeaderSize + payloadLength + TagSize;
				if (data.Length < totalLength) break;

				Deliver(data.Slice(0, totalLength), sink);
				data = data.Slice(totalLength);
			}
			// A trailing partial record is kept so that the first loop completes it on the next
			// call.
			if (data.Length > 0) Append(data);
		}

		/// <summary>Authenticate one complete record and hand its plaintext to the sink.</summary>
		/// <remarks>
		/// A frame of 16KB or more is decrypted straight into a buffer taken from the shared frame pool, which
		/// the sink may keep; if it does not, the buffer goes back to the pool. Smaller frames are decrypted into
		/// the buffer reused across records.
		/// </remarks>
		private void Deliver(ReadOnlySpan<byte> record, FrameSink sink)
		{
			int length = record.Length - HeaderSize - TagSize;
			if (length >= Common.FramePool.MinLength)
			{
				byte[] pooled = Common.FramePool.Rent(length);
				bool adopted = false;
				try
				{
					OpenRecord(record, pooled);
					adopted = sink(pooled, length, adoptable: true);
				}
				finally
				{
					// This also runs when decryption or the sink throws, so the buffer goes back
					// unless the sink took it.
					if (!adopted) Common.FramePool.Return(pooled);
				}
				return;
			}

			// The next record overwrites _opened, so a sink must copy what it keeps. Opened first:
			// OpenRecord may replace _opened with a larger buffer.
			int opened = OpenRecord(record);
			sink(_opened, opened, adoptable: false);
		}

		/// <summary>Length of the record's payload, rejected before it is read so a corrupt header cannot drive a huge decrypt.</summary>
		private int PayloadLength(ReadOnlySpan<byte> header)
		{
			int length = BinaryPrimitives.ReadInt32LittleEndian(header);
			if (length < 0 || length > MaxRecordSize)
				throw new CryptographicException($"Tunnel record of {length} bytes is not plausible");
			return length;
		}

		/// <summary>Decrypt a record's plaintext into the reused opened buffer and return its length; the tag is checked against header and ciphertext.</summary>
		private int OpenRecord(ReadOnlySpan<byte> record)
		{
			int length = record.Length - HeaderSize - TagSize;
			// This buffer only grows, so it ends up the size of the largest small frame seen.
			if (_opened.Length < length)
				_opened = new byte[length];
			return OpenRecord(record, _opened);
		}

		/// <summary>Decrypt a record's plaintext into <paramref name="into"/>, which must hold at least the record's plaintext length; the tag is checked against header and ciphertext.</summary>
		private int OpenRecord(ReadOnlySpan<byte> record, byte[] into)
		{
			int length = record.Length - HeaderSize - TagSize;

			NextNonce();
			_cipher.Decrypt(_nonce, record.Slice(HeaderSize, length), record.Slice(HeaderSize + length, TagSize), into.AsSpan(0, length), record.Slice(0, HeaderSize));
			return length;
		}

		private void Append(ReadOnlySpan<byte> data)
		{
			MakeRoomFor(data.Length);
			data.CopyTo(_pending.AsSpan(_end));
			_end += data.Length;
		}

		private void MakeRoomFor(int extra)
		{
			// Compact when the live bytes plus the new ones fit, otherwise grow. Example: 10 live
			// bytes in a 64 KB buffer plus 70,000 new bytes grow it to max(70,010, 131,072) =
			// 131,072.
			if (_end + extra <= _pending.Length) return;

			int count = _end - _start;
			if (count + extra <= _pending.Length)
			{
				// Enough slack in the existing buffer once the consumed prefix is reclaimed.
				Buffer.BlockCopy(_pending, _start, _pending, 0, count);
				_start = 0;
				_end = count;
				return;
			}

			byte[] grown = new byte[Math.Max(count + extra, Math.Max(64 * 1024, _pending.Length * 2))];
			Buffer.BlockCopy(_pending, _start, grown, 0, count);
			_pending = grown;
			_start = 0;
			_end = count;
		}

		public void Dispose()
		{
			// Repeat calls return here, so the cipher is disposed only once.
			if (_disposed) return;
			_disposed = true;
			_cipher.Dispose();
		}
	}
}
