using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace LorreMex;

/// <summary>
/// 서비스의 로그 파일을 주기적으로 읽어 새 줄을 출력한다.
/// 로그 폴더를 지정하면 그 폴더에서 가장 최근 파일을 읽는다.
/// </summary>
public sealed class LogTailer : ILogSource, IDisposable
{
    private const int PollMs = 500;            // 로그 갱신 주기
    /// <summary>
    /// With a 500 ms poll this rescans the folder every 2 s. The first tick (_tick 0) also rescans.
    /// </summary>
    private const int FolderScanEvery = 4;     // 로그 폴더 스캔 주기 (2초)
    private const int InitialBytes = 262144;   // 처음 보여줄 최대 범위 (256KB)
    private const int InitialMaxLines = 1000;  // 처음 보여줄 최대 줄 수
    private const int MaxReadPerTick = 4 * 1024 * 1024; // 한 번에 처리할 최대 꼬리 범위 (4MB)
    /// <summary>
    /// A file written within 5 s is treated as still active, so a newer file does not take over
    /// yet.
    /// </summary>
    private static readonly TimeSpan SwitchIdle = TimeSpan.FromSeconds(5);

    private readonly ServiceEntry _entry;
    private readonly Action<IList<string>, LogLevel> _output;
    private System.Threading.Timer? _timer;
    private int _busy;
    private int _tick;
    private volatile bool _disposed;

    private readonly object _sync = new();
    /// <summary>
    /// Paths compare case-insensitively, as on the Windows file system, so switching back resumes
    /// at the saved position.
    /// </summary>
    private readonly Dictionary<string, FileState> _states = new(StringComparer.OrdinalIgnoreCase);
    private FileState? _current;
    private string? _lastProblem;

    /// <summary>현재 따라가는 파일이 바뀌었을 때 (경로)</summary>
    public event Action<string>? FileChanged;

    public string? CurrentFile => _current?.Path;

    /// <summary>true 이면 첫 읽기 때 기존 줄을 건너뛰고 새로 생긴 줄부터 표시한다.</summary>
    public bool SkipInitial { get; set; }

    private sealed class FileState
    {
        public string Path = "";
        public long Position;
        public string Partial = "";
        public int BomLength;
        public DateTime PartialSince;
        public Encoding? Encoding;
        public Decoder? Decoder;
    }

    public LogTailer(ServiceEntry entry, Action<IList<string>, LogLevel> output)
    {
        _entry = entry;
        _output = output;
    }

    public void Start()
    {
        // UI 스레드를 막지 않도록 스레드 풀 타이머에서 읽는다
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, PollMs);
    }

    /// <summary>읽기 상태를 모두 지운다. 다음 주기에 파일을 다시 찾고, 그 파일의 마지막 부분부터 보여준다.</summary>
    public void Reload()
    {
        lock (_sync)
        {
            _states.Clear();
            _current = null;
            _lastProblem = null;
        }
    }

    private void Tick()
    {
        if (_disposed) return;
        // Timer callbacks can overlap when a read takes longer than PollMs; this flag makes a late
        // tick skip instead of running concurrently.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // 이전 주기가 아직 끝나지 않았으면 건너뛴다
        try
        {
            // Serializes Poll against Reload, which clears the same state from another thread.
            lock (_sync) Poll();
        }
        catch (Exception ex)
        {
            Problem("로그를 읽는 중 오류: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void Poll()
    {
        // 폴더 모드에서는 몇 주기마다 최신 파일을 다시 찾는다
        if (_current == null || (_entry.LogIsFolder && _tick++ % FolderScanEvery == 0))
        {
            string? now = ResolvePath();
            if (now == null)
            {
                _current = null;
                return;
            }
            if (_current == null || !string.Equals(now, _current.Path, StringComparison.OrdinalIgnoreCase))
            {
                SwitchTo(now);
                return;
            }
        }
        ReadNew(_current);
    }

    /// <summary>새 로그 파일로 전환한다. 전에 읽던 파일이면 읽던 위치에서 이어서 읽는다.</summary>
    private void SwitchTo(string path)
    {
        if (_current != null && File.Exists(_current.Path))
            ReadNew(_current);                       // 이전 파일에 남은 줄을 먼저 표시한다
        _lastProblem = null;
        FileChanged?.Invoke(path);
        if (_states.TryGetValue(path, out FileState? saved))
        {
            _current = saved;
            Emit(new[] { $"──────── 파일 전환: {path} ────────" }, LogLevel.Notice);
            ReadNew(saved);
            return;
        }
        var st = new FileState { Path = path };
        _states[path] = st;
        _current = st;
        Emit(new[] { $"──────── 파일: {path} ────────" }, LogLevel.Notice);
        ReadInitial(st);
    }

    /// <summary>지금 따라가야 할 로그 파일의 경로를 구한다.</summary>
    private string? ResolvePath()
    {
        string path = _entry.LogPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            Problem("로그 경로가 지정되지 않았습니다.");
            return null;
        }

        if (_entry.LogIsFolder)
        {
            if (!Directory.Exists(path))
            {
                Problem("로그 폴더를 찾을 수 없습니다: " + path);
                return null;
            }
            FileInfo? newest = new DirectoryInfo(path).EnumerateFiles()
                                                      .OrderByDescending(f => f.LastWriteTimeUtc)
                                                      .FirstOrDefault();
            if (newest == null)
            {
                Problem("로그 폴더에 파일이 없습니다: " + path);
                return null;
            }
            // 최신 파일이 바뀌었더라도 현재 파일에 아직 쓰는 중이면 전환하지 않는다
            if (_current != null && !string.Equals(newest.FullName, _current.Path, StringComparison.OrdinalIgnoreCase))
            {
                var cur = new FileInfo(_current.Path);
                if (cur.Exists && DateTime.UtcNow - cur.LastWriteTimeUtc < SwitchIdle)
                    return _current.Path;
            }
            return newest.FullName;
        }

        if (!File.Exists(path))
        {
            Problem("로그 파일을 찾을 수 없습니다: " + path);
            return null;
        }
        return path;
    }

    /// <summary>다른 프로세스가 로그를 계속 쓰는 중에도 읽는다.</summary>
    private static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    // ---------------------------------------------------------- 초기 범위

    /// <summary>파일의 마지막 부분만 읽어 표시한다(파일 전체를 읽지 않는다).</summary>
    private void ReadInitial(FileState st)
    {
        using FileStream fs = OpenRead(st.Path);
        PrepareEncoding(st, fs);
        long len = fs.Length;

        // SkipInitial=true 이면 기존 내용은 전혀 읽지 않고 여기서부터만 표시한다
        if (SkipInitial)
        {
            SkipInitial = false;
            st.Position = len;
            st.Partial = "";
            return;
        }

        // Reads at most the last 256 KB and never starts inside the BOM.
        long start = Math.Max(st.BomLength, len - InitialBytes);
        // An odd offset would pair bytes from two UTF-16 code units and garble every character.
        if (IsUtf16(st.Encoding) && (start - st.BomLength) % 2 == 1)
            start++;                                // UTF-16 은 2바이트 단위로 맞춘다
        bool mid = start > st.BomLength;            // true 이면 파일 중간부터 읽기 시작했다

        List<string> lines = SplitLines(ReadRange(st, fs, start, len), out st.Partial);
        st.PartialSince = DateTime.UtcNow;
        // Reading from the middle of the file almost always lands inside a line, so the first
        // piece is dropped.
        if (mid && lines.Count > 0) lines.RemoveAt(0);            // 잘린 첫 줄은 버린다

        if (lines.Count > InitialMaxLines)
            lines = lines.GetRange(lines.Count - InitialMaxLines, InitialMaxLines);
        Emit(lines, LogLevel.Info);
    }

    /// <summary>마지막으로 읽은 위치 뒤에 새로 쓰인 내용을 읽어 표시한다.</summary>
    private void ReadNew(FileState st)
    {
        FileInfo info;
        try { info = new FileInfo(st.Path); info.Refresh(); }
        catch { return; }
        if (!info.Exists)
        {
            // 폴더 모드가 아닐 때만 알린다
            if (!_entry.LogIsFolder) Problem("로그 파일이 사라졌습니다: " + st.Path);
            _states.Remove(st.Path);
            if (ReferenceEquals(st, _current)) _current = null;
            return;
        }
        long len = info.Length;
        // A shorter file is taken as truncated or replaced. The encoding is detected again because
        // the new content may have a different BOM.
        if (len < st.Position)
        {
            Emit(new[] { "──────── 파일 크기가 줄어들어 처음부터 다시 읽습니다 ────────" }, LogLevel.Notice);
            st.Position = 0;
            st.Partial = "";
            st.Encoding = null;
            st.Decoder = null;
            st.BomLength = 0;
        }
        if (len == st.Position)
        {
            // Without this, a last line with no newline would only appear once the next line is
            // written.
            FlushStalePartial(st);   // 새 내용이 없으면 오래 남은 미완성 줄을 내보낸다
            return;
        }

        using FileStream fs = OpenRead(st.Path);
        if (st.Position == 0) PrepareEncoding(st, fs);
        // At position 0 this skips the BOM so it is not decoded as text.
        long start = Math.Max(st.Position, st.BomLength);

        if (len - start > MaxReadPerTick)
        {
            // 한 번에 너무 많이 늘었으면 마지막 부분만 읽는다
            Emit(new[] { "──────── 로그가 너무 빠르게 늘어나 일부를 건너뜁니다 ────────" }, LogLevel.Notice);
            start = len - MaxReadPerTick;
            if (IsUtf16(st.Encoding) && (start - st.BomLength) % 2 == 1)
                start++;
            st.Partial = "";
            // A fresh decoder drops bytes held from the skipped range so they are not joined to
            // unrelated data.
            st.Decoder = st.Encoding?.GetDecoder();
        }

        var lines = SplitLines(st.Partial + ReadRange(st, fs, start, len), out string rest);
        // Only an actual change restarts the 2 s stale timer; an unchanged fragment keeps aging.
        if (rest != st.Partial) st.PartialSince = DateTime.UtcNow;   // 미완성 줄이 바뀐 시각
        st.Partial = rest;
        Emit(lines, LogLevel.Info);
    }

    /// <summary>파일의 지정 범위를 읽어 문자열로 디코딩한다. 읽을 때 이어지는 문자는 디코더가 이어 붙인다.</summary>
    private string ReadRange(FileState st, FileStream fs, long start, long end)
    {
        if (end <= start)
        {
            st.Position = Math.Max(st.Position, start);
            return "";
        }

        fs.Seek(start, SeekOrigin.Begin);
        // The cast is safe because callers limit the range to 256 KB or 4 MB.
        var buf = new byte[(int)(end - start)];
        int count = ReadFully(fs, buf);
        // Advances only by the bytes actually read, so a short read is picked up next tick.
        st.Position = start + count;
        if (count == 0) return "";

        // Detection waits for the first non-ASCII byte, because ASCII is valid in every candidate
        // encoding.
        if (st.Encoding == null && HasHighByte(buf, count))
        {
            // 인코딩을 아직 모르면 높은 바이트가 처음 나올 때 판별한다
            st.Encoding = LooksLikeUtf8(buf, count) ? new UTF8Encoding(false) : NonUtf8Encoding(buf, count);
            st.Decoder = st.Encoding.GetDecoder();
        }

        // 아직 ASCII 만 나왔으면 ASCII 로 읽는다
        if (st.Encoding == null) return Encoding.ASCII.GetString(buf, 0, count);

        st.Decoder ??= st.Encoding.GetDecoder();
        // The stateful decoder keeps a trailing partial character and completes it on the next
        // read.
        var chars = new char[st.Decoder.GetCharCount(buf, 0, count)];
        int n = st.Decoder.GetChars(buf, 0, count, chars, 0);
        return new string(chars, 0, n);
    }

    /// <summary>파일의 첫 바이트로 인코딩을 결정하고 BOM 만큼 위치를 기록한다.</summary>
    private void PrepareEncoding(FileState st, FileStream fs)
    {
        st.BomLength = 0;
        st.Encoding = null;
        st.Decoder = null;

        var head = new byte[4];
        fs.Seek(0, SeekOrigin.Begin);
        int n = ReadFully(fs, head);

        Encoding? detected = null;
        if (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        {
            detected = new UTF8Encoding(false);
            st.BomLength = 3;
        }
        else if (n >= 2 && head[0] == 0xFF && head[1] == 0xFE)
        {
            detected = new UnicodeEncoding(false, false);   // UTF-16 LE
            st.BomLength = 2;
        }
        else if (n >= 2 && head[0] == 0xFE && head[1] == 0xFF)
        {
            detected = new UnicodeEncoding(true, false);    // UTF-16 BE
            st.BomLength = 2;
        }

        string enc = (_entry.LogEncoding ?? "auto").ToLowerInvariant();
        // A BOM overrides the configured encoding.
        if (detected != null) st.Encoding = detected;
        else if (enc == "utf-8") st.Encoding = new UTF8Encoding(false);
        else if (enc == "cp949") st.Encoding = Encoding.GetEncoding(949);
        // "auto": 높은 바이트가 처음 나올 때 ReadRange 에서 판별한다

        st.Decoder = st.Encoding?.GetDecoder();
    }

    /// <summary>2초가 넘도록 끝나지 않은 마지막 줄을 그대로 내보낸다.</summary>
    private void FlushStalePartial(FileState st)
    {
        if (st.Partial.Length == 0) return;
        // A fragment younger than 2 s is held back in case the writer is still finishing the line.
        if ((DateTime.UtcNow - st.PartialSince).TotalSeconds <= 2) return;
        Emit(new[] { st.Partial }, LogLevel.Info);
        st.Partial = "";
    }

    /// <summary>문자열을 줄로 나눈다. 마지막의 불완전한 줄은 rest 로 돌려준다.</summary>
    private static List<string> SplitLines(string text, out string rest)
    {
        string[] parts = text.Split('\n');
        // The piece after the last '\n' is unfinished. Text ending in '\n' gives "", so rest is
        // empty.
        rest = parts[^1];
        var list = new List<string>(parts.Length);
        for (int i = 0; i < parts.Length - 1; i++)
            list.Add(parts[i].TrimEnd('\r', '\0'));
        return list;
    }

    /// <summary>UTF-8 이 아닌 경우 사용할 코드페이지를 고른다.</summary>
    private static Encoding NonUtf8Encoding(byte[] buf, int count)
    {
        // 1) CP949 로 오류 없이 디코딩되면 CP949
        try
        {
            var strict = Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            // A lead byte cut off at the end of the buffer is held by the decoder (flush: false),
            // so only it is left out of the strict check, not the trail byte of a whole character.
            strict.GetDecoder().GetCharCount(buf, 0, count, flush: false);   // 끝에서 잘린 바이트는 빼고 검사한다
            return Encoding.GetEncoding(949);
        }
        catch { }

        // 2) 현재 문화권의 ANSI 코드페이지, 3) 그것도 안 되면 CP949
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
        catch { return Encoding.GetEncoding(949); }
    }

    private static bool HasHighByte(byte[] b, int count)
    {
        for (int i = 0; i < count; i++)
            if (b[i] >= 0x80) return true;
        return false;
    }

    /// <summary>바이트가 UTF-8 형식에 맞는지 검사한다. 앞뒤가 잘려 있는 문자는 문제로 보지 않는다.</summary>
    private static bool LooksLikeUtf8(byte[] b, int count)
    {
        int i = 0;
        // 앞쪽에 이어지는 바이트(잘린 문자의 뒷부분)가 있으면 건너뛴다
        while (i < count && (b[i] & 0xC0) == 0x80) i++;

        for (; i < count;)
        {
            byte c = b[i];
            if (c < 0x80) { i++; continue; }
            int extra = (c & 0xE0) == 0xC0 ? 1
                      : (c & 0xF0) == 0xE0 ? 2
                      : (c & 0xF8) == 0xF0 ? 3 : -1;
            if (extra < 0) return false;
            // A sequence running past the end is accepted because the next read completes it.
            if (i + extra >= count) return true;          // 끝에서 잘린 문자는 맞는 것으로 본다
            for (int k = 1; k <= extra; k++)
                if ((b[i + k] & 0xC0) != 0x80) return false;
            i += extra + 1;
        }
        return true;
    }

    private static bool IsUtf16(Encoding? e) =>
        e != null && (e.CodePage == Encoding.Unicode.CodePage || e.CodePage == Encoding.BigEndianUnicode.CodePage);

    /// <summary>버퍼가 다 차거나 스트림이 끝날 때까지 읽는다.</summary>
    private static int ReadFully(Stream s, byte[] buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int r = s.Read(buf, total, buf.Length - total);
            if (r <= 0) break;
            total += r;
        }
        return total;
    }

    /// <summary>문제를 알린다. 같은 문제가 연달아 나면 한 번만 알린다.</summary>
    private void Problem(string message)
    {
        // Without this, a missing file would print the same warning every 500 ms.
        if (message == _lastProblem) return;
        _lastProblem = message;
        Emit(new[] { message }, LogLevel.Warning);
    }

    private void Emit(IList<string> lines, LogLevel level)
    {
        // After Dispose a tick that is already running may still finish. This stops its lines from
        // reaching a panel that may be gone.
        if (lines.Count == 0 || _disposed) return;
        _output(lines, level);
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }

}
