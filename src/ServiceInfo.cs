using System.ServiceProcess;
using Microsoft.Win32;

namespace LorreMex;

/// <summary>서비스 선택 창의 한 줄: 설치된 서비스 하나.</summary>
public sealed class ServiceInfo : ObservableObject
{
    public string ServiceName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>설치된 모든 서비스. 이미 등록된 서비스는 선택된 상태로. 읽지 못하면 빈 목록.</summary>
    public static List<ServiceInfo> LoadAll(HashSet<string> registered)
    {
        // Any failure while listing the services gives an empty list, not a partial one.
        try
        {
            var list = new List<ServiceInfo>();
            foreach (var sc in ServiceController.GetServices())
            {
                // Each controller from GetServices is disposed as soon as its fields are copied.
                using (sc)
                {
                    // Whether a name counts as registered follows the comparer of the given set;
                    // the tests pass an OrdinalIgnoreCase set.
                    list.Add(new ServiceInfo
                    {
                        ServiceName = sc.ServiceName,
                        DisplayName = sc.DisplayName,
                        Description = ReadDescription(sc.ServiceName),
                        IsSelected = registered.Contains(sc.ServiceName),
                    });
                }
            }
            return list;
        }
        catch { return new List<ServiceInfo>(); }
    }

    // 설명은 서비스 관리자가 주지 않으므로 레지스트리에서 읽는다
    private static string ReadDescription(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            // A missing key or a non-string value gives "".
            return key?.GetValue("Description") as string ?? "";
        }
        catch { return ""; }
    }
}
