using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LorreMex;

/// <summary>
/// 콘솔 명령의 표준 출력과 표준 오류를 끝까지 읽고 디코딩한다.
///
/// 종료를 기다리기 전에 두 스트림을 비동기로 모두 읽는다. 그래서 출력 버퍼가 차도 멈추지 않는다.
/// 디코딩은 UTF-8(엄격), OEM 코드페이지, CP949, UTF-8 순서로 시도한다.
/// </summary>
public static class ConsoleRunner
{
    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    public static (int Code, string Output) Run(string file, string args, int timeoutMs = 15000)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Both pipes are drained before waiting for exit. A child that fills one pipe while
            // nothing reads it would block and then hit the timeout.
            using var p = Process.Start(psi)!;
            var outTask = ReadAllAsync(p.StandardOutput.BaseStream);
            var errTask = ReadAllAsync(p.StandardError.BaseStream);
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(); } catch { }
                return (-1, "시간 초과");
            }
            // Stderr bytes follow stdout bytes, so the two streams are not interleaved in time
            // order. Result is read only after exit, when both pipes have closed.
            var bytes = Combine(outTask.Result, errTask.Result);
            return (p.ExitCode, Decode(bytes).Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    private static async Task<byte[]> ReadAllAsync(Stream s)
    {
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms).ConfigureAwait(false);
        return ms.ToArray();
    }

    private static byte[] Combine(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    public static string Decode(byte[] bytes)
    {
        if (bytes.Length == 0) return "";
        // The strict UTF-8 decoder throws on invalid bytes, which lets the code fall through to
        // the console code page. Empty input returns "" before any decoding.
        try { return new UTF8Encoding(false, true).GetString(bytes); } catch { }
        try { return Encoding.GetEncoding((int)GetOEMCP()).GetString(bytes); } catch { }
        try { return Encoding.GetEncoding(949).GetString(bytes); } catch { }
        // Lenient UTF-8 is the last resort and replaces bad bytes instead of throwing.
        return Encoding.UTF8.GetString(bytes);
    }

}
