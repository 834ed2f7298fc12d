/*
 * Translates an Avalonia physical key into a PS/2 set 1 make code plus an extended flag, so a key
 * press seen by the client can be forwarded as a scan code. All the logic sits in one static
 * lookup: a caller passes the PhysicalKey from a key event and gets back a pair, with no shared
 * state and no required call order. A make of zero is the signal that the key has no mapping and
 * nothing should be sent.
 */
using Avalonia.Input;

namespace belmetro.avalonia.client.Controls;

/// <summary>
/// Скан-коды PS/2 set 1 (browser scan-code set 1, как принимает vision / QEMU /
/// libvirt qemu:send-key scancode).
///
/// Make — без флага break; extended-клавиши (E0-префикс) — Extended=true;
/// Pause/Break не даёт скан-кода (0 = не проталкивать).
/// </summary>
public static class Scancodes
{
    /// <summary>
    /// Returns the make code and whether it needs the E0 prefix, as a value tuple; the break code
    /// is not produced here. The method is pure and can be called from any thread or for any key
    /// value, including ones Avalonia adds later, which land in the default branch.
    /// </summary>
    public static (ushort Make, bool Extended) Of(PhysicalKey key)
    {
        // Each case is a distinct enum constant, so the order of the cases has no effect on the
        // result; listing a key twice is a compile error rather than a silent override. Every
        // mapped entry has a non-zero make, which keeps zero free as the not-mapped sentinel.
        switch (key)
        {
            // The main block follows the set 1 layout row by row, so codes climb by one from 0x01
            // through 0x53. For example, Q is 0x10 and W follows at 0x11.
            case PhysicalKey.Escape:         return (0x01, false);
            case PhysicalKey.Digit1:         return (0x02, false);
            case PhysicalKey.Digit2:         return (0x03, false);
            case PhysicalKey.Digit3:         return (0x04, false);
            case PhysicalKey.Digit4:         return (0x05, false);
            case PhysicalKey.Digit5:         return (0x06, false);
            case PhysicalKey.Digit6:         return (0x07, false);
            case PhysicalKey.Digit7:         return (0x08, false);
            case PhysicalKey.Digit8:         return (0x09, false);
            case PhysicalKey.Digit9:         return (0x0A, false);
            case PhysicalKey.Digit0:         return (0x0B, false);
            case PhysicalKey.Minus:          return (0x0C, false);
            case PhysicalKey.Equal:          return (0x0D, false);
            case PhysicalKey.Backspace:      return (0x0E, false);
            case PhysicalKey.Tab:            return (0x0F, false);
            case PhysicalKey.Q:              return (0x10, false);
            case PhysicalKey.W:              return (0x11, false);
            case PhysicalKey.E:              return (0x12, false);
            case PhysicalKey.R:              return (0x13, false);
            case PhysicalKey.T:              return (0x14, false);
            case PhysicalKey.Y:              return (0x15, false);
            case PhysicalKey.U:              return (0x16, false);
            case PhysicalKey.I:              return (0x17, false);
            case PhysicalKey.O:              return (0x18, false);
            case PhysicalKey.P:              return (0x19, false);
            case PhysicalKey.BracketLeft:    return (0x1A, false);
            case PhysicalKey.BracketRight:   return (0x1B, false);
            case PhysicalKey.Enter:          return (0x1C, false);
            // The left Control key has make 0x1D without the prefix; the right Control key further
            // down reuses 0x1D with Extended set. The flag alone tells them apart.
            case PhysicalKey.ControlLeft:    return (0x1D, false);
            case PhysicalKey.A:              return (0x1E, false);
            case PhysicalKey.S:              return (0x1F, false);
            case PhysicalKey.D:              return (0x20, false);
            case PhysicalKey.F:              return (0x21, false);
            case PhysicalKey.G:              return (0x22, false);
            case PhysicalKey.H:              return (0x23, false);
            case PhysicalKey.J:              return (0x24, false);
            case PhysicalKey.K:              return (0x25, false);
            case PhysicalKey.L:              return (0x26, false);
            case PhysicalKey.Semicolon:      return (0x27, false);
            case PhysicalKey.Quote:          return (0x28, false);
            case PhysicalKey.Backquote:      return (0x29, false);
            case PhysicalKey.ShiftLeft:      return (0x2A, false);
            case PhysicalKey.Backslash:      return (0x2B, false);
            case PhysicalKey.Z:              return (0x2C, false);
            case PhysicalKey.X:              return (0x2D, false);
            case PhysicalKey.C:              return (0x2E, false);
            case PhysicalKey.V:              return (0x2F, false);
            case PhysicalKey.B:              return (0x30, false);
            case PhysicalKey.N:              return (0x31, false);
            case PhysicalKey.M:              return (0x32, false);
            case PhysicalKey.Comma:          return (0x33, false);
            case PhysicalKey.Period:         return (0x34, false);
            case PhysicalKey.Slash:          return (0x35, false);
            case PhysicalKey.ShiftRight:     return (0x36, false);
            // NumPadMultiply and PrintScreen share make 0x37 and differ only in the extended flag.
            // A caller that dropped the E0 prefix would make the guest see the keypad asterisk
            // instead.
            case PhysicalKey.NumPadMultiply: return (0x37, false);
            case PhysicalKey.AltLeft:        return (0x38, false);
            case PhysicalKey.Space:          return (0x39, false);
            case PhysicalKey.CapsLock:       return (0x3A, false);
            case PhysicalKey.F1:             return (0x3B, false);
            case PhysicalKey.F2:             return (0x3C, false);
            case PhysicalKey.F3:             return (0x3D, false);
            case PhysicalKey.F4:             return (0x3E, false);
            case PhysicalKey.F5:             return (0x3F, false);
            case PhysicalKey.F6:             return (0x40, false);
            case PhysicalKey.F7:             return (0x41, false);
            case PhysicalKey.F8:             return (0x42, false);
            case PhysicalKey.F9:             return (0x43, false);
            case PhysicalKey.F10:            return (0x44, false);
            case PhysicalKey.NumLock:        return (0x45, false);
            case PhysicalKey.ScrollLock:     return (0x46, false);
            case PhysicalKey.NumPad7:        return (0x47, false);
            case PhysicalKey.NumPad8:        return (0x48, false);
            case PhysicalKey.NumPad9:        return (0x49, false);
            case PhysicalKey.NumPadSubtract: return (0x4A, false);
            case PhysicalKey.NumPad4:        return (0x4B, false);
            case PhysicalKey.NumPad5:        return (0x4C, false);
            case PhysicalKey.NumPad6:        return (0x4D, false);
            case PhysicalKey.NumPadAdd:      return (0x4E, false);
            case PhysicalKey.NumPad1:        return (0x4F, false);
            case PhysicalKey.NumPad2:        return (0x50, false);
            case PhysicalKey.NumPad3:        return (0x51, false);
            case PhysicalKey.NumPad0:        return (0x52, false);
            case PhysicalKey.NumPadDecimal:  return (0x53, false);
            // F11 and F12 do not continue after F10 at 0x44. They sit at 0x57 and 0x58, after the
            // keypad codes that end at 0x53.
            case PhysicalKey.F11:            return (0x57, false);
            case PhysicalKey.F12:            return (0x58, false);
            // IntlBackslash takes 0x56, the slot between the keypad and F11, even though it is
            // listed after F12.
            case PhysicalKey.IntlBackslash:  return (0x56, false);
            case PhysicalKey.NumPadEqual:    return (0x59, false);
            // F13 to F23 run consecutively from 0x64 to 0x6E, while F24 jumps to 0x76. Check each
            // value on its own rather than assuming a sequence when editing these rows.
            case PhysicalKey.F13:            return (0x64, false);
            case PhysicalKey.F14:            return (0x65, false);
            case PhysicalKey.F15:            return (0x66, false);
            case PhysicalKey.F16:            return (0x67, false);
            case PhysicalKey.F17:            return (0x68, false);
            case PhysicalKey.F18:            return (0x69, false);
            case PhysicalKey.F19:            return (0x6A, false);
            case PhysicalKey.F20:            return (0x6B, false);
            case PhysicalKey.F21:            return (0x6C, false);
            case PhysicalKey.F22:            return (0x6D, false);
            case PhysicalKey.F23:            return (0x6E, false);
            case PhysicalKey.F24:            return (0x76, false);
            // These national-layout keys use codes in the 0x70 to 0x7E range, also without the
            // extended flag. They are scattered rather than sequential: KanaMode 0x70, IntlRo
            // 0x73, Convert 0x79, NonConvert 0x7B, IntlYen 0x7D, NumPadComma 0x7E.
            case PhysicalKey.NumPadComma:    return (0x7E, false);
            case PhysicalKey.IntlRo:         return (0x73, false);
            case PhysicalKey.KanaMode:       return (0x70, false);
            case PhysicalKey.Convert:        return (0x79, false);
            case PhysicalKey.NonConvert:     return (0x7B, false);
            case PhysicalKey.IntlYen:        return (0x7D, false);
            // extended (E0-префикс)
            case PhysicalKey.NumPadEnter:    return (0x1C, true);
            // Every case from here to MetaRight returns Extended true. The make values reuse codes
            // from the main block, such as 0x1C for NumPadEnter, which is the same as Enter, so
            // the sender must emit the E0 prefix for these entries.
            case PhysicalKey.ControlRight:   return (0x1D, true);
            case PhysicalKey.NumPadDivide:   return (0x35, true);
            case PhysicalKey.PrintScreen:    return (0x37, true);
            case PhysicalKey.AltRight:       return (0x38, true);
            case PhysicalKey.Home:           return (0x47, true);
            // The arrow and navigation keys reuse the numeric-keypad makes. For example, ArrowUp
            // 0x48 equals NumPad8, and Home 0x47 equals NumPad7, so only the extended flag
            // separates them.
            case PhysicalKey.ArrowUp:        return (0x48, true);
            case PhysicalKey.PageUp:         return (0x49, true);
            case PhysicalKey.ArrowLeft:      return (0x4B, true);
            case PhysicalKey.ArrowRight:     return (0x4D, true);
            case PhysicalKey.End:            return (0x4F, true);
            case PhysicalKey.ArrowDown:      return (0x50, true);
            case PhysicalKey.PageDown:       return (0x51, true);
            case PhysicalKey.Insert:         return (0x52, true);
            case PhysicalKey.Delete:         return (0x53, true);
            case PhysicalKey.ContextMenu:    return (0x5D, true);
            // The two Meta keys and ContextMenu take the 0x5B to 0x5D range, which exists only in
            // extended form here.
            case PhysicalKey.MetaLeft:       return (0x5B, true);
            case PhysicalKey.MetaRight:      return (0x5C, true);
            // Any key without a case lands here, including every key the summary says gets no scan
            // code. The tuple (0, false) tells the caller to skip the key rather than send code
            // zero.
            default:
                return (0, false);
        }
    }
}
