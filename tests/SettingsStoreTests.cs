using LorreMex.Remote;

namespace LorreMex.Tests;

/// <summary>
/// 설정 파일과 작업 로그 파일. 테스트 인스턴스 9 의 폴더를 써서 실제 설정을 건드리지 않는다.
/// </summary>
public class SettingsStoreTests
{
    /// <summary>
    /// Runs before any test here, so every path uses instance 9's folder.
    /// </summary>
    static SettingsStoreTests() => AppInstance.Parse(new[] { "--instance", "9" });

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // Only the SSH port is set. RemoteServerPort reads back 2300 because the mode is Ssh.
        var s = new AppSettings { RemoteServerMode = RemoteMode.Ssh, RemoteServerSshPort = 2300 };
        s.Services.Add(new ServiceEntry { ServiceName = "Spooler", DisplayName = "인쇄 스풀러", LogPath = @"C:\logs", LogIsFolder = true, LogEncoding = "cp949" });
        s.Targets.Add(new RemoteTarget { Direction = ConnectDirection.Passive, AccessCode = "AB12CD34", Hostname = "PC-2" });
        s.PassiveManagers.Add(new PassiveManager { Address = "manager", Port = 9991, AccessCode = "ZZ99" });
        SettingsStore.Save(s);

        var back = SettingsStore.Load();
        var svc = Assert.Single(back.Services);
        Assert.Equal(("Spooler", "인쇄 스풀러", @"C:\logs", true, "cp949"), (svc.ServiceName, svc.DisplayName, svc.LogPath, svc.LogIsFolder, svc.LogEncoding));
        var t = Assert.Single(back.Targets);
        // Id is not set explicitly; the generated value must survive the round trip.
        Assert.Equal((s.Targets[0].Id, ConnectDirection.Passive, "AB12CD34", "PC-2"), (t.Id, t.Direction, t.AccessCode, t.Hostname));
        var m = Assert.Single(back.PassiveManagers);
        Assert.Equal(("manager", 9991, "ZZ99"), (m.Address, m.Port, m.AccessCode));
        Assert.Equal(2300, back.RemoteServerPort);
        // WindowLeft is never set and must come back as NaN, which the named-literal number
        // handling allows.
        Assert.True(double.IsNaN(back.WindowLeft));
    }

    [Fact]
    public void BrokenFileLoadsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsPath)!);
        File.WriteAllText(SettingsStore.SettingsPath, "{ \"Services\": [ broken");
        var s = SettingsStore.Load();
        Assert.Empty(s.Services);
        // 9988 is the default remote server port.
        Assert.Equal(9988, s.RemoteServerPort);
    }

    [Fact]
    public void OperationLogAppendsLineToFolder()
    {
        var now = DateTime.Now;
        // Ticks make the line unique, so an older log file cannot satisfy the check.
        OperationLogFile.Append(now, "서비스 시작 요청 " + now.Ticks);
        // The operation log file name contains the date as yyyy-MM-dd.
        var text = File.ReadAllText(Directory.GetFiles(OperationLogFile.Folder).Single(f => f.Contains(now.ToString("yyyy-MM-dd"))));
        Assert.Contains("서비스 시작 요청 " + now.Ticks, text);
    }
}
