using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace LorreMex.Remote;

/// <summary>
/// 화면 공유의 대상 PC 쪽: 주 화면을 JPEG 로 캡처하고(가로 1600px 이하로 줄임),
/// 관리 PC가 보낸 마우스·키 입력을 user32 SendInput 으로 적용한다. Windows 에서만 동작한다.
/// </summary>
internal static class ScreenShare
{
    private const int MaxWidth = 1600;
    private const long JpegQuality = 60;

    public static (byte[] Jpeg, int Width, int Height) Capture()
    {
        int w = GetSystemMetrics(SM_CXSCREEN), h = GetSystemMetrics(SM_CYSCREEN);
        using var full = new Bitmap(w, h);
        using (var g = Graphics.FromImage(full))
            g.CopyFromScreen(0, 0, 0, 0, full.Size);
        using var frame = w > MaxWidth ? new Bitmap(full, MaxWidth, h * MaxWidth / w) : (Bitmap)full.Clone();
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
        using var ms = new MemoryStream();
        frame.Save(ms, jpeg, quality);
        return (ms.ToArray(), frame.Width, frame.Height);
    }

    /// <summary>
    /// input 메시지: kind = move / down / up / wheel / keydown / keyup,
    /// x, y = 화면 안의 비율(0~1), button = 0 왼쪽 1 오른쪽 2 가운데, delta = 휠, key = 가상 키 코드.
    /// </summary>
    public static void ApplyInput(JsonObject msg)
    {
        int button = Json.Int(msg, "button");
        switch (Json.Str(msg, "kind"))
        {
            case "move": SendMouse(msg, 0); break;
            case "down": SendMouse(msg, button switch { 1 => MOUSEEVENTF_RIGHTDOWN, 2 => MOUSEEVENTF_MIDDLEDOWN, _ => MOUSEEVENTF_LEFTDOWN }); break;
            case "up": SendMouse(msg, button switch { 1 => MOUSEEVENTF_RIGHTUP, 2 => MOUSEEVENTF_MIDDLEUP, _ => MOUSEEVENTF_LEFTUP }); break;
            case "wheel":
                Send(new INPUT { Type = INPUT_MOUSE, U = { Mouse = { MouseData = Json.Int(msg, "delta"), Flags = MOUSEEVENTF_WHEEL } } });
                break;
            case "keydown": SendKey(Json.Int(msg, "key"), 0); break;
            case "keyup": SendKey(Json.Int(msg, "key"), KEYEVENTF_KEYUP); break;
        }
    }

    private static void SendMouse(JsonObject msg, uint buttonFlags)
    {
        // 절대 좌표는 주 화면을 0~65535 로 나눈 값이다
        int dx = (int)Math.Round(Math.Clamp(Fraction(msg, "x"), 0, 1) * 65535);
        int dy = (int)Math.Round(Math.Clamp(Fraction(msg, "y"), 0, 1) * 65535);
        Send(new INPUT
        {
            Type = INPUT_MOUSE,
            U = { Mouse = { Dx = dx, Dy = dy, Flags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | buttonFlags } },
        });
    }

    private static double Fraction(JsonObject msg, string key)
    {
        try { return msg[key]?.GetValue<double>() ?? 0; }
        catch { return 0; }
    }

    private static void SendKey(int vk, uint flags)
    {
        if (vk <= 0 || vk > 0xFE) return;
        Send(new INPUT { Type = INPUT_KEYBOARD, U = { Key = { Vk = (ushort)vk, Flags = flags } } });
    }

    private static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());

    // ── user32 ──
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
        MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
        MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint Type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Key;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int Dx, Dy, MouseData; public uint Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
