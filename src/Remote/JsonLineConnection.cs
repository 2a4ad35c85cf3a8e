/*
 * Turns a stream into a channel of newline-delimited JSON objects. ReadAsync returns one object
 * per non-blank line, and SendAsync writes each object as one line under a lock so concurrent
 * senders don't interleave. Leftover characters stay in the buffer between calls, so reads must
 * come from a single loop. Dispose runs once and also releases the resources passed to the
 * constructor.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorreMex.Remote;

/// <summary>
/// 스트림 위의 개행 구분 JSON(JSONL) ↔ JsonObject.
/// 여러 스레드의 동시 쓰기는 잠금으로 직렬화한다. 소유한 리소스도 함께 해제한다.
/// Dispose는 멱등입니다.
/// </summary>
public sealed class JsonLineConnection : IDisposable
{
    /// <summary>
    /// Limit on a partial line: 16 * 1024 * 1024 = 16,777,216 chars. It is checked after each
    /// append, so a line may exceed it by up to one buffer before the throw.
    /// </summary>
    private const int MaxLineChars = 16 * 1024 * 1024;

    private readonly Stream _stream;
    private readonly StreamReader _reader;
    private readonly IDisposable[] _owned;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly char[] _buf = new char[64 * 1024];   // 읽기는 "읽기 루프"에서만 하므로 공유해도 안전
    private readonly StringBuilder _line = new();
    private int _disposed;   // 0/1
    /// <summary>
    /// These mark the part of _buf not yet consumed. It survives between ReadAsync calls, so text
    /// after a newline is returned by the next call without reading again.
    /// </summary>
    private int _bufPos, _bufLen;

    public JsonLineConnection(Stream stream, params IDisposable[] owned)
    {
        _stream = stream;
        // leaveOpen keeps the stream alive when the reader is disposed, so Dispose closes the
        // stream itself.
        _reader = new StreamReader(stream, new UTF8Encoding(false), false, 16 * 1024, leaveOpen: true);
        _owned = owned ?? Array.Empty<IDisposable>();
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>한 줄을 읽어 JSON 객체로. 스트림 끝/연결 종료면 null.</summary>
    public async Task<JsonObject?> ReadAsync(CancellationToken ct)
    {
        _line.Clear();
        int br;
        string trimmed;
        while (true)
        {
            if (_bufPos >= _bufLen)
            {
                int n = await _reader.ReadAsync(_buf.AsMemory(), ct).ConfigureAwait(false);
                _bufLen = n; _bufPos = 0;
                if (_bufLen <= 0) return null;                 // 스트림 끝
            }
            br = Array.IndexOf(_buf, '\n', _bufPos, _bufLen - _bufPos);
            if (br < 0)
            {
                _line.Append(_buf, _bufPos, _bufLen - _bufPos);
                _bufPos = _bufLen;
                if (_line.Length > MaxLineChars) throw new IOException("메시지가 너무 큽니다.");
                continue;
            }
            _line.Append(_buf, _bufPos, br - _bufPos);         // 빈 줄은 건너뛰고 다음 줄 처리
            _bufPos = br + 1;
            // Trim drops a trailing '\r', so CRLF lines parse too, and whitespace-only lines loop
            // back for the next line.
            trimmed = _line.ToString().Trim();
            _line.Clear();
            if (trimmed.Length > 0) break;
        }
        // Valid JSON that is not an object, such as an array, yields an empty object instead of an
        // error.
        try { return JsonNode.Parse(trimmed) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { throw new IOException("잘못된 메시지를 받았습니다."); }
    }

    public async Task SendAsync(JsonObject msg, CancellationToken ct = default)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");  // ToJsonString은 줄바꿈을 넣지 않음
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    public void Dispose()
    {
        // Only the first caller gets past this. Each inner Dispose swallows its error so the
        // remaining ones still run.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _reader.Dispose(); } catch { }
        try { _stream.Dispose(); } catch { }
        foreach (var o in _owned) { try { o?.Dispose(); } catch { } }
    }
}
