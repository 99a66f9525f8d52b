/*
 * Keeps one encrypted cache file per product key, tied to this machine and user, in a folder under
 * the user profile, and still reads a single older-format cache. Saves serialize the result to
 * JSON, encrypt it with AES under a key hashed from machine and user names, and write it through a
 * temporary file. Loads pick the decryption key from the file's magic header, deserialize, and
 * discard results bound to another machine. Calls within one process are serialized on syncRoot,
 * and AcquireLockAsync offers a lock file for coordinating across processes. Errors are swallowed
 * and surface as null, false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelvaVia;

namespace App.Licensing
{
    /// <summary>
    /// 제품 키별 라이선스 검증 결과를 이 기기에 바인딩된 암호화 캐시 파일로 보관합니다.
    /// </summary>
    public static class LicenseStorage
    {
        // ── 프론트 사전 잠금 ───────────────────────────────────────────
        // 차트마다(다수) 동시에 Read-Modify-Write 를 타면 캐시 파일 프로토콜(.tmp+Move)을
        // 지키지 못하는 경쟁이 생길 수 있어, 프로세스 간 잠금이 걸린 동안 최대 waitBudget 만큼 대기시킨다.
        private const string L_LICENSE_PX_FILE_CACHE_FILE_SHARED_LOCK_FILE_LEAF = "hwLic_PX.cache.lock"; // 저장 폴더 안 고정 이름(잠금 전용, JSON 과 독립)
        /// <summary>
        /// Pause between lock attempts; with a one-second budget the loop makes roughly five
        /// attempts before it gives up.
        /// </summary>
        private const int L_LICENSE_PX_FILE_CACHE_SHARED_LOCK_MAX_WAIT_SLICE_MILLISECONDS = 250; // 각 시도마다 기다리는 짧은 슬라이스(스핀 과다 방지)

        /// <summary>
        /// Both identifiers are computed on first use and then reused for the rest of the process.
        /// </summary>
        private static string machineFingerprint;
        private static string bindId;

        /// <summary>
        /// Combines USERPROFILE (or My Documents when it is unset), the data folder name and
        /// fileName, then creates that path as a directory, so the default hwLic_PX.json names a
        /// folder. A creation error is ignored here, so later file calls fail instead.
        /// </summary>
        private static string GetStorageFolder(string fileName)
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string baseDir = Environment.GetEnvironmentVariable("USERPROFILE") ?? docs;
            string name = string.IsNullOrWhiteSpace(fileName) ? "hwLic_PX.json" : fileName;
            string dir = Path.Combine(baseDir, Resources.TextResources.DataFolderName(), name);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// 같은 저장 폴더에 대해 프로세스 간 락 파일에 배타 잠금한다(최대 waitBudget 초과 시 null).
        /// </summary>
        internal static async Task<IDisposable> AcquireLockAsync(string fileName, TimeSpan waitBudget)
        {
            string lockPath;
            // An error while resolving the folder is reported as no lock rather than as an
            // exception.
            try
            {
                lockPath = Path.Combine(GetStorageFolder(fileName), L_LICENSE_PX_FILE_CACHE_FILE_SHARED_LOCK_FILE_LEAF);
            }
            catch
            {
                return null;
            }
            DateTime deadlineUtc = DateTime.UtcNow + waitBudget;
            while (true)
            {
                try
                {
                    // FileShare.None makes this an exclusive handle that other opens of the file
                    // fail against with IOException; the caller releases the lock by disposing the
                    // returned stream.
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    // IOException, which covers a sharing violation, is retried until the
                    // deadline; a zero or negative budget therefore allows a single attempt.
                    if (DateTime.UtcNow >= deadlineUtc)
                        return null;
                    await Task.Delay(L_LICENSE_PX_FILE_CACHE_SHARED_LOCK_MAX_WAIT_SLICE_MILLISECONDS).ConfigureAwait(false);
                }
                catch
                {
                    // Any other error, such as access denied, ends the wait at once with null.
                    return null;
                }
            }
        }

        private static string GetLegacyCachePath(string fileName)
        {
            return Path.Combine(GetStorageFolder(fileName), Resources.TextResources.LegacyCacheFileName());
        }

        private static string GetKeyCachePath(string fileName, string productKey)
        {
            string dir = GetStorageFolder(fileName);
            // Builds hwLic_PX.<bindId><separator><hash>.json, where hash is the short hash of the
            // salt plus the trimmed key. Each key under each machine-user binding gets its own
            // file, and the raw key does not appear in the name.
            return Path.Combine(dir, $"hwLic_PX.{GetBindId()}{Resources.TextResources.CacheFileKeySeparator()}{ShortHash(Resources.TextResources.CacheKeySalt() + productKey)}.json");
        }

        private static string ShortHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder();
                // Keeps only the first four digest bytes as lowercase hex, so the result is eight
                // characters.
                for (int i = 0; i < 4; i++) sb.AppendFormat("{0:x2}", hash[i]);
                return sb.ToString();
            }
        }

        private static readonly object syncRoot = new object();
        private static readonly byte[] legacyMagic = Encoding.ASCII.GetBytes("PXLIC2");
        private static readonly byte[] currentMagic = Encoding.ASCII.GetBytes("PXLIC3");

        /// <summary>
        /// Hashes machine name, processor count, OS version string and user name into eight hex
        /// characters. A change to any of them gives a new fingerprint, and older caches that carry
        /// only a MachineId then stop loading.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            if (!string.IsNullOrEmpty(machineFingerprint)) return machineFingerprint;
            try
            {
                string raw = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.VersionString}|{Environment.UserName}";
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder();
                    for (int i = 0; i < 4; i++) sb.AppendFormat("{0:x2}", hash[i]);
                    machineFingerprint = sb.ToString();
                }
            }
            catch { machineFingerprint = "00000000"; }
            return machineFingerprint;
        }

        public static string GetBindId()
        {
            if (!string.IsNullOrEmpty(bindId)) return bindId;
            try
            {
                // The binding uses only the machine and user names, so it survives processor or OS
                // version changes that alter the fingerprint.
                bindId = ShortHash($"PXLIC5|{Environment.MachineName}|{Environment.UserName}");
            }
            catch { bindId = "000000000000"; }
            return bindId;
        }

        /// <summary>
        /// Key for files with the older magic header; it also hashes processor count and OS
        /// version, so those files decrypt only while both values are unchanged.
        /// </summary>
        private static byte[] DeriveLegacyKey()
        {
            string raw = $"PXLIC4|{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.VersionString}|{Environment.UserName}";
            using (var sha256 = SHA256.Create()) return sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
        }

        private static byte[] DeriveKey()
        {
            // The full 32-byte SHA-256 digest serves as the AES-256 key for files written now.
            string raw = $"PXLIC5|{Environment.MachineName}|{Environment.UserName}";
            using (var sha256 = SHA256.Create()) return sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
        }

        private static byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey();
                // A fresh random IV is generated per write and stored in the file, so encrypting
                // the same JSON twice gives different bytes.
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                    // Layout is six-byte magic, 16-byte IV, then ciphertext. Example: 100 bytes of
                    // JSON pad to 112 bytes under the default PKCS7 padding, giving a 134-byte
                    // file.
                    byte[] result = new byte[currentMagic.Length + aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(currentMagic, 0, result, 0,                               currentMagic.Length);
                    Buffer.BlockCopy(aes.IV, 0, result, currentMagic.Length,                   aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, currentMagic.Length + aes.IV.Length,   cipher.Length);
                    return result;
                }
            }
        }

        private static byte[] Decrypt(byte[] raw, byte[] key)
        {
            int header = currentMagic.Length;
            // Both magic headers are six bytes long, so the IV sits at the same offset in either
            // format; input shorter than header plus IV returns null.
            if (raw == null || raw.Length < header + 16) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(raw, header, iv, 0, 16);
                aes.IV = iv;
                // A wrong key or corrupted data typically throws from TransformFinalBlock on bad
                // padding, and ReadCacheFile turns that into null.
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(raw, header + 16, raw.Length - header - 16);
            }
        }

        private static bool HasMagic(byte[] raw, byte[] magic)
        {
            if (raw == null || raw.Length < magic.Length) return false;
            for (int i = 0; i < magic.Length; i++) if (raw[i] != magic[i]) return false;
            return true;
        }

        private static LicenseValidationResult ReadCacheFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                byte[] raw = File.ReadAllBytes(filePath);
                byte[] plain;
                if (HasMagic(raw, currentMagic))      plain = Decrypt(raw, DeriveKey());
                else if (HasMagic(raw, legacyMagic)) plain = Decrypt(raw, DeriveLegacyKey());
                else return null;
                if (plain == null) return null;

                // Strips a leading byte-order mark before parsing, and property names match
                // case-insensitively.
                string json = Encoding.UTF8.GetString(plain).TrimStart('\uFEFF');
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<LicenseValidationResult>(json, opts);
                if (result == null) return null;

                // BindId(없으면 MachineId)가 이 기기와 다르면 폐기한다.
                if (!string.IsNullOrEmpty(result.BindId))
                {
                    // The comparison is ordinal. When BindId is absent, a present MachineId must
                    // match the fingerprint, and a cache carrying neither is accepted.
                    if (!string.Equals(result.BindId, GetBindId(), StringComparison.Ordinal))
                        return null;
                }
                else if (!string.IsNullOrEmpty(result.MachineId)
                         && !string.Equals(result.MachineId, GetMachineFingerprint(), StringComparison.Ordinal))
                    return null;

                return result;
            }
            catch { return null; }
        }

        private static bool WriteCacheFile(string filePath, LicenseValidationResult result)
        {
            try
            {
                // Stamps the caller's object with this machine's BindId before serializing, so the
                // caller sees the change and the written file passes the bind check on read.
                result.BindId = GetBindId();
                var opts = new JsonSerializerOptions { WriteIndented = true };
                byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, opts));
                // Encrypted bytes go to a .tmp sibling first and only then replace or move onto
                // the real path, so a failed write leaves the previous cache as it was.
                string tmp = filePath + ".tmp";
                File.WriteAllBytes(tmp, Encrypt(plain));
                if (File.Exists(filePath)) File.Replace(tmp, filePath, null); else File.Move(tmp, filePath);
                return true;
            }
            catch { return false; }
        }

        private static bool KeysEqual(string left, string right)
        {
            // Null counts as empty and surrounding whitespace is ignored, but case matters: "AB-1
            // " equals "AB-1" but not "ab-1".
            return string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        public static bool SaveLicense(LicenseValidationResult r, string fileName)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.Key)) return false;
            // syncRoot serializes saves, loads, listing and removal within this process only;
            // other processes are not blocked by it.
            lock (syncRoot)
            {
                // The key is trimmed for the file name while the stored Key keeps its whitespace;
                // LoadLicense compares through KeysEqual, which trims, so both still match.
                string path = GetKeyCachePath(fileName, r.Key.Trim());
                return WriteCacheFile(path, r);
            }
        }

        public static LicenseValidationResult LoadLicense(string fileName, string productKey)
        {
            string key = (productKey ?? string.Empty).Trim();
            if (key.Length == 0) return null;
            lock (syncRoot)
            {
                string per = GetKeyCachePath(fileName, key);
                var result = ReadCacheFile(per);
                if (result != null)
                    return KeysEqual(result.Key, key) ? result : null;

                // 레거시 단일 캐시로 폴백한다.
                var legacy = ReadCacheFile(GetLegacyCachePath(fileName));
                if (legacy == null || !KeysEqual(legacy.Key, key))
                    return null;
                // By now ReadCacheFile has accepted the legacy file's binding; one without a
                // MachineId is returned as is and is not copied to a per-key file.
                if (string.IsNullOrEmpty(legacy.MachineId))
                    return legacy;               // 구버전 MachineId 없는 캐시 → 그대로 사용
                // The copy is written with this machine's BindId. Its result is ignored, so a
                // failed write still returns the license, and the legacy file is kept either way.
                WriteCacheFile(per, legacy);      // 확인된 라이선스를 키별 캐시로 승격
                return legacy;
            }
        }

        /// <summary>이 기기의 키별 캐시와 레거시 단일 캐시에 있는 라이선스를 모두 나열한다.</summary>
        public static List<LicenseValidationResult> ListLicenses(string fileName)
        {
            var list = new List<LicenseValidationResult>();
            lock (syncRoot)
            {
                try
                {
                    string dir = GetStorageFolder(fileName);
                    // Only files with this binding's prefix and the search suffix are listed, so
                    // caches of another machine-user binding in the same folder are skipped; each
                    // match is still decrypted and bind-checked.
                    foreach (string file in Directory.GetFiles(dir, "hwLic_PX." + GetBindId() + Resources.TextResources.CacheFileSearchSuffix()))
                    {
                        var result = ReadCacheFile(file);
                        if (result != null && !string.IsNullOrWhiteSpace(result.Key)) list.Add(result);
                    }

                    var legacy = ReadCacheFile(GetLegacyCachePath(fileName));
                    // The legacy entry is added only if no per-key file already holds the same
                    // key, so a promoted license is listed once.
                    if (legacy != null && !string.IsNullOrWhiteSpace(legacy.Key)
                        && !list.Exists(item => KeysEqual(item.Key, legacy.Key)))
                        list.Add(legacy);
                }
                catch { }
            }
            // A folder or enumeration error leaves the list with whatever was collected before it.
            return list;
        }

        /// <summary>해당 ProductKey 의 캐시 파일만 삭제 — 다른 키의 캐시는 보존.</summary>
        public static void RemoveLicense(string fileName, string productKey)
        {
            string key = (productKey ?? string.Empty).Trim();
            if (key.Length == 0) return;
            lock (syncRoot)
            {
                // Deletion errors are ignored so that the legacy check below still runs.
                try
                {
                    string per = GetKeyCachePath(fileName, key);
                    if (File.Exists(per)) File.Delete(per);
                }
                catch { }

                // 레거시 단일 캐시도 같은 키면 삭제한다.
                try
                {
                    string legacy = GetLegacyCachePath(fileName);
                    var result = ReadCacheFile(legacy);
                    // The legacy file is deleted only if it decrypts, passes the bind check and
                    // holds the same key; one that cannot be read is left in place.
                    if (result != null && KeysEqual(result.Key, key))
                        File.Delete(legacy);
                }
                catch { }
            }
        }
    }
}
