// 테스트 전용 대역(stand-in): Windows 서비스 관리자와 System.ServiceProcess.ServiceController 패키지를 대신한다.
// ServiceOps 와 ServiceInfo 가 부르는 멤버만 있고, 테스트가 채우는 메모리 속 서비스 표(Table) 위에서 동작한다.
// Start/Stop 은 표의 상태를 바꾸고, 없는 이름은 실제처럼 InvalidOperationException(Win32 1060)을 낸다.
// 앱은 Windows 에서 실제 패키지를 쓴다.
using System.Collections.Concurrent;
using System.ComponentModel;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7,
}

public enum ServiceStartMode { Boot = 0, System = 1, Automatic = 2, Manual = 3, Disabled = 4 }

[Flags]
public enum ServiceType
{
    KernelDriver = 1, FileSystemDriver = 2, Adapter = 4, RecognizerDriver = 8,
    Win32OwnProcess = 16, Win32ShareProcess = 32, InteractiveProcess = 256,
}

public class TimeoutException : Exception
{
    public TimeoutException(string message) : base(message) { }
}

public class ServiceController : IDisposable
{
    /// <summary>설치된 서비스 하나.</summary>
    public sealed class Installed
    {
        public string DisplayName { get; init; } = "";
        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;
        public ServiceStartMode StartType { get; init; } = ServiceStartMode.Manual;
        public ServiceType ServiceType { get; init; } = ServiceType.Win32OwnProcess;
        public string[] DependsOn { get; init; } = [];
    }

    /// <summary>이 "PC"에 설치된 서비스 표. 테스트가 채운다.</summary>
    public static readonly ConcurrentDictionary<string, Installed> Table = new(StringComparer.OrdinalIgnoreCase);

    public ServiceController(string name) => ServiceName = name;

    public string ServiceName { get; }

    private Installed Entry => Table.TryGetValue(ServiceName, out var e)
        ? e
        : throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.", new Win32Exception(1060));

    public string DisplayName => Entry.DisplayName;
    public ServiceControllerStatus Status => Entry.Status;
    public ServiceStartMode StartType => Entry.StartType;
    public ServiceType ServiceType => Entry.ServiceType;
    /// <summary>
    /// Here CanStop is just "is Running". The real property reflects whether the service accepts a
    /// stop.
    /// </summary>
    public bool CanStop => Entry.Status == ServiceControllerStatus.Running;
    public ServiceController[] ServicesDependedOn => Entry.DependsOn.Select(n => new ServiceController(n)).ToArray();

    public static ServiceController[] GetServices() => Table.Keys.Select(n => new ServiceController(n)).ToArray();

    /// <summary>
    /// Status jumps straight to Running with no StartPending, unlike a real service.
    /// </summary>
    public void Start() => Entry.Status = ServiceControllerStatus.Running;

    public void Stop() => Entry.Status = ServiceControllerStatus.Stopped;

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (Status != desired)
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(50);
        }
    }

    public void Dispose() { }
}
