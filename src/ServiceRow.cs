using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media;
using LorreMex.Remote;

namespace LorreMex;

/// <summary>서비스 호스트 그룹(로컬 또는 원격 PC). DataGrid 섹션 머리표 + 그룹별 동작 단위.</summary>
public sealed class HostGroup : ObservableObject
{
    public const string LocalId = "local";

    /// <summary>호스트 식별자 (로컬은 "local").</summary>
    public string Id { get; init; } = LocalId;

    /// <summary>머리표에 표시되는 호스트 제목.</summary>
    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }

    /// <summary>원격 행 앞에 붙는 접두사(Title의 " / "를 "/"로 줄임). 로컬은 빈 문자열.</summary>
    public string Prefix => IsLocal ? "" : Title.Replace(" / ", "/");

    /// <summary>머리표 상태 문구.</summary>
    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    /// <summary>머리표 상태 색.</summary>
    private Brush _statusBrush = Brushes2.Unknown;
    public Brush StatusBrush { get => _statusBrush; set => Set(ref _statusBrush, value); }

    /// <summary>펼침 여부.</summary>
    private bool _isExpanded = true;
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    /// <summary>그룹에 행이 없을 때 보여 줄 안내 문구.</summary>
    private string _emptyText = "";
    public string EmptyText
    {
        get => _emptyText;
        // EmptyVisibility depends on this text, so it is re-announced only when the value really
        // changes.
        set { if (Set(ref _emptyText, value)) OnPropertyChanged(nameof(EmptyVisibility)); }
    }

    /// <summary>행이 없고 안내 문구가 있을 때만 보인다.</summary>
    public Visibility EmptyVisibility => Rows.Count == 0 && !string.IsNullOrEmpty(_emptyText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>임의 메모용 값.</summary>
    public string? Tag { get; set; }

    /// <summary>원격 연결. 로컬은 null.</summary>
    public RemoteClient? Client { get; init; }
    public bool IsLocal => Id == LocalId;

    /// <summary>원격 그룹에서만 보이는 머리표 버튼의 표시 여부.</summary>
    public Visibility RemoteButtonVisibility => IsLocal ? Visibility.Collapsed : Visibility.Visible;

    public ObservableCollection<ServiceRow> Rows { get; } = new();
    /// <summary>머리표의 색. 로컬·원격 등.</summary>
    public Brush HeaderBrush => IsLocal ? Brushes2.Make("#E3F2FD") : Brushes2.Make("#F3E5F5");

    public HostGroup()
    {
        // 행 추가·삭제마다 안내 표시 여부를 다시 알림
        Rows.CollectionChanged += (_, __) => OnPropertyChanged(nameof(EmptyVisibility));
    }

    /// <summary>Title이 바뀌면 접두사와 그 아래 행들의 표시도 같이 갱신.</summary>
    public void TitleChanged()
    {
        OnPropertyChanged(nameof(Prefix));
        // Each row's prefix, tooltip and log label are built from this group's title, so they must
        // be refreshed along with it.
        foreach (var r in Rows) r.HostChanged();
    }

    public override string ToString() => Title;
}

/// <summary>서비스 한 줄(로컬 또는 원격).</summary>
public sealed class ServiceRow : ObservableObject
{
    public ServiceEntry Entry { get; }
    /// <summary>이 행이 속한 호스트 그룹.</summary>
    public HostGroup? Host { get; }
    /// <summary>
    /// A row with no host is treated as local.
    /// </summary>
    public bool IsRemote => Host is { IsLocal: false };

    public ServiceRow(ServiceEntry entry, HostGroup? host)
    {
        Entry = entry;
        Host = host;
    }

    public string DisplayName
        => string.IsNullOrEmpty(Entry.DisplayName) ? Entry.ServiceName : Entry.DisplayName;
    public string ServiceName => Entry.ServiceName;
    /// <summary>
    /// 표시 이름과 서비스명이 다르면 "(서비스명)", 같으면 "" — 빈 괄호를 그리지 않는다.
    /// </summary>
    public string ServiceNameText
        => string.Equals(DisplayName, Entry.ServiceName, StringComparison.OrdinalIgnoreCase)
            ? "" : $"({Entry.ServiceName})";

    /// <summary>이 서비스의 원격 주소. (로컬이면 "")</summary>
    public string HostPrefix => IsRemote ? Host!.Prefix : "";
    /// <summary>로컬이면 숨기고, 원격이면 표시.</summary>
    public Visibility HostPrefixVisibility => IsRemote ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// 로그 라벨 머리표. 원격 서비스면 [PC 접두사] [서비스명] (여러 PC 로그가 어디 것인지 바로 보이도록)
    /// </summary>
    public string LogName => IsRemote ? $"[{Host!.Prefix}] [{DisplayName}]" : $"[{DisplayName}]";

    public string Tooltip => IsRemote
        ? $"대상 PC: {Host!.Title}\n서비스명: {Entry.ServiceName}"
        : $"서비스명: {Entry.ServiceName}\n우클릭: 로그 경로 지정";

    private bool _isChecked;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    public bool IsIdle => !_isBusy;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // IsIdle is derived from the busy flag and has to be announced together with it.
            if (Set(ref _isBusy, value))
                OnPropertyChanged(nameof(IsIdle));
        }
    }

    /// <summary>서비스 상태. null은 상태 값을 받지 못함.</summary>
    private ServiceControllerStatus? _status;
    /// <summary>상태를 한 번이라도 받았는지. null → null 전환에도 알림이 나가게 따로 둔다.</summary>
    private bool _statusKnown;

    public ServiceControllerStatus? Status
    {
        get => _status;
        set
        {
            // The known flag lets a first null value still notify, so bindings leave the unknown
            // state even when no status arrives.
            if (_statusKnown && _status == value) return;
            // StatusText and StatusBrush are computed from this field and the flag, so all three
            // are raised together.
            _status = value;
            _statusKnown = true;
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusBrush));
        }
    }

    /// <summary>이 행의 상태를 알고 있는지.</summary>
    public bool StatusKnown => _statusKnown;

    /// <summary>상태를 모르는 상태로 되돌림(이미 모르는 상태면 아무 일도 없다).</summary>
    public void MarkUnknown()
    {
        // The last status value is kept; only the flag is cleared, so the displays fall back to
        // the unknown text and colour.
        if (!_statusKnown) return;
        _statusKnown = false;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
    }

    /// <summary>
    /// Before any status is known, a remote row reads as not connected and a local row as still
    /// checking.
    /// </summary>
    public string StatusText => !_statusKnown
        ? (IsRemote ? "연결 안 됨" : "확인 중…")
        : ServiceOps.StatusText(_status);

    public Brush StatusBrush => !_statusKnown
        ? Brushes2.Unknown
        : _status switch
        {
            ServiceControllerStatus.Running => Brushes2.Running,
            ServiceControllerStatus.Stopped => Brushes2.Stopped,
            ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending or ServiceControllerStatus.ContinuePending => Brushes2.Pending,
            _ => Brushes2.Unknown,
        };

    /// <summary>로그 경로가 지정돼 있는지.</summary>
    public bool HasLog => !string.IsNullOrWhiteSpace(Entry.LogPath);

    public string LogTooltip => IsRemote
        ? (HasLog
            ? $"대상 PC 로그: {(Entry.LogIsFolder ? "폴더(최신 파일) " : "")}{Entry.LogPath}"
            : "대상 PC에서 로그 경로가 지정되지 않았습니다.")
        : (HasLog
            ? $"{(Entry.LogIsFolder ? "폴더(최신 파일): " : "파일: ")}{Entry.LogPath}\n우클릭: 변경"
            : "로그 경로가 없습니다. 누르면 지정합니다. (우클릭: 변경)");

    /// <summary>로그 경로가 있으면 굵게.</summary>
    public FontWeight LogFontWeight => HasLog ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>로그 경로가 바뀌면 로그 관련 표시를 함께 갱신</summary>
    public void LogPathChanged()
    {
        OnPropertyChanged(nameof(HasLog));
        OnPropertyChanged(nameof(LogTooltip));
        OnPropertyChanged(nameof(LogFontWeight));
    }

    /// <summary>호스트 제목이 바뀌었을 때 접두사·툴팁·로그 라벨을 갱신</summary>
    public void HostChanged()
    {
        OnPropertyChanged(nameof(HostPrefix));
        OnPropertyChanged(nameof(Tooltip));
        OnPropertyChanged(nameof(LogName));
    }

    /// <summary>원격 응답에 따라 표 항목을 갱신</summary>
    public void UpdateFromRemote(RemoteServiceInfo info)
    {
        // Differences are measured before the entry is overwritten, so notices go out only for
        // what actually changed.
        bool nameChanged = Entry.DisplayName != info.DisplayName;
        bool logChanged = Entry.LogPath != info.LogPath || Entry.LogIsFolder != info.LogIsFolder;
        Entry.DisplayName = info.DisplayName;
        Entry.LogPath = info.LogPath;
        Entry.LogIsFolder = info.LogIsFolder;
        if (nameChanged)
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(ServiceNameText));
            OnPropertyChanged(nameof(LogName));
        }
        if (logChanged) LogPathChanged();
        // The remote status is cast straight to ServiceControllerStatus, so both sides must use
        // the same numbering. A null status still marks the row as known.
        Status = info.Status is null ? null : (ServiceControllerStatus)info.Status.Value;
    }
}
