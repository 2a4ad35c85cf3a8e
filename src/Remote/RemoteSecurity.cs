/*
 * Provides two password helpers: salted PBKDF2-SHA256 hashing with verification for stored
 * passwords, and DPAPI encryption tied to the current Windows user for passwords that must be
 * recovered. Both return Base64 strings, and failures become false or an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace LorreMex.Remote;

/// <summary>암호화 보조 (수동 Passive 인증용).</summary>
public static class RemoteSecurity
{
    private const int Iterations = 120_000; // PBKDF2-SHA256

    /// <summary>비밀번호 → (Base64 해시, Base64 솔트). 저장된 솔트로 다시 계산해 검증합니다.</summary>
    public static (string hashB64, string saltB64) HashPassword(string password)
    {
        // A fresh 16-byte salt per call means hashing the same password twice gives different
        // results, so Verify needs the returned salt.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
            HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    public static bool Verify(string password, string hashB64, string saltB64)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hashB64) || string.IsNullOrEmpty(saltB64)) return false;
        try
        {
            byte[] salt = Convert.FromBase64String(saltB64);
            byte[] hash = Convert.FromBase64String(hashB64);
            // Derives as many bytes as the stored hash holds, so the compared arrays have equal
            // length.
            byte[] computed = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations,
                HashAlgorithmName.SHA256, hash.Length);
            // Comparison time does not depend on where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(computed, hash);
        }
        catch { return false; }
    }

    // ── DPAPI ─────────────────────────────────────────────────────────────
    // 현재 사용자 범위로 암호화하므로 다른 사용자 프로필에서는 복호화할 수 없다.

    /// <summary>문자열 → DPAPI(사용자별) 암호화 Base64.</summary>
    public static string Protect(string password)
    {
        if (string.IsNullOrEmpty(password)) return "";
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null,
            DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string protectedB64)
    {
        // Bad Base64, or data encrypted under another user, yields an empty string, the same as
        // empty input.
        if (string.IsNullOrEmpty(protectedB64)) return "";
        try
        {
            byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch { return ""; }
    }
}
