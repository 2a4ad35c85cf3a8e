using LorreMex.Remote;

namespace LorreMex.Tests;

/// <summary>그룹 제목과 설정 목록에 쓰이는 RemoteTarget.Label, Passive 대상의 새 접속 코드.</summary>
public class RemoteTargetTests
{
    [Fact]
    public void LabelShowsWhatIsKnown()
    {
        Assert.Equal("PC-1 / 10.0.0.5", new RemoteTarget { Address = "10.0.0.5", Hostname = "PC-1" }.Label);
        Assert.Equal("10.0.0.5", new RemoteTarget { Address = "10.0.0.5" }.Label);
        // Passive 대상의 주소는 지난번에 접속해 온 주소다
        var passive = new RemoteTarget { Direction = ConnectDirection.Passive, Address = "ignored", AccessCode = "AB12CD34" };
        Assert.Equal("Passive 코드 AB12CD34", passive.Label);
        passive.LastAddress = "10.0.0.9";
        Assert.Equal("10.0.0.9", passive.Label);
        passive.Hostname = "PC-9";
        Assert.Equal("PC-9 / 10.0.0.9", passive.Label);
    }

    [Fact]
    public void NewAccessCodeIsEightUpperCaseLettersOrDigits()
    {
        var code = RemoteTarget.NewAccessCode();
        Assert.Matches("^[A-Z0-9]{8}$", code);
        Assert.NotEqual(code, RemoteTarget.NewAccessCode());
    }
}
