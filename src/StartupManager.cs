namespace LorreMex;

/// <summary>
/// 컴퓨터 시작시 기동: 작업 스케줄러에 로그온 때 가장 높은 권한으로 이 EXE를 --tray 로 실행하는 작업을 등록한다.
/// 작업 이름에는 인스턴스 접미사를 붙인다.
/// </summary>
public static class StartupManager
{
    private static string TaskName => "LorreMex" + AppInstance.Suffix;

    public static (bool ok, string message) Enable()
    {
        string args = "--tray" + (AppInstance.IsTest ? " --instance " + AppInstance.Number : "");
        var (code, output) = ConsoleRunner.Run("schtasks.exe",
            $"/Create /F /TN \"{TaskName}\" /SC ONLOGON /RL HIGHEST /TR \"\\\"{Environment.ProcessPath}\\\" {args}\"");
        return (code == 0, output);
    }

    public static (bool ok, string message) Disable()
    {
        if (!IsEnabled()) return (true, "등록된 작업이 없습니다.");
        var (code, output) = ConsoleRunner.Run("schtasks.exe", $"/Delete /F /TN \"{TaskName}\"");
        return (code == 0, output);
    }

    public static bool IsEnabled()
        => ConsoleRunner.Run("schtasks.exe", $"/Query /TN \"{TaskName}\"").Code == 0;
}
