namespace belmetro.client.Rdp.Channels;

/// <summary>
/// The audio output channel (MS-RDPEA): the sound a desktop makes, which a silent RDP
/// client throws away.
///
/// Only uncompressed 8- and 16-bit PCM is acceptable: it is the only format this client
/// plays. A server that offers other formats is answered with just the PCM ones, so it never
/// sends audio we cannot use. The training messages are echoed because a server asks for them.
/// </summary>
internal sealed class Rdpsnd
{
	private const int SndClose = 0x01;
	private const int SndWave = 0x02;
	private const int SndWaveConfirm = 0x05;
	private const int SndTraining = 0x06;
	private const int SndFormats = 0x07;
	private const int SndWave2 = 0x0D;
	private const ushort WaveFormatPcm = 0x0001;

	/// <summary>Alive only: no volume or pitch control.</summary>
	private const uint SoundCapsAlive = 0x00000001;

	private const ushort Version = 0x0006;

	/// <summary>
	/// The largest PCM block accepted. Four megabytes is several seconds of the richest
	/// format accepted, so a block bigger than this is a server asking us to allocate.
	/// </summary>
	private const int MaxWave = 4 * 1024 * 1024;

	/// <summary>
	/// The largest message this client accepts: the biggest PCM block plus room for its
	/// header.
	/// </summary>
	public const int MaxMessageBytes = MaxWave + 64;

	/// <summary>
	/// The formats this client can play, in the order they were answered - index into this
	/// is the format number the server refers to.
	/// </summary>
	public IReadOnlyList<AudioFormat> Formats => _formats;

	private AudioFormat[] _formats = System.Array.Empty<AudioFormat>();

	// A wave is two messages: the header (a time stamp, the format number, the block
	// number and the first four bytes of audio), then the rest of the PCM in the next
	// message, whose own first four bytes stand in for those the header carried.
	private bool _awaitingWaveData;
	private ushort _waveFormatNo;
	private byte _waveBlockNo;
	private ushort _waveTimeStamp;
	private byte[] _wavePrefix = System.Array.Empty<byte>();

	/// <summary>
	/// Handles one message, returning any reply to send and any audio it carried. Never
	/// throws: a server sending something unreadable ends the audio, it does not end the
	/// session.
	/// </summary>
	public bool Handle(ReadOnlySpan<byte> message, out byte[] reply, out AudioBlock? block)
	{
		reply = null;
		block = null;
		try
		{
			return HandleCore(message, out reply, out block);
		}
		catch (RdpException)
		{
			// A server sending an unreadable message ends the audio, not the session.
			// The failure is never saved past this message: a header that turns out to
			// be garbage must not leave "waiting for the audio the header promised".
			_awaitingWaveData = false;
			reply = null;
			block = null;
			return false;
		}
	}

	private bool HandleCore(ReadOnlySpan<byte> message, out byte[] reply, out AudioBlock? block)
	{
		reply = null;
		block = null;

		// The Wave body continues straight on from its header, with no message framing.
		if (_awaitingWaveData)
		{
			// Cleared first so that any early return below still leaves the channel expecting a
			// fresh header.
			_awaitingWaveData = false;
			if (message.Length < 4)
				return false;
			// The first four bytes of this message stand in for the four the header carried, so
			// they are dropped and the saved prefix takes their place.
			var pcmTail = message[4..];
			// Checked before allocating: a header followed by a huge message must not make us
			// allocate it.
			if (_wavePrefix.Length + pcmTail.Length > MaxWave)
				return false;
			var pcm = new byte[_wavePrefix.Length + pcmTail.Length];
			_wavePrefix.CopyTo(pcm, 0);
			pcmTail.CopyTo(pcm.AsSpan(_wavePrefix.Length));
			block = MakeBlock(pcm, _waveFormatNo, _waveBlockNo, _waveTimeStamp);
			reply = WaveConfirm(_waveTimeStamp, _waveBlockNo);
			return true;
		}

		if (message.Length < 4) return false;
		var header = new Wire.PduReader(message, "an audio message");
		int type = header.U8();
		header.U8();
		int size = header.U16();
		var body = header.Rest;
		// The header's own size bounds the body, but never past the transport message.
		if (size > body.Length) size = body.Length;
		body = body[..size];

		switch (type)
		{
			case SndFormats:
				reply = OnServerFormats(body);
				return true;
			case SndTraining:
				reply = Training(body);
				return true;
			case SndWave:
				OnWaveInfo(body);
				return true;
			case SndWave2:
				block = OnWave2(body, out reply);
				return true;
			case SndClose:
				_awaitingWaveData = false;
				return true;
			default:
				return true;
		}
	}

	/// <summary>The server's formats: keep the 8- and 16-bit PCM ones and answer with the matching list.</summary>
	private byte[] OnServerFormats(ReadOnlySpan<byte> body)
	{
		var reader = new Wire.PduReader(body, "the server's audio formats");
		reader.U32();               // flags
		reader.U32();               // volume
		reader.U32();               // pitch
		reader.U16BE();             // DGram port
		int count = reader.U16();
		reader.U8();                // a pad byte between the count and the version
		reader.U16();               // the list version
		reader.U8();                // another pad byte
		// Checked after the fixed fields are read but before the loop, so a hostile count cannot
		// drive a long loop of allocations.
		if (count > 1024)
			throw new RdpException($"The server offered {count} audio formats, more than can be");

		var formats = new List<AudioFormat>();
		var raw = new List<byte[]>();
		// Eighteen bytes is one format's fixed part; a count that overstates the list simply stops
		// when the bytes run out.
		for (int i = 0; i < count && reader.Remaining >= 18; i++)
		{
			int start = reader.Position;
			ushort tag = reader.U16();
			ushort channels = reader.U16();
			uint sampleRate = reader.U32();
			reader.U32();           // average bytes per second
			reader.U16();           // block align
			ushort bits = reader.U16();
			int extra = reader.U16();
			// An extra-data length past the end is clamped, so a short final format is still read
			// instead of throwing.
			if (extra > reader.Remaining) extra = reader.Remaining;
			reader.Skip(extra);

			// The only formats this client plays are uncompressed 8- or 16-bit PCM, mono or
			// stereo, at a rate it can output.
			bool playable = tag == WaveFormatPcm
				&& channels is >= 1 and <= 2
				&& bits is 8 or 16
				&& sampleRate is >= 8000 and <= 192_000;
			if (playable)
			{
				formats.Add(new AudioFormat(channels, sampleRate, bits));
				// The raw bytes are echoed back unchanged, so the reply's format numbers line up
				// with the indices in the format list.
				raw.Add(body[start..reader.Position].ToArray());
			}
		}

		// Replaced wholesale: a later format list invalidates every format number the server used
		// before.
		_formats = formats.ToArray();
		return ClientFormats(raw);
	}

	/// <summary>The formats the client supports, in the original wire bytes.</summary>
	private static byte[] ClientFormats(List<byte[]> formats)
	{
		var w = new Wire.PduWriter(64);
		w.U32(SoundCapsAlive);
		w.U32(0);                   // volume
		w.U32(0);                   // pitch
		w.U16BE(0);                 // DGram port
		// The count is the PCM formats kept, not the server's count, so the server only ever
		// refers to indices we hold.
		w.U16(formats.Count);
		w.U8(0);
		w.U16(Version);
		w.U8(0);
		foreach (var format in formats)
			w.Bytes(format);
		return Message(SndFormats, w.Written);
	}

	/// <summary>A Wave header: remember what follows, and the first four PCM bytes it carries.</summary>
	private void OnWaveInfo(ReadOnlySpan<byte> body)
	{
		var reader = new Wire.PduReader(body, "an audio wave header");
		_waveTimeStamp = reader.U16();
		_waveFormatNo = reader.U16();
		_waveBlockNo = reader.U8();
		reader.Skip(3);
		var inline = reader.Rest;
		// At most four bytes are kept; a longer header body would otherwise pretend to be audio.
		if (inline.Length > 4) inline = inline[..4];
		_wavePrefix = inline.ToArray();
		_awaitingWaveData = true;
	}

	/// <summary>A Wave2 carries both the format number and the PCM, and must always be confirmed.</summary>
	private AudioBlock? OnWave2(ReadOnlySpan<byte> body, out byte[] reply)
	{
		var reader = new Wire.PduReader(body, "an audio wave");
		ushort timeStamp = reader.U16();
		ushort formatNo = reader.U16();
		byte blockNo = reader.U8();
		reader.Skip(3);
		reader.U32();               // a local timestamp

		// The confirm is built before validation, so even a block we drop is confirmed and the
		// server's flow keeps moving.
		reply = WaveConfirm(timeStamp, blockNo);
		// The format number indexes the kept list; an out-of-range one yields no audio rather than
		// an exception.
		if (formatNo >= _formats.Length || reader.Remaining > MaxBlockBytes(_formats[formatNo])) return null;
		return MakeBlock(reader.Rest.ToArray(), formatNo, blockNo, timeStamp);
	}

	/// <summary>A PCM block within the size limits.</summary>
	private AudioBlock? MakeBlock(byte[] pcm, ushort formatNo, byte blockNo, ushort timeStamp)
	{
		// An empty block is dropped as well, so the sink never receives a zero-length write.
		if (pcm.Length == 0 || formatNo >= _formats.Length || pcm.Length > MaxBlockBytes(_formats[formatNo]))
			return null;
		return new AudioBlock(_formats[formatNo], pcm, blockNo, timeStamp);
	}

	/// <summary>Two seconds of the format's audio, and never more than <see cref="MaxWave"/>.</summary>
	private static int MaxBlockBytes(AudioFormat format) =>
		Math.Min(MaxWave, 2 * (int)format.SamplesPerSec * format.Channels * (format.BitsPerSample / 8));

	private static byte[] WaveConfirm(ushort timeStamp, byte blockNo)
	{
		var w = new Wire.PduWriter(4);
		w.U16(timeStamp).U8(blockNo).U8(0);
		return Message(SndWaveConfirm, w.Written);
	}

	/// <summary>The server's training request, answered with the first four bytes it sent.</summary>
	private static byte[] Training(ReadOnlySpan<byte> serverBody)
	{
		var w = new Wire.PduWriter(4);
		// A body shorter than four bytes is echoed as it stands rather than padded.
		w.Bytes(serverBody.Length >= 4 ? serverBody[..4] : serverBody);
		return Message(SndTraining, w.Written);
	}

	private static byte[] Message(int type, ReadOnlySpan<byte> body)
	{
		var w = new Wire.PduWriter(body.Length + 4);
		// Header layout is type, a zero pad byte, then the body length as 16 bits.
		w.U8(type).U8(0).U16(body.Length).Bytes(body);
		return w.ToArray();
	}
}
