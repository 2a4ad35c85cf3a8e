using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorreMex;

/// <summary>
/// 설정 파일(settings.json)을 사용자별 폴더에 읽고 쓴다. 테스트 인스턴스는 폴더 이름에 접미사가 붙는다.
/// 파일이 없거나 깨져 있으면 기본 설정으로 시작한다.
/// </summary>
public static class SettingsStore
{
    // 창 위치의 NaN(저장 안 됨)도 그대로 쓰고 읽는다
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorreMex" + AppInstance.Suffix, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Options) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Options));
    }
}
