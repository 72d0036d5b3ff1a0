/*
 * Persists a single LicenseRecord as an AES-GCM encrypted file whose key is derived once, at
 * construction, from a machine ID and the user name, so a file copied to another machine or
 * account fails to decrypt. save writes magic, a new 12-byte nonce, the 16-byte tag and the
 * ciphertext to a temp file and then moves it over the target. load reads that layout back and
 * returns null for a missing, short, foreign or undecryptable file.
 */
using System.Security.Cryptography;
using System.Text;
using DeskPet.Shell;

namespace DeskPet.Linux;

// 授权缓存的落盘存储:用机器标识 + 登录用户派生密钥,把缓存用 AES-GCM 加密后写入文件,
// 避免明文保存。
//
// 机器标识读 /etc/machine-id,没有时回落到 /var/lib/dbus/machine-id,
// 都读不到时用 Environment.MachineName。
public sealed class FileLicenseStorage(string path, string? machineID = null, string? user = null) : ILicenseStorage
{
    private static readonly byte[] magic = "DFL1"u8.ToArray(); // 魔数+版本
    private readonly byte[] key = deriveKey(machineID ?? readMachineID(), user ?? Environment.UserName);

    private static string readMachineID()
    {
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                // A path that is missing, unreadable or empty after trimming falls through to the
                // next one; exceptions are swallowed.
                if (File.Exists(p) && File.ReadAllText(p).Trim() is { Length: > 0 } id) return id;
            }
            catch { }
        }
        return Environment.MachineName;
    }

    // 32 字节 AES-256 密钥,由机器标识与用户名经 SHA-256 派生。
    private static byte[] deriveKey(string machineID, string user) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("DeskPet license v1\n" + machineID + "\n" + user));

    public LicenseRecord? load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            // The minimum is 4 + 12 + 16 = 32 bytes, an empty ciphertext; anything shorter or with
            // other leading bytes counts as no cache.
            if (data.Length < magic.Length + 12 + 16 || !data.AsSpan(0, magic.Length).SequenceEqual(magic)) return null;
            var nonce = data.AsSpan(magic.Length, 12);
            var tag = data.AsSpan(magic.Length + 12, 16);
            // Ciphertext starts at 4 + 12 + 16 = 32 and runs to the end of the file.
            var ct = data.AsSpan(magic.Length + 28);
            var plain = new byte[ct.Length];
            using var gcm = new AesGcm(key, 16);
            // Throws when the tag does not match (another key or altered bytes), and the catch
            // below turns that into null.
            gcm.Decrypt(nonce, ct, tag, plain);
            return LicenseRecord.fromJSON(Encoding.UTF8.GetString(plain));
        }
        catch (Exception e) { Log.error("license load", e); return null; } // 受损 / 换机(密钥不同)都当无缓存处理
    }

    public void save(LicenseRecord? r)
    {
        try
        {
            if (r == null) // 清除本地缓存
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            var plain = Encoding.UTF8.GetBytes(r.toJSON());
            // A new random nonce on every save, stored in clear ahead of the tag.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var ct = new byte[plain.Length];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, ct, tag);
            var tmp = path + ".tmp"; // 原子替换:避免半写文件
            var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite; // 0600,其它用户看不到
            // Deleting a leftover temp file makes the stream create it anew, because
            // UnixCreateMode only applies to a newly created file.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var fs = new FileStream(tmp, opts))
            {
                fs.Write(magic);
                fs.Write(nonce);
                fs.Write(tag);
                fs.Write(ct);
            }
            File.Move(tmp, path, true);
        }
        catch (Exception e) { Log.error("license save", e); }
    }
}
