using System.Collections.Generic;
using System.Text.Json.Serialization;
using LorreMex.Remote;

namespace LorreMex
{
    /// <summary>settings.json 에 저장되는 사용자 설정.</summary>
    public sealed class AppSettings
    {
        public List<ServiceEntry> Services { get; set; } = new();
        /// <summary>열려 있던 호스트 탭(그룹 Id).</summary>
        public List<string> OpenHostTabs { get; set; } = new();

        /// <summary>창 위치. 저장된 적이 없으면 NaN.</summary>
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }

        public bool RunAtStartup { get; set; }
        /// <summary>창 보이기/숨기기 단축키. ModifierKeys, Key 의 정수 값 (기본 Ctrl+Alt+L).</summary>
        public bool HotkeyEnabled { get; set; }
        public int HotkeyModifiers { get; set; } = 3;   // ModifierKeys.Alt | ModifierKeys.Control
        public int HotkeyKey { get; set; } = 55;        // Key.L
        public bool ShowOperationLog { get; set; } = true;
        public bool ShowShutdownButtons { get; set; } = true;
        /// <summary>Start/Stop 전에 6자리 코드 확인.</summary>
        public bool ConfirmLocalStartStop { get; set; } = true;
        public bool ConfirmRemoteStartStop { get; set; } = true;
        public LogWindowMode LogWindowMode { get; set; } = LogWindowMode.Individual;
        public EscAction EscAction { get; set; } = EscAction.HideToTray;

        // ── 원격 접속 허용 (이 PC가 대상) ──
        public bool RemoteServerEnabled { get; set; }
        public bool RemoteServerActiveListen { get; set; } = true;
        public RemoteMode RemoteServerMode { get; set; } = RemoteMode.Tls;
        public int RemoteServerSshPort { get; set; } = 2222;
        public int RemoteServerTcpPort { get; set; } = 9988;
        /// <summary>현재 방식의 Active 수신 포트.</summary>
        [JsonIgnore]
        public int RemoteServerPort => RemoteServerMode == RemoteMode.Ssh ? RemoteServerSshPort : RemoteServerTcpPort;
        /// <summary>접속 비밀번호의 PBKDF2 해시와 솔트 (Base64).</summary>
        public string RemotePasswordHash { get; set; } = "";
        public string RemotePasswordSalt { get; set; } = "";
        /// <summary>Passive 접속: 이 PC가 먼저 접속해 두는 관리 PC.</summary>
        public List<PassiveManager> PassiveManagers { get; set; } = new();
        public bool RemoteAllowView { get; set; }
        public bool RemoteAllowControl { get; set; }
        public bool RemoteRequireApproval { get; set; } = true;

        // ── 원격 관리 (이 PC가 관리 PC) ──
        public bool RemoteManageEnabled { get; set; }
        public RemoteMode PassiveListenMode { get; set; } = RemoteMode.Tls;
        public int PassiveListenSshPort { get; set; } = 2224;
        public int PassiveListenTcpPort { get; set; } = 9990;
        /// <summary>현재 방식의 Passive 수신 포트.</summary>
        [JsonIgnore]
        public int PassiveListenPort => PassiveListenMode == RemoteMode.Ssh ? PassiveListenSshPort : PassiveListenTcpPort;
        public List<RemoteTarget> Targets { get; set; } = new();
    }
}
