namespace belmetro.core.Desktop;

[Flags]
public enum DesktopFeatures: uint
{
    None = 0,

    Sound           = 0b0_0000_0001,
    Resize          = 0b0_0000_0010,
    Stats           = 0b0_0000_0100,
    Clipboard       = 0b0_0000_1000,  // v1: text-only, one-way
    CursorStream    = 0b0_0001_0000,
    Monitors        = 0b0_0010_0000,  // Monitor-select command
    /// <summary>
    /// RichClipboard extends Clipboard; peers may advertise both bits together.
    /// </summary>
    RichClipboard   = 0b0_0100_0000,  // v2: HTML/RTF + bidirectional sync
    FileDrop        = 0b0_1000_0000,  // File drag & drop to remote
    PhysicalKeys    = 0b1_0000_0000,  // Position-based key mapping
    RelativePointer = 0b10_0000_0000,  // Relative pointer motion (no feedback loop)
    /// <summary>
    /// New features must take the next unused bit, here 0b1000_0000_0000.
    /// </summary>
    LosslessRefine  = 0b100_0000_0000,  // Lossless quality refinement pass
}
