namespace belmetro.client.Rdp.Channels;

/// <summary>An uncompressed PCM format: channels, samples a second, bits a sample.</summary>
public readonly record struct AudioFormat(ushort Channels, uint SamplesPerSec, ushort BitsPerSample);

/// <summary>A block of PCM to play, with the number and time stamp the sender gave it (the desktop
/// channel leaves them 0).</summary>
public sealed record AudioBlock(AudioFormat Format, byte[] Pcm, byte BlockNo, ushort TimeStamp);
