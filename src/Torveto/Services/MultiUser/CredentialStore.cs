/*
 * Keeps one saved account and password in a login.json file under a data directory, with the
 * password encrypted by Windows DPAPI so only the same Windows user on the same machine can
 * decrypt it. Initialize must run first, because until it sets the path Save, Load and Clear
 * return without touching disk. Save encrypts the UTF-8 password, base64-encodes the cipher into a
 * small JSON record and overwrites the file, and Load reverses those steps. A record that cannot
 * be decoded or decrypted is deleted, and Load then returns null.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Torveto.Services.MultiUser;

/// <summary>
/// 登录凭据本机加密保存：密码用 Windows DPAPI（CryptProtectData）加密，只能
/// 本机本用户解开。存在数据目录下的 login.json。解密失败/异常时静默返回
/// 空，绝不弹窗打扰。
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Empty means Initialize has not run yet, and every public method checks its length before
    /// using it.
    /// </summary>
    private static string _path = string.Empty;

    public static void Initialize(string dataDir)
    {
        _path = Path.Combine(dataDir, "login.json");
    }

    public static void Save(string account, string password)
    {
        // An empty password is not stored, and the existing file is left as it was rather than
        // cleared.
        if (_path.Length == 0 || string.IsNullOrEmpty(password)) return;
        try
        {
            var cipher = Protect(Encoding.UTF8.GetBytes(password));
            // If DPAPI refuses to encrypt, any previously saved file is deleted so Load cannot
            // return an older credential.
            if (cipher == null) { Clear(); return; }
            var rec = new Record { Account = account ?? string.Empty, Cipher = Convert.ToBase64String(cipher) };
            // UTF8Encoding(false) writes the JSON without a byte-order mark.
            File.WriteAllText(_path, JsonSerializer.Serialize(rec), new UTF8Encoding(false));
        }
        catch (Exception) { }
    }

    /// <summary>读取已保存凭据；没有或解密失败返回 null（静默）。</summary>
    public static (string Account, string Password)? Load()
    {
        if (_path.Length == 0 || !File.Exists(_path)) return null;
        try
        {
            var rec = JsonSerializer.Deserialize<Record>(File.ReadAllText(_path));
            // A record with a blank Cipher returns null but keeps the file, unlike a decryption
            // failure.
            if (rec == null || string.IsNullOrWhiteSpace(rec.Cipher)) return null;
            // Bad base64 makes FromBase64String throw, which reaches the catch below and deletes
            // the file.
            var cipher = Unprotect(Convert.FromBase64String(rec.Cipher));
            if (cipher == null) { Clear(); return null; }
            var pwd = Encoding.UTF8.GetString(cipher);
            // A password that decrypts to an empty string counts as no saved credential.
            return string.IsNullOrEmpty(pwd) ? null : (rec.Account ?? string.Empty, pwd);
        }
        catch (Exception)
        {
            Clear();
            return null;
        }
    }

    public static void Clear()
    {
        // Only IOException is swallowed here, so any other exception from File.Delete reaches the
        // caller, including from inside Load's catch block.
        try { if (_path.Length > 0 && File.Exists(_path)) File.Delete(_path); }
        catch (IOException) { }
    }

    /// <summary>
    /// Serialized with default JsonSerializer options, so the file's property names are exactly
    /// Account and Cipher.
    /// </summary>
    private sealed class Record
    {
        public string Account { get; set; } = string.Empty;
        public string Cipher { get; set; } = string.Empty;
    }

    // ----- DPAPI（仅当前 Windows 用户可解） -----

    private const int CRYPTPROTECT_UI_FORBIDDEN = 1;

    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// Releases the output buffer that CryptProtectData and CryptUnprotectData allocate for
    /// pDataOut.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private static byte[]? Protect(byte[] data)
    {
        var inBlob = new DATA_BLOB();
        var outBlob = new DATA_BLOB();
        // Pinning stops the garbage collector from moving the array while native code reads
        // through pbData, and the finally block unpins it.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            inBlob.cbData = data.Length;
            inBlob.pbData = handle.AddrOfPinnedObject();
            // The flag forbids any prompt. The description string is stored alongside the cipher,
            // and Unprotect passes IntPtr.Zero for it, so it is never read back.
            if (!CryptProtectData(ref inBlob, "Torveto login", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob))
            {
                return null;
            }
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            // On failure outBlob stays zeroed, so LocalFree runs only when DPAPI actually returned
            // a buffer.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            handle.Free();
        }
    }

    /// <summary>
    /// Uses the same pin, copy and free sequence as Protect. It returns null when the blob was made
    /// by another user or machine or is corrupted.
    /// </summary>
    private static byte[]? Unprotect(byte[] data)
    {
        var inBlob = new DATA_BLOB();
        var outBlob = new DATA_BLOB();
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            inBlob.cbData = data.Length;
            inBlob.pbData = handle.AddrOfPinnedObject();
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob))
            {
                return null;
            }
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            handle.Free();
        }
    }
}
