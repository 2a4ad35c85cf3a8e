/*
 * Shows one log in a docked panel. A header bar holds the title, the current path, an encoding
 * picker and, for local targets, an Explorer button; below it is a LogPanel capped at 50000 lines.
 * The target's CreateSource delegate builds the log source, which writes its lines into the panel
 * and reports file switches, and the path label follows those switches on the UI thread. Changing
 * the encoding or the log path writes a marker line into the panel and reloads the same source.
 * Dispose releases the source.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LorreMex
{
    /// <summary>
    /// 로그 파일 하나를 창(탭/개별/분할)으로 보여주는 뷰. 로그 소스를 만드는 주체만
    /// LogTarget마다 다르고 표시·인코딩·폴더 추적 동작은 같다.
    /// </summary>
    public sealed class LogTailView : DockPanel, IDisposable
    {
        public LogTarget Target { get; }
        /// <summary>
        /// CreateSource assigns this in the constructor, so it is set once construction finishes
        /// even though it starts as null!.
        /// </summary>
        private ILogSource _source = null!;
        private readonly TextBlock _path;
        private readonly LogPanel _panel;

        /// <summary>인코딩이 바뀌어 Target이 갱신됐을 때 — 서비스 설정에 반영하라는 알림.</summary>
        public event Action? TargetChanged;

        public LogTailView(LogTarget target)
        {
            Target = target;
            LastChildFill = true;

            var bar = new Border
            {
                Background = Brushes2.Make(target.IsLocal ? "#F1F8FB" : "#F3E5F5"),
                BorderBrush = Brushes2.Make("#B0BEC5"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 4),
            };
            DockPanel.SetDock(bar, Dock.Top);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                Text = target.Title, FontWeight = FontWeights.Bold, FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
                Foreground = Brushes2.Make(target.IsLocal ? "#155E75" : "#6A1B9A"),
            };
            Grid.SetColumn(title, 0);
            _path = new TextBlock
            {
                Text = target.PathText(), Foreground = System.Windows.Media.Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(_path, 1);
            var encLabel = new TextBlock
            {
                Text = "인코딩", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0),
            };
            Grid.SetColumn(encLabel, 2);
            var enc = new ComboBox { Width = 90, VerticalAlignment = VerticalAlignment.Center };
            enc.Items.Add(new ComboBoxItem { Content = "자동", Tag = "auto" });
            enc.Items.Add(new ComboBoxItem { Content = "UTF-8", Tag = "utf-8" });
            enc.Items.Add(new ComboBoxItem { Content = "CP949", Tag = "cp949" });
            // Maps the stored encoding to a combo index. Null and any unknown value fall back to
            // index 0, the auto item.
            enc.SelectedIndex = (target.Encoding ?? "auto") switch { "utf-8" => 1, "cp949" => 2, _ => 0 };
            Grid.SetColumn(enc, 3);
            g.Children.Add(title);
            g.Children.Add(_path);
            g.Children.Add(encLabel);
            g.Children.Add(enc);

            if (target.IsLocal)
            {
                var open = new Button { Content = "탐색기에서 열기", Margin = new Thickness(6, 0, 0, 0) };
                Grid.SetColumn(open, 4);
                open.Click += (_, _) => OpenInExplorer();
                g.Children.Add(open);
            }
            bar.Child = g;
            Children.Add(bar);

            _panel = new LogPanel { ShowTimestamp = false, MaxLines = 50000 };
            Children.Add(_panel);

            CreateSource();

            // This handler is attached only after the initial SelectedIndex and source are set, so
            // construction triggers no reload. Each user change stores the item's Tag on the
            // target, lets listeners persist it, marks the switch in the panel and reloads the
            // source with the new encoding.
            enc.SelectionChanged += (_, _) =>
            {
                if (enc.SelectedItem is not ComboBoxItem item) return;
                target.Encoding = (string)item.Tag;
                TargetChanged?.Invoke();
                _panel.Add("──────── 인코딩 변경: " + item.Content + " ────────", LogLevel.Notice);
                _source.Reload();
            };
        }

        private void CreateSource()
        {
            // The output callback passes each batch of lines and its level straight to the panel.
            _source = Target.CreateSource(Target, (lines, lv) => _panel.AddMany(lines, lv));
            // The label update is queued through the view's dispatcher, so it runs on the UI
            // thread whichever thread raises FileChanged.
            _source.FileChanged += f => Dispatcher.BeginInvoke(new Action(() =>
            {
                var entry = Target.LocalEntry;
                // For a folder-tracked local entry the label shows the folder and the chosen file
                // name. Otherwise it shows the full path, prefixed as a local file or a target-PC
                // file.
                _path.Text = entry != null && entry.LogIsFolder
                    ? "폴더: " + entry.LogPath + "  →  " + Path.GetFileName(f)
                    : (Target.IsLocal ? "파일: " : "대상 PC 파일: ") + f;
                _path.ToolTip = f;
            }));
            _source.Start();
        }

        /// <summary>로그 경로 설정이 바뀌어 Target.PathText()가 달라졌을 때 표시와 실제 추적을 맞춘다.</summary>
        public void PathChanged()
        {
            // Resets the label to the configured path and drops the tooltip until the reloaded
            // source reports its actual file again.
            _path.Text = Target.PathText();
            _path.ToolTip = null;
            _panel.Add("──────── 로그 경로 변경: " + Target.PathText() + " ────────", LogLevel.Notice);
            _source.Reload();
        }

        private void OpenInExplorer()
        {
            var entry = Target.LocalEntry;
            if (entry == null) return;
            // Tries the most specific location first: it selects the current file, else opens the
            // log folder, else opens the parent directory of the configured path. Exceptions from
            // starting Explorer are ignored.
            try
            {
                var f = _source.CurrentFile;
                if (!string.IsNullOrEmpty(f) && File.Exists(f))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + f + "\"") { UseShellExecute = true });
                else if (Directory.Exists(entry.LogPath))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + entry.LogPath + "\"") { UseShellExecute = true });
                else
                {
                    var dir = Path.GetDirectoryName(entry.LogPath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// The view disposes only its source; the panel and header are plain WPF elements.
        /// </summary>
        public void Dispose() => _source?.Dispose();
    }
}
