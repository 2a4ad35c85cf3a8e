using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ListBox = System.Windows.Controls.ListBox;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace LorreMex;

/// <summary>
/// 로그 화면이다. 한 줄마다 체크박스, 번호, 내용이 있는 목록을 그린다.
/// 화면은 LogPanel.xaml 을 XamlLoader 로 불러 만든다.
///
/// Ctrl+C 를 누르면 선택된 줄을 복사하고, 선택된 줄이 없으면 체크된 줄을 복사한다.
/// Space 를 누르면 선택된 줄의 체크를 켜거나 끈다.
/// '화면 지우기'는 보충 줄을 붙여 화면만 비운다.
/// '로그 지우기'는 모든 줄을 지우고 번호를 1부터 다시 시작한다.
/// </summary>
public partial class LogPanel : ContentControl
{
    /// <summary>
    /// Must match the row height in LogPanel.xaml, because the filler shrinks by this amount for
    /// each real line added after a screen clear.
    /// </summary>
    private const double LineHeight = 22.0;  // 한 줄 높이

    private readonly ListBox _list;
    private readonly LogCollection _lines = new();
    private readonly TextBlock _info;
    private readonly DispatcherTimer _infoTimer;

    private ScrollViewer? _scroll;
    private LogLine? _filler;
    /// <summary>
    /// Kept so AdjustFiller can recompute the filler after a resize: filler = viewport - lines *
    /// 22. With a 220 px view and 3 new lines it is 154 px.
    /// </summary>
    private int _fillerNewLines;   // '화면 지우기' 뒤에 추가된 실제 줄 수
    private bool _scrollPending;
    private int _nextNo = 1;

    /// <summary>표시되는 줄 수(보충 줄 제외)</summary>
    public int Count => _lines.Count - (_filler != null ? 1 : 0);

    /// <summary>true 이면 시간을 함께 표시하고 복사한다.</summary>
    public bool ShowTimestamp { get; set; } = true;

    /// <summary>최대 표시 줄 수. 넘으면 오래된 줄부터 지운다.</summary>
    public int MaxLines { get; set; } = 20000;

    public LogPanel()
    {
        var root = XamlLoader.LoadElement("LogPanel.xaml");
        Content = root;

        _list = XamlLoader.Find<ListBox>(root, "lstLog");
        _info = XamlLoader.Find<TextBlock>(root, "txtInfo");
        _list.ItemsSource = _lines;

        XamlLoader.Find<Button>(root, "btnSelectAll").Click += (_, _) => SetAllChecked(true);
        XamlLoader.Find<Button>(root, "btnSelectNone").Click += (_, _) => SetAllChecked(false);
        XamlLoader.Find<Button>(root, "btnClearScreen").Click += (_, _) => ClearScreen();
        XamlLoader.Find<Button>(root, "btnCopy").Click += (_, _) => CopyChecked();
        XamlLoader.Find<Button>(root, "btnClearLog").Click += (_, _) => ClearLog();

        _list.Loaded += (_, _) => _scroll ??= FindChild<ScrollViewer>(_list);
        _list.SizeChanged += (_, _) => AdjustFiller();
        _list.PreviewKeyDown += OnListKeyDown;

        // 보충 줄이 선택되면 해제한다
        _list.SelectionChanged += (_, e) =>
        {
            if (_filler != null && e.AddedItems.Contains(_filler))
                _list.SelectedItems.Remove(_filler);
        };

        _infoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _infoTimer.Tick += (_, _) => { _info.Text = ""; _infoTimer.Stop(); };
    }

    // ------------------------------------------------------------ 줄 추가

    public void Add(string text, LogLevel level = LogLevel.Info) => AddMany(new[] { text }, level);

    /// <summary>
    /// 여러 줄을 한 번에 추가한다. UI 스레드가 아니면 UI 스레드로 넘긴다.
    /// 최대 줄 수를 여유분 이상 넘으면 오래된 줄을 한꺼번에 지운다.
    /// </summary>
    public void AddMany(IEnumerable<string> texts, LogLevel level = LogLevel.Info)
    {
        // Materialized once, so a lazy sequence is not enumerated twice when the call is
        // marshalled to the UI thread.
        var data = texts as IList<string> ?? texts.ToList();
        if (data.Count == 0) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => AddMany(data, level)));
            return;
        }

        // Sampled before inserting, because new rows grow ScrollableHeight and would make a
        // bottom-positioned view look scrolled up.
        bool wasBottom = IsAtBottom();
        DateTime now = DateTime.Now;
        foreach (string text in data)
        {
            var line = new LogLine { No = _nextNo++, Time = now, Text = text ?? "", Level = level, ShowTime = ShowTimestamp };
            if (_filler != null)
            {
                // Real lines go before the filler so the filler stays last. Each one takes
                // LineHeight off the blank space.
                _lines.Insert(_lines.Count - 1, line);
                _fillerNewLines++;
                _filler.FillerHeight -= LineHeight;
                if (_filler.FillerHeight <= 0)
                {
                    _lines.Remove(_filler);   // 화면을 꽉 채웠으면 보충줄을 없앤다
                    _filler = null;
                }
            }
            else
            {
                _lines.Add(line);
            }
        }

        // Trimming waits for a slack of at least 500 lines (10% of MaxLines) so the Reset refresh
        // runs rarely. With 20000 it trims at 22001 back to 20000.
        int batch = Math.Max(500, MaxLines / 10);  // 한 번에 지울 여유분
        if (Count > MaxLines + batch)
        {
            int remove = Count - MaxLines;
            // The filler is last, so capping at Count-1 leaves it in place.
            if (_filler != null) remove = Math.Min(remove, _lines.Count - 1);   // 보충줄은 지우지 않는다
            _lines.RemoveFirst(remove);
            // Rows removed from the top shift the offset, so the view is pinned to the bottom.
            wasBottom = true;
        }

        if (wasBottom) ScrollToEndDeferred();
    }

    /// <summary>
    /// 보이는 높이만큼 보충 줄을 붙여 화면만 비운다. 이전 줄은 위로 스크롤하면 볼 수 있다.
    /// </summary>
    public void ClearScreen()
    {
        if (_filler != null)
        {
            _lines.Remove(_filler);
            _filler = null;
        }

        // Clearing an empty list would only add blank space.
        if (_lines.Count == 0) return;

        double height = ViewportHeight();
        // Before layout the height is 0, and a zero-height filler would be removed at once.
        if (height <= 0) return;

        _filler = new LogLine { IsFiller = true, FillerHeight = height };
        _fillerNewLines = 0;
        _lines.Add(_filler);
        ScrollToEndDeferred();
        ShowInfo("화면을 비웠습니다. 위로 스크롤하면 이전 로그를 볼 수 있습니다.");
    }

    /// <summary>모든 줄을 지우고 번호를 1부터 다시 시작한다.</summary>
    public void ClearLog()
    {
        _lines.Clear();
        _filler = null;
        _fillerNewLines = 0;
        _nextNo = 1;
        ShowInfo("화면의 로그를 지웠습니다. 번호는 1번부터 시작합니다.");
    }

    public void SetAllChecked(bool value)
    {
        foreach (LogLine l in _lines)
            if (!l.IsFiller) l.IsChecked = value;
    }

    /// <summary>체크된 줄을 클립보드에 복사한다.</summary>
    public void CopyChecked()
    {
        var lines = _lines.Where(l => !l.IsFiller && l.IsChecked).ToList();
        if (lines.Count == 0)
        {
            ShowInfo("복사할 줄을 체크하세요.");
            return;
        }
        CopyLines(lines);
    }

    /// <summary>주어진 줄들을 클립보드에 복사한다. 클립보드가 잠겨 있으면 몇 번 다시 시도한다.</summary>
    private void CopyLines(IList<LogLine> lines)
    {
        var sb = new StringBuilder();
        foreach (LogLine l in lines)
        {
            sb.AppendLine(l.CopyText);
        }

        // The clipboard can be held open by another process. Five tries 60 ms apart block the UI
        // thread for at most about 300 ms.
        const int tries = 5;
        for (int i = 1; i <= tries; i++)
        {
            try
            {
                Clipboard.SetText(sb.ToString());
                ShowInfo($"{lines.Count}줄을 복사했습니다.");
                return;
            }
            catch
            {
                Thread.Sleep(60);
            }
        }
        ShowInfo("클립보드를 사용할 수 없습니다. 잠시 후 다시 시도하세요.");
    }

    // ------------------------------------------------------------ 키 처리

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // 선택된 줄이 있으면 그것만 복사하고, 없으면 체크된 줄을 복사한다
            var picked = new HashSet<LogLine>(_list.SelectedItems.Cast<LogLine>());
            // Iterates _lines rather than SelectedItems, so the copy keeps list order and not the
            // order of selection.
            var sel = _lines.Where(l => !l.IsFiller && picked.Contains(l)).ToList();
            if (sel.Count > 0) CopyLines(sel); else CopyChecked();
            e.Handled = true;
            return;
        }

        // Space: 선택된 줄의 체크를 바꾼다. 모두 체크되어 있으면 해제한다
        if (e.Key == Key.Space)
        {
            var sel = _list.SelectedItems.Cast<LogLine>().Where(l => !l.IsFiller).ToList();
            if (sel.Count > 0)
            {
                // When the selection is mixed every line becomes checked; only when all are
                // already checked are they unchecked.
                bool value = !sel.All(l => l.IsChecked);
                foreach (LogLine l in sel) l.IsChecked = value;
                e.Handled = true;
            }
        }
    }

    // ------------------------------------------------------------ 화면 지우기/하단 유지

    /// <summary>현재 보이는 목록 높이</summary>
    private double ViewportHeight()
    {
        _scroll ??= FindChild<ScrollViewer>(_list);
        // Falls back to the control height minus a small border margin when the ScrollViewer is
        // not found or has not been measured yet.
        return _scroll?.ViewportHeight > 0 ? _scroll.ViewportHeight : Math.Max(0, _list.ActualHeight - 4);
    }

    private void AdjustFiller()
    {
        if (_filler == null) return;
        // Recomputed from the viewport instead of adjusted by a delta, so repeated resizes do not
        // accumulate error.
        _filler.FillerHeight = ViewportHeight() - _fillerNewLines * LineHeight;
        if (_filler.FillerHeight <= 0)
        {
            _lines.Remove(_filler);
            _filler = null;
        }
        ScrollToEndDeferred();
    }

    // ------------------------------------------------------------ 스크롤

    private bool IsAtBottom()
    {
        _scroll ??= FindChild<ScrollViewer>(_list);
        if (_scroll == null) return true;
        // A 2 px tolerance absorbs fractional layout offsets.
        return _scroll.VerticalOffset >= _scroll.ScrollableHeight - 2;
    }

    /// <summary>레이아웃이 끝난 다음에 맨 아래로 이동한다. 연달아 요청해도 한 번만 이동한다.</summary>
    private void ScrollToEndDeferred()
    {
        if (_scrollPending) return;
        _scrollPending = true;
        // Background priority runs after layout has measured the new rows, so ScrollToBottom
        // reaches the true end.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _scrollPending = false;
            _scroll ??= FindChild<ScrollViewer>(_list);
            _scroll?.ScrollToBottom();
        }));
    }

    private void ShowInfo(string msg)
    {
        _info.Text = msg;
        // Restarting the timer gives each new message a full 4 seconds.
        _infoTimer.Stop();
        _infoTimer.Start();
    }

    public static readonly SolidColorBrush NormalBrush = Brushes2.Make("#212121");
    public static readonly SolidColorBrush NoticeBrush = Brushes2.Make("#1565C0");
}

/// <summary>로그의 한 줄이다. 화면을 비우면 높이가 정해진 보충 줄이 목록 끝에 붙는다.</summary>
public class LogLine : ObservableObject
{
    private bool _isChecked;
    private double _fillerHeight;

    public int No { get; init; }
    public DateTime Time { get; init; }
    public LogLevel Level { get; init; }
    public bool ShowTime { get; init; }
    public bool IsFiller { get; init; }

    /// <summary>복사할 줄을 표시하는 체크박스</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }

    /// <summary>
    /// Clamped at 0 so repeated subtraction never produces a negative height.
    /// </summary>
    public double FillerHeight { get => _fillerHeight; set => Set(ref _fillerHeight, Math.Max(0, value)); }

    public string NoText => IsFiller ? "" : No.ToString();

    /// <summary>시간 표시 여부에 따라 표시된다</summary>
    public string Display => IsFiller ? "" : ShowTime ? $"[{Time:HH:mm:ss}] {Text}" : Text;

    public Visibility FillerVisibility => IsFiller ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LineVisibility => IsFiller ? Visibility.Collapsed : Visibility.Visible;

    public Brush Foreground => Level switch
    {
        LogLevel.Success => Brushes2.Running,
        LogLevel.Warning => Brushes2.Pending,
        LogLevel.Error => Brushes2.Stopped,
        LogLevel.Notice => LogPanel.NoticeBrush,
        _ => LogPanel.NormalBrush
    };

    public string Text { get; init; } = "";

    /// <summary>복사할 때 쓰는 텍스트이다. 시간을 표시하면 날짜까지 넣는다.</summary>
    public string CopyText => ShowTime ? $"[{Time:yyyy-MM-dd HH:mm:ss}] {Text}" : Text;
}

/// <summary>맨 앞의 여러 줄을 한 번에 지울 수 있는 컬렉션</summary>
public sealed class LogCollection : System.Collections.ObjectModel.ObservableCollection<LogLine>
{
    public void RemoveFirst(int count)
    {
        if (count <= 0) return;
        // Throws if a CollectionChanged handler is still running, as the base collection's own
        // mutations do.
        CheckReentrancy();
        // Writes to the inner list directly so a bulk removal raises one Reset instead of one
        // event per item.
        var items = (List<LogLine>)Items;
        items.RemoveRange(0, Math.Min(count, items.Count));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
