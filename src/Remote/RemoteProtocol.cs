using System.Text.Json.Nodes;

namespace LorreMex.Remote;

/// <summary>JSON 노드 도우미.</summary>
public static class Json
{
    public static string Str(JsonObject? o, string key)
    {
        try { return o?[key]?.GetValue<string>() ?? ""; }
        catch { return o?[key]?.ToString() ?? ""; }
    }

    public static int Int(JsonObject? o, string key, int def = 0)
    {
        // A missing key or a value that is not an int returns def.
        try { return o?[key]?.GetValue<int>() ?? def; }
        catch { return def; }
    }

    public static bool Bool(JsonObject? o, string key)
    {
        // A missing key or a value that is not a boolean counts as false.
        try { return o?[key]?.GetValue<bool>() == true; }
        catch { return false; }
    }
}

/// <summary>
/// 화면 공유 정책: 보기 허용, 제어 허용, 사용자 승인 필요 여부.
/// </summary>
public readonly record struct ScreenPolicy(bool AllowView, bool AllowControl, bool RequireApproval);

/// <summary>화면 공유 뷰어: ID, 접속자, 제어 여부.</summary>
public readonly record struct ScreenViewer(int Id, string Who, bool Control);
