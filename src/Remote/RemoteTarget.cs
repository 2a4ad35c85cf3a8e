using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace LorreMex.Remote;

/// <summary>원격 통신 방식. 설정 콤보의 순서와 같다: 0 SSH, 1 지정 포트(TLS).</summary>
public enum RemoteMode { Ssh, Tls }

/// <summary>Active: 관리 PC가 대상 PC에 접속한다. Passive: 대상 PC가 접속 코드로 관리 PC에 접속해 온다.</summary>
public enum ConnectDirection { Active, Passive }

/// <summary>관리 대상 PC 하나 (원격 관리).</summary>
public sealed class RemoteTarget
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ConnectDirection Direction { get; set; }
    public string Address { get; set; } = "";
    public int Port { get; set; } = 9988;
    public RemoteMode Mode { get; set; } = RemoteMode.Tls;
    /// <summary>대상 PC의 이름. 연결되면 대상이 알려 준 이름으로 채운다.</summary>
    public string Hostname { get; set; } = "";
    /// <summary>Passive 대상이 접속할 때 쓰는 접속 코드.</summary>
    public string AccessCode { get; set; } = "";
    /// <summary>대상 PC 접속 비밀번호 (DPAPI 암호화 Base64).</summary>
    public string ProtectedPassword { get; set; } = "";
    /// <summary>Passive 대상이 마지막으로 접속해 온 주소.</summary>
    public string LastAddress { get; set; } = "";

    /// <summary>"hostname / 주소". 둘 중 아는 것만 있으면 그것만, 아직 접속해 온 적 없는 Passive 대상은 접속 코드.</summary>
    [JsonIgnore]
    public string Label
    {
        get
        {
            string addr = Direction == ConnectDirection.Passive ? LastAddress : Address;
            if (Hostname.Length > 0 && addr.Length > 0) return Hostname + " / " + addr;
            if (Hostname.Length > 0) return Hostname;
            if (addr.Length > 0) return addr;
            return "Passive 코드 " + AccessCode;
        }
    }

    public RemoteTarget Clone() => (RemoteTarget)MemberwiseClone();

    /// <summary>새 접속 코드: 영문 대문자와 숫자 8자.</summary>
    public static string NewAccessCode()
        => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
}

/// <summary>Passive 접속: 이 PC(대상)가 먼저 접속해 두는 관리 PC.</summary>
public sealed class PassiveManager
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Address { get; set; } = "";
    public int Port { get; set; } = 9990;
    public RemoteMode Mode { get; set; } = RemoteMode.Tls;
    public string AccessCode { get; set; } = "";

    public PassiveManager Clone() => (PassiveManager)MemberwiseClone();

    public override string ToString()
        => $"{Address}:{Port} · {(Mode == RemoteMode.Ssh ? "SSH" : "지정 포트")} · 코드 {AccessCode}";
}
