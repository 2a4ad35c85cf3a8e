using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using LorreMex.Remote;

namespace LorreMex.Tests;

/// <summary>
/// 127.0.0.1 에서 MainWindow 가 잇는 그대로: 대상 PC의 RemoteServer 와 관리 PC의 RemoteClient(저장된 비밀번호),
/// Passive 는 PassiveHub 의 Register 와 Apply.
/// </summary>
public class RemoteLinkTests
{
    private const string Password = "secret-pw";
    /// <summary>
    /// Hash and salt are computed once and shared by every server in this class; clients send the
    /// plain password.
    /// </summary>
    private static readonly (string Hash, string Salt) Stored = RemoteSecurity.HashPassword(Password);
    private readonly List<ServiceEntry> _services = new();
    private readonly List<string> _log = new();
    private int _refreshed;
    /// <summary>
    /// All false at first, so the first screen request is refused.
    /// </summary>
    private ScreenPolicy _screenPolicy = new(false, false, false);
    /// <summary>
    /// By default every screen-sharing request is refused.
    /// </summary>
    private Func<string, bool, Task<bool>> _approve = (_, _) => Task.FromResult(false);

    private bool Logged(string part) { lock (_log) return _log.Any(l => l.Contains(part)); }

    /// <summary>
    /// Port 0 lets the OS pick a free port. It is released right away so the server or hub can bind
    /// it.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private string AddService(ServiceControllerStatus status, string logPath = "")
    {
        // ServiceController.Table is static and shared by all tests, so each service gets a unique
        // name (8 hex chars).
        var name = "LmxRemote" + Guid.NewGuid().ToString("N")[..8];
        ServiceController.Table[name] = new ServiceController.Installed { DisplayName = name, Status = status };
        _services.Add(new ServiceEntry { ServiceName = name, DisplayName = "원격 " + name, LogPath = logPath });
        return name;
    }

    private RemoteServer NewServer()
    {
        // The server logs from its own threads, so the log is locked and the refresh counter is
        // incremented atomically.
        var server = new RemoteServer(() => _services.ToList(), (m, _) => { lock (_log) _log.Add(m); },
            () => Interlocked.Increment(ref _refreshed), () => _screenPolicy, (who, control) => _approve(who, control));
        // Passive servers are never given Start, so UpdatePassword is how they get the password.
        server.UpdatePassword(Stored.Hash, Stored.Salt);
        return server;
    }

    private RemoteServer StartServer(RemoteMode mode, int port)
    {
        var server = NewServer();
        server.Start(mode, port, Stored.Hash, Stored.Salt);
        Assert.True(server.IsRunning);
        return server;
    }

    /// <summary>
    /// The password is stored protected, as saved settings hold it. The client unprotects it to
    /// authenticate.
    /// </summary>
    private static RemoteTarget Target(RemoteMode mode, int port, string password = Password) => new()
    {
        Address = "127.0.0.1", Port = port, Mode = mode, ProtectedPassword = RemoteSecurity.Protect(password),
    };

    [Fact]
    public async Task ActiveTlsControlsServicesAndTailsLog()
    {
        var file = Path.Combine(Wait.TempDir(), "remote.log");
        File.WriteAllText(file, "line one\n");
        var name = AddService(ServiceControllerStatus.Stopped, file);
        int port = FreePort();
        using var server = StartServer(RemoteMode.Tls, port);
        using var client = new RemoteClient(Target(RemoteMode.Tls, port), null);
        string? host = null;
        client.HostnameDiscovered += (_, h) => host = h;
        client.Start();

        // Waits for both the connection and the first service list.
        Wait.Until(() => client.State == RemoteState.Connected && client.Services.Count == 1);
        Assert.Equal(Environment.MachineName, host);
        var info = client.Services[0];
        // Status travels as an int.
        Assert.Equal((name, "원격 " + name, file, (int?)ServiceControllerStatus.Stopped), (info.ServiceName, info.DisplayName, info.LogPath, info.Status));

        var started = await client.StartServiceAsync(name);
        // The start reply carries a "seconds" field.
        Assert.NotNull(started["seconds"]);
        Assert.Equal(ServiceControllerStatus.Running, ServiceOps.GetStatus(name));
        Wait.Until(() => client.Services[0].Status == (int)ServiceControllerStatus.Running);
        // The server log line is prefixed with the host name and the entry's display name.
        Assert.True(Logged($"[원격 {Environment.MachineName}] [원격 {name}] 시작 완료"));
        Assert.True(_refreshed > 0);
        await client.StopServiceAsync(name);
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceOps.GetStatus(name));

        Assert.Contains("서비스 이름: " + name, await client.GetDetailsAsync(name));

        var lines = new List<string>();
        using var source = new RemoteLogSource(client, name, () => "auto", (l, _) => { lock (lines) lines.AddRange(l); });
        source.Start();
        Wait.Until(() => { lock (lines) return lines.Contains("line one"); });
        File.AppendAllText(file, "line two\n");
        Wait.Until(() => { lock (lines) return lines.Contains("line two"); });
        // CurrentFile may be set after the lines arrive, so it is waited for separately.
        Wait.Until(() => source.CurrentFile == file);
    }

    [Fact]
    public async Task FailedRequestsComeBackAsRemoteException()
    {
        var name = AddService(ServiceControllerStatus.Stopped);
        int port = FreePort();
        using var server = StartServer(RemoteMode.Tls, port);
        using var client = new RemoteClient(Target(RemoteMode.Tls, port), null);
        client.Start();
        Wait.Until(() => client.State == RemoteState.Connected);

        var already = await Assert.ThrowsAsync<RemoteException>(() => client.StopServiceAsync(name));
        Assert.Equal(("이미 중지되어 있습니다.", true), (already.Message, already.IsInfo));
        // Installed on the PC but not in the server's service list. The request must fail as a
        // real error and leave the service stopped.
        ServiceController.Table["LmxNotListed"] = new ServiceController.Installed { Status = ServiceControllerStatus.Stopped };
        var notListed = await Assert.ThrowsAsync<RemoteException>(() => client.StartServiceAsync("LmxNotListed"));
        Assert.False(notListed.IsInfo);
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceOps.GetStatus("LmxNotListed"));
        // This entry has no log path, so opening its log is refused.
        var noLog = await Assert.ThrowsAsync<RemoteException>(() => client.OpenLogAsync(name, "auto", (_, _) => { }, _ => { }, false));
        Assert.Equal("대상 PC에서 로그 경로가 지정되지 않았습니다.", noLog.Message);
    }

    [Fact]
    public async Task ActiveSshConnectsAndTestReturnsHostname()
    {
        var name = AddService(ServiceControllerStatus.Running);
        int port = FreePort();
        using var server = StartServer(RemoteMode.Ssh, port);
        using var client = new RemoteClient(Target(RemoteMode.Ssh, port), null);
        client.Start();
        Wait.Until(() => client.State == RemoteState.Connected && client.Services.Count == 1);
        Assert.Equal((int)ServiceControllerStatus.Running, client.Services.Single(s => s.ServiceName == name).Status);

        // TestAsync returns the target's host name.
        Assert.Equal(Environment.MachineName, await RemoteClient.TestAsync(Target(RemoteMode.Ssh, port), Password));
    }

    [Theory]
    [InlineData(RemoteMode.Tls)]
    [InlineData(RemoteMode.Ssh)]
    public void PassiveTargetDialsTheHubWithItsCode(RemoteMode mode)
    {
        AddService(ServiceControllerStatus.Running);
        int hubPort = FreePort();
        using var hub = new PassiveHub((m, _) => { lock (_log) _log.Add(m); });
        // A Passive target has no address or port. The hub matches the incoming target to this
        // client by its access code.
        var target = new RemoteTarget { Direction = ConnectDirection.Passive, AccessCode = RemoteTarget.NewAccessCode(), ProtectedPassword = RemoteSecurity.Protect(Password) };
        using var client = new RemoteClient(target, null);
        string? peer = null;
        client.PeerAddressDiscovered += (_, p) => peer = p;
        hub.Register(client);
        // Starts the hub listening on hubPort in the given mode.
        hub.Apply(true, mode, hubPort);
        Assert.True(hub.IsRunning);
        client.Start();

        using var server = NewServer();
        // In Passive mode the target dials out to the manager's hub.
        server.StartPassive(new List<PassiveManager> { new() { Address = "127.0.0.1", Port = hubPort, Mode = mode, AccessCode = target.AccessCode } });
        Wait.Until(() => client.State == RemoteState.Connected && client.Services.Count == 1);
        // The reported peer differs by mode: TLS gives the remote IP, SSH gives the target's
        // machine name.
        Assert.Equal(mode == RemoteMode.Tls ? "127.0.0.1" : Environment.MachineName, peer);

        using var stranger = NewServer();
        // An unknown access code is rejected and logged, with wording that differs by mode. The
        // existing connection stays up.
        stranger.StartPassive(new List<PassiveManager> { new() { Address = "127.0.0.1", Port = hubPort, Mode = mode, AccessCode = "NOTREG99" } });
        Wait.Until(() => Logged(mode == RemoteMode.Tls ? "Passive 접속 거부: 등록되지 않은 접속 코드" : "접속 코드가 등록되어 있지 않습니다."));
        Assert.Equal(RemoteState.Connected, client.State);
    }

    [Theory]
    [InlineData(RemoteMode.Tls)]
    [InlineData(RemoteMode.Ssh)]
    public void WrongPasswordEndsInAuthFailed(RemoteMode mode)
    {
        int port = FreePort();
        using var server = StartServer(mode, port);
        using var client = new RemoteClient(Target(mode, port, "wrong-pw"), null);
        client.Start();
        Wait.Until(() => client.State == RemoteState.AuthFailed);
        Assert.Equal("비밀번호가 맞지 않습니다.", client.StateMessage);
    }

    [Fact]
    public async Task ClosedPortIsReportedAsRefused()
    {
        // Nothing listens on a freshly freed port, so the connection is refused and Friendly gives
        // the refusal message.
        var ex = await Record.ExceptionAsync(() => RemoteClient.TestAsync(Target(RemoteMode.Tls, FreePort()), Password));
        Assert.Equal("연결이 거부되었습니다. (대상 PC의 원격 접속 허용, 통신 방식과 포트를 확인하세요)", RemoteClient.Friendly(ex!));
    }

    [Fact]
    public async Task ScreenSharingFollowsPolicyAndApproval()
    {
        int port = FreePort();
        using var server = StartServer(RemoteMode.Tls, port);
        var changes = new List<IReadOnlyList<ScreenViewer>>();
        server.ScreenViewersChanged += list => { lock (changes) changes.Add(list); };
        using var client = new RemoteClient(Target(RemoteMode.Tls, port), null);
        string? ended = null;
        client.ScreenEnded += reason => ended = reason;
        client.Start();
        Wait.Until(() => client.State == RemoteState.Connected);

        var notAllowed = await Assert.ThrowsAsync<RemoteException>(() => client.StartScreenAsync());
        Assert.Equal("대상 PC에서 화면 보기를 허용하지 않았습니다.", notAllowed.Message);

        // With the policy changed, the request now reaches the approval callback.
        _screenPolicy = new ScreenPolicy(true, true, true);
        (string Who, bool Control)? asked = null;
        _approve = (who, control) => { asked = (who, control); return Task.FromResult(false); };
        var denied = await Assert.ThrowsAsync<RemoteException>(() => client.StartScreenAsync());
        Assert.Equal("대상 PC의 사용자가 화면 공유를 거부했습니다.", denied.Message);
        // The callback gets the requesting host name and the control flag.
        Assert.Equal((Environment.MachineName, true), asked);
        // A denied request adds no viewer.
        Assert.Empty(changes);

        _approve = (_, _) => Task.FromResult(true);
        await client.StartScreenAsync();
        var viewer = Assert.Single(changes.Last());
        Assert.Equal((Environment.MachineName, true), (viewer.Who, viewer.Control));
        client.StopScreen();
        // StopScreen clears the viewer list asynchronously, so the empty list is waited for.
        Wait.Until(() => { lock (changes) return changes.Last().Count == 0; });

        await client.StartScreenAsync();
        // A stop from the server side reaches the client through ScreenEnded with a reason.
        server.StopAllScreens();
        Wait.Until(() => ended != null);
        Assert.Equal("대상 PC에서 화면 공유를 끊었습니다.", ended);
        Assert.Empty(changes.Last());
    }
}
