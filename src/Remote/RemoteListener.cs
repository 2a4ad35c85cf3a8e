using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace LorreMex.Remote;

/// <summary>
/// 원격 연결의 전송 계층. 받는 쪽은 TCP 포트에서 접속을 받아 JsonLineConnection 으로 넘기고,
/// 거는 쪽은 DialAsync 로 같은 연결을 만든다.
/// TLS: TcpListener + SslStream. 인증서는 시작할 때 자체 서명으로 만든다. 거는 쪽은 인증서를 그대로 받고,
///      확인은 비밀번호와 접속 코드로 한다.
/// SSH: 시작할 때 만든 호스트 키, 비밀번호 인증은 checkSsh 가 정한다. 세션마다 채널 하나에 JSON 줄이 오간다.
/// </summary>
public sealed class RemoteListener : IDisposable
{
    /// <summary>SSH 사용자 이름: Active 접속, Passive 접속(비밀번호 = 접속 코드).</summary>
    internal const string ActiveUser = "jjsm";
    internal const string PassiveUser = "jjsm-passive";

    private static readonly TraceSource Trace = new("LorreMex.Remote", SourceLevels.Off);

    private readonly TcpListener _tcp;
    private readonly RemoteMode _mode;
    private readonly Func<string, string, Task<bool>> _checkSsh;
    private readonly Func<JsonLineConnection, string, CancellationToken, Task> _onConnection;
    private readonly CancellationTokenSource _cts = new();
    private readonly X509Certificate2? _certificate;
    private readonly IKeyPair? _hostKey;

    /// <summary>접속 받기가 멈췄을 때 (사유)</summary>
    public event Action<string>? Failed;

    private RemoteListener(TcpListener tcp, RemoteMode mode, Func<string, string, Task<bool>> checkSsh,
        Func<JsonLineConnection, string, CancellationToken, Task> onConnection)
    {
        _tcp = tcp; _mode = mode; _checkSsh = checkSsh; _onConnection = onConnection;
        if (mode == RemoteMode.Tls) _certificate = CreateCertificate();
        else _hostKey = SshAlgorithms.PublicKey.ECDsaSha2Nistp384!.GenerateKeyPair();
    }

    /// <summary>포트를 열고 접속을 받기 시작한다. 포트를 열 수 없으면 SocketException.</summary>
    public static RemoteListener Start(RemoteMode mode, int port, Func<string, string, Task<bool>> checkSsh,
        Func<JsonLineConnection, string, CancellationToken, Task> onConnection)
    {
        var tcp = new TcpListener(IPAddress.Any, port);
        tcp.Start();
        try
        {
            var listener = new RemoteListener(tcp, mode, checkSsh, onConnection);
            _ = listener.AcceptLoopAsync();
            return listener;
        }
        catch { tcp.Stop(); throw; }
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = System.Security.Cryptography.ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=LorreMex", key, HashAlgorithmName.SHA256);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        // 메모리에서 만든 키는 Windows TLS 서버가 쓰지 못하므로 PFX 로 내보냈다가 다시 읽는다
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _tcp.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                _ = Task.Run(() => HandleAsync(client));
            }
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested) Failed?.Invoke(ex.Message);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        JsonLineConnection conn;
        string peer = "SSH";
        IDisposable? transport = null;
        try
        {
            if (_mode == RemoteMode.Tls)
            {
                peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
                var ssl = new SslStream(client.GetStream(), false);
                transport = ssl;
                await ssl.AuthenticateAsServerAsync(
                    new SslServerAuthenticationOptions { ServerCertificate = _certificate }, _cts.Token).ConfigureAwait(false);
                conn = new JsonLineConnection(ssl, client);
            }
            else
            {
                var session = new SshServerSession(new SshSessionConfiguration(), Trace)
                {
                    Credentials = new SshServerCredentials(_hostKey!),
                };
                transport = session;
                session.Authenticating += (_, e) =>
                {
                    if (e.AuthenticationType == SshAuthenticationType.ClientPassword)
                        e.AuthenticationTask = CheckSshAsync(e.Username ?? "", e.Password ?? "");
                };
                // 접속이 인증 전에 멈춰 있어도 리스너를 닫으면 끝난다
                using (_cts.Token.Register(session.Dispose))
                {
                    await session.ConnectAsync(client.GetStream(), _cts.Token).ConfigureAwait(false);
                    var channel = await session.AcceptChannelAsync(_cts.Token).ConfigureAwait(false);
                    conn = new JsonLineConnection(new SshStream(channel), session, client);
                }
            }
        }
        catch
        {
            transport?.Dispose();
            client.Dispose();
            return;
        }
        try { await _onConnection(conn, peer, _cts.Token).ConfigureAwait(false); }
        catch { conn.Dispose(); }
    }

    private async Task<ClaimsPrincipal?> CheckSshAsync(string user, string password)
        => await _checkSsh(user, password).ConfigureAwait(false) ? new ClaimsPrincipal() : null;

    /// <summary>
    /// 상대 리스너에 접속한다. SSH 는 user/password 로 인증하고, 거부되면 RemoteAuthException.
    /// TLS 는 인증서를 확인하지 않는다 (확인은 hello 의 비밀번호와 접속 코드).
    /// </summary>
    internal static async Task<JsonLineConnection> DialAsync(RemoteMode mode, string host, int port,
        string user, string password, CancellationToken ct)
    {
        if (mode == RemoteMode.Tls)
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
                var ssl = new SslStream(tcp.GetStream(), false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    RemoteCertificateValidationCallback = (_, _, _, _) => true,
                }, ct).ConfigureAwait(false);
                return new JsonLineConnection(ssl, tcp);
            }
            catch { tcp.Dispose(); throw; }
        }

        var client = new SshClient(new SshSessionConfiguration(), Trace);
        try
        {
            var session = await client.OpenSessionAsync(host, port, ct).ConfigureAwait(false);
            session.Authenticating += (_, e) =>
            {
                if (e.AuthenticationType == SshAuthenticationType.ServerPublicKey)
                    e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal());
            };
            if (!await session.AuthenticateAsync(new SshClientCredentials(user, password), ct).ConfigureAwait(false))
                throw new RemoteAuthException(user == PassiveUser ? "접속 코드가 등록되어 있지 않습니다." : "비밀번호가 맞지 않습니다.");
            var channel = await session.OpenChannelAsync(ct).ConfigureAwait(false);
            return new JsonLineConnection(new SshStream(channel), session, client);
        }
        catch { client.Dispose(); throw; }
    }

    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _tcp.Stop();
        _certificate?.Dispose();
    }
}
