namespace LorreMex;

/// <summary>Windows 강제 종료·재시작 (shutdown.exe).</summary>
public static class PowerOps
{
    public static void ForceShutdown() => Run("/s /f /t 0");

    public static void ForceRestart() => Run("/r /f /t 0");

    private static void Run(string args)
    {
        var (code, output) = ConsoleRunner.Run("shutdown.exe", args);
        if (code != 0) throw new InvalidOperationException(output.Length > 0 ? output : "shutdown.exe 종료 코드 " + code);
    }
}
