using System.IO;

namespace LorreMex;

/// <summary>
/// 작업 로그 파일. 하루에 파일 하나(yyyy-MM-dd.log), 호출 한 번에 한 줄을 덧붙인다.
/// 오류 처리기에서도 부르므로 실패해도 예외를 내지 않는다.
/// </summary>
public static class OperationLogFile
{
    private static readonly object Sync = new();

    public static string Folder => Path.Combine(Path.GetDirectoryName(SettingsStore.SettingsPath)!, "logs");

    public static void Append(DateTime time, string text)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{time:yyyy-MM-dd}.log"),
                    $"[{time:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
