using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorreMex.Remote;

namespace LorreMex;

/// <summary>
/// 원격관리: 대상 PC의 화면을 보여 준다. 창이 열리면 화면 받기를 시작하고 닫히면 멈춘다.
/// 대상 PC가 제어를 허용했으면 마우스와 키를 보낸다. 거부나 끝난 사유는 위쪽 줄에 보여 준다.
/// </summary>
public sealed class RemoteViewerWindow : Window
{
    private readonly RemoteClient _client;
    private readonly Image _image;
    private readonly TextBlock _status;

    /// <param name="id">대상 그룹의 Id (메인 창이 열린 뷰어를 찾는 열쇠)</param>
    public RemoteViewerWindow(string id, RemoteClient client, string title)
    {
        _client = client;
        Title = "원격관리 - " + title + AppInstance.TitleTag;
        Width = 1280;
        Height = 800;
        FontFamily = new FontFamily("Malgun Gothic");
        FontSize = 13;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcon.Apply(this);

        _status = new TextBlock
        {
            Text = "화면 공유 요청 중… (대상 PC에서 승인이 필요할 수 있습니다)",
            Padding = new Thickness(8, 4, 8, 4),
            Background = Brushes2.Make("#F3E5F5"),
            Foreground = Brushes2.Make("#4A148C"),
        };
        DockPanel.SetDock(_status, Dock.Top);
        _image = new Image { Stretch = Stretch.Uniform, Focusable = true };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        var root = new DockPanel();
        root.Children.Add(_status);
        root.Children.Add(_image);
        Content = root;

        _client.FrameReceived += OnFrame;
        _client.ScreenEnded += OnEnded;
        _image.MouseMove += (_, e) => SendMouse("move", e);
        _image.MouseDown += (_, e) => { _image.Focus(); _image.CaptureMouse(); SendMouse("down", e, e.ChangedButton); };
        _image.MouseUp += (_, e) => { SendMouse("up", e, e.ChangedButton); _image.ReleaseMouseCapture(); };
        _image.MouseWheel += (_, e) => { if (_client.AllowControl) _client.SendInput("wheel", delta: e.Delta); };
        PreviewKeyDown += (_, e) => SendKey("keydown", e);
        PreviewKeyUp += (_, e) => SendKey("keyup", e);
        Loaded += async (_, _) => await StartAsync();
        Closed += (_, _) =>
        {
            _client.FrameReceived -= OnFrame;
            _client.ScreenEnded -= OnEnded;
            _client.StopScreen();
        };
    }

    private async Task StartAsync()
    {
        try
        {
            await _client.StartScreenAsync();
            _status.Text = _client.AllowControl
                ? "보기 + 제어: 화면을 누르면 키보드와 마우스가 대상 PC로 갑니다."
                : "보기 전용 (대상 PC가 제어를 허용하지 않았습니다)";
        }
        catch (Exception ex)
        {
            _status.Text = "화면을 볼 수 없습니다: " + RemoteClient.Friendly(ex);
        }
    }

    // 연결 스레드에서 불린다: 디코딩한 뒤 얼려서 UI 스레드로 넘긴다
    private void OnFrame(byte[] jpeg)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(jpeg);
            bmp.EndInit();
            bmp.Freeze();
            Dispatcher.BeginInvoke(new Action(() => _image.Source = bmp));
        }
        catch { }
    }

    private void OnEnded(string reason)
        => Dispatcher.BeginInvoke(new Action(() => _status.Text = "화면 공유가 끝났습니다: " + reason));

    private void SendMouse(string kind, MouseEventArgs e, MouseButton button = MouseButton.Left)
    {
        if (!_client.AllowControl || _image.Source == null || _image.ActualWidth <= 0 || _image.ActualHeight <= 0) return;
        // Stretch=Uniform 인 Image 는 그려진 그림 크기와 같으므로 요소 안의 비율이 화면 안의 비율이다
        var p = e.GetPosition(_image);
        _client.SendInput(kind, p.X / _image.ActualWidth, p.Y / _image.ActualHeight,
            button switch { MouseButton.Right => 1, MouseButton.Middle => 2, _ => 0 });
    }

    private void SendKey(string kind, KeyEventArgs e)
    {
        if (!_client.AllowControl) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        _client.SendInput(kind, key: KeyInterop.VirtualKeyFromKey(key));
        e.Handled = true;
    }
}
