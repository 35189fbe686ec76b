using System.Runtime.InteropServices;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Replays operator input with Win32 SendInput. Nx/Ny are fractions of the streamed monitor, mapped
/// onto the virtual desktop through the capture bounds.
/// </summary>
public sealed class InputInjector
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, MouseAbsolute = 0x8000, MouseVirtualDesk = 0x4000, MouseWheel = 0x0800;
    private const uint KeyUp = 0x0002;
    private static readonly uint[] Down = [0x0002, 0x0008, 0x0020], Up = [0x0004, 0x0010, 0x0040];

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Explicit)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public MouseInput Mouse;
        [FieldOffset(8)] public KeyboardInput Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    private int _left, _top, _width = 1, _height = 1;

    public void SetCaptureBounds(int left, int top, int width, int height) =>
        (_left, _top, _width, _height) = (left, top, Math.Max(1, width), Math.Max(1, height));

    public void Apply(InputMessage message)
    {
        Input input = message.Kind switch
        {
            InputKind.KeyDown or InputKind.KeyUp => new Input
            {
                Type = InputKeyboard,
                Keyboard = new KeyboardInput { Vk = (ushort)message.VkCode, Flags = message.Kind == InputKind.KeyUp ? KeyUp : 0 }
            },
            _ => new Input { Type = InputMouse, Mouse = Mouse(message) }
        };
        SendInput(1, [input], Marshal.SizeOf<Input>());
    }

    private MouseInput Mouse(InputMessage message)
    {
        // SM_XVIRTUALSCREEN 76, SM_YVIRTUALSCREEN 77, SM_CXVIRTUALSCREEN 78, SM_CYVIRTUALSCREEN 79.
        int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77);
        int vw = Math.Max(1, GetSystemMetrics(78)), vh = Math.Max(1, GetSystemMetrics(79));
        double x = _left + Math.Clamp(message.Nx, 0, 1) * (_width - 1);
        double y = _top + Math.Clamp(message.Ny, 0, 1) * (_height - 1);
        int button = Math.Clamp(message.Button, 0, 2);
        return new MouseInput
        {
            Dx = (int)Math.Round((x - vx) * 65535 / Math.Max(1, vw - 1)),
            Dy = (int)Math.Round((y - vy) * 65535 / Math.Max(1, vh - 1)),
            Data = message.Kind == InputKind.MouseWheel ? (uint)message.WheelDelta : 0,
            Flags = MouseMove | MouseAbsolute | MouseVirtualDesk | message.Kind switch
            {
                InputKind.MouseDown => Down[button],
                InputKind.MouseUp => Up[button],
                InputKind.MouseWheel => MouseWheel,
                _ => 0u
            }
        };
    }
}
