/*
 * Runs the main window of a Windows service manager. It builds a "my PC" group from the saved
 * service entries, adds one group per configured remote target, and shows them in an all-hosts tab
 * and in optional per-host tabs. Row buttons and menus go to ServiceOps for local rows or to the
 * host's RemoteClient for remote rows, and results come back through Log. A two-second timer polls
 * local statuses, while remote client events are marshalled onto the dispatcher. ApplySettings
 * reapplies the hotkey, remote server, remote targets and passive listener, and compares key
 * strings so unchanged parts are left alone. _modalOpen stops dialogs from stacking, and _exiting
 * makes sure Cleanup runs only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DForms = System.Windows.Forms;
using LorreMex.Remote;

namespace LorreMex;

/// <summary>메인 창. 설정은 Resources/MainWindow.xaml, 코드비하인드는 기능만.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The one settings object shared by the whole window. It is changed in place and written to
    /// disk through SaveSettings, and LogWindowManager reads it through a lambda, so it always sees
    /// the current values.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly FrameworkElement _root;
    /// <summary>
    /// Holds the local group first, followed by one group per remote target. It feeds both the
    /// all-hosts ItemsControl and the add-tab combo box, so adding or removing a group updates
    /// both.
    /// </summary>
    private readonly ObservableCollection<HostGroup> _groups = [];
    private readonly HostGroup _local;
    /// <summary>
    /// Keeps at most one open viewer per remote host id, ignoring case. A window's Closed handler
    /// removes its entry, so the next request opens a new viewer instead of reusing a closed one.
    /// </summary>
    private readonly Dictionary<string, RemoteViewerWindow> _viewers = new(StringComparer.OrdinalIgnoreCase);
    private readonly LogPanel _log;
    private readonly LogWindowManager _logWindows;
    private readonly DispatcherTimer _statusTimer;
    private readonly RemoteServer _remoteServer;
    private readonly PassiveHub _passiveHub;
    /// <summary>
    /// Fingerprints of the last applied passive settings. An empty string means nothing has been
    /// applied yet and "off" means it was applied as disabled, which is how the Apply methods tell
    /// whether something was switched off.
    /// </summary>
    private string _passiveKey = "";
    private string _passiveListenKey = "";
    /// <summary>
    /// Created the first time the server reports a change in screen viewers, then reused for every
    /// later update.
    /// </summary>
    private RemoteIndicatorWindow? _indicator;

    // 호스트 탭
    private readonly TabControl _tabs;
    private readonly TabItem _tabAll;
    private readonly ComboBox _cmbAddTab;
    private readonly CheckBox _chkAll;
    private readonly TextBlock _txtCount;
    private readonly TextBlock _txtLogHidden;
    private readonly ContentControl _ccLog;
    private readonly FrameworkElement _pnlShutdown;
    /// <summary>
    /// Per-host tabs that are currently open, keyed by group id. The keys are what SaveOpenTabs
    /// writes back to the settings.
    /// </summary>
    private readonly Dictionary<string, TabItem> _hostTabs = new(StringComparer.OrdinalIgnoreCase);

    private DForms.NotifyIcon? _tray;
    private HotkeyManager? _hotkey;
    private bool _exiting;
    /// <summary>
    /// Stops timer-driven refreshes from overlapping. Forced refreshes ignore this flag.
    /// </summary>
    private bool _refreshing;
    private bool _trayTipShown;
    /// <summary>
    /// Set while a modal dialog is up. Buttons, the tray menu and the hotkey paths check it and
    /// return early, so a second dialog never opens on top of the first.
    /// </summary>
    private bool _modalOpen;

    public MainWindow(AppSettings settings)
    {
        _settings = settings;

        Title = "LorreMex - 서비스 관리" + AppInstance.TitleTag;
        FontFamily = new FontFamily("Malgun Gothic");
        FontSize = 13;
        Background = Brushes2.Make("#F5F7F8");
        MinWidth = 860;
        MinHeight = 560;
        AppIcon.Apply(this);
        RestoreWindowBounds(settings);

        _root = XamlLoader.LoadElement("MainWindow.xaml");
        Content = _root;
        _tabs     = XamlLoader.Find<TabControl>(_root, "tabHosts");
        _tabAll   = XamlLoader.Find<TabItem>(_root, "tabAll");
        _cmbAddTab = XamlLoader.Find<ComboBox>(_root, "cmbAddTab");
        _chkAll    = XamlLoader.Find<CheckBox>(_root, "chkAll");
        _txtCount  = XamlLoader.Find<TextBlock>(_root, "txtCount");
        _txtLogHidden = XamlLoader.Find<TextBlock>(_root, "txtLogHidden");
        _ccLog      = XamlLoader.Find<ContentControl>(_root, "ccLog");
        _pnlShutdown = XamlLoader.Find<FrameworkElement>(_root, "pnlShutdown");
        _log = new LogPanel { ShowTimestamp = true };
        _ccLog.Content = _log;
        // Passes lambdas instead of values, so the manager gets the current settings and a fresh
        // list of log-capable rows each time it asks.
        _logWindows = new LogWindowManager(() => _settings, SaveSettings, LogChoices);

        // 내 PC 그룹
        _local = new HostGroup
        {
            Id = HostGroup.LocalId,
            Title = "내 PC (" + Environment.MachineName + ")",
            EmptyText = "[추가] 버튼을 눌러 관리할 서비스를 등록하세요.",
        };
        // Local rows are built in the order they were saved, and each one keeps a reference to
        // _local as its host.
        foreach (var e in settings.Services)
            _local.Rows.Add(new ServiceRow(e, _local));
        // Only the local collection recounts on change. Remote groups call UpdateCounts themselves
        // after each update.
        _local.Rows.CollectionChanged += (_, _) => UpdateCounts();
        _groups.Add(_local);
        // 로컬 목록을 채운 직후 스냅샷 — 안 그러면 원격 서버 화면에 빈 화면이 보인다
        UpdateSnapshot();

        // 탭 바인딩
        XamlLoader.Find<ItemsControl>(_root, "icGroups").ItemsSource = _groups;
        // The combo box lists every group, the local one included. Picking one opens or focuses
        // that host's tab.
        _cmbAddTab.ItemsSource = _groups;
        _cmbAddTab.SelectionChanged += OnAddTabSelected;
        _tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged also bubbles up from selectors inside the tab content. Checking the
            // source makes sure only real tab switches trigger a recount.
            if (ReferenceEquals(e.Source, _tabs))
                UpdateCounts();
        };

        // 버튼
        XamlLoader.Find<Button>(_root, "btnAdd").Click        += (_, _) => AddServices();
        XamlLoader.Find<Button>(_root, "btnDelete").Click     += (_, _) => DeleteChecked();
        XamlLoader.Find<Button>(_root, "btnStartChecked").Click += async (_, _) => await RunChecked(true);
        XamlLoader.Find<Button>(_root, "btnStopChecked").Click  += async (_, _) => await RunChecked(false);
        XamlLoader.Find<Button>(_root, "btnShutdown").Click   += (_, _) => Shutdown(false);
        XamlLoader.Find<Button>(_root, "btnRestart").Click    += (_, _) => Shutdown(true);
        XamlLoader.Find<Button>(_root, "btnSettings").Click  += (_, _) => OpenSettings();
        XamlLoader.Find<Button>(_root, "btnExit").Click       += (_, _) => ExitApp();
        _chkAll.Click += (_, _) =>
        {
            // Check-all only affects the rows of the current tab. On the all-hosts tab that means
            // every host.
            bool all = _chkAll.IsChecked == true;
            foreach (var r in VisibleRows()) r.IsChecked = all;
        };

        // 행의 버튼 - 현재 탭의 호스트(원격이면 해당 PC)에 대해 동작
        _tabs.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRowButton));
        // Passing true as the last argument means the handler still runs when a child control has
        // already marked the right-click as handled.
        _tabs.AddHandler(UIElement.PreviewMouseRightButtonUpEvent,
            new MouseButtonEventHandler(OnRowRightClick), true);
        PreviewKeyDown += OnPreviewKeyDown;
        // Switching Topmost on and then off brings the window to the front without leaving it
        // always on top.
        ContentRendered += (_, _) => { Activate(); Topmost = true; Topmost = false; };

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _statusTimer.Tick += async (_, _) => await RefreshStatuses(false);

        // Creates the window handle before the window is shown, because HotkeyManager needs a
        // handle to register the global hotkey.
        new WindowInteropHelper(this).EnsureHandle();
        _hotkey = new HotkeyManager(new WindowInteropHelper(this).Handle);
        _hotkey.Pressed += ToggleVisibility;

        // The server reads the volatile snapshot from its own threads. Refresh requests are posted
        // to the UI thread. The screen policy is rebuilt from the settings on every call, and
        // control is allowed only when viewing is also allowed. The approval dialog runs on the UI
        // thread, and its nested task is unwrapped so the server can await the answer.
        _remoteServer = new RemoteServer(
            () => _servicesSnapshot,
            (m, l) => Log(m, l),
            () => Dispatcher.BeginInvoke(new Action(() => _ = RefreshStatuses(true))),
            () => new ScreenPolicy(
                _settings.RemoteAllowView,
                _settings.RemoteAllowView && _settings.RemoteAllowControl,
                _settings.RemoteRequireApproval),
            (who, control) =>
                Dispatcher.InvokeAsync(() => ApprovalWindow.AskAsync(who, control)).Task.Unwrap());
        // The viewer list may arrive from a server thread, so the indicator window is created and
        // updated on the dispatcher.
        _remoteServer.ScreenViewersChanged += list => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_indicator == null)
            {
                _indicator = new RemoteIndicatorWindow();
                _indicator.DisconnectRequested += () =>
                {
                    // The indicator's disconnect button stops every screen session that the server
                    // is running.
                    Log("[원격 화면] 이 PC에서 연결 끊기", LogLevel.Warning);
                    _remoteServer.StopAllScreens();
                };
            }
            _indicator.Update(list);
        }));
        _passiveHub = new PassiveHub((m, l) => Log(m, l));

        CreateTray();

        // IsAdmin is checked twice: once to tag the start line and once to warn that service
        // control may fail.
        Log("프로그램 시작" + (IsAdmin() ? " (관리자 권한)" : "") + AppInstance.TitleTag, LogLevel.Notice);
        if (!IsAdmin()) Log("관리자 권한이 아닙니다. 서비스 Start/Stop이 실패할 수 있습니다.", LogLevel.Warning);
        if (_local.Rows.Count == 0) Log("[추가] 버튼을 눌러 관리할 서비스를 등록하세요.", LogLevel.Info);

        // Remote groups must exist before RestoreHostTabs looks them up. At this point no tab is
        // open, so ApplyRemoteManage leaves the saved tab list untouched.
        ApplySettings(startup: true);
        RestoreHostTabs();
        UpdateCounts();
        // One forced refresh fills in the statuses right away. The timer then keeps them up to
        // date every two seconds.
        _ = RefreshStatuses(true);
        _statusTimer.Start();

        if (_settings.RunAtStartup)
            _ = Task.Run(StartupManager.Enable);
    }

    private void Log(string text, LogLevel level = LogLevel.Info)
    {
        // Can be called from any thread. Calls from other threads are re-posted to the dispatcher,
        // so they show up in the order they are dispatched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => Log(text, level)));
            return;
        }
        // 로그 파일은 화면 표시 설정과 관계없이 항상 남긴다.
        OperationLogFile.Append(DateTime.Now, text);
        if (_settings.ShowOperationLog)
            _log.Add(text, level);
    }

    // ─────────────────── 행 묶음 / 탭 ───────────────────

    private IEnumerable<ServiceRow> AllRows() => _groups.SelectMany(g => g.Rows);

    /// <summary>현재 탭에 보이는 행 (전체 탭이면 모든 호스트)</summary>
    private IEnumerable<ServiceRow> VisibleRows()
    {
        // A per-host tab stores its group id in Tag. If that group no longer exists, the result is
        // empty rather than falling back to all rows.
        if (_tabs.SelectedItem is TabItem t && !ReferenceEquals(t, _tabAll)
            && t.Tag is string id)
        {
            var g = _groups.FirstOrDefault(x => x.Id == id);
            return g?.Rows ?? Enumerable.Empty<ServiceRow>();
        }
        return AllRows();
    }

    private void UpdateCounts()
    {
        // For example, five visible rows with two of them running show as "5개 · 실행 중 2". With no
        // rows the text is blank.
        var visible = VisibleRows().ToList();
        int running = visible.Count(r => r.Status == ServiceControllerStatus.Running);
        _txtCount.Text = visible.Count == 0 ? "" : $"{visible.Count}개 · 실행 중 {running}";
    }

    /// <summary>UI 스레드를 건드리지 않는 행 목록 복사본 (서버 스레드가 읽는다)</summary>
    private volatile IReadOnlyList<ServiceEntry> _servicesSnapshot = Array.Empty<ServiceEntry>();
    /// <summary>
    /// Fingerprints of the last applied listener settings and target settings. They work the same
    /// way as the passive keys.
    /// </summary>
    private string _serverKey = "";
    private string _targetsKey = "";

    private void UpdateSnapshot()
        => _servicesSnapshot = _local.Rows.Select(r => r.Entry).ToList();

    /// <summary>화면의 로컬 행 → 설정 저장.</summary>
    private void SyncEntriesFromRows()
    {
        // Order of steps: copy the rows into the settings, refresh the server snapshot, persist,
        // then let open log windows rebuild their choices.
        _settings.Services = _local.Rows.Select(r => r.Entry).ToList();
        UpdateSnapshot();
        SaveSettings();
        _logWindows.ChoicesChanged();
    }

    // ─────────────────── 탭 추가/닫기 ───────────────────

    private void OnAddTabSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_cmbAddTab.SelectedItem is not HostGroup g) return;
        // The selected group's tab is opened or focused.
        OpenHostTab(g.Id, select: true);
        // The reset is posted rather than done inline so the current selection change can finish
        // first. Setting the selection to null fires the handler again, and that call returns at
        // the type check.
        Dispatcher.BeginInvoke(new Action(() => _cmbAddTab.SelectedItem = null));
    }

    private void OpenHostTab(string id, bool select)
    {
        var g = _groups.FirstOrDefault(x => x.Id == id);
        // Ids with no matching group, such as a removed target, are ignored.
        if (g == null) return;
        if (_hostTabs.TryGetValue(id, out var existing))
        {
            // An already open tab is only selected, never duplicated.
            if (select) _tabs.SelectedItem = existing;
            return;
        }
        // 탭 머리(호스트명 + X) — 탭을 간결하게 유지
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            DataContext = g,
        };
        // The header text is bound to the group's Title, so renames from OnHostname or
        // OnPeerAddress show up without rebuilding the tab.
        title.SetBinding(TextBlock.TextProperty, new Binding("Title"));
        // A one-item source reuses the same GroupTemplate as the all-hosts view, so rows and
        // buttons behave the same in both.
        var list = new ItemsControl
        {
            ItemTemplate = (DataTemplate)_root.FindResource("GroupTemplate"),
            ItemsSource = new[] { g },
            Margin = new Thickness(4),
        };
        var item = new TabItem
        {
            Tag = id,
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
            },
            Header = LogWindowManager.TabHeader(title, () => CloseHostTab(id)),
        };
        // Registering the tab in _hostTabs is what lets CloseHostTab and the tab rebuild in
        // ApplyRemoteManage find it later.
        _hostTabs[id] = item;
        _tabs.Items.Add(item);
        if (select) _tabs.SelectedItem = item;
        SaveOpenTabs();
    }

    private void CloseHostTab(string id, bool save = true)
    {
        if (!_hostTabs.TryGetValue(id, out var item)) return;
        // Selecting the all-hosts tab before removing the item makes the selection land there
        // instead of on whatever tab is next.
        if (_tabs.SelectedItem == item) _tabs.SelectedItem = _tabAll;
        _tabs.Items.Remove(item);
        _hostTabs.Remove(id);
        // ApplyRemoteManage passes save false while it closes and reopens tabs, then saves once at
        // the end.
        if (save) SaveOpenTabs();
    }

    private void SaveOpenTabs()
    {
        _settings.OpenHostTabs = _hostTabs.Keys.ToList();
        SaveSettings();
    }

    /// <summary>시작시 열려 있던 호스트 탭 복원.</summary>
    private void RestoreHostTabs()
    {
        // Saved ids whose group does not exist yet stay closed.
        foreach (var id in _settings.OpenHostTabs.ToList())
            OpenHostTab(id, select: false);
        // The setting is cut down to the tabs that actually opened, which drops ids of targets
        // that no longer exist.
        _settings.OpenHostTabs = _hostTabs.Keys.ToList();
    }

    // ─────────────────── 서비스 추가/삭제 ───────────────────

    /// <summary>내 PC 서비스 선택 창으로 목록에 추가하거나 목록에서 제외한다.</summary>
    private void AddServices()
    {
        if (_modalOpen) return;
        // The picker gets the current names and returns the complete wanted list, not just the
        // additions.
        var w = new ServicePickerWindow(_local.Rows.Select(r => r.ServiceName)) { Owner = this };
        _modalOpen = true;
        bool? ok;
        try { ok = w.ShowDialog(); } finally { _modalOpen = false; }
        if (ok != true || w.Result == null) return;
        var chosen = w.Result;

        var chosenNames = new HashSet<string>(chosen.Select(c => c.ServiceName), StringComparer.OrdinalIgnoreCase);
        // Any row missing from the result is removed and its local log window closed. For example,
        // with current rows A and B and a choice of B and C, A is removed and C is added, leaving
        // B then C.
        var removed = _local.Rows.Where(r => !chosenNames.Contains(r.ServiceName)).ToList();
        foreach (var r in removed) { _local.Rows.Remove(r); _logWindows.Close("local|" + r.ServiceName, false); }

        var existing = new HashSet<string>(_local.Rows.Select(r => r.ServiceName), StringComparer.OrdinalIgnoreCase);
        var added = new List<string>();
        foreach (var info in chosen)
        {
            // Rows that stay keep their position. Only new services are appended, in the picker's
            // order.
            if (existing.Contains(info.ServiceName)) continue;
            _local.Rows.Add(new ServiceRow(
                new ServiceEntry { ServiceName = info.ServiceName, DisplayName = info.DisplayName }, _local));
            added.Add(info.DisplayName);
        }

        if (added.Count > 0) Log("서비스 추가: " + string.Join(", ", added), LogLevel.Success);
        if (removed.Count > 0)
            Log("목록에서 제외: " + string.Join(", ", removed.Select(r => r.DisplayName)), LogLevel.Info);
        if (added.Count == 0 && removed.Count == 0)
            Log("변경 사항 없음", LogLevel.Info);

        // Changes are persisted even when nothing changed, and statuses are refreshed right away
        // so new rows show their state.
        SyncEntriesFromRows();
        _ = RefreshStatuses(true);
    }

    /// <summary>체크된 행을 목록에서만 뺀다 (Windows 서비스는 건드리지 않음).</summary>
    private void DeleteChecked()
    {
        var all = AllRows().Where(r => r.IsChecked).ToList();
        // Only local rows can be deleted. Checked remote rows are left in place, and the
        // confirmation text mentions that.
        var targets = all.Where(r => !r.IsRemote).ToList();
        if (targets.Count == 0)
        {            
            Dialogs.Info(this, all.Count > 0
                ? "원격 PC의 서비스는 여기서 삭제할 수 없습니다. (대상 PC에서 관리)\n삭제할 내 PC 서비스를 체크하세요."
                : "삭제할 서비스를 체크하세요.", "알림");
            return;
        }
        var names = string.Join("\n", targets.Select(t => " · " + t.DisplayName));
        var skipped = all.Count > targets.Count ? "\n\n체크한 원격 서비스는 삭제 대상에서 제외됩니다." : "";
        if (!Dialogs.Confirm(this, $"아래 {targets.Count}개 서비스를 목록에서 삭제할까요?\n\n{names}\n\n(Windows 서비스 자체는 그대로 유지됩니다){skipped}", "삭제"))
            return;
        foreach (var t in targets) { _local.Rows.Remove(t); _logWindows.Close("local|" + t.ServiceName, false); }
        // Resets the header checkbox so it does not stay checked after its rows are gone.
        _chkAll.IsChecked = false;
        Log("목록에서 삭제: " + string.Join(", ", targets.Select(t => t.DisplayName)), LogLevel.Info);
        SyncEntriesFromRows();
    }

    // ─────────────────── 서비스 Start/Stop ───────────────────

    /// <summary>로컬/원격 확인 설정이 꺼져 있으면 확인창 없이 즉시 실행한다.</summary>
    private bool NeedsCode(IEnumerable<ServiceRow> rows)
        => rows.Any(r => r.IsRemote
            ? _settings.ConfirmRemoteStartStop
            : _settings.ConfirmLocalStartStop);

    private bool ConfirmStartStop(bool start, IList<ServiceRow> rows)
    {
        if (!NeedsCode(rows)) return true;   // 확인 생략 — 즉시 실행
        // When another dialog is already open, the answer is "no" without a cancel log line.
        if (_modalOpen) return false;
        var what = start ? "시작" : "중지";
        var list = string.Join("\n", rows.Take(8).Select(r =>
            " · " + (r.IsRemote ? "[" + r.HostPrefix + "] " : "") + r.DisplayName));
        // The list shows at most eight rows. With eleven rows there are eight lines plus "외 3개".
        if (rows.Count > 8) list += $"\n · 외 {rows.Count - 8}개";
        _modalOpen = true;
        bool ok;
        try { ok = CodeConfirmWindow.Ask(this, "서비스 " + what, "아래 서비스를 " + what + "합니다.\n\n" + list, "서비스 " + what); }
        finally { _modalOpen = false; }
        if (!ok) Log("서비스 " + what + " 취소", LogLevel.Info);
        return ok;
    }

    // ─────────────────── 행 버튼 (내부 동작) ───────────────────

    private async void OnRowButton(object sender, RoutedEventArgs e)
    {
        // The remote-desktop button is bound to a HostGroup rather than a row, so it is checked
        // first. Marking it handled stops it from being treated as a row button.
        if (e.OriginalSource is Button { DataContext: HostGroup g, Tag: "remoteDesktop" })
        {
            e.Handled = true;
            OpenRemoteDesktop(g);
            return;
        }
        if (e.OriginalSource is not Button { DataContext: ServiceRow row } b) return;
        // The button's Tag picks the action, and any other tag is ignored.
        switch (b.Tag as string)
        {
            case "start": if (ConfirmStartStop(true, [row])) await StartService(row); break;
            case "stop":  if (ConfirmStartStop(false, [row])) await StopService(row); break;
            case "status": await ShowStatus(row); break;
            case "log":   OpenLog(row, b); break;
        }
    }

    private Task StartService(ServiceRow row) => row.IsRemote ? RemoteStartStop(row, true) : LocalStartStop(row, true);
    private Task StopService(ServiceRow row) => row.IsRemote ? RemoteStartStop(row, false) : LocalStartStop(row, false);

    private async Task LocalStartStop(ServiceRow row, bool start)
    {
        // A row that is already busy is skipped. While IsBusy is set, RefreshStatuses also holds
        // back the change log for this row, so the app does not report its own action as an
        // outside change.
        if (row.IsBusy) return;
        string what = start ? "시작" : "중지";
        row.IsBusy = true;
        Log(row.LogName + " " + what + " 요청", LogLevel.Info);
        var sw = Stopwatch.StartNew();
        try
        {
            // The blocking service call runs off the UI thread and is limited by OpTimeout.
            await Task.Run(() =>
            {
                if (start) ServiceOps.Start(row.ServiceName, OpTimeout);
                else ServiceOps.Stop(row.ServiceName, OpTimeout);
            });
            Log($"{row.LogName} {what} 완료 ({sw.Elapsed.TotalSeconds:0.0}초)", LogLevel.Success);
        }
        catch (InfoException ie) { Log(row.LogName + " " + ie.Message, LogLevel.Warning); }
        catch (Exception ex) { Log($"{row.LogName} {what} 실패: {ServiceOps.Describe(ex)}", LogLevel.Error); }
        finally
        {
            row.IsBusy = false;
            // Runs even after a failure, so the row shows the real status.
            await RefreshStatuses(true);
        }
    }

    private async Task RemoteStartStop(ServiceRow row, bool start)
    {
        if (row.IsBusy) return;
        var client = row.Host.Client!;
        string what = start ? "시작" : "중지";
        row.IsBusy = true;
        Log(row.LogName + " " + what + " 요청 (원격)", LogLevel.Info);
        try
        {
            var r = start ? await client.StartServiceAsync(row.ServiceName)
                          : await client.StopServiceAsync(row.ServiceName);
            double sec = 0;
            // A missing or non-numeric "seconds" field is shown as 0.0 seconds instead of failing
            // the call.
            try { sec = r["seconds"]?.GetValue<double>() ?? 0; } catch { }
            Log($"{row.LogName} {what} 완료 ({sec:0.0}초)", LogLevel.Success);
        }
        catch (RemoteException re) when (re.IsInfo) { Log(row.LogName + " " + re.Message, LogLevel.Warning); }
        catch (Exception ex) { Log($"{row.LogName} {what} 실패: {RemoteClient.Friendly(ex)}", LogLevel.Error); }
        finally { row.IsBusy = false; }
    }

    private async Task RunChecked(bool start)
    {
        // Collects checked rows from every host, whatever tab is showing.
        var targets = AllRows().Where(r => r.IsChecked).ToList();
        string what = start ? "시작" : "중지";
        if (targets.Count == 0) { Dialogs.Info(this, what + "할 서비스를 체크하세요.", "알림"); return; }
        if (!ConfirmStartStop(start, targets)) return;
        Log($"선택한 {targets.Count}개 서비스 {what}", LogLevel.Notice);
        // Rows are started or stopped one after another. A row that is already busy is skipped
        // without a message.
        foreach (var row in targets)
        {
            if (start) await StartService(row); else await StopService(row);
        }
    }

    private async Task ShowStatus(ServiceRow row)
    {
        try
        {
            // Remote details come from the target's agent. Local details are read on a worker
            // thread.
            var lines = row.IsRemote
                ? await row.Host.Client!.GetDetailsAsync(row.ServiceName)
                : await Task.Run(() => ServiceOps.GetDetails(row.ServiceName));
            Log(row.LogName + " 상태 정보", LogLevel.Notice);
            foreach (var line in lines) Log("    " + line);
        }
        catch (Exception ex)
        {
            var msg = row.IsRemote ? RemoteClient.Friendly(ex) : ServiceOps.Describe(ex);
            Log(row.LogName + " 상태 조회 실패: " + msg, LogLevel.Error);
        }
        // Only local rows trigger a forced refresh after the query.
        if (!row.IsRemote) await RefreshStatuses(true);   // 원격 상태는 자기 경로의 폴링으로 갱신된다
    }

    private void OpenLog(ServiceRow row, FrameworkElement anchor)
    {
        // A remote row's log path belongs to the target PC, so here it can only be viewed, never
        // set.
        if (row.IsRemote)
        {
            // 원격 로그 — 대상 PC 에이전트가 읽어 보낸다
            if (!row.HasLog)
                Dialogs.Info(this, row.Host.Title + " 에서 [" + row.DisplayName + "]의 로그 경로가 지정되지 않았습니다.\n대상 PC의 LorreMex에서 Log 버튼으로 경로를 지정하세요.", "알림");
            else
                _logWindows.Open(RemoteLogTarget(row));
            return;
        }
        // A local row without a log path opens the pick menu, without the view item.
        if (!row.HasLog) { ShowLogMenu(row, anchor, includeView: false); return; }
        _logWindows.Open(LogTarget.ForLocal(row.Entry));
    }

    /// <summary>원격 서비스 로그 창의 대상 — 내용은 그 PC의 에이전트가 읽는다.</summary>
    private static LogTarget RemoteLogTarget(ServiceRow row)
    {
        // The client, entry and service name are captured up front so the log source does not
        // depend on the row later. PathText is evaluated each time it is shown, so it reflects
        // later changes to the entry.
        var client = row.Host.Client!;
        var entry = row.Entry;
        var svc = row.ServiceName;
        return new LogTarget
        {
            Key = "remote|" + row.Host.Id + "|" + svc,
            Title = row.HostPrefix + " - " + row.DisplayName,
            PathText = () => "대상 PC " + (entry.LogIsFolder ? "폴더: " : "파일: ") + entry.LogPath,
            IsLocal = false,
            CreateSource = (t, output) => new RemoteLogSource(client, svc, () => t.Encoding, output),
        };
    }

    /// <summary>원격 화면 보기 창을 연다 (행 왼쪽 원격 데스크톱 버튼).</summary>
    private void OpenRemoteDesktop(HostGroup g)
    {
        // Local groups and groups without a client never open a viewer.
        if (g.IsLocal || g.Client == null) return;
        if (_viewers.TryGetValue(g.Id, out var existing))
        {
            // An existing viewer is restored and brought forward with no second confirmation.
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        // Checks run in this order: connected, viewing allowed by the target, no other dialog
        // open, then the user's confirmation.
        if (g.Client.State != RemoteState.Connected)
        {            
            Dialogs.Info(this, g.Title + " 에 연결되어 있지 않습니다.\n(" + g.StatusText + ")", "알림");
            return;
        }
        if (!g.Client.AllowView)
        {            
            Dialogs.Info(this, g.Title + " 에서 화면 보기를 허용하지 않았습니다.\n" +
                               "대상 PC 설정 → 원격 접속 허용 → 원격관리에서 '화면 보기 허용'을 켜야 합니다.", "알림");
            return;
        }
        if (_modalOpen) return;
        _modalOpen = true;
        bool ok;
        try
        {
            ok = CodeConfirmWindow.Ask(this, "원격관리",
                g.Title + " 의 화면을 " + (g.Client.AllowControl ? "보고 키보드·마우스로 제어" : "봅") + "니다.",
                "원격관리 시작");
        }
        finally { _modalOpen = false; }
        if (!ok)
        {
            Log("[" + g.Prefix + "] 원격관리 취소", LogLevel.Info);
            return;
        }
        Log("[" + g.Prefix + "] 원격관리 시작 (" + (g.Client.AllowControl ? "보기 + 제어" : "보기") + ")", LogLevel.Notice);
        var win = new RemoteViewerWindow(g.Id, g.Client, g.Title);
        // Removing the entry on close is what allows a new viewer for the same host later.
        win.Closed += (_, _) =>
        {
            _viewers.Remove(g.Id);
            Log("[" + g.Prefix + "] 원격관리 끝", LogLevel.Info);
        };
        _viewers[g.Id] = win;
        win.Show();
    }

    /// <summary>로그 경로가 지정된 서비스 모음 — 내 PC + 모든 대상. 원격은 에이전트가 읽는다.</summary>
    private List<LogTarget> LogChoices()
    {
        // Local rows come first, then remote groups in _groups order. Only rows with a log path
        // are included.
        var list = new List<LogTarget>();
        foreach (var r in _local.Rows.Where(r => r.HasLog))
            list.Add(LogTarget.ForLocal(r.Entry));
        foreach (var g in _groups.Where(g => !g.IsLocal))
            foreach (var r in g.Rows.Where(r => r.HasLog))
                list.Add(RemoteLogTarget(r));
        return list;
    }

    private void OnRowRightClick(object sender, MouseButtonEventArgs e)
    {
        var fe = e.OriginalSource as FrameworkElement;
        // Walks up the visual tree to the element bound to a ServiceRow. The walk stops at the
        // first parent that is not a FrameworkElement.
        while (fe != null && fe.DataContext is not ServiceRow)
            fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
        if (fe?.DataContext is not ServiceRow row) return;
        // Remote rows without a log path get no menu, but the click is still marked handled.
        if (row.IsRemote)
        {
            // 원격 행 — 로그 경로는 대상 PC의 것이라 그 PC에서 지정한다
            if (row.HasLog)
            {
                var cm = new ContextMenu { PlacementTarget = fe, Placement = PlacementMode.MousePoint };
                var miView = new MenuItem { Header = "로그 보기", FontWeight = FontWeights.Bold };
                miView.Click += (_, _) => _logWindows.Open(RemoteLogTarget(row));
                cm.Items.Add(miView);
                cm.Items.Add(new MenuItem
                {
                    Header = "대상 PC 로그: " + row.Entry.LogPath,
                    IsEnabled = false,
                });
                cm.IsOpen = true;
            }
        }
        else
        {
            ShowLogMenu(row, e.OriginalSource as FrameworkElement ?? fe, includeView: true);
        }
        // Marking the event handled stops any other context menu from opening for the same click.
        e.Handled = true;
    }

    private void ShowLogMenu(ServiceRow row, FrameworkElement anchor, bool includeView)
    {
        var cm = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.MousePoint };
        // The view item is left out when the menu is opened by a left click on a row without a log
        // path.
        if (includeView && row.HasLog)
        {
            var miView = new MenuItem { Header = "로그 보기", FontWeight = FontWeights.Bold };
            miView.Click += (_, _) => _logWindows.Open(LogTarget.ForLocal(row.Entry));
            cm.Items.Add(miView);
            cm.Items.Add(new Separator());
        }
        var miFile = new MenuItem { Header = "로그 파일 지정…" };
        miFile.Click += (_, _) => PickLogFile(row);
        cm.Items.Add(miFile);
        var miFolder = new MenuItem { Header = "로그 폴더 지정… (가장 최근 파일 자동 표시)" };
        miFolder.Click += (_, _) => PickLogFolder(row);
        cm.Items.Add(miFolder);
        if (row.HasLog)
        {
            cm.Items.Add(new Separator());
            var miCur = new MenuItem
            {
                Header = (row.Entry.LogIsFolder ? "현재 폴더: " : "현재 파일: ") + row.Entry.LogPath,
                IsEnabled = false,
            };
            cm.Items.Add(miCur);
            var miClear = new MenuItem { Header = "로그 경로 해제" };
            miClear.Click += (_, _) =>
            {
                // Clears the path and the folder flag, tells the row to update, persists, and
                // tells open log windows that the path changed.
                row.Entry.LogPath = ""; row.Entry.LogIsFolder = false; row.LogPathChanged();
                Log(row.LogName + " 로그 경로 해제", LogLevel.Info);
                SyncEntriesFromRows();
                _logWindows.LocalPathChanged(row.Entry);
            };
            cm.Items.Add(miClear);
        }
        cm.IsOpen = true;
    }

    private void PickLogFile(ServiceRow row)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = row.DisplayName + " - 로그 파일 선택",
            Filter = "로그 파일 (*.log;*.txt)|*.log;*.txt|모든 파일 (*.*)|*.*",
            CheckFileExists = true,
        };
        if (row.HasLog)
        {
            try
            {
                // A folder path is used as it is, and a file path uses its directory. A bad stored
                // path throws here and is ignored, so the dialog opens with its default folder.
                dlg.InitialDirectory = row.Entry.LogIsFolder
                    ? row.Entry.LogPath
                    : Path.GetDirectoryName(row.Entry.LogPath);
            }
            catch { }
        }
        if (dlg.ShowDialog(this) != true) return;
        // Picking a file clears the folder flag, persists, updates open windows, and opens the log
        // view right away.
        row.Entry.LogPath = dlg.FileName;
        row.Entry.LogIsFolder = false;
        row.LogPathChanged();
        Log(row.LogName + " 로그 파일 지정: " + dlg.FileName, LogLevel.Info);
        SyncEntriesFromRows();
        _logWindows.LocalPathChanged(row.Entry);
        _logWindows.Open(LogTarget.ForLocal(row.Entry));
    }

    private void PickLogFolder(ServiceRow row)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = row.DisplayName + " - 로그 폴더 선택 (가장 최근 파일을 자동으로 표시)",
        };
        if (row.HasLog)
        {
            try
            {
                // Same starting-folder rule as the file picker.
                dlg.InitialDirectory = row.Entry.LogIsFolder
                    ? row.Entry.LogPath
                    : Path.GetDirectoryName(row.Entry.LogPath);
            }
            catch { }
        }
        if (dlg.ShowDialog(this) != true) return;
        // A folder path sets the folder flag, so the log view follows the newest file in that
        // folder.
        row.Entry.LogPath = dlg.FolderName;
        row.Entry.LogIsFolder = true;
        row.LogPathChanged();
        Log(row.LogName + " 로그 폴더 지정: " + dlg.FolderName, LogLevel.Info);
        SyncEntriesFromRows();
        _logWindows.LocalPathChanged(row.Entry);
        _logWindows.Open(LogTarget.ForLocal(row.Entry));
    }

    // ─────────────────── 상태 새로고침 ───────────────────

    private async Task RefreshStatuses(bool force)
    {
        // The timer calls with force false and returns while a refresh is running. Every other
        // caller passes true.
        if (_refreshing && !force) return;
        _refreshing = true;
        try
        {
            // Names are copied on the UI thread before the worker thread queries the service
            // statuses.
            var names = _local.Rows.Select(r => r.ServiceName).ToList();
            var dict = await Task.Run(() =>
                names.Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToDictionary(n => n, n => ServiceOps.GetStatus(n), StringComparer.OrdinalIgnoreCase));
            foreach (var row in _local.Rows)
                if (dict.TryGetValue(row.ServiceName, out var st))
                {
                    // A change is logged only when the old status was known, it actually differs,
                    // and the app is not doing the operation itself. This keeps the first fill and
                    // the app's own start or stop out of the log.
                    if (row.StatusKnown && st != row.Status && !row.IsBusy)
                        LogStatusChange(row, row.Status, st);
                    row.Status = st;
                }
            UpdateCounts();
        }
        catch { }
        finally { _refreshing = false; }
    }

    /// <summary>다른 곳에서 바뀐 서비스 상태를 로그에 남긴다.</summary>
    private void LogStatusChange(ServiceRow r, ServiceControllerStatus? from, ServiceControllerStatus? to)
        => Log($"{r.LogName} 상태 변경: {ServiceOps.StatusText(from)} → {ServiceOps.StatusText(to)}",
               to == ServiceControllerStatus.Running ? LogLevel.Success
               : to == ServiceControllerStatus.Stopped ? LogLevel.Warning : LogLevel.Info);

    // ─────────────────── 원격 접속 (표준 원격관리) ───────────────────

    private static string TargetsKey(AppSettings s)
        => (s.RemoteManageEnabled ? "on;" : "off;") + string.Join(";", s.Targets.Select(t =>
            $"{t.Id}|{t.Direction}|{t.AccessCode}|{t.Address}|{t.Mode}|{t.Port}|{t.ProtectedPassword}"));

    /// <summary>설정에 적힌 원격 대상으로 그룹을 다시 만든다. 목록에 적힌 서비스는 건드리지 않는다.</summary>
    private void ApplyRemoteManage()
    {
        var key = TargetsKey(_settings);
        // If nothing relevant changed, existing connections stay up, even after the settings are
        // saved.
        if (key == _targetsKey) return;
        _targetsKey = key;

        // Teardown runs in this order: clear passive registrations, close viewers, then dispose
        // each remote client, close its log windows and remove its group.
        _passiveHub.Clear();
        foreach (var w in _viewers.Values.ToList()) w.Close();
        foreach (var g in _groups.Where(g => !g.IsLocal).ToList())
        {
            g.Client?.Dispose();
            _logWindows.Close("remote|" + g.Id + "|", true);   // 연결이 사라지는 대상의 원격 로그 창
            _groups.Remove(g);
        }

        if (_settings.RemoteManageEnabled)
        {
            foreach (var t in _settings.Targets)
            {
                // A fresh client is created for each target on every rebuild.
                var client = new RemoteClient(t, null);
                var g = new HostGroup
                {
                    Id = t.Id,
                    Client = client,
                    Title = t.Label,
                    StatusText = "연결 중…",
                    StatusBrush = Brushes2.Pending,
                    EmptyText = "연결 중…",
                };
                client.StateChanged += c =>
                {
                    // State and message are read on the event's thread when it fires, then the UI
                    // update is posted with those values.
                    RemoteState st = c.State;
                    string stMsg = c.StateMessage;
                    Dispatcher.BeginInvoke(new Action(() => OnRemoteState(g, st, stMsg)));
                };
                client.ServicesChanged += c =>
                    Dispatcher.BeginInvoke(new Action(() => OnRemoteServices(g, c)));
                client.HostnameDiscovered += (c, host) =>
                    Dispatcher.BeginInvoke(new Action(() => OnHostname(g, c, host)));
                client.PeerAddressDiscovered += (c, addr) =>
                    Dispatcher.BeginInvoke(new Action(() => OnPeerAddress(g, addr)));
                // Passive 대상은 허브에 등록한다
                if (t.Direction == ConnectDirection.Passive)
                    _passiveHub.Register(client);
                _groups.Add(g);
                client.Start();
            }
        }
        // 열린 호스트 탭을 새로 만든 그룹으로 다시 연다 — 사라진 대상의 탭은 닫힌 채로 남는다
        var openIds = _hostTabs.Keys.ToList();
        foreach (var id in openIds) CloseHostTab(id, save: false);
        foreach (var id in openIds) OpenHostTab(id, select: false);
        // With no tab open (as at startup, before RestoreHostTabs) the saved list is left alone.
        if (openIds.Count > 0) SaveOpenTabs();
        _logWindows.ChoicesChanged();
        UpdateCounts();
    }

    /// <summary>Passive 리스닝 창(Passive 대상이 없으면 끈다). 방화벽도 함께 연다/닫는다.</summary>
    private void ApplyPassiveListen(bool startup)
    {
        var s = _settings;
        // Listening is needed only while remote management is on and at least one target is
        // passive. The key then takes the form "mode|port".
        bool any = s.RemoteManageEnabled && s.Targets.Any(t => t.Direction == ConnectDirection.Passive);
        var key = any ? $"{s.PassiveListenMode}|{s.PassiveListenPort}" : "off";
        if (key == _passiveListenKey) return;
        // wasOn tells whether a listener had been applied before, so turning it off still clears
        // the firewall rule.
        bool wasOn = _passiveListenKey != "" && _passiveListenKey != "off";
        _passiveListenKey = key;
        _passiveHub.Apply(any, s.PassiveListenMode, s.PassiveListenPort);
        if (any || wasOn)
        {
            // The firewall rule is opened only when the hub is actually running. Otherwise it is
            // closed.
            bool allow = any && _passiveHub.IsRunning;
            int port = s.PassiveListenPort;
            _ = Task.Run(() =>
            {
                var (ok, m) = FirewallManager.Apply(FirewallManager.PassiveRule, allow, port);
                // At startup only failures are logged. Later changes log every result.
                if (!startup || !ok) Log(m, ok ? LogLevel.Info : LogLevel.Warning);
            });
        }
    }

    /// <summary>직접 Connect에서 재연결할 때 실제 상대 IP가 바뀌었으면 저장한다.</summary>
    private void OnPeerAddress(HostGroup g, string addr)
    {
        var t = _settings.Targets.FirstOrDefault(x => x.Id == g.Id);
        // Unknown groups and empty addresses are ignored. A new address is saved only when it
        // differs.
        if (t == null || string.IsNullOrEmpty(addr)) return;
        if (t.LastAddress != addr)
        {
            t.LastAddress = addr;
            SaveSettings();
        }
        // The title is rebuilt from t.Label after the address update.
        g.Title = t.Label;
        g.TitleChanged();
        _logWindows.ChoicesChanged();
    }

    private void OnRemoteState(HostGroup g, RemoteState state, string stateMessage)
    {
        // Drops events that were queued for groups removed by a rebuild.
        if (!_groups.Contains(g)) return;
        switch (state)
        {
            case RemoteState.Connecting: g.StatusText = "연결 중…"; g.StatusBrush = Brushes2.Pending; break;
            case RemoteState.Connected:
                g.StatusText = "연결됨"; g.StatusBrush = Brushes2.Running;
                g.EmptyText = "대상 PC에 등록된 서비스가 없습니다.";
                Log("[" + g.Prefix + "] 연결됨", LogLevel.Success);
                break;
            default:
                // The group counts as having been connected if any row still had a known status.
                // The rows are then marked unknown.
                bool wasConnected = g.Rows.Any(r => r.StatusKnown);
                g.StatusText = (state == RemoteState.AuthFailed ? "인증 실패: " : "연결 안 됨: ") + stateMessage;
                g.StatusBrush = Brushes2.Stopped;
                g.EmptyText = g.StatusText;
                foreach (var r in g.Rows) r.MarkUnknown();
                // g.Tag holds the last failure message that was logged. A repeated identical
                // failure is logged again only after a real connection, which keeps retry loops
                // from filling the log.
                if (wasConnected || g.Tag as string != stateMessage)
                    Log("[" + g.Prefix + "] " + g.StatusText,
                        state == RemoteState.AuthFailed ? LogLevel.Error : LogLevel.Warning);
                g.Tag = stateMessage;
                break;
        }
        // Clearing the stored message on connect makes sure the next failure is logged.
        if (state == RemoteState.Connected) g.Tag = null;
        UpdateCounts();
    }

    private void OnRemoteServices(HostGroup g, RemoteClient c)
    {
        if (!_groups.Contains(g)) return;
        var infos = c.Services;
        // Name matching ignores case, like everywhere else in this window.
        var names = new HashSet<string>(infos.Select(s => s.ServiceName), StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        // 대상 PC 설정에서 삭제된 서비스는 행을 뺀다
        foreach (var gone in g.Rows.Where(r => !names.Contains(r.ServiceName)).ToList())
        {
            g.Rows.Remove(gone);
            _logWindows.Close("remote|" + g.Id + "|" + gone.ServiceName, false);
            changed = true;
        }
        // 목록에 적힌 순서대로
        int idx = 0;
        // Existing rows keep their place. Only new rows are inserted at the current index, clamped
        // to the row count. For example, rows A and C with incoming A, B and C insert B at index
        // 1, giving A, B, C.
        foreach (var info in infos)
        {
            var row = g.Rows.FirstOrDefault(r =>
                string.Equals(r.ServiceName, info.ServiceName, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                row = new ServiceRow(new ServiceEntry { ServiceName = info.ServiceName, DisplayName = info.DisplayName }, g);
                g.Rows.Insert(Math.Min(idx, g.Rows.Count), row);
                row.UpdateFromRemote(info);
                changed = true;
            }
            else
            {
                // before is null while the status is unknown. In that case known is false, so no
                // change is logged.
                var before = row.StatusKnown ? row.Status : null;
                bool known = row.StatusKnown;
                bool hadLog = row.HasLog;
                row.UpdateFromRemote(info);
                if (known && before != row.Status && !row.IsBusy)
                    LogStatusChange(row, before, row.Status);
                // The log window choices are rebuilt only when rows were added or removed, or a
                // row gained or lost its log path.
                if (hadLog != row.HasLog) changed = true;
            }
            idx++;
        }
        if (changed) _logWindows.ChoicesChanged();
        UpdateCounts();
    }

    /// <summary>대상 PC를 hostname으로 등록한 경우 — 연결되면 실제 PC 이름을 자동으로 적는다 (행을 다시 만들지 않아 진행 중인 작업이 끊기지 않음)</summary>
    private void OnHostname(HostGroup g, RemoteClient c, string host)
    {
        // The discovered name is saved only when it differs, and the group title is then rebuilt
        // from the target's label.
        var t = _settings.Targets.FirstOrDefault(x => x.Id == g.Id);
        if (t == null) return;
        if (t.Hostname != host)
        {
            Log("[" + t.Address + "] hostname 자동 등록: " + host, LogLevel.Info);
            t.Hostname = host;
            SaveSettings();
        }
        g.Title = t.Label;
        g.TitleChanged();
        _logWindows.ChoicesChanged();
    }

    // ─────────────────── 원격 허용 (표준 원격접속) ───────────────────

    private void ApplyRemoteServer(bool startup)
    {
        var s = _settings;
        bool hasPwd = !string.IsNullOrEmpty(s.RemotePasswordHash);
        // The password is pushed on every call, even when the listener settings did not change.
        _remoteServer.UpdatePassword(s.RemotePasswordHash, s.RemotePasswordSalt);
        if (s.RemoteServerEnabled && !hasPwd)
            Log("원격 접속 허용: 접속 비밀번호가 없어 시작하지 않았습니다. (설정 → 원격 접속 허용)", LogLevel.Warning);

        // Listening needs the feature switched on, a stored password hash, and active listening
        // enabled.
        bool wantListen = s.RemoteServerEnabled && hasPwd && s.RemoteServerActiveListen;
        var key = wantListen ? $"{s.RemoteServerMode}|{s.RemoteServerPort}" : "off";
        if (key != _serverKey)
        {
            bool wasOn = _serverKey != "" && _serverKey != "off";
            _serverKey = key;
            if (wantListen) _remoteServer.Start(s.RemoteServerMode, s.RemoteServerPort, s.RemotePasswordHash, s.RemotePasswordSalt);
            else _remoteServer.Stop();
            // 방화벽 규칙 자동 등록·해제
            if (wantListen || wasOn || !startup)
            {
                bool allow = wantListen && _remoteServer.IsRunning;
                int port = s.RemoteServerPort;
                _ = Task.Run(() =>
                {
                    var (ok, m) = FirewallManager.Apply(FirewallManager.ActiveRule, allow, port);
                    if (!startup || !ok) Log(m, ok ? LogLevel.Info : LogLevel.Warning);
                });
            }
        }
        // The passive key covers each manager's address, mode, port and code, so editing any of
        // them restarts passive connections.
        bool wantPassive = s.RemoteServerEnabled && hasPwd && s.PassiveManagers.Count > 0;
        var pkey = wantPassive
            ? string.Join(";", s.PassiveManagers.Select(m => $"{m.Address}|{m.Mode}|{m.Port}|{m.AccessCode}"))
            : "off";
        if (pkey != _passiveKey)
        {
            _passiveKey = pkey;
            if (wantPassive)
            {
                _remoteServer.StartPassive(s.PassiveManagers);
                Log($"Passive 접속 시작: 관리 PC {s.PassiveManagers.Count}곳", LogLevel.Info);
            }
            else
                _remoteServer.StopPassive();
        }
        // 상태 표시 — 어떤 경로로 허용 중인지
        var parts = new List<string>();
        // Shows the server's real running state, not just the wanted one. For example, SSH mode on
        // port 22 with two passive managers gives "원격 접속 허용 중 · Active SSH 22 · Passive 2곳".
        if (_remoteServer.IsRunning)
            parts.Add("Active " + (s.RemoteServerMode == RemoteMode.Ssh ? "SSH" : "지정 포트") + " " + s.RemoteServerPort);
        if (wantPassive) parts.Add("Passive " + s.PassiveManagers.Count + "곳");
        if (s.RemoteServerEnabled && s.RemoteAllowView)
            parts.Add(s.RemoteAllowControl ? "화면 보기·제어 허용" : "화면 보기 허용");
        _local.StatusText = parts.Count > 0 ? "원격 접속 허용 중 · " + string.Join(" · ", parts) : "";
        _local.StatusBrush = Brushes2.Running;
    }

    // ─────────────────── Windows 강제 종료 / 재시작 ───────────────────

    private void Shutdown(bool restart)
    {
        string what = restart ? "재시작" : "강제 종료";
        if (_modalOpen) return;
        _modalOpen = true;
        bool ok;
        // The power action runs only after the confirmation dialog succeeds. A failure is logged
        // with the exception message.
        try { ok = CodeConfirmWindow.Ask(this, "Windows " + what, "Windows를 지금 " + what + "합니다.\n저장하지 않은 작업은 모두 사라집니다.", restart ? "Windows 재시작" : "Windows 강제종료"); }
        finally { _modalOpen = false; }
        if (!ok)
        {
            Log("Windows " + what + " 취소", LogLevel.Info);
            return;
        }
        Log("Windows " + what + " 실행", LogLevel.Warning);
        try
        {
            if (restart)
            {
                PowerOps.ForceRestart();
            }
            else
            {
                PowerOps.ForceShutdown();
            }
        }
        catch (Exception e)
        {
            Log("Windows " + what + " 실패: " + e.Message, LogLevel.Error);
        }
    }

    // ─────────────────── 설정 / 트레이 / 단축키 ───────────────────

    private void OpenSettings()
    {
        // The window is shown first so the dialog has a visible owner.
        ShowFromTray();
        if (_modalOpen) return;
        bool wasStartup = _settings.RunAtStartup;
        var w = new SettingsWindow(_settings) { Owner = this };
        _hotkey!.Unregister();   // 재등록은 ApplySettings가 한다 — 중복 등록 방지
        _modalOpen = true;
        try
        {
            // On cancel, the previous hotkey is registered again quietly and nothing else is
            // applied.
            if (w.ShowDialog() != true) { ApplyHotkey(quiet: true); return; }
        }
        finally { _modalOpen = false; }
        SaveSettings();
        Log("설정 저장", LogLevel.Info);
        // The startup task is also re-enabled when the setting is on but StartupManager reports it
        // as not enabled.
        if (wasStartup != _settings.RunAtStartup || (_settings.RunAtStartup && !StartupManager.IsEnabled()))
        {
            var (ok, m) = _settings.RunAtStartup ? StartupManager.Enable() : StartupManager.Disable();
            if (ok) Log(_settings.RunAtStartup ? "컴퓨터 시작시 기동: 켬 (작업 스케줄러 등록)" : "컴퓨터 시작시 기동: 끔", LogLevel.Success);
            else Log("컴퓨터 시작시 기동 설정 실패: " + m, LogLevel.Error);
        }
        ApplySettings(startup: false);
    }

    private void ApplySettings(bool startup)
    {
        _pnlShutdown.Visibility = _settings.ShowShutdownButtons ? Visibility.Visible : Visibility.Collapsed;
        _ccLog.Visibility = _settings.ShowOperationLog ? Visibility.Visible : Visibility.Collapsed;
        _txtLogHidden.Visibility = _settings.ShowOperationLog ? Visibility.Collapsed : Visibility.Visible;
        // ApplyRemoteManage registers passive clients with the hub before ApplyPassiveListen
        // decides whether to listen.
        ApplyHotkey(startup);
        ApplyRemoteServer(startup);
        ApplyRemoteManage();
        ApplyPassiveListen(startup);
    }

    private void ApplyHotkey(bool quiet)
    {
        // Settings store the hotkey as numbers, which are cast back to WPF modifier and key
        // values.
        var mods = (ModifierKeys)_settings.HotkeyModifiers;
        var key = (Key)_settings.HotkeyKey;
        if (_settings.HotkeyEnabled)
        {
            if (_hotkey!.Register(mods, key))
            {
                if (!quiet) Log("단축키 등록: " + HotkeyManager.Format(mods, key), LogLevel.Info);
            }
            else
            {
                // 등록 실패 — 이전 단축키가 있으면 그대로 유지된다
                var prev = _hotkey.Active;
                Log("단축키 " + HotkeyManager.Format(mods, key) + " 등록 실패 (다른 프로그램이 사용 중일 수 있습니다)"
                    + (prev.HasValue ? " → 이전 단축키 " + HotkeyManager.Format(prev.Value.Item1, prev.Value.Item2) + " 유지" : ""),
                    LogLevel.Warning);
            }
        }
        else
        {
            _hotkey!.Unregister();
        }
        if (_tray != null)
            _tray.Text = Trim63(_settings.HotkeyEnabled
                ? $"LorreMex{AppInstance.TitleTag} ({HotkeyManager.Format(mods, key)})"
                : "LorreMex" + AppInstance.TitleTag);
    }

    private static string Trim63(string s) => s.Length <= 63 ? s : s[..63];

    private void SaveSettings()
    {
        // Bounds are taken only from a loaded window in normal state, so maximized or minimized
        // sizes never overwrite the saved ones.
        if (WindowState == WindowState.Normal && IsLoaded)
        {
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
        SettingsStore.Save(_settings);
    }

    private void RestoreWindowBounds(AppSettings s)
    {
        // A stored size of 300 or less counts as unset and falls back to 1000 by 720.
        Width  = s.WindowWidth  > 300 ? s.WindowWidth  : 1000;
        Height = s.WindowHeight > 300 ? s.WindowHeight : 720;
        // 저장된 위치가 모니터 좌표계 범위 안일 때만 적용한다
        if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop)
            && s.WindowLeft >= SystemParameters.VirtualScreenLeft - 50
            && s.WindowTop >= SystemParameters.VirtualScreenTop - 50
            && s.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
            && s.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    private void CreateTray()
    {
        var menu = new DForms.ContextMenuStrip();
        // Tray events come from WinForms, so each action is invoked on the WPF dispatcher.
        menu.Items.Add("열기", null, (_, _) => Dispatcher.Invoke(new Action(ShowFromTray)));
        menu.Items.Add("설정", null, (_, _) =>
        {
            // While a dialog is open, "설정" only brings the window forward.
            if (!_modalOpen) Dispatcher.Invoke(new Action(OpenSettings));
            else Dispatcher.Invoke(new Action(ShowFromTray));
        });
        menu.Items.Add(new DForms.ToolStripSeparator());
        menu.Items.Add("완전 종료", null, (_, _) => Dispatcher.Invoke(new Action(ExitApp)));
        _tray = new DForms.NotifyIcon
        {
            Icon = AppIcon.Icon,
            Text = Trim63("LorreMex" + AppInstance.TitleTag),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == DForms.MouseButtons.Left) Dispatcher.Invoke(new Action(ShowFromTray));
        };
    }

    public void ShowFromTray()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void HideToTray()
    {
        SaveSettings();
        Hide();
        // The balloon tip is shown only the first time the window is hidden in each run.
        if (!_trayTipShown && _tray != null)
        {
            _trayTipShown = true;
            var hint = _settings.HotkeyEnabled
                ? " 단축키 " + HotkeyManager.Format((ModifierKeys)_settings.HotkeyModifiers, (Key)_settings.HotkeyKey) + "로 다시 열 수 있습니다."
                : "";
            _tray.ShowBalloonTip(2500, "LorreMex" + AppInstance.TitleTag,
                "트레이에서 계속 실행 중입니다." + hint, DForms.ToolTipIcon.Info);
        }
    }

    private void ToggleVisibility()
    {
        // The window is hidden only when it is visible, active and not minimized. In any other
        // case it is shown, so a window behind others comes to the front.
        if (IsVisible && IsActive && WindowState != WindowState.Minimized)
        {
            HideToTray();
            return;
        }
        ShowFromTray();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape anywhere in the window is consumed and either exits or hides, depending on
        // EscAction.
        if (e.Key != Key.Escape) return;

        e.Handled = true;
        if (_settings.EscAction == EscAction.Exit) ExitApp();
        else HideToTray();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // When _exiting is already set, ExitApp or the session-end path has already cleaned up, so
        // the close goes ahead without cleaning up again.
        if (!_exiting)
        {
            // 창을 닫으면 설정에 따라 트레이로 숨긴다
            if (_settings.EscAction == EscAction.HideToTray)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            _exiting = true;
            Cleanup();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The application shuts down once the main window has closed.
        Application.Current.Shutdown();
    }

    public void OnSessionEnding()
    {
        // Cleans up without closing the window. Setting _exiting first stops a later close from
        // running Cleanup again.
        if (_exiting) return;
        _exiting = true;
        OperationLogFile.Append(DateTime.Now, "Windows 세션 종료");
        Cleanup();
    }

    public void ExitApp()
    {
        if (_exiting) return;
        // Cleanup runs before Close, and _exiting is set first, so OnClosing lets the close
        // through instead of hiding to the tray.
        _exiting = true;
        Cleanup();
        Close();
        Application.Current.Shutdown();
    }

    private void Cleanup()
    {
        OperationLogFile.Append(DateTime.Now, "프로그램 종료");
        // The timer is stopped before anything is disposed, so no refresh runs during teardown.
        // Settings are saved while the window bounds can still be read.
        _statusTimer.Stop();
        SaveSettings();
        _logWindows.CloseAll();
        foreach (var w in _viewers.Values.ToList()) w.Close();
        // Only remote groups have a client. The local group has none.
        foreach (var g in _groups) g.Client?.Dispose();
        _passiveHub.Dispose();
        _remoteServer.Dispose();
        _indicator?.Close();
        _hotkey?.Dispose();
        // 종료되면 트레이 아이콘이 남아있지 않게 지운다
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    private static bool IsAdmin()
    {
        // Any error while checking the role is treated as not being an administrator.
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>
    /// Time limit passed to each local service start or stop.
    /// </summary>
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(60);
}
