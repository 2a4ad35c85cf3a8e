using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;

namespace LorreMex;

/// <summary>
/// 전역 단축키(user32 RegisterHotKey). 눌리면 창의 메시지(WM_HOTKEY)로 Pressed 를 알린다.
/// 새 단축키 등록이 실패하면 지금 쓰는 단축키를 그대로 둔다.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private const int FirstId = 0x4C4D;   // 새 등록은 다른 id 로 해 보고, 성공하면 이전 id 를 지운다

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly IntPtr _hwnd;
    private readonly HwndSource? _source;
    private int _id;   // 0 = 등록 없음

    public event Action? Pressed;

    /// <summary>지금 등록된 단축키.</summary>
    public (ModifierKeys, Key)? Active { get; private set; }

    public HotkeyManager(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    public bool Register(ModifierKeys modifiers, Key key)
    {
        if (key == Key.None) return false;
        if (Active == (modifiers, key)) return true;
        int id = _id == FirstId ? FirstId + 1 : FirstId;
        // ModifierKeys 의 비트(Alt 1, Control 2, Shift 4, Windows 8)는 RegisterHotKey 의 MOD_ 값과 같다
        if (!RegisterHotKey(_hwnd, id, (uint)modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
            return false;
        Unregister();
        _id = id;
        Active = (modifiers, key);
        return true;
    }

    public void Unregister()
    {
        if (_id != 0) UnregisterHotKey(_hwnd, _id);
        _id = 0;
        Active = null;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _id != 0 && wParam.ToInt32() == _id)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return IntPtr.Zero;
    }

    /// <summary>"Ctrl+Alt+L". 키가 없으면 보조 키만, 각각 뒤에 "+" 를 붙인다 ("Ctrl+").</summary>
    public static string Format(ModifierKeys modifiers, Key key)
    {
        var sb = new StringBuilder();
        if (modifiers.HasFlag(ModifierKeys.Control)) sb.Append("Ctrl+");
        if (modifiers.HasFlag(ModifierKeys.Alt)) sb.Append("Alt+");
        if (modifiers.HasFlag(ModifierKeys.Shift)) sb.Append("Shift+");
        if (modifiers.HasFlag(ModifierKeys.Windows)) sb.Append("Win+");
        if (key != Key.None)
            sb.Append(key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() : key.ToString());
        return sb.ToString();
    }

    public void Dispose()
    {
        Unregister();
        _source?.RemoveHook(WndProc);
    }
}
