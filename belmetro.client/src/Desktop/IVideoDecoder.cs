using System;

namespace belmetro.client.Desktop;

/// <summary>Turns one unit of video into the picture it holds</summary>
public interface IVideoDecoder : IDisposable
{
    /// <summary>Where it runs and what it is, for the console's log</summary>
    string Name { get; }

    /// <param name="unit">A frame's bytes</param>
    /// <param name="bgra">A width * height * 4 buffer to paint into, top row first</param>
    bool Decode(byte[] unit, byte[] bgra, int width, int height);
}
