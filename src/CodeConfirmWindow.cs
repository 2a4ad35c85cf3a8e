/*
 * Shows a modal dialog with a random six-digit code and enables the action button only while the
 * typed text equals that code exactly. Input filtering, paste blocking and TextChanged all feed
 * UpdateState, which keeps the button and the hint line in step with the box. Ask attaches a
 * visible owner and returns true only when Submit has set DialogResult after a match.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorreMex
{
    /// 실수 방지용 6자리 코드 확인 창 (위험 작업 전용).
    /// 실제 코드를 화면에 보여 주고 본인이 입력하도록 한다.
    /// 붙여 넣기는 차단되며 숫자만 직접 입력할 수 있다.
    public sealed class CodeConfirmWindow : Window
    {
        private readonly string _code;
        private readonly TextBox _input;
        private readonly Button _ok;
        private readonly TextBlock _hint;

        public CodeConfirmWindow(string title, string message, string actionText)
        {
            // The upper bound of GetInt32 is exclusive, so the value runs from 0 to 999999. D6
            // pads it with leading zeros, so 42 becomes "000042" and the code is always six
            // characters.
            _code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

            Title = title;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Topmost = true;
            FontFamily = new FontFamily("Malgun Gothic");
            FontSize = 13;
            Background = Brushes2.Make("#FAFAFA");
            AppIcon.Apply(this);

            var root = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };

            root.Children.Add(new TextBlock
            {
                Text = "⚠ " + message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes2.Make("#B71C1C"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14)
            });

            root.Children.Add(new TextBlock
            {
                Text = "계속하려면 아래 숫자 6자리를 그대로 입력하세요.",
                Foreground = Brushes2.Make("#455A64"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // 생성된 숫자 표시
            var codeBox = new Border
            {
                Background = Brushes2.Make("#FFF8E1"),
                BorderBrush = Brushes2.Make("#FFB300"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(0, 8, 0, 8),
                Margin = new Thickness(0, 0, 0, 12),
                Child = new TextBlock
                {
                    // 보기 좋게 문자 사이에 간격을 둠: 3 8 4 ...
                    Text = string.Join("  ", _code.ToCharArray()),
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 30,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes2.Make("#E65100"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsHitTestVisible = false
                }
            };
            root.Children.Add(codeBox);

            _input = new TextBox
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 24,
                MaxLength = 6,
                Height = 42,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "위의 숫자 6자리를 입력"
            };
            // With the input method off, text reaches the box as direct keystrokes that the digit
            // filter below can check.
            InputMethod.SetIsInputMethodEnabled(_input, false);
            _input.PreviewTextInput += (s, e) =>
            {
                // 숫자만 받도록 한 글자라도 숫자가 아니면 차단
                foreach (char c in e.Text)
                {
                    // One non-digit rejects the whole incoming text chunk, not just that
                    // character.
                    if (c < '0' || c > '9') { e.Handled = true; return; }
                }
            };
            // Paste is cancelled outright, so the code has to be typed. With MaxLength 6, the box
            // holds at most six characters.
            DataObject.AddPastingHandler(_input, (s, e) => { e.CancelCommand(); });
            _input.TextChanged += (s, e) => UpdateState();
            root.Children.Add(_input);

            _hint = new TextBlock
            {
                Text = " ",
                Foreground = Brushes2.Make("#C62828"),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(_hint);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The button starts disabled, and UpdateState enables it only on an exact match, so
            // Click reaches Submit only with the right code.
            _ok = new Button { Content = actionText, MinWidth = 110, IsEnabled = false };
            _ok.SetResourceReference(StyleProperty, "DangerButton");
            _ok.Click += (s, e) => Submit();
            // IsCancel makes Escape close the dialog with a false result, which Ask reports as
            // false.
            var cancel = new Button { Content = "취소", MinWidth = 80, IsCancel = true };
            buttons.Children.Add(_ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            Content = root;

            Loaded += (s, e) => _input.Focus();
            PreviewKeyDown += (s, e) =>
            {
                // Enter is caught at window level and marked handled, so it always goes through
                // Submit. Submit shows a hint instead of closing when the code is wrong or empty.
                if (e.Key == Key.Enter) { e.Handled = true; Submit(); }
            };
        }

        private void UpdateState()
        {
            string entered = _input.Text;
            // The comparison is exact string equality, so a code such as "038412" needs all six
            // digits, including the leading zero.
            _ok.IsEnabled = entered == _code;
            // The mismatch hint waits until six digits are typed, so partial input shows no error.
            if (entered.Length == 6 && entered != _code)
                _hint.Text = "숫자가 다릅니다. 다시 입력하세요.";
            else
                _hint.Text = " ";
        }

        private void Submit()
        {
            if (_input.Text == _code)
            {
                // Setting DialogResult on a window shown by ShowDialog closes it and makes
                // ShowDialog return true.
                DialogResult = true;
            }
            else
            {
                _hint.Text = _input.Text.Length == 0
                    ? "숫자를 입력하세요."
                    : "숫자가 다릅니다. 다시 입력하세요.";
                // Selecting all lets the next keystrokes replace the wrong entry directly.
                _input.SelectAll();
                _input.Focus();
            }
        }

        public static bool Ask(Window owner, string title, string message, string actionText)
        {
            var w = new CodeConfirmWindow(title, message, actionText);
            // A hidden or null owner cannot anchor the dialog, so the dialog is centred on the
            // screen instead.
            if (owner != null && owner.IsVisible)
                w.Owner = owner;
            else
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // ShowDialog returns a nullable bool, and anything other than true counts as not
            // confirmed.
            return w.ShowDialog() == true;
        }
    }
}
