namespace LorreMex.Tests;

/// <summary>비동기로 도착하는 결과를 기다리는 테스트 도우미.</summary>
internal static class Wait
{
    public static void Until(Func<bool> done, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Polls every 50 ms; the default limit is 15 seconds.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("조건을 기다리다 시간이 지났습니다.");
            Thread.Sleep(50);
        }
    }

    public static string TempDir()
    {
        // Each call makes a new folder, so tests never share files.
        var dir = Path.Combine(Path.GetTempPath(), "lorremex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
