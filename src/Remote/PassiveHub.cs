using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorreMex.Remote;

/// <summary>
/// 수동 모드: 대상 PC 쪽 리스너가 받은 접속을 접속 코드로 등록된 RemoteClient 에 배달한다.
/// 수신 설정(모드/포트)이 바뀌면 리스너를 다시 연다.
/// 인증: SSH → 사용자 'jjsm-passive' + 비밀번호 = 접속 코드.
///       맞으면 바로 대기 중인 연결에 넘김(별도 수락 단계 없음).
/// </summary>
public sealed class PassiveHub : IDisposable
{
    private readonly Action<string, LogLevel> _log;
    private RemoteListener? _listener;
    /// <summary>
    /// Lookups ignore case, so an announced code matches a registered one regardless of letter
    /// case.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RemoteClient> _byCode
        = new(StringComparer.OrdinalIgnoreCase);

    // 현재 수신 설정 (변경 시 다시 연다)
    private string _key = "";

    public PassiveHub(Action<string, LogLevel> log) => _log = log;

    public bool IsRunning => _listener != null;

    public void Register(RemoteClient c)
    {
        // A blank access code is never registered; a later client with the same trimmed code
        // replaces the earlier one.
        if (!string.IsNullOrWhiteSpace(c.Target.AccessCode)) _byCode[c.Target.AccessCode.Trim()] = c;
    }

    /// <summary>등록된 접속 코드를 모두 지운다.</summary>
    public void Clear() => _byCode.Clear();

    public void Apply(bool enabled, RemoteMode mode, int port)
    {
        // The key folds mode and port into one string so that repeated calls with unchanged
        // settings skip the restart; "off" stands for every disabled state.
        var key = enabled ? $"{mode}|{port}" : "off";
        if (key == _key) return;
        _key = key;
        bool wasRunning = _listener != null;
        // The old listener is disposed before the new one starts, which frees the port when only
        // the mode changes.
        _listener?.Dispose();
        _listener = null;
        if (!enabled)
        {
            if (wasRunning) _log("Passive 수신 중지", LogLevel.Info);
            return;
        }
        try
        {
            _listener = RemoteListener.Start(mode, port, CheckSshAsync, OnConnectionAsync);
            _listener.Failed += msg => _log($"Passive 수신 중단: {msg}", LogLevel.Error);
            _log($"Passive 수신 시작: {(mode == RemoteMode.Ssh ? "SSH" : "지정 포트(TLS)")} {port}", LogLevel.Success);
        }
        catch (Exception ex)
        {
            // Resetting the key lets the next Apply call with the same settings try again instead
            // of returning early.
            _key = "";
            // A port taken by another program gets a readable message; any other failure passes
            // its own message through.
            string msg = ex is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"포트 {port}를 다른 프로그램이 사용 중입니다."
                : ex.Message;
            _log($"Passive 수신 시작 실패 (포트 {port}): {msg}", LogLevel.Error);
        }
    }

    // SSH 인증: 'jjsm-passive' / 비밀번호 = 등록된 접속 코드.
    private Task<bool> CheckSshAsync(string user, string password)
        => Task.FromResult(user == "jjsm-passive" && !string.IsNullOrEmpty(password) && _byCode.ContainsKey(password.Trim()));

    // 연결 접수: announce 메시지로 접속 코드를 확인해 등록된 세션에 배달.
    private async Task OnConnectionAsync(JsonLineConnection conn, string peer, CancellationToken ct)
    {
        try
        {
            JsonObject? an;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // An announce must arrive within 10 seconds, so a silent peer cannot hold the
                // connection open.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                an = await conn.ReadAsync(timeout.Token).ConfigureAwait(false);
            }
            // On every rejected path the connection is disposed here, because no client took
            // ownership of it.
            if (an == null || Json.Str(an, "op") != "announce") { conn.Dispose(); return; }
            string code = Json.Str(an, "code").Trim(), host = Json.Str(an, "hostname");
            if (!_byCode.TryGetValue(code, out var client))
            {
                _log($"Passive 접속 거부: 등록되지 않은 접속 코드 ({host} {peer})", LogLevel.Warning);
                conn.Dispose(); return;
            }
            // Over SSH the peer string is only "SSH", so the announced hostname names the caller
            // instead.
            string who = peer == "SSH" ? host : peer;
            // Offer returning false means the client did not take the connection, so it is closed
            // here.
            if (!client.Offer(conn, who)) conn.Dispose();
        }
        catch { conn.Dispose(); }
    }

    public void Dispose()
    {
        _listener?.Dispose();
        _listener = null;
        // Clearing the key makes a later Apply start the listener again.
        _key = "";
    }
}
