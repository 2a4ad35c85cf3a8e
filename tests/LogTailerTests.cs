using System.Text;

namespace LorreMex.Tests;

/// <summary>LogTarget.ForLocal 이 만드는 LogTailer 로 로컬 로그를 따라간다.</summary>
public class LogTailerTests
{
    /// <summary>
    /// Without this provider, Encoding.GetEncoding(949) throws on .NET.
    /// </summary>
    static LogTailerTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private readonly List<string> _lines = new();

    private ILogSource Start(ServiceEntry entry)
    {
        var target = LogTarget.ForLocal(entry);
        // The callback can run on another thread, so the list is locked here and in Shown.
        var source = target.CreateSource(target, (lines, _) => { lock (_lines) _lines.AddRange(lines); });
        source.Start();
        return source;
    }

    private bool Shown(string text) { lock (_lines) return _lines.Contains(text); }

    [Fact]
    public void GrowingFileShowsNewLines()
    {
        var file = Path.Combine(Wait.TempDir(), "svc.log");
        File.WriteAllText(file, "first\n");
        using var source = Start(new ServiceEntry { ServiceName = "svc", LogPath = file });
        Wait.Until(() => Shown("first"));
        File.AppendAllText(file, "second\nthird\n");
        Wait.Until(() => Shown("third"));
        Assert.True(Shown("second"));
        Assert.Equal(file, source.CurrentFile);
    }

    [Fact]
    public void FolderTargetFollowsNewestFile()
    {
        var dir = Wait.TempDir();
        var old = Path.Combine(dir, "a.log");
        File.WriteAllText(old, "old line\n");
        // Backdated so b.log is surely the newer file by write time, even if both are written
        // within the same clock tick.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-10));
        using var source = Start(new ServiceEntry { ServiceName = "svc", LogPath = dir, LogIsFolder = true });
        Wait.Until(() => Shown("old line"));

        var changed = new List<string>();
        // Subscribed only after a.log is shown, so the switch to b.log is the change that must be
        // seen.
        source.FileChanged += f => { lock (changed) changed.Add(f); };
        var newer = Path.Combine(dir, "b.log");
        File.WriteAllText(newer, "new line\n");
        Wait.Until(() => Shown("new line"));
        Assert.Equal(newer, source.CurrentFile);
        lock (changed) Assert.Contains(newer, changed);
    }

    [Fact]
    public void Cp949FileWithoutBomIsDecoded()
    {
        var file = Path.Combine(Wait.TempDir(), "kr.log");
        // No BOM, so the tailer must detect CP949 on its own; decoding these bytes as UTF-8 would
        // not give the text.
        File.WriteAllBytes(file, Encoding.GetEncoding(949).GetBytes("서비스 시작됨\n"));
        using var source = Start(new ServiceEntry { ServiceName = "svc", LogPath = file });
        Wait.Until(() => Shown("서비스 시작됨"));
    }

    [Fact]
    public void ShrunkFileIsReadFromStart()
    {
        var file = Path.Combine(Wait.TempDir(), "svc.log");
        File.WriteAllText(file, "a long first line\nanother long line\n");
        using var source = Start(new ServiceEntry { ServiceName = "svc", LogPath = file });
        Wait.Until(() => Shown("another long line"));
        // The file becomes shorter than what was already read. The tailer must print the marker
        // line and read from the start.
        File.WriteAllText(file, "restarted\n");
        Wait.Until(() => Shown("restarted"));
        Assert.True(Shown("──────── 파일 크기가 줄어들어 처음부터 다시 읽습니다 ────────"));
    }
}
