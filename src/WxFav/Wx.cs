using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WxFav
{
    // ====================================================================
    //  微信收藏表情 -> YY 可导入包
    // ====================================================================

    static class Wx
    {
        // ----- 微信收藏表情缓存的固定密钥 -----
        public const string EmojiKeyHex = "00000000000000000000000000000000";

        // 会话库（含 -wal / -shm）最近一次修改的时间。
        // 库不存在或读不到就是 DateTime.MinValue。
        public static DateTime SessionStamp(Account account)
        {
            DateTime stamp = DateTime.MinValue;
            try
            {
                string session = Path.Combine(account.Root, "db_storage", "session");
                string[] names = new string[] { "session.db", "session.db-wal", "session.db-shm" };
                foreach (string n in names)
                {
                    string f = Path.Combine(session, n);
                    try
                    {
                        FileInfo fi = new FileInfo(f);
                        // Writes can reach the -wal and -shm files while session.db keeps its old
                        // time, so the newest of the three is used.
                        if (fi.Exists && fi.LastWriteTime > stamp) stamp = fi.LastWriteTime;
                    }
                    catch { }
                }
            }
            catch { }
            return stamp;
        }

        public static string FindActiveRoot(List<Account> accounts)
        {
            string root = null;
            DateTime best = DateTime.MinValue;
            foreach (Account a in accounts)
            {
                DateTime t = SessionStamp(a);
                // Strict comparison: a tie keeps the earlier account. If no account has a session
                // database, the result is null.
                if (t > best) { best = t; root = a.Root; }
            }
            return root;
        }

        // 选出"还在用"的账号：会话库正被独占锁着，或 10 分钟内有过改动。
        // 结果按会话库最近修改时间排序，最近用过的排在前面。
        public static List<Account> LiveAccounts(List<Account> accounts)
        {
            List<Account> live = new List<Account>();
            DateTime cutoff = DateTime.Now.AddMinutes(-10);
            foreach (Account a in accounts)
            {
                if (IsSessionLocked(a) || SessionStamp(a) >= cutoff) live.Add(a);
            }
            // Newest first. Stamps are read from disk again on each comparison.
            live.Sort(delegate(Account x, Account y) { return SessionStamp(y).CompareTo(SessionStamp(x)); });
            return live;
        }

        static bool IsSessionLocked(Account account)
        {
            string f = Path.Combine(account.Root, "db_storage", "session", "session.db");
            if (!File.Exists(f)) return false;
            // 只有 IOException 算被占用；其他异常（如没有权限）不算。
            try
            {
                // Opening with FileShare.None fails with IOException while any other handle is
                // open. The probe handle is closed at once.
                using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        // -------------------- 查找微信账号 --------------------

        public static List<Account> FindAccounts()
        {
            List<Account> result = new List<Account>();
            // Accounts are deduplicated by the full Persist path. The first source to add one
            // fixes its Root and Name.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 最高优先级：这个工具自己已经解析出来的账号根目录
            if (!String.IsNullOrEmpty(Config.AccountRoot))
            {
                try { string persist = ResolvePersist(Config.AccountRoot); if (persist != null) AddAccount(result, seen, Config.AccountRoot, persist); }
                catch { }
            }

            // 2) 微信自己记着的目录
            foreach (string p in WeixinSavedPaths()) Consider(p, result, seen, parents);
            foreach (string p in RegistrySavedPaths()) Consider(p, result, seen, parents);

            // 3) 盘上扫一遍
            List<string> bases = new List<string>();
            bases.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            bases.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            bases.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));

            foreach (string b in bases)
            {
                if (String.IsNullOrEmpty(b)) continue;
                Consider(Path.Combine(b, "xwechat_files"), result, seen, parents);
                Consider(Path.Combine(b, "WeChat Files"), result, seen, parents);
            }

            // 4) 各盘的根目录，直接扫 *\xwechat_files
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    string root = d.RootDirectory.FullName;
                    Consider(Path.Combine(root, "xwechat_files"), result, seen, parents);
                    Consider(Path.Combine(root, "WeChat Files"), result, seen, parents);
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string fileName = Path.GetFileName(dir);
                        if (fileName.IndexOf("微信", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fileName.IndexOf("wechat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fileName.IndexOf("weixin", StringComparison.OrdinalIgnoreCase) >= 0)
                            Consider(dir, result, seen, parents);
                    }
                }
                catch { }
            }

            // 5) 最后才逐层走盘 —— 微信装在任意位置（桌面、U盘等）都能找到
            if (result.Count == 0)
            {
                // This only runs when every earlier source found nothing, and it stops at the
                // first account found.
                WalkDrives(4, delegate(string dir) { Consider(dir, result, seen, parents); return result.Count > 0; });
            }

            // List.Sort is not stable, so accounts with equal Fresh come out in no fixed order.
            result.Sort(delegate(Account a, Account b) { return b.Fresh.CompareTo(a.Fresh); });
            return result;
        }

        // 微信配置目录 %APPDATA% / %LOCALAPPDATA%\Tencent\{xwechat,Weixin,WeChat}\config
        // 里的 *.ini/*.txt 若只写着一个存在的目录，就当作数据目录候选。
        static List<string> WeixinSavedPaths()
        {
            List<string> list = new List<string>();
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            List<string> configs = new List<string>();
            foreach (string baseDir in new string[] { roaming, local })
            {
                if (String.IsNullOrEmpty(baseDir)) continue;
                foreach (string sub in new string[] { "xwechat", "Weixin", "WeChat" })
                    configs.Add(Path.Combine(baseDir, "Tencent", sub, "config"));
            }

            foreach (string cfg in configs)
            {
                try
                {
                    if (!Directory.Exists(cfg)) continue;
                    foreach (string f in Directory.GetFiles(cfg))
                    {
                        string ext = Path.GetExtension(f);
                        if (!ext.Equals(".ini", StringComparison.OrdinalIgnoreCase) &&
                            !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                            continue;
                        try
                        {
                            // Only small files are read; a file holding a single path needs far
                            // less than this.
                            if (new FileInfo(f).Length > 4096) continue;
                        }
                        catch { continue; }
                        string p;
                        try { p = System.IO.File.ReadAllText(f, Encoding.UTF8).Trim().Trim('"').Trim(); }
                        catch { continue; }
                        // 260 is the classic Windows path limit. An empty or longer line is not
                        // taken as a path.
                        if (p.Length == 0 || p.Length > 260) continue;
                        // 夹带换行或 [ = ; 这些字符的是 ini 内容，不是一个路径
                        if (p.IndexOfAny(new char[] { '\r', '\n', '[', '=', ';' }) >= 0) continue;
                        if (!Directory.Exists(p)) continue;
                        list.Add(p);
                    }
                }
                catch { }
            }
            return list;
        }

        // 注册表里微信记着的文件保存目录；"MyDocument:" 指文档下的 WeChat Files。
        static List<string> RegistrySavedPaths()
        {
            List<string> list = new List<string>();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Tencent\WeChat"))
                {
                    if (k != null)
                    {
                        string p = k.GetValue("FileSavePath") as string;
                        if (!String.IsNullOrEmpty(p))
                        {
                            // Other values are passed on unchecked; Consider later drops relative
                            // paths.
                            if (String.Equals(p.Trim(), "MyDocument:", StringComparison.OrdinalIgnoreCase))
                                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WeChat Files");
                            list.Add(p);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        // 传进来的可以是：xwechat_files 本身、一个微信账号目录(含 msg/、cache/)、Persist 本身。
        static void Consider(string raw, List<Account> result, HashSet<string> seen, HashSet<string> parents)
        {
            if (String.IsNullOrEmpty(raw)) return;
            try
            {
                string p = raw.Trim().Trim('"').Trim();
                if (p.Length == 0 || !Path.IsPathRooted(p)) return;   // 相对路径拼出来也是乱的
                // The trailing separator is trimmed so that GetFileName yields the leaf rather
                // than an empty string.
                p = p.TrimEnd('\\', '/');

                string leaf = Path.GetFileName(p);
                if (String.Equals(leaf, "xwechat_files", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(leaf, "WeChat Files", StringComparison.OrdinalIgnoreCase))
                {
                    ScanParent(p, result, seen, parents);
                    return;
                }

                // A path that is not itself a container is tried as a folder holding one, and then
                // as an account or Persist directory.
                ScanParent(Path.Combine(p, "xwechat_files"), result, seen, parents);
                ScanParent(Path.Combine(p, "WeChat Files"), result, seen, parents);

                string persist = ResolvePersist(p);
                if (persist != null) AddAccount(result, seen, p, persist);
            }
            catch { }
        }

        static void ScanParent(string parent, List<Account> result, HashSet<string> seen, HashSet<string> parents)
        {
            try
            {
                if (!Directory.Exists(parent)) return;
                string full = Path.GetFullPath(parent);
                if (!parents.Add(full)) return;       // 同一个父目录别重复扫
                foreach (string d in Directory.GetDirectories(parent))
                {
                    string persist = ResolvePersist(d);
                    if (persist != null) AddAccount(result, seen, d, persist);
                }
            }
            catch { }
        }

        // 逐层走盘找 xwechat_files / WeChat Files 目录，跳过系统和工具目录，
        // 只从每个盘的顶层目录往下 maxDepth 层；found 返回 true 就停。
        static void WalkDrives(int maxDepth, Func<string, bool> found)
        {
            string[] skip = new string[] { "windows", "program files", "program files (x86)", "programdata", "$recycle.bin",
                "system volume information", "recovery", "perflogs", "appdata", "node_modules", ".git", ".svn", "config.msi",
                "msocache", "onedrivetemp" };
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    List<string> frontier = new List<string>();
                    foreach (string dir in Directory.GetDirectories(d.RootDirectory.FullName)) frontier.Add(dir);
                    // Breadth-first: depth 1 is the drive's top-level directories.
                    for (int depth = 1; depth <= maxDepth && frontier.Count > 0; depth++)
                    {
                        List<string> next = new List<string>();
                        foreach (string dir in frontier)
                        {
                            try
                            {
                                string n = Path.GetFileName(dir.TrimEnd('\\', '/'));
                                if (String.Equals(n, "xwechat_files", StringComparison.OrdinalIgnoreCase) ||
                                    String.Equals(n, "WeChat Files", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A true result ends the whole walk, including the drives not
                                    // yet visited. A match that returns false is not descended
                                    // into.
                                    if (found(dir)) return;
                                    continue;
                                }
                                // Names are matched before this cutoff, so a match at exactly
                                // maxDepth is still reported, though nothing under it is listed.
                                if (depth >= maxDepth) continue;       // 到头了别再往下钻
                                // The skip list matches only lowercased leaf names, at any level.
                                if (Array.IndexOf(skip, n.ToLowerInvariant()) >= 0) continue;
                                foreach (string sub in Directory.GetDirectories(dir)) next.Add(sub);
                            }
                            catch { }
                        }
                        frontier = next;
                    }
                }
                catch { }
            }
        }

        // 给一个路径，找到里面真正的表情缓存目录 ...\business\emoticon\Persist。
        // 只看目录结构，不区分大小写。
        public static string ResolvePersist(string path)
        {
            if (String.IsNullOrEmpty(path)) return null;
            try
            {
                string p = path.TrimEnd('\\', '/');
                string cand = Path.Combine(p, @"business\emoticon\Persist");
                if (Directory.Exists(cand)) return cand;
                if (Directory.Exists(p) && String.Equals(Path.GetFileName(p), "Persist", StringComparison.OrdinalIgnoreCase)) return p;
                // 用户可能直接选到了 Persist 下的子目录
                DirectoryInfo par = Directory.GetParent(p);
                // This returns p's parent when that parent is the Persist directory.
                if (par != null && par.Exists && String.Equals(par.Name, "Persist", StringComparison.OrdinalIgnoreCase)) return par.FullName;
            }
            catch { }
            return null;
        }

        static void AddAccount(List<Account> list, HashSet<string> seen, string root, string persist)
        {
            string full = Path.GetFullPath(persist);
            if (!seen.Add(full)) return;
            DateTime fresh;
            try
            {
                // 账号新旧排序用会话库的修改时间，没有会话库才看 Persist 目录时间
                string db = Path.Combine(root, "db_storage", "session", "session.db");
                fresh = File.Exists(db) ? File.GetLastWriteTime(db) : Directory.GetLastWriteTime(persist);
            }
            catch { fresh = DateTime.MinValue; }
            // Name is the last segment of the root directory.
            string wxid = Path.GetFileName(root.TrimEnd('\\', '/'));
            list.Add(new Account { Root = root, Persist = persist, Name = wxid, Fresh = fresh });
        }

        // -------------------- AES-128-CBC 解密 --------------------

        public static readonly byte[] EmojiKey = HexToBytes(EmojiKeyHex);

        public static byte[] Decrypt(byte[] raw)
        {
            return Decrypt(raw, EmojiKey);
        }

        // key = iv = 16 字节，不自动去填充；尾部像 PKCS7 填充时才去掉。
        public static byte[] Decrypt(byte[] raw, byte[] key)
        {
            // AES-128 needs a 16-byte key, and unpadded CBC input must be whole 16-byte blocks.
            // Anything else returns null instead of throwing.
            if (raw == null || raw.Length == 0 || raw.Length % 16 != 0 || key == null || key.Length != 16) return null;
            try
            {
                using (AesManaged aes = new AesManaged())
                {
                    // The same 16 bytes serve as both key and IV, so the first plaintext block is
                    // XORed with the key itself.
                    aes.Key = key; aes.IV = key;
                    aes.Mode = CipherMode.CBC;
                    // With padding disabled, a wrong key never throws. It just yields garbage, and
                    // callers catch that when SniffExt finds no known header in the output.
                    aes.Padding = PaddingMode.None;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] plain = dec.TransformFinalBlock(raw, 0, raw.Length);
                        // Padding is stripped only when the last byte p is 1..16 and the last p
                        // bytes all equal p. For example, 48 decrypted bytes ending in 04 04 04 04
                        // become 44; an end byte of 0 or above 16 keeps every byte.
                        int pad = plain.Length > 0 ? plain[plain.Length - 1] : 0;
                        int n = plain.Length;
                        if (pad > 0 && pad <= 16)
                        {
                            bool ok = true;
                            // The input is a non-zero multiple of 16 and p ≤ 16, so the start
                            // index is never negative.
                            for (int i = plain.Length - pad; i < plain.Length; i++) if (plain[i] != pad) { ok = false; break; }
                            if (ok) n -= pad;
                        }
                        ms.Write(plain, 0, n);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        public static byte[] HexToBytes(string hex)
        {
            // Two hex digits make one byte, for example "0A3F" gives {0x0A, 0x3F}. An odd trailing
            // digit is ignored, and a non-hex pair throws.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static string SniffExt(byte[] d)
        {
            // Only leading bytes are checked; null means the format was not recognised.
            if (d == null || d.Length < 4) return null;
            if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return "png";
            if (d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46) return "gif";
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "jpg";
            if (d[0] == 0x77 && d[1] == 0x78 && d[2] == 0x67 && d[3] == 0x66) return "wxgf";
            if (d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46 && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50) return "webp";
            return null;
        }

        // wxgf 头：字节 7-8 宽、9-10 高、11-12 帧数（均为大端）
        public static void ParseWxgfHeader(byte[] d, out int w, out int h, out int frames)
        {
            w = h = frames = 0;
            // At least 16 bytes are required, though the fields only reach index 12.
            if (d == null || d.Length < 16) return;
            // Each field is two big-endian bytes. For example, d[7]=0x01 and d[8]=0x2C give w =
            // 300.
            w = (d[7] << 8) | d[8];
            h = (d[9] << 8) | d[10];
            frames = (d[11] << 8) | d[12];
        }

        // 粗略数一下 GIF 里的图像帧数
        public static int CountGifFrames(byte[] d)
        {
            try
            {
                if (d == null || d.Length < 13) return 0;
                if (d[0] != 0x47 || d[1] != 0x49 || d[2] != 0x46) return 0;
                // The 6-byte signature plus the 7-byte logical screen descriptor end at 13. d[10]
                // is the packed field of that descriptor.
                int p = 13;
                int pk = d[10];
                // Bit 0x80 means a global color table follows, sized 3·2^(N+1) from the low 3
                // bits. For example, N=7 gives 768 bytes.
                if ((pk & 0x80) != 0) p += 3 * (1 << ((pk & 7) + 1));
                int frames = 0;
                while (p < d.Length)
                {
                    int b = d[p++];
                    if (b == 0x3B) break;                                // trailer
                    if (b == 0x21)                                        // extension
                    {
                        if (p >= d.Length) break;
                        // The one label byte is skipped, then length-prefixed sub-blocks run until
                        // a 0 length.
                        p++;                                              // label
                        while (p < d.Length)
                        {
                            int len = d[p++];
                            if (len == 0) break;
                            p += len;
                        }
                    }
                    else if (b == 0x2C)                                   // image descriptor
                    {
                        // The frame is counted before the bounds check, so a truncated final
                        // descriptor still counts.
                        frames++;
                        if (p + 9 > d.Length) break;
                        // Nine descriptor bytes follow the 0x2C: four 2-byte fields, then the
                        // packed byte at offset 8, which may announce a local color table.
                        int ipk = d[p + 8];
                        p += 9;
                        if ((ipk & 0x80) != 0) p += 3 * (1 << ((ipk & 7) + 1));
                        if (p >= d.Length) break;
                        p++;                                              // lzw min code size
                        while (p < d.Length)
                        {
                            int len = d[p++];
                            if (len == 0) break;
                            p += len;
                        }
                    }
                    else break;
                }
                return frames;
            }
            catch { return 0; }
        }

        // -------------------- 扫描 --------------------
        // 先用固定密钥识别，解不开的再交给 EmoticonKey.Find 找当前账号的新版密钥。
        //
        // activeRoot：本次会话正在被微信使用的账号根目录（FindActiveRoot 的结果）；
        // 传 null 时按同一账号处理。

        public static ScanResult ScanAccount(Account account, Action<string> progress)
        {
            return ScanAccount(account, null, progress);
        }

        public static ScanResult ScanAccount(Account account, string activeRoot, Action<string> progress)
        {
            return ScanMixed(account, activeRoot, progress, null, default(System.Threading.CancellationToken));
        }

        // 捕获一次收藏目录里的表情文件名集合。baseline 之外的新文件就是导出过程中新落盘的收藏。
        internal static HashSet<string> CaptureStickerIds(string persist, System.Threading.CancellationToken token)
        {
            HashSet<string> snapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in StickerFiles(persist))
            {
                token.ThrowIfCancellationRequested();
                snapshot.Add(StickerId(file));
            }
            return snapshot;
        }

        // 只解密 baseline 之外的表情文件。
        internal static ScanResult ScanNewFavorites(Account account, HashSet<string> baseline, System.Threading.CancellationToken token)
        {
            // Passing the account's own Root makes sameAccount true; progress messages are
            // discarded.
            return ScanMixed(account, account.Root, delegate(string message) { }, baseline, token);
        }

        static IEnumerable<string> StickerFiles(string persist)
        {
            // Enumeration is lazy, so a directory error surfaces in the caller's loop, outside its
            // per-file try.
            foreach (string file in Directory.EnumerateFiles(persist, "*", SearchOption.AllDirectories)) if (!file.EndsWith(".thumb", StringComparison.OrdinalIgnoreCase)) yield return file;
        }

        static string StickerId(string path) { return Path.GetFileNameWithoutExtension(path); }

        static ScanResult ScanMixed(Account account, string activeRoot, Action<string> progress,
            HashSet<string> baseline = null, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            ScanResult result = new ScanResult();
            Dictionary<string, Favorite> items = new Dictionary<string, Favorite>(StringComparer.OrdinalIgnoreCase);
            List<FileInfo> unknown = new List<FileInfo>();
            Dictionary<string, FileInfo> missing = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);

            Action<FileInfo, byte[], byte[]> Consume = delegate(FileInfo file, byte[] raw, byte[] key)
            {
                string md5 = StickerId(file.FullName);
                // Files whose raw bytes already carry a known header are used as they are and
                // never decrypted.
                byte[] plain = SniffExt(raw) != null ? raw : Decrypt(raw, key);
                if (SniffExt(plain) == null)
                {
                    // Only a failure under the fixed key queues a file for the derived-key retry.
                    // Key is compared by array reference, so another array holding the same bytes
                    // does not count as EmojiKey.
                    if (key == EmojiKey && raw.Length >= 64 && raw.Length % 16 == 0) unknown.Add(file);
                    // Files named by exactly 32 hex digits are also remembered for recovery from
                    // caches. A file that later decrypts with the derived key is taken off this
                    // list in RestoreCachedStickers.
                    if (key == EmojiKey && md5.Length == 32 && Regex.IsMatch(md5, @"\A[0-9a-fA-F]{32}\z")) missing[md5] = file;
                    return;
                }
                Favorite item = StickerMedia.Create(plain, file.FullName, md5, file.LastWriteTime);
                if (item == null) return;
                Favorite old;
                // 同一个 md5 可能在 Persist 下镜像出两份；取修改时间较新那份
                if (!items.TryGetValue(md5, out old) || old.Time < item.Time) items[md5] = item;
            };

            foreach (string f in StickerFiles(account.Persist))
            {
                token.ThrowIfCancellationRequested();
                // Skipping uses the same id as CaptureStickerIds: the file name without extension,
                // case-insensitive.
                if (baseline != null && baseline.Contains(StickerId(f))) continue;
                try
                {
                    FileInfo fi = new FileInfo(f);
                    // Empty files and files over 32 MiB are never read.
                    if (fi.Length > 0 && fi.Length <= 32 * 1024 * 1024) Consume(fi, File.ReadAllBytes(f), EmojiKey);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidDataException) { }
            }

            // 固定密钥解不开的，找到新版密钥后再试一遍
            if (unknown.Count > 0)
            {
                // Smallest first, so the hint holds up to the 12 smallest unreadable files.
                unknown.Sort(delegate(FileInfo a, FileInfo b) { return a.Length.CompareTo(b.Length); });
                List<string> hint = unknown.GetRange(0, Math.Min(12, unknown.Count)).ConvertAll<string>(delegate(FileInfo file) { return file.FullName; });
                // A null activeRoot counts as the same account.
                bool sameAccount = activeRoot == null || String.Equals(activeRoot, account.Root, StringComparison.OrdinalIgnoreCase);
                progress("正在查找新版微信收藏表情密钥…");
                byte[] foundKey = EmoticonKey.Find(account, sameAccount, progress, out result.KeyIssue, hint, delegate() { return token.IsCancellationRequested; });
                // Find only polls for cancellation, so a cancel during the search is raised here,
                // before any retry.
                token.ThrowIfCancellationRequested();
                if (foundKey != null)
                {
                    result.KeyDerived = true;
                    foreach (FileInfo file in unknown)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // FileInfo caches its length from the first pass. Refresh picks up any
                            // change made to the file while the key search ran.
                            file.Refresh();
                            if (file.Length <= 32 * 1024 * 1024) Consume(file, File.ReadAllBytes(file.FullName), foundKey);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (ArgumentException) { }
                        catch (InvalidDataException) { }
                    }
                }
            }

            // This must run after the retry pass, because it drops from missing every id that the
            // retry managed to decrypt.
            RestoreCachedStickers(account, items, missing, token);
            result.Items.AddRange(items.Values);
            result.Items.Sort(delegate(Favorite a, Favorite b) { return b.Time.CompareTo(a.Time); });
            // Index equals the position after sorting newest first.
            for (int i = 0; i < result.Items.Count; i++) result.Items[i].Index = i;
            return result;
        }

        // 解不开的表情，先到本程序的 WxSticker\stickers 缓存里按 md5 找，
        // 再到账号 cache 下各个 emoticon 目录里找同名文件。
        static void RestoreCachedStickers(Account account, Dictionary<string, Favorite> items,
            Dictionary<string, FileInfo> missing, System.Threading.CancellationToken token)
        {
            // Ids that decrypted, by either key, need no recovery.
            foreach (string id in items.Keys) missing.Remove(id);
            if (missing.Count == 0) return;
            string current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WxSticker", "stickers");
            string[] caches = new string[] { ".png", ".gif", ".jpg", ".jpeg", ".webp", ".wxgf" };
            // Keys are copied because RestoreFromCandidate removes entries from missing while this
            // loop runs. The first extension that yields a valid item wins.
            foreach (string id in new List<string>(missing.Keys))
                foreach (string extension in caches) if (RestoreFromCandidate(items, missing, Path.Combine(current, id + extension), id)) break;

            string root = Path.Combine(account.Root, "cache");
            Stack<Tuple<string, bool>> pending = new Stack<Tuple<string, bool>>();
            if (missing.Count > 0 && Directory.Exists(root)) pending.Push(Tuple.Create(root, false));
            while (missing.Count > 0 && pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                Tuple<string, bool> item = pending.Pop();
                try
                {
                    // Depth-first walk. The flag turns true once the path passes through a
                    // directory named emoticon and stays true below it. Reparse points are not
                    // followed, which keeps junction loops out of the walk.
                    foreach (DirectoryInfo directory in new DirectoryInfo(item.Item1).EnumerateDirectories())
                        if ((directory.Attributes & FileAttributes.ReparsePoint) == 0)
                            pending.Push(Tuple.Create(directory.FullName, item.Item2 || directory.Name.Equals("emoticon", StringComparison.OrdinalIgnoreCase)));
                    // Files are examined only inside an emoticon subtree, but its parents are
                    // still descended to reach it.
                    if (!item.Item2) continue;
                    foreach (string path in Directory.EnumerateFiles(item.Item1))
                    {
                        string extension = Path.GetExtension(path).ToLowerInvariant();
                        // Files with no extension or a known image extension are accepted; all
                        // others are ignored.
                        if (extension != "" && Array.IndexOf(caches, extension) < 0) continue;
                        string id = Path.GetFileNameWithoutExtension(path);
                        if (missing.ContainsKey(id)) RestoreFromCandidate(items, missing, path, id);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        static bool RestoreFromCandidate(Dictionary<string, Favorite> items, Dictionary<string, FileInfo> missing, string candidate, string id)
        {
            try
            {
                FileInfo file = new FileInfo(candidate);
                if (!file.Exists || file.Length <= 0 || file.Length > 32 * 1024 * 1024) return false;
                FileInfo target = missing[id];
                // The recovered item keeps the path and write time of the unreadable Persist file,
                // not of the cache copy. This preserves its place in the time ordering.
                Favorite restored = StickerMedia.Create(File.ReadAllBytes(candidate), target.FullName, id, target.LastWriteTime);
                if (restored == null) return false;
                items[id] = restored;
                missing.Remove(id);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidDataException) { return false; }
        }

        public static int CountPersistFiles(string persist)
        {
            int n = 0;
            try
            {
                foreach (string f in Directory.GetFiles(persist, "*", SearchOption.AllDirectories))
                {
                    if (f.EndsWith(".thumb", StringComparison.OrdinalIgnoreCase)) continue;
                    // Files under 16 bytes are not counted. Any error leaves a partial count
                    // rather than failing.
                    try { if (new FileInfo(f).Length >= 16) n++; } catch { }
                }
            }
            catch { }
            return n;
        }

        // 用给定密钥扫描 Persist，可识别的填进 Favorites
        public static List<Favorite> ScanWithKey(string persist, byte[] key, Action<string> log)
        {
            List<Favorite> results = new List<Favorite>();
            // 按 md5 去重，保留修改时间较新的一份
            Dictionary<string, Favorite> best = new Dictionary<string, Favorite>(StringComparer.OrdinalIgnoreCase);
            string[] files;
            try { files = Directory.GetFiles(persist, "*", SearchOption.AllDirectories); }
            catch (Exception ex) { log("扫描失败: " + ex.Message); return results; }

            foreach (string f in files)
            {
                if (f.EndsWith(".thumb", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    FileInfo fi = new FileInfo(f);
                    // Anything under 16 bytes cannot hold a single AES block.
                    if (fi.Length < 16) continue;
                    byte[] plain = Decrypt(File.ReadAllBytes(f), key);
                    string ext = SniffExt(plain);
                    if (ext == null) continue;

                    Favorite fav = new Favorite();
                    // This key keeps the extension, unlike StickerId, so a.x and a.y are kept as
                    // two entries.
                    fav.Md5 = Path.GetFileName(f).ToLowerInvariant();
                    fav.Path = f;
                    fav.Data = plain;
                    fav.Ext = ext;
                    fav.Time = fi.LastWriteTime;
                    fav.SourceSize = fi.Length;
                    int w, h;
                    // This reads the wxgf layout from every format. gif overwrites Frames on the
                    // next line, and Animated ignores it for png, jpg and webp.
                    ParseWxgfHeader(plain, out w, out h, out fav.Frames);
                    if (ext == "gif") fav.Frames = CountGifFrames(plain);
                    fav.Animated = fav.Frames > 1 && (ext == "wxgf" || ext == "gif");

                    Favorite old;
                    if (best.TryGetValue(fav.Md5, out old))
                    {
                        if (fav.Time > old.Time) best[fav.Md5] = fav;
                    }
                    else best[fav.Md5] = fav;
                }
                catch { }
            }
            results.AddRange(best.Values);
            results.Sort(delegate(Favorite a, Favorite b) { return b.Time.CompareTo(a.Time); });
            for (int i = 0; i < results.Count; i++) results[i].Index = i;
            log("收藏表情 " + results.Count + " 个");
            return results;
        }
    }
}
