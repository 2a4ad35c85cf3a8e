/*
 * Holds the remote feature's data types: a plain service record, exceptions for authentication and
 * request errors, and a helper that lists this PC's IPv4 addresses.
 */
namespace LorreMex.Remote;

public sealed class RemoteServiceInfo
{
    public string ServiceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LogPath     { get; set; } = "";
    public int?   Status      { get; set; }
    public bool   LogIsFolder { get; set; }
}

/// <summary>원격 인증 실패.</summary>
public sealed class RemoteAuthException : Exception
{
    public RemoteAuthException(string message) : base(message) { }
}

/// <summary>
/// 원격 요청 오류. IsInfo는 안내성 메시지인지 여부.
/// </summary>
public sealed class RemoteException : Exception
{
    public bool IsInfo { get; }
    /// <summary>
    /// isInfo defaults to false, so a plain RemoteException counts as an error.
    /// </summary>
    public RemoteException(string message, bool isInfo = false) : base(message) => IsInfo = isInfo;
}

/// <summary>PC의 IPv4 주소(활성 인터페이스, 루프백 제외).</summary>
public static class NetInfo
{
    public static List<string> LocalIPv4()
    {
        var list = new List<string>();
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or loopback are skipped, and only IPv4 unicast
                // addresses are kept.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        list.Add(ua.Address.ToString());
            }
        }
        catch { }
        // A failure while enumerating returns whatever was gathered so far. Distinct removes an
        // address reported twice.
        return list.Distinct().ToList();
    }
}
