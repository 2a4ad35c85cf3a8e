/*
 * Shows a remote service's log through a RemoteClient. Start subscribes to state changes and opens
 * the stream if already connected. OnState reopens it with newOnly after a reconnect and forgets
 * the id after a disconnect. Dispose unsubscribes and closes the current id, and output is
 * suppressed once disposed.
 */
namespace LorreMex.Remote;

/// <summary>
/// 원격 서비스 로그 소스.
/// 연결이 끊겨도 탭은 유지되고, 다시 연결되면 원격 로그를 다시 열어 새 로그부터 표시한다.
/// </summary>
public sealed class RemoteLogSource : ILogSource, IDisposable
{
    private readonly RemoteClient _client;
    private readonly string _service;
    private readonly Func<string> _encoding;
    private readonly Action<IList<string>, LogLevel> _output;
    /// <summary>
    /// Id of the open remote log stream; 0 means none is open.
    /// </summary>
    private int _stream;
    private bool _disposed;
    private bool _wasConnected;

    public event Action<string>? FileChanged;
    public string? CurrentFile { get; private set; }

    public RemoteLogSource(RemoteClient client, string service, Func<string> encoding,
        Action<IList<string>, LogLevel> output)
    {
        _client = client; _service = service; _encoding = encoding; _output = output;
    }

    public void Start()
    {
        _client.StateChanged += OnState;
        _wasConnected = _client.State == RemoteState.Connected;
        if (_wasConnected) _ = OpenAsync();
        else _output(new[] { "대상 PC에 연결되어 있지 않습니다. 연결되면 자동으로 표시합니다." }, LogLevel.Warning);
    }

    /// <summary>
    /// 현재 원격 로그 스트림을 닫고 다시 연다.
    /// </summary>
    public void Reload()
    {
        // Exchange takes the id and zeroes it in one step, so this and Dispose cannot both obtain
        // the same non-zero id.
        int old = Interlocked.Exchange(ref _stream, 0);
        _client.CloseLog(old);
        _ = OpenAsync();
    }

    private async Task OpenAsync(bool newOnly = false)
    {
        if (_disposed) return;
        try
        {
            int id = await _client.OpenLogAsync(_service, _encoding(),
                (lines, lvl) => { if (!_disposed) _output(lines, lvl); },
                f => { CurrentFile = f; FileChanged?.Invoke(f); },
                newOnly).ConfigureAwait(false);
            // Dispose can run while the open is still pending and cannot see this id yet, so it is
            // closed here instead.
            if (_disposed) { _client.CloseLog(id); return; }
            _stream = id;
        }
        catch (Exception ex)
        {
            _output(new[] { "원격 로그를 열 수 없습니다: " + RemoteClient.Friendly(ex) }, LogLevel.Warning);
        }
    }

    private void OnState(RemoteClient c)
    {
        if (_disposed) return;
        bool now = c.State == RemoteState.Connected;
        // Acts only on transitions. Becoming connected reopens the stream, becoming disconnected
        // clears the id, and a repeated state does nothing.
        if (now && !_wasConnected)
        {
            _output(new[] { "──────── 대상 PC에 다시 연결됨 (이후 새 로그만 표시) ────────" }, LogLevel.Notice);
            _ = OpenAsync(newOnly: true);
        }
        else if (!now && _wasConnected)
        {
            _stream = 0;
            _output(new[] { "──────── 대상 PC 연결 끊김: " + c.StateMessage + " ────────" }, LogLevel.Warning);
        }
        _wasConnected = now;
    }

    public void Dispose()
    {
        _disposed = true;
        _client.StateChanged -= OnState;
        int old = Interlocked.Exchange(ref _stream, 0);
        _client.CloseLog(old);
    }
}
