/*
 * Byte codes that tell what kind of data PDU follows. Because the enum's type is byte, a code read
 * from the wire can be cast to it directly, and a code with no named member still casts without
 * error.
 */
namespace belmetro.client.Rdp.Session;

/// <summary>The data PDUs MS-RDPBCGR's 2.2.8.3.1 names</summary>
internal enum DataPduType : byte
{
    Update = 2,
    Control = 20,
    Pointer = 27,
    Input = 28,
    Synchronize = 31,
    RefreshRect = 33,
    PlaySound = 34,
    SuppressOutput = 35,
    ShutdownRequest = 36,
    ShutdownDenied = 37,
    SaveSessionInfo = 38,
    FontList = 39,
    FontMap = 40,
    SetKeyboardIndicators = 41,
    BitmapCachePersistentList = 43,
    BitmapCacheErrorPdu = 44,
    SetKeyboardImeStatus = 45,
    OffscreenCacheError = 46,
    SetErrorInfo = 47,
    DrawNineGridError = 48,
    DrawGdiPlusError = 49,
    ArcStatus = 50,
    StatusInfo = 54,
    MonitorLayout = 55,
}
