using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace LorreMex.Remote;

/// <summary>
/// 대상 PC 쪽(원격 접속 허용). 관리 PC가 접속해 오면(Active 수신) 또는 이 PC가 관리 PC에 먼저 접속해 두면
/// (Passive 접속) 같은 세션을 돌린다: hello 의 비밀번호 확인, 서비스 목록 보내기, Start/Stop, 상세 정보, 원격 로그,
/// 화면 공유(정책과 사용자 승인에 따라). 원격에서는 이 PC에 등록된 서비스만 다룬다.
/// </summary>
public sealed class RemoteServer : IDisposable
{
    private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StatusEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FrameEvery = TimeSpan.FromMilliseconds(250);

    private readonly Func<IReadOnlyList<ServiceEntry>> _services;
    private readonly Action<string, LogLevel> _log;
    private readonly Action _refresh;
    private readonly Func<ScreenPolicy> _policy;
    private readonly Func<string, bool, Task<bool>> _approve;
    private volatile string _hash = "", _salt = "";
    private RemoteListener? _listener;
    private CancellationTokenSource? _passive;
    private readonly List<Session> _viewing = new();   // 화면을 보고 있는 세션
    private int _nextViewer;

    /// <summary>화면을 보는 관리 PC 목록이 바뀌었을 때 (현재 목록)</summary>
    public event Action<IReadOnlyList<ScreenViewer>>? ScreenViewersChanged;

    public RemoteServer(Func<IReadOnlyList<ServiceEntry>> services, Action<string, LogLevel> log, Action refresh,
        Func<ScreenPolicy> policy, Func<string, bool, Task<bool>> approve)
    {
        _services = services; _log = log; _refresh = refresh; _policy = policy; _approve = approve;
    }

    /// <summary>Active 수신 중인지.</summary>
    public bool IsRunning => _listener != null;

    public void UpdatePassword(string hash, string salt)
    {
        _hash = hash ?? "";
        _salt = salt ?? "";
    }

    /// <summary>Active 수신을 시작한다. 포트를 열 수 없으면 로그만 남기고 IsRunning 은 false.</summary>
    public void Start(RemoteMode mode, int port, string hash, string salt)
    {
        StopListener();
        UpdatePassword(hash, salt);
        try
        {
            _listener = RemoteListener.Start(mode, port, CheckSshAsync, (conn, peer, ct) => ServeAsync(conn, peer, ct));
            _listener.Failed += msg => _log("원격 접속 수신 중단: " + msg, LogLevel.Error);
            _log($"원격 접속 수신 시작: {(mode == RemoteMode.Ssh ? "SSH" : "지정 포트(TLS)")} {port}", LogLevel.Success);
        }
        catch (Exception ex)
        {
            string msg = ex is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                ? $"포트 {port}를 다른 프로그램이 사용 중입니다."
                : ex.Message;
            _log($"원격 접속 수신 시작 실패 (포트 {port}): {msg}", LogLevel.Error);
        }
    }

    public void Stop()
    {
        if (StopListener()) _log("원격 접속 수신 중지", LogLevel.Info);
    }

    private bool StopListener()
    {
        var l = Interlocked.Exchange(ref _listener, null);
        l?.Dispose();
        return l != null;
    }

    // Active SSH: 사용자 'jjsm' + 접속 비밀번호
    private Task<bool> CheckSshAsync(string user, string password)
        => Task.Run(() => user == RemoteListener.ActiveUser && RemoteSecurity.Verify(password, _hash, _salt));

    /// <summary>Passive 접속: 관리 PC마다 접속해 announce 하고 세션을 돌린다. 끊기면 몇 초 뒤 다시 접속한다.</summary>
    public void StartPassive(List<PassiveManager> managers)
    {
        StopPassive();
        var cts = new CancellationTokenSource();
        _passive = cts;
        foreach (var m in managers)
            _ = PassiveLoopAsync(m.Clone(), cts.Token);
    }

    public void StopPassive()
    {
        _passive?.Cancel();
        _passive = null;
    }

    private async Task PassiveLoopAsync(PassiveManager m, CancellationToken ct)
    {
        string lastError = "";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                JsonLineConnection conn;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    conn = await RemoteListener.DialAsync(m.Mode, m.Address, m.Port, RemoteListener.PassiveUser,
                        m.AccessCode, timeout.Token).ConfigureAwait(false);
                    await conn.SendAsync(new JsonObject
                    {
                        ["op"] = "announce", ["code"] = m.AccessCode, ["hostname"] = Environment.MachineName,
                    }, timeout.Token).ConfigureAwait(false);
                }
                lastError = "";
                await ServeAsync(conn, $"{m.Address}:{m.Port}", ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // 같은 실패는 한 번만 남긴다
                var msg = RemoteClient.Friendly(ex);
                if (msg != lastError) _log($"Passive 접속 실패 ({m.Address}:{m.Port}): {msg}", LogLevel.Warning);
                lastError = msg;
            }
            catch { }
            try { await Task.Delay(RetryDelay, ct).ConfigureAwait(false); }
            catch { return; }
        }
    }

    private async Task ServeAsync(JsonLineConnection conn, string peer, CancellationToken ct)
    {
        using var session = new Session(this, conn, peer);
        await session.RunAsync(ct).ConfigureAwait(false);
    }

    /// <summary>이 PC에서 화면 공유를 모두 끊는다. 관리 PC에는 screenEnd 로 알린다.</summary>
    public void StopAllScreens()
    {
        List<Session> all;
        lock (_viewing) all = _viewing.ToList();
        foreach (var session in all) session.StopScreen("대상 PC에서 화면 공유를 끊었습니다.");
    }

    private void ViewersChanged(Session session, bool viewing)
    {
        List<ScreenViewer> list;
        lock (_viewing)
        {
            _viewing.Remove(session);
            if (viewing) _viewing.Add(session);
            list = _viewing.Select(v => v.Viewer!.Value).ToList();
        }
        ScreenViewersChanged?.Invoke(list);
    }

    public void Dispose()
    {
        StopListener();
        StopPassive();
    }

    /// <summary>관리 PC 하나와의 세션.</summary>
    private sealed class Session : IDisposable
    {
        private readonly RemoteServer _s;
        private readonly JsonLineConnection _conn;
        private readonly string _peer;
        private readonly CancellationTokenSource _cts = new();
        private readonly ConcurrentDictionary<int, LogTailer> _tailers = new();
        private readonly SemaphoreSlim _pushLock = new(1, 1);
        private string _lastList = "";
        private string _who = "";
        private int _nextStream;
        private CancellationTokenSource? _screen;

        /// <summary>이 세션이 화면을 보고 있으면 그 뷰어.</summary>
        public ScreenViewer? Viewer { get; private set; }

        public Session(RemoteServer s, JsonLineConnection conn, string peer)
        {
            _s = s; _conn = conn; _peer = peer;
        }

        public async Task RunAsync(CancellationToken ct)
        {
            using var link = ct.Register(_cts.Cancel);
            JsonObject? hello;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                hello = await _conn.ReadAsync(timeout.Token).ConfigureAwait(false);
            }
            if (hello == null || Json.Str(hello, "op") != "hello") return;
            if (!RemoteSecurity.Verify(Json.Str(hello, "password"), _s._hash, _s._salt))
            {
                _s._log($"원격 접속 거부: 비밀번호가 맞지 않습니다 ({_peer})", LogLevel.Warning);
                await _conn.SendAsync(new JsonObject { ["op"] = "hello", ["ok"] = false, ["error"] = "비밀번호가 맞지 않습니다." },
                    _cts.Token).ConfigureAwait(false);
                return;
            }
            _who = Json.Str(hello, "hostname");
            var policy = _s._policy();
            await _conn.SendAsync(new JsonObject
            {
                ["op"] = "hello", ["ok"] = true, ["hostname"] = Environment.MachineName,
                ["allowView"] = policy.AllowView, ["allowControl"] = policy.AllowControl,
            }, _cts.Token).ConfigureAwait(false);
            _s._log($"[원격] {_who} 접속 ({_peer})", LogLevel.Notice);
            try
            {
                _ = PushLoopAsync();
                while (await _conn.ReadAsync(_cts.Token).ConfigureAwait(false) is { } msg)
                {
                    // 입력은 순서가 중요하므로 받은 차례대로 바로 적용한다. 제어가 허용된 뷰어의 입력만.
                    if (Json.Str(msg, "op") == "input")
                    {
                        if (Viewer is { Control: true }) try { ScreenShare.ApplyInput(msg); } catch { }
                    }
                    else _ = Task.Run(() => HandleAsync(msg));
                }
            }
            catch { }   // 연결이 끊기면 세션이 끝난다
            finally
            {
                _s._log($"[원격] {_who} 연결 끊김", LogLevel.Info);
            }
        }

        // 서비스 목록과 상태를 2초마다 보고, 달라졌을 때만 보낸다
        private async Task PushLoopAsync()
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    await PushServicesAsync().ConfigureAwait(false);
                    await Task.Delay(StatusEvery, _cts.Token).ConfigureAwait(false);
                }
            }
            catch { }
        }

        private async Task PushServicesAsync()
        {
            await _pushLock.WaitAsync(_cts.Token).ConfigureAwait(false);
            try
            {
                var list = new JsonArray();
                foreach (var e in _s._services())
                {
                    list.Add(new JsonObject
                    {
                        ["serviceName"] = e.ServiceName, ["displayName"] = e.DisplayName,
                        ["logPath"] = e.LogPath, ["logIsFolder"] = e.LogIsFolder,
                        ["status"] = (int?)ServiceOps.GetStatus(e.ServiceName),
                    });
                }
                var msg = new JsonObject { ["op"] = "services", ["list"] = list };
                var text = msg.ToJsonString();
                if (text == _lastList) return;
                await _conn.SendAsync(msg, _cts.Token).ConfigureAwait(false);
                _lastList = text;
            }
            finally { _pushLock.Release(); }
        }

        private ServiceEntry Find(string name)
            => _s._services().FirstOrDefault(e => string.Equals(e.ServiceName, name, StringComparison.OrdinalIgnoreCase))
               ?? throw new RemoteException("대상 PC의 목록에 없는 서비스입니다: " + name);

        private async Task HandleAsync(JsonObject msg)
        {
            string op = Json.Str(msg, "op");
            var reply = new JsonObject { ["id"] = Json.Int(msg, "id") };
            Action? afterReply = null;
            try
            {
                switch (op)
                {
                    case "start":
                    case "stop":
                        await StartStopAsync(Find(Json.Str(msg, "service")), op == "start", reply).ConfigureAwait(false);
                        break;
                    case "details":
                        var lines = ServiceOps.GetDetails(Find(Json.Str(msg, "service")).ServiceName);
                        reply["lines"] = new JsonArray(lines.Select(l => (JsonNode?)l).ToArray());
                        break;
                    case "logOpen":
                        afterReply = OpenLog(msg, reply).Start;
                        break;
                    case "screenStart":
                        afterReply = await StartScreenAsync(reply).ConfigureAwait(false);
                        break;
                    case "screenStop":
                        StopScreen(null);
                        return;
                    case "logClose":
                        if (_tailers.TryRemove(Json.Int(msg, "stream"), out var t)) t.Dispose();
                        return;
                    default:
                        return;
                }
                reply["ok"] = true;
            }
            catch (Exception ex)
            {
                reply["ok"] = false;
                reply["error"] = ex is InfoException or RemoteException ? ex.Message : ServiceOps.Describe(ex);
                reply["info"] = ex is InfoException;
            }
            try
            {
                await _conn.SendAsync(reply, _cts.Token).ConfigureAwait(false);
                // 응답(스트림 번호)이 먼저 가야 관리 PC가 로그 줄과 화면을 받을 수 있다
                afterReply?.Invoke();
            }
            catch { }
        }

        private async Task StartStopAsync(ServiceEntry e, bool start, JsonObject reply)
        {
            string what = start ? "시작" : "중지";
            string name = $"[원격 {_who}] [{(e.DisplayName.Length > 0 ? e.DisplayName : e.ServiceName)}]";
            _s._log($"{name} {what} 요청", LogLevel.Info);
            var sw = Stopwatch.StartNew();
            try
            {
                await Task.Run(() =>
                {
                    if (start) ServiceOps.Start(e.ServiceName, OpTimeout);
                    else ServiceOps.Stop(e.ServiceName, OpTimeout);
                }).ConfigureAwait(false);
                reply["seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 1);
                _s._log($"{name} {what} 완료 ({sw.Elapsed.TotalSeconds:0.0}초)", LogLevel.Success);
            }
            catch (InfoException ie)
            {
                _s._log($"{name} {ie.Message}", LogLevel.Warning);
                throw;
            }
            catch (Exception ex)
            {
                _s._log($"{name} {what} 실패: {ServiceOps.Describe(ex)}", LogLevel.Error);
                throw;
            }
            finally
            {
                _s._refresh();
                try { await PushServicesAsync().ConfigureAwait(false); } catch { }
            }
        }

        private LogTailer OpenLog(JsonObject msg, JsonObject reply)
        {
            var e = Find(Json.Str(msg, "service"));
            if (string.IsNullOrWhiteSpace(e.LogPath)) throw new RemoteException("대상 PC에서 로그 경로가 지정되지 않았습니다.");
            int stream = Interlocked.Increment(ref _nextStream);
            var copy = new ServiceEntry
            {
                ServiceName = e.ServiceName, DisplayName = e.DisplayName, LogPath = e.LogPath, LogIsFolder = e.LogIsFolder,
                LogEncoding = Json.Str(msg, "encoding"),
            };
            // 타이머 한 주기의 줄은 차례대로 보내야 하므로 보낼 때까지 기다린다
            var tailer = new LogTailer(copy, (lines, level) => Send(new JsonObject
            {
                ["op"] = "log", ["stream"] = stream, ["level"] = (int)level,
                ["lines"] = new JsonArray(lines.Select(l => (JsonNode?)l).ToArray()),
            })) { SkipInitial = Json.Bool(msg, "newOnly") };
            tailer.FileChanged += f => Send(new JsonObject { ["op"] = "logFile", ["stream"] = stream, ["path"] = f });
            _tailers[stream] = tailer;
            reply["stream"] = stream;
            return tailer;
        }

        /// <summary>screenStart: 보기 허용, 필요하면 이 PC 사용자의 승인. 허용되면 응답 뒤에 화면을 보내기 시작한다.</summary>
        private async Task<Action> StartScreenAsync(JsonObject reply)
        {
            var policy = _s._policy();
            if (!policy.AllowView) throw new RemoteException("대상 PC에서 화면 보기를 허용하지 않았습니다.");
            if (policy.RequireApproval && !await _s._approve(_who, policy.AllowControl).ConfigureAwait(false))
                throw new RemoteException("대상 PC의 사용자가 화면 공유를 거부했습니다.");
            StopScreen(null);
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            _screen = cts;
            Viewer = new ScreenViewer(Interlocked.Increment(ref _s._nextViewer), _who, policy.AllowControl);
            _s.ViewersChanged(this, true);
            _s._log($"[원격 화면] {_who} {(policy.AllowControl ? "보기·제어" : "보기")} 시작", LogLevel.Notice);
            reply["control"] = policy.AllowControl;
            return () => _ = FramesAsync(cts.Token);
        }

        // 주 화면을 1초에 몇 번 보낸다. 잠금 화면 등으로 캡처가 안 되는 동안은 건너뛴다
        private async Task FramesAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var (jpeg, width, height) = ScreenShare.Capture();
                    await _conn.SendAsync(new JsonObject
                    {
                        ["op"] = "frame", ["jpeg"] = Convert.ToBase64String(jpeg), ["width"] = width, ["height"] = height,
                    }, ct).ConfigureAwait(false);
                }
                catch when (!ct.IsCancellationRequested && !_conn.IsDisposed) { }
                catch { return; }
                try { await Task.Delay(FrameEvery, ct).ConfigureAwait(false); }
                catch { return; }
            }
        }

        /// <summary>화면 보내기를 멈춘다. reason 이 있으면 관리 PC에 screenEnd 로 알린다.</summary>
        public void StopScreen(string? reason)
        {
            var cts = Interlocked.Exchange(ref _screen, null);
            if (cts == null) return;
            cts.Cancel();
            _s.ViewersChanged(this, false);
            Viewer = null;
            _s._log($"[원격 화면] {_who} 끝", LogLevel.Info);
            if (reason != null) _ = SendQuietlyAsync(new JsonObject { ["op"] = "screenEnd", ["reason"] = reason });
        }

        private async Task SendQuietlyAsync(JsonObject msg)
        {
            try { await _conn.SendAsync(msg).ConfigureAwait(false); } catch { }
        }

        private void Send(JsonObject msg)
        {
            try { _conn.SendAsync(msg, _cts.Token).GetAwaiter().GetResult(); } catch { }
        }

        public void Dispose()
        {
            StopScreen(null);
            _cts.Cancel();
            foreach (var t in _tailers.Values) t.Dispose();
            _tailers.Clear();
            _conn.Dispose();
        }
    }
}
