using System.ServiceProcess;

namespace LorreMex.Tests;

/// <summary>메인 창과 원격 서버가 부르는 ServiceOps, 서비스 선택 창의 ServiceInfo.LoadAll.</summary>
public class ServiceOpsTests
{
    /// <summary>
    /// Ample time; the stub changes state at once.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static string Install(ServiceControllerStatus status, params string[] dependsOn)
    {
        // Table is static and shared across tests, so each service gets a unique name.
        var name = "LmxSvc" + Guid.NewGuid().ToString("N")[..8];
        ServiceController.Table[name] = new ServiceController.Installed
        {
            DisplayName = name + " 표시", Status = status, StartType = ServiceStartMode.Automatic, DependsOn = dependsOn,
        };
        return name;
    }

    [Fact]
    public void StoppedServiceStartsThenStops()
    {
        var name = Install(ServiceControllerStatus.Stopped);
        ServiceOps.Start(name, Timeout);
        Assert.Equal(ServiceControllerStatus.Running, ServiceOps.GetStatus(name));
        Assert.Equal("실행 중", ServiceOps.StatusText(ServiceOps.GetStatus(name)));
        ServiceOps.Stop(name, Timeout);
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceOps.GetStatus(name));
        Assert.Equal("중지됨", ServiceOps.StatusText(ServiceOps.GetStatus(name)));
    }

    [Fact]
    public void AlreadyInStateThrowsInfo()
    {
        var running = Install(ServiceControllerStatus.Running);
        Assert.Equal("이미 실행 중입니다.", Assert.Throws<InfoException>(() => ServiceOps.Start(running, Timeout)).Message);
        var stopped = Install(ServiceControllerStatus.Stopped);
        Assert.Equal("이미 중지되어 있습니다.", Assert.Throws<InfoException>(() => ServiceOps.Stop(stopped, Timeout)).Message);
    }

    [Fact]
    public void UnknownServiceHasNoStatusAndIsDescribed()
    {
        // An unknown name gives null from GetStatus rather than an exception.
        Assert.Null(ServiceOps.GetStatus("LmxNoSuchService"));
        Assert.Equal("알 수 없음", ServiceOps.StatusText(null));
        // Start fails on the first status read. Describe must find the Win32 code 1060 on the
        // inner exception.
        var ex = Record.Exception(() => ServiceOps.Start("LmxNoSuchService", Timeout));
        Assert.NotNull(ex);
        Assert.Equal("서비스를 찾을 수 없습니다.", ServiceOps.Describe(ex));
    }

    [Fact]
    public void DetailsListTheServiceLines()
    {
        var dep = Install(ServiceControllerStatus.Running);
        // The dependency is installed first so its name can be listed in DependsOn.
        var name = Install(ServiceControllerStatus.Running, dep);
        var lines = ServiceOps.GetDetails(name);
        Assert.Contains("표시 이름: " + name + " 표시", lines);
        Assert.Contains("서비스 이름: " + name, lines);
        Assert.Contains("상태: 실행 중", lines);
        Assert.Contains("시작 유형: 자동", lines);
        // "예" because the service is Running.
        Assert.Contains("중지 가능: 예", lines);
        Assert.Contains("의존하는 서비스: " + dep, lines);
    }

    [Fact]
    public void LoadAllSelectsExactlyTheRegistered()
    {
        var a = Install(ServiceControllerStatus.Running);
        var b = Install(ServiceControllerStatus.Stopped);
        // The set holds the upper-cased name with a case-insensitive comparer, so selection must
        // follow the set's comparer. LoadAll also returns services installed by other tests, hence
        // the lookups by name.
        var all = ServiceInfo.LoadAll(new HashSet<string>(new[] { a.ToUpperInvariant() }, StringComparer.OrdinalIgnoreCase));
        Assert.True(all.Single(s => s.ServiceName == a).IsSelected);
        var other = all.Single(s => s.ServiceName == b);
        Assert.False(other.IsSelected);
        Assert.Equal(b + " 표시", other.DisplayName);
    }
}
