// 테스트 전용 대역(stand-in): Windows DPAPI(System.Security.Cryptography.ProtectedData 패키지)를 대신한다.
// 현재 사용자와 PC 이름에서 만든 키로 AES 암호화(앞 16바이트는 IV)하며, 같은 사용자만 되돌릴 수 있다.
// 앱은 Windows 에서 실제 패키지를 쓴다.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = Aes.Create();
        aes.Key = Key(optionalEntropy, scope);
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(userData, iv)];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = Aes.Create();
        aes.Key = Key(optionalEntropy, scope);
        return aes.DecryptCbc(encryptedData.AsSpan(16), encryptedData.AsSpan(0, 16));
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        string owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName + "@" + Environment.MachineName : Environment.MachineName;
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(owner), .. entropy ?? []]);
    }
}
