/*
 * Owns the log windows and views for three display modes: one window per target, a single tab
 * window, or a two-pane split window, chosen on each Open from the current settings. Windows and
 * views are found by target key, compared case-insensitively, so opening a target that is already
 * shown brings it to the front instead of duplicating it. Closing a window disposes its views, and
 * the close handlers reset the manager's fields so the next Open recreates the window.
 * ChoicesChanged, LocalPathChanged and Close push outside changes in, and they look for affected
 * views in all three places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorreMex
{
    /// <summary>
    /// 로그 창(탭/분할)과 로그 뷰의 생명주기를 한 곳에서 관리한다. 메인 창은 목록 선택을
    /// LogTarget으로 바꿔 Open만 호출하면 된다.
    /// </summary>
    public sealed class LogWindowManager
    {
        /// <summary>
        /// Settings, the save action and the choice list are read through delegates on each use, so
        /// the manager sees the caller's current values.
        /// </summary>
        private readonly Func<AppSettings> _settings;
        private readonly Action _save;
        private readonly Func<List<LogTarget>> _choices;

        private Window? _tabWindow;
        private TabControl? _tabs;
        private Window? _splitWindow;
        private SplitPane? _left, _right;
        /// <summary>
        /// Individual windows keyed by target key, case-insensitive to match Same; each entry is
        /// removed when its window closes.
        /// </summary>
        private readonly Dictionary<string, Window> _individual =
            new(StringComparer.OrdinalIgnoreCase);

        public LogWindowManager(Func<AppSettings> settings, Action save,
            Func<List<LogTarget>> choices)
        {
            _settings = settings;
            _save = save;
            _choices = choices;
        }

        /// <summary>현재 설정의 표시 방식대로 대상을 연다.</summary>
        public void Open(LogTarget target)
        {
            switch (_settings().LogWindowMode)
            {
                case LogWindowMode.Tabs: OpenTab(target); break;
                case LogWindowMode.Split: OpenSplit(target); break;
                default: OpenIndividual(target); break;
            }
        }

        // ---------- 외부 이벤트 ----------

        public void ChoicesChanged()
        {
            // Both panes are created together, so a null left pane means the split window is not
            // open and there is nothing to refresh.
            if (_left == null) return;
            var list = _choices();
            _left.RefreshChoices(list);
            _right!.RefreshChoices(list);
        }

        public void LocalPathChanged(ServiceEntry entry)
        {
            var key = "local|" + entry.ServiceName;
            // A blank path closes every view of that service; otherwise each open view resets its
            // path and reloads. The split panes' choice lists are refreshed in both cases.
            if (string.IsNullOrWhiteSpace(entry.LogPath)) Close(key);
            else foreach (var v in OpenViews(key)) v.PathChanged();
            ChoicesChanged();
        }

        /// <summary>대상이 열린 창/탭/칸을 전부 닫는다(경로가 비었거나 서비스가 삭제됐을 때).</summary>
        public void Close(string key, bool prefix = false)
        {
            // With prefix set, every key that starts with the given text matches, so "local|"
            // closes all local targets. Keys are copied to a list first because each Close raises
            // Closed, which removes the key from _individual during the loop.
            foreach (var k in _individual.Keys.Where(k => prefix ? k.StartsWith(key, StringComparison.OrdinalIgnoreCase) : Same(k, key)).ToList())
                _individual[k].Close();
            if (_tabs != null)
            {
                // Tabs are copied to a list before removal. Matching views are disposed here
                // because removing a tab does not run the window's Closed handler.
                foreach (TabItem ti in _tabs.Items.Cast<TabItem>().ToList())
                {
                    if (ti.Content is LogTailView v && (prefix ? v.Target.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase) : Same(v.Target.Key, key)))
                    {
                        v.Dispose();
                        _tabs.Items.Remove(ti);
                    }
                }
                // An emptied tab window is closed, and its Closed handler clears _tabs and
                // _tabWindow.
                if (_tabs.Items.Count == 0) _tabWindow?.Close();
            }
            // Split panes are cleared back to their placeholder rather than closing the split
            // window.
            if (_left != null && _left.View != null && (prefix ? _left.View.Target.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase) : Same(_left.View.Target.Key, key))) _left.Clear();
            if (_right != null && _right.View != null && (prefix ? _right.View.Target.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase) : Same(_right.View.Target.Key, key))) _right.Clear();
        }

        private IEnumerable<LogTailView> OpenViews(string key)
        {
            // OpenIndividual wraps each view in a Border, so the view is reached through its
            // Child.
            if (_individual.TryGetValue(key, out var w) && w.Content is Border b && b.Child is LogTailView v0)
                yield return v0;
            if (_tabs != null)
                foreach (TabItem ti in _tabs.Items)
                    if (ti.Content is LogTailView v && Same(v.Target.Key, key)) yield return v;
            if (_left?.View != null && Same(_left.View.Target.Key, key)) yield return _left.View;
            if (_right?.View != null && Same(_right.View.Target.Key, key)) yield return _right.View;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public void CloseAll()
        {
            foreach (var w in _individual.Values.ToList()) w.Close();
            _tabWindow?.Close();
            _splitWindow?.Close();
        }

        // ---------- 생성 ----------

        private LogTailView NewView(LogTarget target)
        {
            var v = new LogTailView(target);
            // Only local targets are wired to save, since only their encoding lives in the shared
            // service settings.
            if (target.IsLocal) v.TargetChanged += _save;   // 인코딩 바뀌면 서비스 설정에 반영
            return v;
        }

        private static Window NewWindow(string title, object content, double w = 960, double h = 620)
        {
            var win = new Window
            {
                Title = title + AppInstance.TitleTag,
                Content = content, Width = w, Height = h,
                FontFamily = new FontFamily("Malgun Gothic"), FontSize = 13,
                Background = Brushes2.Make("#FAFAFA"), WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            AppIcon.Apply(win);
            return win;
        }

        private static void Activate(Window w)
        {
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Show();
            w.Activate();
        }

        private void OpenIndividual(LogTarget target)
        {
            if (_individual.TryGetValue(target.Key, out var existing)) { Activate(existing); return; }
            var view = NewView(target);
            var win = NewWindow("로그 - " + target.Title,
                new Border { Padding = new Thickness(6), Child = view });
            // Closing the window disposes the view and frees the key, so the next Open for this
            // target creates a fresh window.
            win.Closed += (_, _) => { view.Dispose(); _individual.Remove(target.Key); };
            _individual[target.Key] = win;
            // 같은 자리에 겹치지 않도록 조금씩 어긋나게 놓는다.
            int n = _individual.Count - 1;
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            // n counts the windows open before this one, which was added just above. n * 28 % 200
            // groups as (n * 28) % 200, so n = 3 shifts the centred position by 84 and n = 8 by
            // 224 % 200 = 24; the result is clamped at 0.
            win.Left = Math.Max(0, (SystemParameters.WorkArea.Width - win.Width) / 2 + n * 28 % 200);
            win.Top = Math.Max(0, (SystemParameters.WorkArea.Height - win.Height) / 2 + n * 28 % 200);
            Activate(win);
        }

        private void OpenTab(LogTarget target)
        {
            if (_tabWindow == null)
            {
                _tabs = new TabControl { Margin = new Thickness(6) };
                _tabWindow = NewWindow("로그 (탭)", _tabs);
                // On close every tab's view is disposed and both fields are reset, so the next
                // OpenTab builds a new window.
                _tabWindow.Closed += (_, _) =>
                {
                    foreach (TabItem ti in _tabs!.Items)
                        (ti.Content as LogTailView)?.Dispose();
                    _tabs = null; _tabWindow = null;
                };
            }
            foreach (TabItem existing in _tabs!.Items)
                if (existing.Content is LogTailView v && Same(v.Target.Key, target.Key))
                { _tabs.SelectedItem = existing; Activate(_tabWindow); return; }

            var view = NewView(target);
            // tab is declared first so the close lambda in its own header can refer to it when
            // removing the tab.
            TabItem tab = null!;
            tab = new TabItem
            {
                Header = TabHeader(target.Title, () => { view.Dispose(); _tabs.Items.Remove(tab); if (_tabs.Items.Count == 0) _tabWindow!.Close(); }),
                Content = view,
            };
            _tabs.Items.Add(tab);
            _tabs.SelectedItem = tab;
            Activate(_tabWindow);
        }

        /// <summary>
        /// Builds a horizontal header from the title, used as is when it is a UIElement and shown
        /// as text otherwise, followed by a small ✕ button that calls onClose.
        /// </summary>
        public static StackPanel TabHeader(object title, Action onClose)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            if (title is UIElement el) p.Children.Add(el);
            else p.Children.Add(new TextBlock { Text = title?.ToString() ?? "", VerticalAlignment = VerticalAlignment.Center });
            var x = new Button
            {
                Content = "✕", MinWidth = 0, MinHeight = 0, Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(8, 0, 0, 0), FontSize = 10, BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, ToolTip = "탭 닫기",
            };
            x.Click += (_, _) => onClose();
            p.Children.Add(x);
            return p;
        }

        private void OpenSplit(LogTarget target)
        {
            if (_splitWindow == null)
            {
                var grid = new Grid { Margin = new Thickness(6) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Each pane gets NewView as its factory, so split views are wired to save just
                // like tab and window views.
                _left = new SplitPane(NewView, "왼쪽");
                _right = new SplitPane(NewView, "오른쪽");
                var choices = _choices();
                _left.RefreshChoices(choices);
                _right.RefreshChoices(choices);
                var splitter = new GridSplitter
                {
                    Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes2.Make("#CFD8DC"), ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                };
                Grid.SetColumn(_left, 0);
                Grid.SetColumn(splitter, 1);
                Grid.SetColumn(_right, 2);
                grid.Children.Add(_left); grid.Children.Add(splitter); grid.Children.Add(_right);
                _splitWindow = NewWindow("로그 비교 (좌우)", grid, 1400, 700);
                // Disposing both panes releases their views. Nulling _left also serves as the flag
                // ChoicesChanged checks to know the split window is gone.
                _splitWindow.Closed += (_, _) =>
                { _left!.Dispose(); _right!.Dispose(); _left = _right = null; _splitWindow = null; };
            }
            // A target already shown in either pane is just brought to the front. Otherwise it
            // fills the left pane if that is empty, then the right one; with both full, it
            // replaces the right pane's view.
            if (_left!.Shows(target.Key) || _right!.Shows(target.Key)) { Activate(_splitWindow); return; }
            if (_left.IsEmpty) _left.Show(target);
            else if (_right!.IsEmpty) _right.Show(target);
            else _right.Show(target);   // 둘 다 차 있으면 오른쪽을 바꾼다
            Activate(_splitWindow);
        }

        /// <summary>분할 창의 한 칸: 서비스 선택 콤보 + 로그 뷰.</summary>
        private sealed class SplitPane : DockPanel, IDisposable
        {
            private readonly Func<LogTarget, LogTailView> _factory;
            private readonly ComboBox _combo;
            private readonly ContentControl _host;
            private readonly UIElement _placeholder;
            private LogTailView? _view;
            /// <summary>
            /// _updating is raised around every programmatic change to the combo, so
            /// SelectionChanged does not treat it as a user pick and recreate the view.
            /// </summary>
            private bool _updating;

            public bool IsEmpty => _view == null;
            public LogTailView? View => _view;

            public SplitPane(Func<LogTarget, LogTailView> factory, string side)
            {
                _factory = factory;
                var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                DockPanel.SetDock(bar, Dock.Top);
                var lb = new TextBlock { Text = side + " 서비스:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(lb, Dock.Left);
                _combo = new ComboBox { DisplayMemberPath = nameof(LogTarget.Title), MinWidth = 200 };
                bar.Children.Add(lb); bar.Children.Add(_combo);
                Children.Add(bar);
                _placeholder = new TextBlock
                {
                    Text = "위에서 서비스를 선택하거나, 초기화면에서 Log 버튼을 누르세요.",
                    Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
                _host = new ContentControl { Content = _placeholder };
                Children.Add(_host);
                _combo.SelectionChanged += (_, _) =>
                {
                    if (_updating) return;
                    if (_combo.SelectedItem is LogTarget t) Show(t);
                };
            }

            public bool Shows(string key) => _view != null && string.Equals(_view.Target.Key, key, StringComparison.OrdinalIgnoreCase);

            public void Clear()
            {
                _view?.Dispose();
                _view = null;
                _host.Content = _placeholder;
                // Clearing the selection under _updating keeps the handler from reopening a
                // target.
                _updating = true; _combo.SelectedItem = null; _updating = false;
            }

            public void Show(LogTarget target)
            {
                // The old view is disposed before the new one is built, so a pane tails at most
                // one source at a time.
                _view?.Dispose();
                _view = _factory(target);
                _host.Content = _view;
                SelectInCombo(target.Key);
            }

            public void RefreshChoices(List<LogTarget> list)
            {
                _updating = true;
                // Replacing ItemsSource can clear or change the selection, so the current view's
                // target is selected again by key afterwards. Matching by key rather than by
                // object lets a rebuilt list still find it.
                _combo.ItemsSource = list;
                _updating = false;
                if (_view != null) SelectInCombo(_view.Target.Key);
            }

            private void SelectInCombo(string key)
            {
                _updating = true;
                // If no item matches, for example when the target has left the list, the combo is
                // left empty while the view keeps running.
                _combo.SelectedItem = (_combo.ItemsSource as IEnumerable<LogTarget>)?
                    .FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                _updating = false;
            }

            public void Dispose() => _view?.Dispose();
        }
    }
}
