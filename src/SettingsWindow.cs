/*
 * Builds the modal settings dialog from Settings.xaml and fills its controls from an AppSettings
 * object. Values are written back into that same object only when OK passes validation, and Save
 * then sets DialogResult. Passive manager entries and remote targets are edited as clones in two
 * observable lists, so Add, Update and Delete change only the window's copies until Save clones
 * them out again. In each section, one port box is shared by two connection modes, and a "shown
 * mode" field records which mode the box currently holds. That lets the typed port be stored
 * before the box is refilled. A captured hotkey sits in pending fields until Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorreMex.Remote;

namespace LorreMex;

/// <summary>
/// Every control field is looked up by name once in the constructor. The remaining fields hold edit
/// state that is copied into AppSettings only by Save, so Cancel or Esc leave the settings
/// untouched.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The settings object passed in by the caller. Save writes into it directly instead of
    /// returning a new object.
    /// </summary>
    private readonly AppSettings _s;
    private readonly CheckBox _startup, _hotkey, _opLog, _shutdownButtons, _confirmLocal, _confirmRemote;
    private readonly TextBox _hotkeyBox;
    private readonly ComboBox _logMode, _esc;
    /// <summary>
    /// Pending hotkey chosen in the capture box. It is shown by ShowHotkey and saved as integers by
    /// Save.
    /// </summary>
    private ModifierKeys _mods;
    private Key _key;

    public SettingsWindow(AppSettings current)
    {
        _s = current;
        Title = "설정" + AppInstance.TitleTag;
        Width = 800;
        Height = 720;
        MinHeight = 560;
        ResizeMode = ResizeMode.CanResize;
        FontFamily = new FontFamily("Malgun Gothic");
        FontSize = 13;
        Background = Brushes2.Make("#FAFAFA");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        AppIcon.Apply(this);

        // Each Find call below looks up a named element in the loaded page, so a control renamed
        // in Settings.xaml must be renamed here as well.
        var page = XamlLoader.LoadElement("Settings.xaml");
        Content = page;
        _startup = XamlLoader.Find<CheckBox>(page, "chkStartup");
        _hotkey = XamlLoader.Find<CheckBox>(page, "chkHotkey");
        _opLog = XamlLoader.Find<CheckBox>(page, "chkOpLog");
        _shutdownButtons = XamlLoader.Find<CheckBox>(page, "chkShutdownButtons");
        _confirmLocal = XamlLoader.Find<CheckBox>(page, "chkConfirmLocal");
        _confirmRemote = XamlLoader.Find<CheckBox>(page, "chkConfirmRemote");
        _hotkeyBox = XamlLoader.Find<TextBox>(page, "txtHotkey");
        _logMode = XamlLoader.Find<ComboBox>(page, "cmbLogMode");
        _esc = XamlLoader.Find<ComboBox>(page, "cmbEsc");
        XamlLoader.Find<TextBlock>(page, "txtDataPath").Text = "설정 파일: " + SettingsStore.SettingsPath + "\n작업 로그 파일: " + OperationLogFile.Folder;

        _startup.IsChecked = current.RunAtStartup;
        _hotkey.IsChecked = current.HotkeyEnabled;
        _opLog.IsChecked = current.ShowOperationLog;
        _shutdownButtons.IsChecked = current.ShowShutdownButtons;
        _confirmLocal.IsChecked = current.ConfirmLocalStartStop;
        _confirmRemote.IsChecked = current.ConfirmRemoteStartStop;
        // Enum values are cast straight to combo indexes. The item order in Settings.xaml must
        // therefore match the enum order.
        _logMode.SelectedIndex = (int)current.LogWindowMode;
        _esc.SelectedIndex = (int)current.EscAction;
        _mods = (ModifierKeys)current.HotkeyModifiers;
        _key = (Key)current.HotkeyKey;
        ShowHotkey();
        // A yellow background marks the box while it is capturing keys.
        _hotkeyBox.GotKeyboardFocus += (_, _) => _hotkeyBox.Background = Brushes2.Make("#FFF8E1");
        // On leaving the box, the text returns to the last complete hotkey. This discards a
        // partial "modifiers…" display or the hint message that OnHotkeyKeyDown may have left
        // there.
        _hotkeyBox.LostKeyboardFocus += (_, _) => { _hotkeyBox.Background = Brushes2.Make("#FAFAFA"); ShowHotkey(); };
        _hotkeyBox.PreviewKeyDown += OnHotkeyKeyDown;

        _server = XamlLoader.Find<CheckBox>(page, "chkServer");
        _activeListen = XamlLoader.Find<CheckBox>(page, "chkActiveListen");
        _allowView = XamlLoader.Find<CheckBox>(page, "chkAllowView");
        _allowControl = XamlLoader.Find<CheckBox>(page, "chkAllowControl");
        _requireApproval = XamlLoader.Find<CheckBox>(page, "chkRequireApproval");
        _serverMode = XamlLoader.Find<ComboBox>(page, "cmbServerMode");
        _serverPort = XamlLoader.Find<TextBox>(page, "txtServerPort");
        _serverPortHint = XamlLoader.Find<TextBlock>(page, "txtServerPortHint");
        _pwd1 = XamlLoader.Find<PasswordBox>(page, "pwdServer");
        _pwd2 = XamlLoader.Find<PasswordBox>(page, "pwdServer2");
        _pwState = XamlLoader.Find<TextBlock>(page, "txtPwState");
        _serverInfo = XamlLoader.Find<TextBlock>(page, "txtServerInfo");
        _sshPort = current.RemoteServerSshPort;
        _tcpPort = current.RemoteServerTcpPort;
        _server.IsChecked = current.RemoteServerEnabled;
        _activeListen.IsChecked = current.RemoteServerActiveListen;
        _allowView.IsChecked = current.RemoteAllowView;
        _allowControl.IsChecked = current.RemoteAllowControl;
        _requireApproval.IsChecked = current.RemoteRequireApproval;
        // The handler is attached before the saved mode is assigned. When that assignment changes
        // the selection, OnServerModeChanged fills the port box and hint from _sshPort or
        // _tcpPort.
        _serverMode.SelectionChanged += (_, _) => OnServerModeChanged();
        _serverMode.SelectedIndex = (int)current.RemoteServerMode;
        // The stored hash is never shown. Only its presence decides which hint appears, and
        // leaving both password boxes empty keeps it.
        _pwState.Text = string.IsNullOrEmpty(current.RemotePasswordHash)
            ? "비밀번호가 설정되어 있지 않습니다. 원격 접속을 허용하려면 입력하세요."
            : "비밀번호가 설정되어 있습니다. 바꿀 때만 입력하세요.";
        _allowView.Checked += (_, _) => _allowControl.IsEnabled = true;
        _allowView.Unchecked += (_, _) => { _allowControl.IsChecked = false; _allowControl.IsEnabled = false; };
        _allowControl.IsEnabled = _allowView.IsChecked == true;
        UpdateServerInfo();

        _pmList = XamlLoader.Find<ListBox>(page, "lstPassive");
        _pmAddr = XamlLoader.Find<TextBox>(page, "txtPmAddr");
        _pmCode = XamlLoader.Find<TextBox>(page, "txtPmCode");
        _pmPort = XamlLoader.Find<TextBox>(page, "txtPmPort");
        _pmMode = XamlLoader.Find<ComboBox>(page, "cmbPmMode");
        _pmResult = XamlLoader.Find<TextBlock>(page, "txtPmResult");
        // Clones keep the window's edits away from current.PassiveManagers until Save replaces
        // that list.
        foreach (var m in current.PassiveManagers)
            _pms.Add(m.Clone());
        _pmList.ItemsSource = _pms;
        _pmList.SelectionChanged += (_, _) => ShowPm(_pmList.SelectedItem as PassiveManager);
        _pmMode.SelectionChanged += (_, _) =>
        {
            // The port changes only when the box is empty or still holds a default. For example,
            // 9990 becomes 2224 when index 0 is picked, but a custom 5000 stays.
            if (_pmPort.Text == "" || _pmPort.Text == "9990" || _pmPort.Text == "2224")
                _pmPort.Text = _pmMode.SelectedIndex == 0 ? "2224" : "9990";
        };
        // Starts the entry form with mode index 1 and port 9990.
        ClearPmForm();
        XamlLoader.Find<Button>(page, "btnPmNew").Click += (_, _) => { _pmList.SelectedItem = null; ClearPmForm(); };
        XamlLoader.Find<Button>(page, "btnPmAdd").Click += (_, _) => AddPm();
        XamlLoader.Find<Button>(page, "btnPmUpdate").Click += (_, _) => UpdatePm();
        XamlLoader.Find<Button>(page, "btnPmDelete").Click += (_, _) => DeletePm();

        _manage = XamlLoader.Find<CheckBox>(page, "chkManage");
        _passiveMode = XamlLoader.Find<ComboBox>(page, "cmbPassiveMode");
        _passivePort = XamlLoader.Find<TextBox>(page, "txtPassivePort");
        _targets = XamlLoader.Find<ListBox>(page, "lstTargets");
        _addr = XamlLoader.Find<TextBox>(page, "txtAddr");
        _hostname = XamlLoader.Find<TextBox>(page, "txtHostname");
        _port = XamlLoader.Find<TextBox>(page, "txtPort");
        _code = XamlLoader.Find<TextBox>(page, "txtCode");
        _mode = XamlLoader.Find<ComboBox>(page, "cmbMode");
        _direction = XamlLoader.Find<ComboBox>(page, "cmbDirection");
        _pwdTarget = XamlLoader.Find<PasswordBox>(page, "pwdTarget");
        _pwTargetState = XamlLoader.Find<TextBlock>(page, "txtPwTarget");
        _test = XamlLoader.Find<TextBlock>(page, "txtTest");
        _lblAddr = XamlLoader.Find<TextBlock>(page, "lblAddr");
        _lblMode = XamlLoader.Find<FrameworkElement>(page, "lblMode");
        _lblPort = XamlLoader.Find<FrameworkElement>(page, "lblPort");
        _lblCode = XamlLoader.Find<FrameworkElement>(page, "lblCode");
        _pnlCode = XamlLoader.Find<FrameworkElement>(page, "pnlCode");
        _btnTest = XamlLoader.Find<Button>(page, "btnTest");

        _manage.IsChecked = current.RemoteManageEnabled;
        _passiveSshPort = current.PassiveListenSshPort;
        _passiveTcpPort = current.PassiveListenTcpPort;
        _passiveMode.SelectionChanged += (_, _) =>
        {
            // 수신 포트도 현재 값을 기억해 둔다 (켜 둔 채로 [확인]을 눌러도 남도록 한다)
            if (_shownPassiveMode == 0 && int.TryParse(_passivePort.Text, out var pa)) _passiveSshPort = pa;
            if (_shownPassiveMode == 1 && int.TryParse(_passivePort.Text, out var pb)) _passiveTcpPort = pb;
            // After the old mode's port is stored, the box is refilled with the port remembered
            // for the newly selected mode.
            _shownPassiveMode = _passiveMode.SelectedIndex;
            _passivePort.Text = (_shownPassiveMode == 0 ? _passiveSshPort : _passiveTcpPort).ToString();
        };
        // Like the server mode above, this assignment runs the handler, which puts the saved
        // passive port into the box.
        _passiveMode.SelectedIndex = (int)current.PassiveListenMode;
        foreach (var t in current.Targets)
            _items.Add(new TargetItem(t.Clone()));
        _targets.ItemsSource = _items;
        _targets.SelectionChanged += (_, _) => ShowTarget(_targets.SelectedItem as TargetItem);
        _mode.SelectionChanged += (_, _) =>
        {
            // Same default-port swap as for passive managers: 2222 for index 0 and 9988 otherwise,
            // unless the user typed another port.
            if (_port.Text == "" || _port.Text == "9988" || _port.Text == "2222")
                _port.Text = _mode.SelectedIndex == 0 ? "2222" : "9988";
        };
        _direction.SelectionChanged += (_, _) => OnDirectionChanged();
        XamlLoader.Find<Button>(page, "btnNewCode").Click += (_, _) => _code.Text = RemoteTarget.NewAccessCode();
        // ClearForm is run once so the form starts in Active direction with defaults and the
        // matching controls enabled.
        ClearForm();
        XamlLoader.Find<Button>(page, "btnNew").Click += (_, _) => { _targets.SelectedItem = null; ClearForm(); };
        XamlLoader.Find<Button>(page, "btnAddTarget").Click += (_, _) => AddTarget();
        XamlLoader.Find<Button>(page, "btnUpdateTarget").Click += (_, _) => UpdateTarget();
        XamlLoader.Find<Button>(page, "btnDeleteTarget").Click += (_, _) => DeleteTarget();
        // The async handler lets the connection test run without blocking the window. TestTarget
        // disables the button meanwhile.
        _btnTest.Click += async (_, _) => await TestTarget();

        XamlLoader.Find<Button>(page, "btnOk").Click += (_, _) => Save();
        XamlLoader.Find<Button>(page, "btnCancel").Click += (_, _) => Close();
        PreviewKeyDown += (_, e) =>
        {
            // The window's tunnelling PreviewKeyDown runs before the capture box's handler. Esc
            // closes the dialog except while the hotkey box has focus, where it is treated as a
            // key press instead.
            if (e.Key == Key.Escape && !_hotkeyBox.IsKeyboardFocused)
                Close();
        };
    }

    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        // Marking every key handled stops the TextBox from inserting the typed character. Only the
        // Tab case below undoes this.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Alt+F4
        // would otherwise be read as just "System".
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // Win 키는 눌려 있는지 직접 확인해 조합에 넣는다
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= ModifierKeys.Windows;
        // A lone modifier press only previews the modifiers with a trailing ellipsis and leaves
        // the stored hotkey unchanged.
        if (key is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            _hotkeyBox.Text = HotkeyManager.Format(mods, Key.None) + "…";
            return;
        }
        if (key == Key.Tab && mods == ModifierKeys.None)
        {
            e.Handled = false;          // 단축키로 쓰지 않고 포커스 이동에 넘긴다
            return;
        }
        // Shift alone is not enough. Ctrl+Shift+F is accepted, while Shift+F only shows the hint
        // and keeps the previous hotkey.
        if ((mods & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == 0)
        {
            _hotkeyBox.Text = "Ctrl / Alt / Win 중 하나와 함께 누르세요";
            return;
        }
        _mods = mods;
        _key = key;
        ShowHotkey();
    }

    private void ShowHotkey() => _hotkeyBox.Text = HotkeyManager.Format(_mods, _key);

    // 원격 포트는 방식별로 다른 값을 쓴다 - 서버/대상 방식이 바뀔 때 입력칸을 함께 바꾼다
    private int _shownMode = -1;
    /// <summary>
    /// Controls for allowing this PC to be managed remotely.
    /// </summary>
    private readonly CheckBox _server, _activeListen, _allowView, _allowControl, _requireApproval;
    private readonly ComboBox _serverMode;
    private readonly TextBox _serverPort;
    private readonly TextBlock _serverPortHint, _pwState, _serverInfo;
    private readonly PasswordBox _pwd1, _pwd2;
    private int _sshPort, _tcpPort;                 // 서버 사용 여부와 무관하게 기억해 둔다

    private readonly ObservableCollection<PassiveManager> _pms = new();
    private readonly ListBox _pmList;
    private readonly TextBox _pmAddr, _pmCode, _pmPort;
    private readonly ComboBox _pmMode;
    private readonly TextBlock _pmResult;
    private int _shownPassiveMode = -1;             // Passive 수신 포트 입력칸에 보이는 방식

    private readonly CheckBox _manage;
    private readonly ComboBox _passiveMode;
    private readonly TextBox _passivePort;
    /// <summary>
    /// Remembered passive listening ports for both modes. They work like _sshPort and _tcpPort,
    /// with _shownPassiveMode as the index in the box.
    /// </summary>
    private int _passiveSshPort, _passiveTcpPort;
    private readonly ListBox _targets;
    private readonly TextBox _addr, _hostname, _port, _code;
    private readonly ComboBox _mode, _direction;
    private readonly PasswordBox _pwdTarget;
    private readonly TextBlock _pwTargetState, _test, _lblAddr;
    private readonly FrameworkElement _lblMode, _lblPort, _lblCode, _pnlCode;
    private readonly Button _btnTest;
    /// <summary>
    /// The target list wrappers. Their Target objects are clones until Save clones them again into
    /// AppSettings.
    /// </summary>
    private readonly ObservableCollection<TargetItem> _items = new();

    private void OnServerModeChanged()
    {
        // 방식을 바꾸기 전에 입력칸의 포트를 기억해 둔다
        if (_shownMode == 0 && int.TryParse(_serverPort.Text, out var a)) _sshPort = a;
        if (_shownMode == 1 && int.TryParse(_serverPort.Text, out var b)) _tcpPort = b;
        _shownMode = _serverMode.SelectedIndex;
        _serverPort.Text = (_shownMode == 0 ? _sshPort : _tcpPort).ToString();
        _serverPortHint.Text = _shownMode == 0 ? "기본 2222" : "기본 9988";
        UpdateServerInfo();
    }

    private void UpdateServerInfo()
    {
        // If no local IPv4 address is found, the line shows a placeholder instead of an empty
        // list.
        var ips = NetInfo.LocalIPv4();
        _serverInfo.Text =
            $"이 PC: {Environment.MachineName}   IP: {(ips.Count == 0 ? "(확인 안 됨)" : string.Join(", ", ips))}\n" +
            "Active: 관리 PC의 [관리 대상 PC]에 위 IP, 같은 통신 방식과 포트, 접속 비밀번호를 입력합니다.\n" +
            "Passive: 관리 PC에서 받은 접속 코드를 위 [Passive 접속]에 입력하고, 관리 PC에는 접속 비밀번호를 입력합니다.\n" +
            "Active 수신을 켜면 Windows 방화벽에 해당 TCP 포트를 자동으로 열고, 끄면 규칙을 지웁니다.\n" +
            "원격에서는 이 PC에 등록된 서비스만 보고 Start / Stop 할 수 있습니다.";
    }

    // ------ Passive 접속: 이 PC가 먼저 접속해 두는 관리 PC ------

    private void ClearPmForm()
    {
        _pmAddr.Text = _pmCode.Text = "";
        _pmMode.SelectedIndex = 1;
        _pmPort.Text = "9990";
        _pmResult.Text = "";
    }

    /// <summary>
    /// A null selection, for example right after New or Delete, leaves the form as it is.
    /// </summary>
    private void ShowPm(PassiveManager? m)
    {
        if (m is null) return;
        _pmAddr.Text = m.Address;
        _pmCode.Text = m.AccessCode;
        _pmMode.SelectedIndex = (int)m.Mode;
        _pmPort.Text = m.Port.ToString();
        _pmResult.Text = "";
    }

    /// <summary>
    /// Builds a new PassiveManager from the form and returns the first error message, or null when
    /// it is valid. m is always assigned, but Port is set only after every check passes. The code
    /// is trimmed and upper-cased, and Math.Max turns a missing selection (-1) into mode 0.
    /// </summary>
    private string? ReadPm(out PassiveManager m)
    {
        m = new PassiveManager
        {
            Address = _pmAddr.Text.Trim(),
            AccessCode = _pmCode.Text.Trim().ToUpperInvariant(),
            Mode = (RemoteMode)Math.Max(0, _pmMode.SelectedIndex),
        };
        if (m.Address.Length == 0) return "관리 PC 주소를 입력하세요.";
        if (m.AccessCode.Length < 4) return "관리 PC에서 받은 접속 코드를 입력하세요.";
        if (!int.TryParse(_pmPort.Text.Trim(), out var port) || port is < 1 or > 65535)
            return "포트는 1~65535 사이 숫자로 입력하세요.";
        m.Port = port;
        return null;
    }

    private void AddPm()
    {
        var err = ReadPm(out var m);
        if (err != null) { ShowResult(_pmResult, err, false); return; }
        // Selecting the new entry runs ShowPm, which reloads the form from it and clears the
        // result text. The success message is shown after that.
        _pms.Add(m);
        _pmList.SelectedItem = m;
        ShowResult(_pmResult, "추가했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    private void UpdatePm()
    {
        if (_pmList.SelectedItem is not PassiveManager cur)
        { ShowResult(_pmResult, "수정할 항목을 목록에서 고르세요.", false); return; }
        var err = ReadPm(out var m);
        if (err != null) { ShowResult(_pmResult, err, false); return; }
        // Replacing the element at the same index, instead of editing it, keeps list order and
        // makes the ObservableCollection refresh that row.
        var idx = _pms.IndexOf(cur);
        m.Id = cur.Id;                      // 식별자는 유지한다
        _pms[idx] = m;
        _pmList.SelectedItem = m;
        ShowResult(_pmResult, "수정했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    private void DeletePm()
    {
        if (_pmList.SelectedItem is not PassiveManager cur)
        { ShowResult(_pmResult, "삭제할 항목을 목록에서 고르세요.", false); return; }
        _pms.Remove(cur);
        ClearPmForm();
        ShowResult(_pmResult, "삭제했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    /// <summary>
    /// Direction index 1 is the Passive direction. Everything that hides or skips address, mode and
    /// port checks this property.
    /// </summary>
    private bool FormIsPassive => _direction.SelectedIndex == 1;

    // 대상 PC가 먼저 접속해 오는 방식은 주소·방식·포트를 쓰지 않으므로 입력할 게 없다
    private void OnDirectionChanged()
    {
        var p = FormIsPassive;
        _lblAddr.Text = p ? "대상 IP (자동)" : "대상 IP";
        _addr.IsEnabled = !p;
        _mode.IsEnabled = !p;
        _port.IsEnabled = !p;
        _lblMode.Opacity = _lblPort.Opacity = p ? 0.4 : 1;
        _lblCode.Visibility = _pnlCode.Visibility = p ? Visibility.Visible : Visibility.Collapsed;
        _btnTest.IsEnabled = !p;
        // A Passive target needs an access code, so one is generated when the box is empty. A code
        // already in the box is kept.
        if (p && string.IsNullOrEmpty(_code.Text)) _code.Text = RemoteTarget.NewAccessCode();
    }

    private void ClearForm()
    {
        // Setting index 0 may not raise SelectionChanged if it is already 0, so OnDirectionChanged
        // is also called at the end to update the controls.
        _direction.SelectedIndex = 0;
        _addr.Text = "";
        _hostname.Text = "";
        _code.Text = "";
        _mode.SelectedIndex = 1;
        _port.Text = "9988";
        _pwdTarget.Password = "";
        _pwTargetState.Text = "대상 PC의 접속 비밀번호";
        _test.Text = "";
        OnDirectionChanged();
    }

    private void ShowTarget(TargetItem? item)
    {
        if (item == null) return;
        var t = item.Target;
        _direction.SelectedIndex = (int)t.Direction;
        // Passive 대상은 지난번에 접속해 온 주소를 보여 준다
        _addr.Text = t.Direction == ConnectDirection.Passive ? t.LastAddress : t.Address;
        _hostname.Text = t.Hostname;
        _code.Text = t.AccessCode;
        _mode.SelectedIndex = (int)t.Mode;
        _port.Text = t.Port.ToString();
        // A stored password is never loaded back into the box. The label only says whether one
        // exists, and an empty box during Update keeps it.
        _pwdTarget.Password = "";
        _pwTargetState.Text = string.IsNullOrEmpty(t.ProtectedPassword) ? "비밀번호 없음 - 입력하세요" : "저장됨 (바꿀 때만 입력)";
        _test.Text = "";
        OnDirectionChanged();
    }

    /// <summary>
    /// Returns an error message or null. For Passive, only the code is checked and the port is
    /// parsed leniently, so bad text leaves 0. For Active, the address must be non-empty with no
    /// spaces and the port must be 1–65535.
    /// </summary>
    private string? ReadForm(out string addr, out RemoteMode mode, out int port)
    {
        addr = _addr.Text.Trim();
        mode = (RemoteMode)Math.Max(0, _mode.SelectedIndex);
        port = 0;
        if (FormIsPassive)
        {
            if (_code.Text.Trim().Length < 4) return "[새 코드]를 눌러 접속 코드를 만드세요.";
            int.TryParse(_port.Text.Trim(), out port);
            return null;
        }
        if (addr.Length == 0) return "대상 IP를 입력하세요.";
        if (addr.Contains(' ')) return "대상 IP에 공백이 있습니다.";
        if (!int.TryParse(_port.Text.Trim(), out port) || port is < 1 or > 65535)
            return "포트는 1~65535 사이 숫자로 입력하세요.";
        return null;
    }

    private void AddTarget()
    {
        var err = ReadForm(out var addr, out var mode, out var port);
        if (err == null && _pwdTarget.Password.Length == 0) err = "비밀번호를 입력하세요.";
        // Active duplicates are found by address (case-insensitive) plus port. The same IP with a
        // different port is allowed.
        if (err == null && !FormIsPassive && _items.Any(i => i.Target.Direction == ConnectDirection.Active
            && string.Equals(i.Target.Address, addr, StringComparison.OrdinalIgnoreCase) && i.Target.Port == port))
            err = "같은 IP와 포트가 이미 등록되어 있습니다.";
        // Passive codes are compared against every item, case-insensitively. Active items store an
        // empty code, so they cannot match a code of four or more characters.
        if (err == null && FormIsPassive && _items.Any(i => string.Equals(i.Target.AccessCode, _code.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
            err = "같은 접속 코드가 이미 있습니다. [새 코드]를 누르세요.";
        if (err != null) { ShowTest(err, false); return; }

        var target = new RemoteTarget
        {
            Direction = FormIsPassive ? ConnectDirection.Passive : ConnectDirection.Active,
            AccessCode = FormIsPassive ? _code.Text.Trim() : "",
            Address = FormIsPassive ? "" : addr,
            Mode = mode,
            Port = port > 0 ? port : 9988,
            Hostname = _hostname.Text.Trim(),
            ProtectedPassword = RemoteSecurity.Protect(_pwdTarget.Password),
        };
        var it = new TargetItem(target);
        _items.Add(it);
        _targets.SelectedItem = it;
        ShowTest(FormIsPassive
            ? "추가했습니다. 대상 PC의 [원격 접속 허용 → Passive 접속]에 이 PC 주소와 코드 "
              + target.AccessCode + "를 입력하세요."
            : "추가했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    private void UpdateTarget()
    {
        if (_targets.SelectedItem is not TargetItem item)
        { ShowTest("수정할 PC를 목록에서 고르세요.", false); return; }
        var err = ReadForm(out var addr, out var mode, out var port);
        if (err != null) { ShowTest(err, false); return; }

        var t = item.Target;
        var newDir = FormIsPassive ? ConnectDirection.Passive : ConnectDirection.Active;
        // The hostname is cleared when the direction or the active address changes, so an old
        // alias is not kept for a different PC. A hostname typed in the form that differs from the
        // old one is then applied by the line below.
        var oldHostname = t.Hostname;
        if (newDir != t.Direction || (newDir == ConnectDirection.Active && !string.Equals(t.Address, addr, StringComparison.OrdinalIgnoreCase)))
            t.Hostname = "";                              // 대상이 바뀌면 별칭은 새로 받는다
        t.Direction = newDir;
        // In Passive direction, Address, Mode and Port are left as they were. Only the access code
        // is taken from the form.
        if (newDir == ConnectDirection.Passive)
        {
            t.AccessCode = _code.Text.Trim();             // 받는 쪽 대상은 주소·방식·포트가 없다
        }
        else
        {
            t.Address = addr;
            t.Mode = mode;
            t.Port = port;
        }
        if (_hostname.Text.Trim().Length > 0 && _hostname.Text.Trim() != oldHostname) t.Hostname = _hostname.Text.Trim();
        // An empty password box keeps the stored password. Add, by contrast, requires one.
        if (_pwdTarget.Password.Length > 0) t.ProtectedPassword = RemoteSecurity.Protect(_pwdTarget.Password);
        // The Target is edited in place, so Label and ModeText change notifications must be raised
        // by hand for the list row to redraw.
        item.Changed();
        ShowTarget(item);
        ShowTest("수정했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    private void DeleteTarget()
    {
        if (_targets.SelectedItem is not TargetItem item)
        { ShowTest("삭제할 PC를 목록에서 고르세요.", false); return; }
        // Only targets ask for confirmation before deletion. Passive manager entries are removed
        // at once.
        if (!Dialogs.Confirm(this, item.Label + " 을(를) 관리 대상에서 삭제할까요?", "삭제")) return;
        _items.Remove(item);
        ClearForm();
        ShowTest("삭제했습니다. [확인]을 누르면 저장됩니다.", true);
    }

    private async Task TestTarget()
    {
        var err = ReadForm(out var addr, out var mode, out var port);
        if (err != null) { ShowTest(err, false); return; }
        var pwd = _pwdTarget.Password;
        // If no new password is typed, the stored password of the selected list entry is used, so
        // an existing target can be retested without typing it again.
        if (pwd.Length == 0 && _targets.SelectedItem is TargetItem it)
            pwd = RemoteSecurity.Unprotect(it.Target.ProtectedPassword);
        if (pwd.Length == 0) { ShowTest("비밀번호를 입력하세요.", false); return; }

        _btnTest.IsEnabled = false;
        ShowTest($"{addr}:{port} 연결 중…", true);
        try
        {
            // The probe target carries only address, mode and port. The returned host name is what
            // the test reports on success.
            var host = await RemoteClient.TestAsync(new RemoteTarget { Address = addr, Mode = mode, Port = port }, pwd);
            _hostname.Text = host;                    // 이 별칭이 저장될 때 대상에 함께 들어간다
            // The selected item's host name is updated only if its address still matches the
            // tested address. Testing a different address typed over a selected entry leaves that
            // entry's name alone.
            if (_targets.SelectedItem is TargetItem cur && string.Equals(cur.Target.Address, addr, StringComparison.OrdinalIgnoreCase))
            { cur.Target.Hostname = host; cur.Changed(); }
            ShowTest("연결 성공: " + host, true);
        }
        catch (Exception ex)
        {
            ShowTest("연결 실패: " + RemoteClient.Friendly(ex), false);
        }
        finally { _btnTest.IsEnabled = !FormIsPassive; }
    }

    private void ShowTest(string msg, bool ok) => ShowResult(_test, msg, ok);

    /// <summary>
    /// Success and failure are told apart only by colour, using the Running and Stopped brushes.
    /// </summary>
    private static void ShowResult(TextBlock tb, string msg, bool ok)
    {
        tb.Text = msg;
        tb.Foreground = ok ? Brushes2.Running : Brushes2.Stopped;
    }

    private void Save()
    {
        // 포트는 한 칸을 모드별로 돌려 쓰므로, 현재 모드의 칸에서 값을 다시 읽어 둔다
        if (!int.TryParse(_serverPort.Text.Trim(), out var curPort) || curPort is < 1 or > 65535)
        { Fail(1, "Active 수신 포트는 1~65535 사이 숫자로 입력하세요."); return; }
        // The box value belongs to the mode currently shown, so it is stored into the matching
        // remembered port. The other mode keeps the value it had at its last switch.
        if (_serverMode.SelectedIndex == 0) _sshPort = curPort; else _tcpPort = curPort;
        if (!int.TryParse(_passivePort.Text.Trim(), out var passivePort) || passivePort is < 1 or > 65535)
        { Fail(2, "Passive 수신 포트는 1~65535 사이 숫자로 입력하세요."); return; }
        if (_passiveMode.SelectedIndex == 0) _passiveSshPort = passivePort; else _passiveTcpPort = passivePort;

        // newHash stays null when both boxes are empty, which tells the write-back below to keep
        // the existing hash and salt.
        string? newHash = null, newSalt = null;
        if (_pwd1.Password.Length > 0 || _pwd2.Password.Length > 0)
        {
            if (_pwd1.Password != _pwd2.Password) { Fail(1, "접속 비밀번호와 확인이 다릅니다."); return; }
            if (_pwd1.Password.Length < 4) { Fail(1, "접속 비밀번호는 4자 이상으로 입력하세요."); return; }
            (newHash, newSalt) = RemoteSecurity.HashPassword(_pwd1.Password);
        }
        // A password counts as present if one is being set now or a hash was already stored.
        var hasStoredPassword = newHash != null || !string.IsNullOrEmpty(_s.RemotePasswordHash);
        // 원격 접속을 허용하려면 접속 비밀번호가 있어야 한다
        if (_server.IsChecked == true && !hasStoredPassword)
        { Fail(1, "원격 접속을 허용하려면 접속 비밀번호를 정하세요."); return; }
        // Active 수신이나 Passive 접속 중 하나는 있어야 관리 PC와 이어진다
        if (_server.IsChecked == true && _activeListen.IsChecked != true && _pms.Count == 0)
        { Fail(1, "원격 접속 허용을 켜려면 Active 수신을 켜거나 Passive 접속을 하나 이상 추가하세요."); return; }

        // All checks above return before this point, so a failed Save leaves _s completely
        // unchanged.
        _s.RunAtStartup = _startup.IsChecked == true;
        _s.HotkeyEnabled = _hotkey.IsChecked == true;
        _s.HotkeyModifiers = (int)_mods;
        _s.HotkeyKey = (int)_key;
        _s.ShowOperationLog = _opLog.IsChecked == true;
        _s.ShowShutdownButtons = _shutdownButtons.IsChecked == true;
        _s.ConfirmLocalStartStop = _confirmLocal.IsChecked == true;
        _s.ConfirmRemoteStartStop = _confirmRemote.IsChecked == true;
        _s.LogWindowMode = (LogWindowMode)Math.Max(0, _logMode.SelectedIndex);
        _s.EscAction = (EscAction)Math.Max(0, _esc.SelectedIndex);
        _s.RemoteServerEnabled = _server.IsChecked == true;
        _s.RemoteServerActiveListen = _activeListen.IsChecked == true;
        _s.RemoteServerMode = (RemoteMode)Math.Max(0, _serverMode.SelectedIndex);
        _s.RemoteServerSshPort = _sshPort;
        _s.RemoteServerTcpPort = _tcpPort;
        if (newHash != null) { _s.RemotePasswordHash = newHash; _s.RemotePasswordSalt = newSalt; }
        // Cloning again keeps later edits in this window from reaching the saved list.
        _s.PassiveManagers = _pms.Select(m => m.Clone()).ToList();
        _s.RemoteAllowView = _allowView.IsChecked == true;
        // Control is saved only together with view permission, whatever the control box shows.
        _s.RemoteAllowControl = _allowView.IsChecked == true && _allowControl.IsChecked == true;
        _s.RemoteRequireApproval = _requireApproval.IsChecked == true;
        _s.RemoteManageEnabled = _manage.IsChecked == true;
        _s.PassiveListenMode = (RemoteMode)Math.Max(0, _passiveMode.SelectedIndex);
        _s.PassiveListenSshPort = _passiveSshPort;
        _s.PassiveListenTcpPort = _passiveTcpPort;
        _s.Targets = _items.Select(i => i.Target.Clone()).ToList();
        // For a window opened with ShowDialog, setting DialogResult closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    // 저장하려던 항목이 있는 탭으로 옮긴 뒤 사유를 알린다
    private void Fail(int tabIndex, string msg)
    {
        // The tab is switched only if the page has an element named "tabs" that is a TabControl.
        // Otherwise only the error dialog is shown.
        if (Content is FrameworkElement fe && fe.FindName("tabs") is TabControl tc) tc.SelectedIndex = tabIndex;
        Dialogs.Error(this, msg, "설정");
    }

    /// <summary>
    /// List row wrapper for a RemoteTarget. It exposes display text for the list and a way to
    /// refresh it after in-place edits.
    /// </summary>
    private sealed class TargetItem : ObservableObject
    {
        public RemoteTarget Target { get; }
        public TargetItem(RemoteTarget t) { Target = t; }
        public string Label => Target.Label;
        /// <summary>
        /// Produces, for example, "Active · SSH 2222" for an SSH target, or the Passive label
        /// followed by the access code.
        /// </summary>
        public string ModeText => Target.Direction == ConnectDirection.Passive
            ? "Passive · 코드 " + Target.AccessCode
            : "Active · " + (Target.Mode == RemoteMode.Ssh ? "SSH" : "지정 포트") + " " + Target.Port;
        public void Changed() { OnPropertyChanged(nameof(Label)); OnPropertyChanged(nameof(ModeText)); }
    }
}
