/*
 * Types a string into the focused window by building one batch of Win32 keyboard INPUT structures
 * and passing it to SendInput in a single call. Each character becomes a Unicode key-down and
 * key-up pair, and an Enter press follows. The private structs follow the native INPUT layout, so
 * Marshal.SizeOf gives the element size SendInput expects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxdeRex.Desktop.Services;

/// <summary>Inyección de teclado con SendInput de user32 (solo Windows).</summary>
public sealed class KeyboardInjector : IKeyboardInjector
{
    /// <summary>
    /// These are the Win32 values INPUT_KEYBOARD, KEYEVENTF_KEYUP, KEYEVENTF_UNICODE and VK_RETURN.
    /// </summary>
    private const uint InputKeyboard = 1;
    private const uint KeyEventUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkReturn = 0x0D;

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Teclea el texto (eventos Unicode) y luego Enter.</summary>
    public void SendToActiveWindow(string text)
    {
        var inputs = new List<Input>();
        foreach (var ch in text)
        {
            // With the Unicode flag the virtual key stays 0 and the UTF-16 unit goes in the scan
            // field. For "AB" this adds four events, then two more for Enter.
            inputs.Add(Key(0, ch, KeyEventUnicode));
            inputs.Add(Key(0, ch, KeyEventUnicode | KeyEventUp));
        }
        inputs.Add(Key(VkReturn, 0, 0));
        inputs.Add(Key(VkReturn, 0, KeyEventUp));
        SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
    }

    /// <summary>
    /// A char argument converts implicitly to the ushort scan code; Time and ExtraInfo are left at
    /// zero.
    /// </summary>
    private static Input Key(ushort vk, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } } };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    // La unión de INPUT mide lo que MOUSEINPUT, su miembro mayor.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeybdInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }
}
