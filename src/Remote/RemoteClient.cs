using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json.Nodes;
using Microsoft.DevTunnels.Ssh;

namespace LorreMex.Remote;

public enum RemoteState { Connecting, Connected, AuthFailed, Disconnected }

/// <summary>
/// 관리 PC 쪽의 대상 PC 연결 하나.
/// Active: 대상 PC에 접속하고, 연결이 끊기거나 실패하면 해제될 때까지 몇 초마다 다시 접속한다.
/// Passive: 대상 PC가 접속 코드로 먼저 접속해 오면 PassiveHub 가 Offer 로 넘겨준다.
/// hello 로 비밀번호를 보낸 뒤 대상이 보내는 서비스 목록을 받고, 요청(id)과 응답을 짝짓는다.
/// 화면 공유: StartScreenAsync 뒤로 대상이 보내는 화면(JPEG)이 FrameReceived 로 온다.
/// </summary>
public sealed class RemoteClient : IDisposable
{
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);   // 서비스 Start/Stop 은 60초까지 기다린다
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _password;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<int, (TaskCompletionSource<JsonObject> Reply, Action<JsonObject>? OnReply)> _pending = new();
    private readonly ConcurrentDictionary<int, (Action<IList<string>, LogLevel> Output, Action<string> FileChanged)> _logs = new();
    private JsonLineConnection? _conn;      // hello 가 끝난 현재 연결
    private JsonLineConnection? _offered;   // Passive: 마지막으로 넘겨받은 연결
    private int _nextId;
    private volatile bool _disposed;
    private volatile bool _screenOn;

    public RemoteTarget Target { get; }
    public RemoteState State { get; private set; } = RemoteState.Connecting;
    public string StateMessage { get; private set; } = "";
    public IReadOnlyList<RemoteServiceInfo> Services { get; private set; } = Array.Empty<RemoteServiceInfo>();
    /// <summary>대상 PC가 hello 에서 알려 준 화면 보기/제어 허용.</summary>
    public bool AllowView { get; private set; }
    public bool AllowControl { get; private set; }

    public event Action<RemoteClient>? StateChanged;
    public event Action<RemoteClient>? ServicesChanged;
    public event Action<RemoteClient, string>? HostnameDiscovered;
    public event Action<RemoteClient, string>? PeerAddressDiscovered;
    /// <summary>대상 PC 화면 한 장 (JPEG)</summary>
    public event Action<byte[]>? FrameReceived;
    /// <summary>화면 공유가 끝났을 때 (사유)</summary>
    public event Action<string>? ScreenEnded;

    /// <param name="password">null 이면 대상에 저장된 비밀번호(DPAPI)를 쓴다.</param>
    public RemoteClient(RemoteTarget target, string? password)
    {
        Target = target;
        _password = password ?? RemoteSecurity.Unprotect(target.ProtectedPassword);
    }

    public void Start()
    {
        // Passive 대상은 접속해 올 때까지 기다린다
        if (Target.Direction == ConnectDirection.Active) _ = ActiveLoopAsync();
    }

    private async Task ActiveLoopAsync()
    {
        while (!_disposed)
        {
            try
            {
                JsonLineConnection conn;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    timeout.CancelAfter(DialTimeout);
                    conn = await RemoteListener.DialAsync(Target.Mode, Target.Address, Target.Port,
                        RemoteListener.ActiveUser, _password, timeout.Token).ConfigureAwait(false);
                }
                await RunAsync(conn).ConfigureAwait(false);
            }
            catch (Exception ex) when (!_disposed)
            {
                SetState(ex is RemoteAuthException ? RemoteState.AuthFailed : RemoteState.Disconnected, Friendly(ex));
            }
            catch { return; }
            try { await Task.Delay(RetryDelay, _cts.Token).ConfigureAwait(false); }
            catch { return; }
        }
    }

    /// <summary>Passive: 허브가 받은 대상 PC의 연결을 넘겨받는다. 이미 해제됐으면 false.</summary>
    public bool Offer(JsonLineConnection conn, string who)
    {
        if (_disposed) return false;
        // 대상이 다시 접속해 오면 이전 연결은 버린다
        Interlocked.Exchange(ref _offered, conn)?.Dispose();
        PeerAddressDiscovered?.Invoke(this, who);
        _ = Task.Run(async () =>
        {
            try { await RunAsync(conn).ConfigureAwait(false); }
            catch (Exception ex) when (!_disposed && _offered == conn)
            {
                SetState(ex is RemoteAuthException ? RemoteState.AuthFailed : RemoteState.Disconnected, Friendly(ex));
            }
            catch { }
        });
        return true;
    }

    /// <summary>hello 를 주고받고, 연결이 끊길 때까지 받은 메시지를 처리한다. 끊기면 예외.</summary>
    private async Task RunAsync(JsonLineConnection conn)
    {
        try
        {
            JsonObject hello;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                timeout.CancelAfter(DialTimeout);
                hello = await HelloAsync(conn, _password, timeout.Token).ConfigureAwait(false);
            }
            AllowView = Json.Bool(hello, "allowView");
            AllowControl = Json.Bool(hello, "allowControl");
            var host = Json.Str(hello, "hostname");
            if (host.Length > 0) HostnameDiscovered?.Invoke(this, host);
            _conn = conn;
            SetState(RemoteState.Connected, "");
            while (await conn.ReadAsync(_cts.Token).ConfigureAwait(false) is { } msg)
                Dispatch(msg);
            throw new IOException("연결이 끊겼습니다.");
        }
        finally
        {
            bool current = Interlocked.CompareExchange(ref _conn, null, conn) == conn;
            conn.Dispose();
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var p)) p.Reply.TrySetException(new IOException("연결이 끊겼습니다."));
            _logs.Clear();
            if (current) EndScreen("연결이 끊겼습니다.");
        }
    }

    /// <summary>hello 를 보내고 대상의 hello 를 받는다. 거부되면 RemoteAuthException.</summary>
    private static async Task<JsonObject> HelloAsync(JsonLineConnection conn, string password, CancellationToken ct)
    {
        await conn.SendAsync(new JsonObject
        {
            ["op"] = "hello",
            ["password"] = password,
            ["hostname"] = Environment.MachineName,
        }, ct).ConfigureAwait(false);
        var hello = await conn.ReadAsync(ct).ConfigureAwait(false) ?? throw new IOException("연결이 끊겼습니다.");
        if (!Json.Bool(hello, "ok"))
        {
            var error = Json.Str(hello, "error");
            throw new RemoteAuthException(error.Length > 0 ? error : "비밀번호가 맞지 않습니다.");
        }
        return hello;
    }

    private void Dispatch(JsonObject msg)
    {
        if (msg["id"] != null)
        {
            if (_pending.TryRemove(Json.Int(msg, "id"), out var p))
            {
                // 응답 뒤에 바로 오는 메시지(예: 로그 줄)를 놓치지 않도록 여기서 먼저 처리한다
                if (Json.Bool(msg, "ok")) p.OnReply?.Invoke(msg);
                p.Reply.TrySetResult(msg);
            }
            return;
        }
        switch (Json.Str(msg, "op"))
        {
            case "services":
                Services = (msg["list"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o => new RemoteServiceInfo
                {
                    ServiceName = Json.Str(o, "serviceName"),
                    DisplayName = Json.Str(o, "displayName"),
                    LogPath = Json.Str(o, "logPath"),
                    LogIsFolder = Json.Bool(o, "logIsFolder"),
                    Status = o["status"] is null ? null : Json.Int(o, "status"),
                }).ToList();
                ServicesChanged?.Invoke(this);
                break;
            case "log":
                if (_logs.TryGetValue(Json.Int(msg, "stream"), out var log))
                    log.Output((msg["lines"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToList(),
                        (LogLevel)Json.Int(msg, "level"));
                break;
            case "logFile":
                if (_logs.TryGetValue(Json.Int(msg, "stream"), out var file))
                    file.FileChanged(Json.Str(msg, "path"));
                break;
            case "frame":
                if (_screenOn) FrameReceived?.Invoke(Convert.FromBase64String(Json.Str(msg, "jpeg")));
                break;
            case "screenEnd":
                EndScreen(Json.Str(msg, "reason"));
                break;
        }
    }

    private void SetState(RemoteState state, string message)
    {
        State = state;
        StateMessage = message;
        StateChanged?.Invoke(this);
    }

    // ─────────────────── 요청 ───────────────────

    private async Task<JsonObject> RequestAsync(JsonObject msg, Action<JsonObject>? onReply = null)
    {
        var conn = _conn ?? throw new RemoteException("대상 PC에 연결되어 있지 않습니다.");
        int id = Interlocked.Increment(ref _nextId);
        msg["id"] = id;
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = (reply, onReply);
        try
        {
            await conn.SendAsync(msg).ConfigureAwait(false);
            var r = await reply.Task.WaitAsync(RequestTimeout).ConfigureAwait(false);
            if (!Json.Bool(r, "ok")) throw new RemoteException(Json.Str(r, "error"), Json.Bool(r, "info"));
            return r;
        }
        finally { _pending.TryRemove(id, out _); }
    }

    public Task<JsonObject> StartServiceAsync(string name)
        => RequestAsync(new JsonObject { ["op"] = "start", ["service"] = name });

    public Task<JsonObject> StopServiceAsync(string name)
        => RequestAsync(new JsonObject { ["op"] = "stop", ["service"] = name });

    public async Task<List<string>> GetDetailsAsync(string name)
    {
        var r = await RequestAsync(new JsonObject { ["op"] = "details", ["service"] = name }).ConfigureAwait(false);
        return (r["lines"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToList();
    }

    /// <summary>대상 PC에서 서비스 로그를 따라가기 시작한다. 돌려주는 스트림 번호로 CloseLog 한다.</summary>
    public async Task<int> OpenLogAsync(string service, string encoding, Action<IList<string>, LogLevel> output,
        Action<string> fileChanged, bool newOnly)
    {
        var r = await RequestAsync(new JsonObject
        {
            ["op"] = "logOpen", ["service"] = service, ["encoding"] = encoding, ["newOnly"] = newOnly,
        }, reply => _logs[Json.Int(reply, "stream")] = (output, fileChanged)).ConfigureAwait(false);
        return Json.Int(r, "stream");
    }

    /// <summary>원격 로그 스트림을 닫는다 (0 = 없음). 응답은 기다리지 않는다.</summary>
    public void CloseLog(int stream)
    {
        if (stream == 0) return;
        _logs.TryRemove(stream, out _);
        var conn = _conn;
        if (conn != null) _ = SendQuietlyAsync(conn, new JsonObject { ["op"] = "logClose", ["stream"] = stream });
    }

    /// <summary>대상 PC 화면 받기를 시작한다. 거부되면 RemoteException.</summary>
    public async Task StartScreenAsync()
    {
        var r = await RequestAsync(new JsonObject { ["op"] = "screenStart" }, _ => _screenOn = true).ConfigureAwait(false);
        AllowControl = Json.Bool(r, "control");
    }

    public void StopScreen()
    {
        if (!_screenOn) return;
        _screenOn = false;
        var conn = _conn;
        if (conn != null) _ = SendQuietlyAsync(conn, new JsonObject { ["op"] = "screenStop" });
    }

    /// <summary>
    /// 화면 제어 입력. kind = move / down / up / wheel / keydown / keyup, x·y = 화면 안의 비율(0~1),
    /// button = 0 왼쪽 1 오른쪽 2 가운데, delta = 휠, key = 가상 키 코드. 대상 PC가 제어를 허용할 때만 적용된다.
    /// </summary>
    public void SendInput(string kind, double x = 0, double y = 0, int button = 0, int delta = 0, int key = 0)
    {
        var conn = _conn;
        if (conn == null || !_screenOn) return;
        _ = SendQuietlyAsync(conn, new JsonObject
        {
            ["op"] = "input", ["kind"] = kind, ["x"] = x, ["y"] = y, ["button"] = button, ["delta"] = delta, ["key"] = key,
        });
    }

    private void EndScreen(string reason)
    {
        if (!_screenOn) return;
        _screenOn = false;
        ScreenEnded?.Invoke(reason);
    }

    private static async Task SendQuietlyAsync(JsonLineConnection conn, JsonObject msg)
    {
        try { await conn.SendAsync(msg).ConfigureAwait(false); } catch { }
    }

    public void Dispose()
    {
        _disposed = true;
        _cts.Cancel();
        _conn?.Dispose();
        _offered?.Dispose();
    }

    // ─────────────────── 도우미 ───────────────────

    /// <summary>연결 시험: 접속해서 hello 를 주고받고 닫는다. 대상 PC의 이름을 돌려준다.</summary>
    public static async Task<string> TestAsync(RemoteTarget target, string password)
    {
        using var timeout = new CancellationTokenSource(DialTimeout);
        using var conn = await RemoteListener.DialAsync(target.Mode, target.Address, target.Port,
            RemoteListener.ActiveUser, password, timeout.Token).ConfigureAwait(false);
        var hello = await HelloAsync(conn, password, timeout.Token).ConfigureAwait(false);
        return Json.Str(hello, "hostname");
    }

    /// <summary>연결 오류를 한 줄 문구로.</summary>
    public static string Friendly(Exception ex)
    {
        if (ex is AggregateException { InnerException: { } inner }) return Friendly(inner);
        return ex switch
        {
            RemoteAuthException or RemoteException => ex.Message,
            SocketException { SocketErrorCode: SocketError.ConnectionRefused }
                => "연결이 거부되었습니다. (대상 PC의 원격 접속 허용, 통신 방식과 포트를 확인하세요)",
            SocketException { SocketErrorCode: SocketError.TimedOut } or OperationCanceledException or TimeoutException
                => "시간 초과 (응답이 없습니다)",
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }
                => "호스트를 찾을 수 없습니다.",
            AuthenticationException => "TLS 연결 실패: " + ex.Message,
            SshConnectionException => "SSH 연결 실패: " + ex.Message,
            IOException { InnerException: SocketException se } => Friendly(se),
            IOException or ObjectDisposedException
                or SocketException { SocketErrorCode: SocketError.ConnectionReset or SocketError.ConnectionAborted }
                => "연결이 끊겼습니다.",
            _ => ex.Message,
        };
    }
}
