namespace LorreMex.Remote;

/// <summary>Windows 방화벽 규칙(들어오는 TCP) 보조 — netsh 사용.
/// 규칙 이름에는 인스턴스 접미사를 붙인다.
/// </summary>
public static class FirewallManager
{
    public const string ActiveRule = "LorreMex Remote";
    public const string PassiveRule = "LorreMex Passive";

    /// <summary>설정에 맞춰 규칙을 갱신(켜짐=port TCP 허용, 꺼짐=삭제). 실패해도 결과 문구만 돌려준다.</summary>
    public static (bool ok, string message) Apply(string rule, bool enabled, int port)
    {
        // The suffix keeps rules of separate instances apart, so one instance never deletes
        // another's rule.
        string name = rule + AppInstance.Suffix;
        // The old rule is deleted first, so a port change never leaves two rules behind; an error
        // from this delete is ignored.
        ConsoleRunner.Run("netsh.exe", $"advfirewall firewall delete rule name=\"{name}\"", 15_000);
        if (!enabled) return (true, "방화벽 규칙 삭제 (" + name + ")");
        var (code, outMsg) = ConsoleRunner.Run("netsh.exe",
            $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=TCP localport={port} profile=any",
            15_000);
        // A failed add means the rule was already deleted, so the port ends up closed.
        if (code != 0) return (false, "방화벽 규칙 추가 실패 (" + name + "): " + outMsg);
        return (true, $"방화벽 TCP {port} 허용 ({name})");
    }
}
