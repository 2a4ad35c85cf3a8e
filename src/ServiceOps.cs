using System.ComponentModel;
using System.ServiceProcess;

namespace LorreMex;

/// <summary>
/// Windows 서비스 관리자 호출: 상태, 시작·중지(원하는 상태가 될 때까지 기다린다), 상세 정보, 오류 문구.
/// 메인 창과 원격 서버가 함께 쓴다.
/// </summary>
public static class ServiceOps
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>현재 상태. 서비스가 없거나 읽을 수 없으면 null.</summary>
    public static ServiceControllerStatus? GetStatus(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status;
        }
        catch { return null; }
    }

    /// <summary>서비스를 시작하고 실행 중이 될 때까지 기다린다. 이미 실행 중이면 InfoException.</summary>
    public static void Start(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        if (sc.Status == ServiceControllerStatus.Running) throw new InfoException("이미 실행 중입니다.");
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    /// <summary>서비스를 중지하고 중지될 때까지 기다린다. 이미 중지되어 있으면 InfoException.</summary>
    public static void Stop(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        if (sc.Status == ServiceControllerStatus.Stopped) throw new InfoException("이미 중지되어 있습니다.");
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>"항목: 값" 줄로 된 상세 정보.</summary>
    public static List<string> GetDetails(string name)
    {
        using var sc = new ServiceController(name);
        var deps = sc.ServicesDependedOn.Select(d => { using (d) return d.ServiceName; }).ToList();
        return new List<string>
        {
            "표시 이름: " + sc.DisplayName,
            "서비스 이름: " + sc.ServiceName,
            "상태: " + StatusText(sc.Status),
            "시작 유형: " + sc.StartType switch
            {
                ServiceStartMode.Automatic => "자동",
                ServiceStartMode.Manual => "수동",
                ServiceStartMode.Disabled => "사용 안 함",
                var other => other.ToString(),
            },
            "서비스 종류: " + sc.ServiceType,
            "중지 가능: " + (sc.CanStop ? "예" : "아니요"),
            "의존하는 서비스: " + (deps.Count == 0 ? "없음" : string.Join(", ", deps)),
        };
    }

    /// <summary>서비스 작업이 실패한 까닭을 짧은 문구로.</summary>
    public static string Describe(Exception ex)
    {
        if (ex is System.ServiceProcess.TimeoutException) return "시간 초과 (서비스가 제한 시간 안에 응답하지 않았습니다)";
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is not Win32Exception w) continue;
            if (w.NativeErrorCode == ErrorServiceDoesNotExist) return "서비스를 찾을 수 없습니다.";
            if (w.NativeErrorCode == ErrorAccessDenied) return "권한이 없습니다. 관리자 권한으로 실행하세요.";
        }
        return ex.GetBaseException().Message;
    }

    public static string StatusText(ServiceControllerStatus? status) => status switch
    {
        ServiceControllerStatus.Running => "실행 중",
        ServiceControllerStatus.Stopped => "중지됨",
        ServiceControllerStatus.StartPending => "시작 중…",
        ServiceControllerStatus.StopPending => "중지 중…",
        ServiceControllerStatus.Paused => "일시 중지됨",
        ServiceControllerStatus.PausePending => "일시 중지 중…",
        ServiceControllerStatus.ContinuePending => "다시 시작 중…",
        _ => "알 수 없음",
    };
}

/// <summary>실패가 아닌 안내 (예: 이미 실행 중). 경고로만 표시한다.</summary>
public sealed class InfoException : Exception
{
    public InfoException(string message) : base(message) { }
}
