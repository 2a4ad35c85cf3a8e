using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorreMex.Remote;

namespace LorreMex;

/// <summary>
/// 화면을 공유하는 동안 이 PC 화면 위쪽에 떠 있는 작은 창: 누가 보고(제어하고) 있는지와 [연결 끊기].
/// 보는 사람이 없으면 숨는다.
/// </summary>
public sealed class RemoteIndicatorWindow : Window
{
    private readonly TextBlock _text;

    /// <summary>[연결 끊기]를 눌렀을 때</summary>
    public event Action? DisconnectRequested;

    public RemoteIndicatorWindow()
    {
        Title = "원격 화면 공유 중" + AppInstance.TitleTag;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        FontFamily = new FontFamily("Malgun Gothic");
        FontSize = 13;
        Background = Brushes2.Make("#FFF3E0");
        BorderBrush = Brushes2.Make("#EF6C00");
        BorderThickness = new Thickness(2);

        _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), FontWeight = FontWeights.SemiBold };
        var disconnect = new Button { Content = "연결 끊기", Padding = new Thickness(10, 2, 10, 2) };
        disconnect.Click += (_, _) => DisconnectRequested?.Invoke();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 6, 8, 6) };
        panel.Children.Add(_text);
        panel.Children.Add(disconnect);
        Content = panel;
        // 작업 영역 위쪽 가운데에 둔다
        SizeChanged += (_, _) =>
        {
            Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            Top = SystemParameters.WorkArea.Top;
        };
    }

    public void Update(IReadOnlyList<ScreenViewer> viewers)
    {
        if (viewers.Count == 0)
        {
            Hide();
            return;
        }
        _text.Text = "원격 화면 공유 중: " + string.Join(", ", viewers.Select(v => v.Who + (v.Control ? " (제어)" : " (보기)")));
        Show();
    }
}
