/*
 * Reads and edits GIF headers (loop count, per-frame delays), recovers per-frame timing from
 * another binary sticker layout, and holds the shared data types, native component loading and
 * settings persistence. GifMetadata walks GIF blocks by their length fields, so LZW image data is
 * never scanned for markers. Native.Prepare must run before any wx_* import is called: it extracts
 * the embedded DLLs into a folder keyed by content hash, checks each extracted file against a
 * fixed hash, and loads them. Config.Load fills AccountRoot and ExportDir from config.ini, then
 * from another application's config.json, then from a default folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WxFav
{
    static class GifMetadata
    {
        /// <summary>
        /// The first 16 bytes of a NETSCAPE2.0 application extension, up to the loop sub-block id;
        /// the 2-byte little-endian count and a zero terminator follow, 19 bytes in all.
        /// </summary>
        static readonly byte[] LoopSignature = new byte[] { 0x21, 0xff, 0x0b, (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E', (byte)'2', (byte)'.', (byte)'0', 3, 1 };

        /// <summary>
        /// Returns the offset of the loop extension or -1, looking only at extensions that come
        /// directly after the header and before the first image descriptor.
        /// </summary>
        static int LoopOffset(byte[] gif)
        {
            if (gif.Length < 13) return -1;
            // Skips the 13-byte header plus the global color table if its flag is set; packed 0xF7
            // gives 3 << 8 = 768 table bytes, so scanning starts at 781.
            var pos = 13 + ((gif[10] & 0x80) == 0 ? 0 : 3 << ((gif[10] & 7) + 1));
            while (pos + 2 < gif.Length && gif[pos] == 0x21) {
                // Needs all 19 bytes in range before comparing the 16 signature bytes.
                if (pos + 19 <= gif.Length && LoopSignature.Where((b, i) => b != gif[pos + i]).Count() == 0) return pos;
                // Steps past the introducer and label, then over the sub-blocks.
                pos = SkipBlocks(gif, pos + 2);
                if (pos < 0) break;
            }
            return -1;
        }

        internal static int LoopCount(byte[] gif)
        {
            var pos = LoopOffset(gif);
            // Reads the little-endian repeat count stored after the signature.
            return pos < 0 ? -1 : gif[pos + 16] | (gif[pos + 17] << 8);
        }

        internal static byte[] SetLoop(byte[] gif, int repeat)
        {
            var pos = LoopOffset(gif);
            if (pos < 0) return gif;
            // A negative repeat cuts out the whole 19-byte extension and returns a new array; a
            // non-negative repeat edits the input array in place and returns it.
            if (repeat < 0) {
                var result = new byte[gif.Length - 19];
                Buffer.BlockCopy(gif, 0, result, 0, pos);
                Buffer.BlockCopy(gif, pos + 19, result, pos, gif.Length - pos - 19);
                return result;
            }
            gif[pos + 16] = (byte)repeat;
            gif[pos + 17] = (byte)(Math.Min(repeat, 65535) >> 8);
            return gif;
        }

        /// <summary>
        /// Each sub-block is a length byte and that many bytes, ended by a zero length; from p, the
        /// bytes 3,a,b,c,0 return p+5. Returns -1 if the end of the array is reached first.
        /// </summary>
        static int SkipBlocks(byte[] gif, int p)
        {
            while (p < gif.Length) {
                int n = gif[p++];
                if (n == 0) return p;
                p += n;
            }
            return -1;
        }

        /// <summary>
        /// ImageOffset points at the 0x2C image descriptor; DelayOffset is the delay field of the
        /// graphic control extension that precedes it, or -1.
        /// </summary>
        sealed class GifFrame { internal int ImageOffset, DelayOffset; }

        static List<GifFrame> ReadFrames(byte[] gif)
        {
            var frames = new List<GifFrame>();
            if (gif.Length < 14 || Wx.SniffExt(gif) != "gif") return frames;
            var pos = 13 + ((gif[10] & 0x80) == 0 ? 0 : 3 << ((gif[10] & 7) + 1));
            int delay = -1;
            while (pos >= 0 && pos < gif.Length) {
                // The trailer is the only path that returns the collected frames.
                if (gif[pos] == 0x3b) return frames;
                if (gif[pos] == 0x21 && pos + 2 < gif.Length) {
                    // A graphic control extension with block size 4; its delay sits after
                    // introducer, label, size and packed bytes.
                    if (gif[pos + 1] == 0xf9 && pos + 7 < gif.Length && gif[pos + 2] == 4) delay = pos + 4;
                    else if (gif[pos + 1] == 1) delay = -1;
                    pos = SkipBlocks(gif, pos + 2);
                } else if (gif[pos] == 0x2c && pos + 9 < gif.Length) {
                    // The pending delay is cleared so each control extension applies to one image
                    // only.
                    frames.Add(new GifFrame { ImageOffset = pos, DelayOffset = delay }); delay = -1;
                    var packed = gif[pos + 9];
                    // The descriptor is 10 bytes, then an optional local color table, then the LZW
                    // minimum-code-size byte, hence pos + 11.
                    pos = SkipBlocks(gif, pos + 11 + ((packed & 0x80) == 0 ? 0 : 3 << ((packed & 7) + 1)));
                } else break;
            }
            // A truncated file or an unknown byte ends here with an empty list, so callers see no
            // frames.
            return new List<GifFrame>();
        }

        internal static int[] FrameDelays(byte[] gif)
        {
            // Delays are centiseconds; a missing, 0 or 1 value becomes 10, while 5 stays 5.
            return ReadFrames(gif).Select(f => { var cs = f.DelayOffset < 0 ? 0 : gif[f.DelayOffset] | (gif[f.DelayOffset + 1] << 8); return cs > 1 ? cs : 10; }).ToArray();
        }

        /// <summary>
        /// Returns null when the GIF is larger than maximum, its frame count differs from count, or
        /// inserted headers would push it past maximum. Single-frame files come back unchanged.
        /// </summary>
        internal static byte[] NormalizeDelays(byte[] gif, int count, int maximum)
        {
            if (gif.Length > maximum) return null;
            var frames = ReadFrames(gif);
            if (frames.Count == 0 || frames.Count != count) return null;
            if (count == 1) return gif;
            int missing = frames.Count(frame => frame.DelayOffset < 0);
            // Each inserted graphic control extension is 8 bytes.
            if (gif.Length + 8 * missing > maximum) return null;
            var result = (byte[])gif.Clone();
            foreach (var frame in frames) {
                var offset = frame.DelayOffset;
                if (offset >= 0 && result[offset + 1] == 0 && result[offset] <= 1) result[offset] = 10; // repair an obviously bogus delay
            }
            if (missing == 0) return result;
            // Byte 4 is the version digit of the six-byte signature.
            result[4] = (byte)'9'; // GIF89a is required for the inserted graphic-control extension.
            // Copies the file span by span, putting a default 100 ms control extension before each
            // image lacking one; images at 800 and 1200 both lacking one give 0–800, header,
            // 800–1200, header, rest, 16 bytes longer.
            using (var output = new MemoryStream(gif.Length + missing * 8)) {
                int start = 0;
                var defaultDelay = new byte[] { 0x21, 0xf9, 0x04, 0, 10, 0, 0, 0 };
                foreach (var frame in frames.Where(f => f.DelayOffset < 0)) {
                    output.Write(result, start, frame.ImageOffset - start);
                    output.Write(defaultDelay, 0, defaultDelay.Length);
                    start = frame.ImageOffset;
                }
                output.Write(result, start, result.Length - start);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Edits gif in place, and only when every image has its own control extension and their
        /// number equals ms.Count; otherwise it returns leaving the bytes unchanged.
        /// </summary>
        internal static void SetDelays(byte[] gif, IList<int> ms)
        {
            // Walk the standard headers instead of hand-editing 0x21 0xF9
            // sequences; LZW image data must never be interpreted as markers.
            if (gif.Length < 14) return;
            var delays = new List<int>();
            var pos = 13 + ((gif[10] & 0x80) == 0 ? 0 : 3 << ((gif[10] & 7) + 1));
            int pending = -1;
            while (pos >= 0 && pos + 1 < gif.Length && gif[pos] != 0x3b) {
                if (gif[pos] == 0x21) {
                    if (gif[pos + 1] == 0xf9 && pos + 7 < gif.Length && gif[pos + 2] == 4) pending = pos + 4;
                    pos = SkipBlocks(gif, pos + 2);
                } else if (gif[pos] == 0x2c && pos + 9 < gif.Length && pending >= 0) {
                    delays.Add(pending);
                    pending = -1;
                    var packed = gif[pos + 9];
                    pos = SkipBlocks(gif, pos + 11 + ((packed & 0x80) == 0 ? 0 : 3 << ((packed & 7) + 1)));
                } else return;
            }
            if (delays.Count != ms.Count) return;
            for (int i = 0; i < ms.Count; i++) {
                // Rounds milliseconds to centiseconds and clamps to 2..65535: 33 ms gives 38 / 10
                // = 3, and 0 ms gives 2.
                int d = Math.Min(0xffff, Math.Max(2, (ms[i] + 5) / 10));
                gif[delays[i]] = (byte)d;
                gif[delays[i] + 1] = (byte)(d >> 8);
            }
        }
    }

    /// <summary>
    /// All multi-byte reads here are big-endian; Bit counts bits from the most significant bit of
    /// each byte.
    /// </summary>
    static class WxgfTiming
    {
        static int U16(byte[] d, int i) { return (d[i] << 8) | d[i + 1]; }
        static long U32(byte[] d, int i) { return ((long)U16(d, i) << 16) | (uint)U16(d, i + 2); }
        static int Bit(byte[] data, int offset, int bit) { return (data[offset + bit / 8] >> (7 - bit % 8)) & 1; }

        /// <summary>
        /// Returns count delays in milliseconds, or null when no layout fits; count above 20000 or
        /// below 1 is rejected.
        /// </summary>
        internal static int[] Read(byte[] data, int count)
        {
            if (data.Length < 17 || count <= 0 || count > 20000) return null;
            int header = data[4], version = U16(data, 5);
            if (header < 13 || header > data.Length || version > 2) return null;
            // The bit fields start after a 15-byte fixed header, or 16 bytes for version 2.
            int payload = version < 2 ? 15 : 16;
            if (payload < header) {
                // A leading 1 bit moves the cursor to bit 8, otherwise to bit 1; the next bit
                // flags a 16-bit interval.
                int cursor = Bit(data, payload, 0) == 1 ? 8 : 1;
                if ((header - payload) * 8 >= cursor + 17 && Bit(data, payload, cursor++) == 1) {
                    int containerInterval = 0;
                    for (int k = 0; k < 16; k++) containerInterval = (containerInterval << 1) | Bit(data, payload, cursor + k);
                    // One interval is shared by all frames and is scaled by 10 for version 2:
                    // interval 5 with count 3 gives 50, 50, 50.
                    if (containerInterval > 0)
                        return Enumerable.Repeat(containerInterval * (version == 2 ? 10 : 1), count).ToArray();
                }
            }
            // Without an interval, versions 1 and 2 with data[13] set give up; the per-frame
            // search below is reached only for version 0 or version 2 with data[13] zero.
            if (version == 1 || (version == 2 && data[13] != 0)) return null;
            int end = -1;
            // The first match of either byte pattern fixes end four bytes before it.
            for (int p = header + 4; p <= data.Length - 6; p++) {
                if (U32(data, p) == 1 && data[p + 4] == 0x40 && data[p + 5] == 1) { end = p - 4; break; }
                if (U32(data, p) == 320 && data[p + 4] == 1) { end = p - 4; break; }
            }
            if (end < 0) return null;
            int baseWidth = U16(data, 7), baseHeight = U16(data, 9);
            bool container = version == 2;
            for (int imageInfo = header + 4; imageInfo <= end - 22; imageInfo++) {
                // A candidate image record is a 256 word whose preceding word equals its distance
                // to end.
                if (U32(data, imageInfo) != 256 || U32(data, imageInfo - 4) != end - imageInfo) continue;
                // The duration field may sit at either of two distances before the record, so both
                // are tried.
                foreach (int durationSkip in container ? new[] { 7, 8 } : new[] { 2, 3 }) {
                    int record = imageInfo - 4 - durationSkip;
                    if (record < header) continue;
                    var delays = new List<int>();
                    bool anyNonzero = false;
                    for (int frame = 0; frame < count; frame++) {
                        long imageInfoLong = (long)record + durationSkip + 4;
                        if (imageInfoLong > data.Length - 12) break;
                        int imageInfoOffset = (int)imageInfoLong;
                        // Each frame must carry a 256 word and a width and height within 1 of the
                        // header's base size.
                        if (U32(data, imageInfoOffset) != 256 ||
                            Math.Abs(U32(data, imageInfoOffset + 4) - baseWidth) > 1 ||
                            Math.Abs(U32(data, imageInfoOffset + 8) - baseHeight) > 1) break;
                        long webp = U32(data, imageInfoOffset - 4), chunk = imageInfoOffset + webp;
                        if (webp < 22 || chunk > data.Length - 4) break;
                        // Next record starts after the chunk's own 4-byte length plus its payload;
                        // for version 2 the record's stored length must agree.
                        long next = chunk + 4 + U32(data, (int)chunk);
                        if (next > data.Length || (container && frame != 0 && U32(data, record + 1) != next - record)) break;
                        int units = U16(data, record + (container ? 5 : 0));
                        // A zero duration counts as 100 ms; version 2 units are scaled by 10.
                        delays.Add(units == 0 ? 100 : units * (container ? 10 : 1));
                        anyNonzero |= units != 0;
                        record = (int)next;
                    }
                    // Accepted only when all frames were read and at least one had a nonzero
                    // duration.
                    if (delays.Count == count && anyNonzero) return delays.ToArray();
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Field holder with no logic of its own.
    /// </summary>
    internal class Favorite
    {
        public string Md5, Path;
        public string Ext;
        public byte[] Data;
        public DateTime Time;
        public int Frames;
        public bool Animated;
        public int Index;
        public long SourceSize;
    }

    internal class Account
    {
        public string Root, Persist, Name;
        public DateTime Fresh;
    }

    /// <summary>
    /// Items starts empty, never null.
    /// </summary>
    internal class ScanResult
    {
        public List<Favorite> Items = new List<Favorite>();
        public int KeyIssue;
        public bool KeyDerived;
    }

    static class Native
    {
        public static string LoadedPath;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        /// <summary>
        /// These imports resolve against the module that Prepare already loaded from the extracted
        /// path.
        /// </summary>
        [DllImport("wxsticker.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int wx_convert(byte[] data, int len, string outPath, int maxSide, int forcePng,
            int gifQuality, int frameStep, out WxInfo info);

        [DllImport("wxsticker.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wx_thumb_png(byte[] data, int len, int maxSide, out IntPtr buf, out int pngLen, out WxInfo info);

        [DllImport("wxsticker.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void wx_free(IntPtr p);

        /// <summary>
        /// The handle from wx_gif_start is passed to wx_gif_add, then to wx_gif_finish or
        /// wx_gif_abort.
        /// </summary>
        [DllImport("wxsticker.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr wx_gif_start(int width, int height);
        [DllImport("wxsticker.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wx_gif_add(IntPtr handle, byte[] rgba, int delayCs, int quality);
        [DllImport("wxsticker.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int wx_gif_finish(IntPtr handle, string outPath);
        [DllImport("wxsticker.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void wx_gif_abort(IntPtr handle);

        /// <summary>
        /// LoadedPath is set only after wxsticker.dll loads; any failure throws before wxwebp.dll
        /// is tried.
        /// </summary>
        public static void Prepare()
        {
            var dll = Extract("wxsticker.dll", Resource.Read("res_wxsticker.dll.gz"));
            if (LoadLibrary(dll) == IntPtr.Zero) throw new InvalidOperationException("无法加载解码组件 wxsticker.dll");
            LoadedPath = dll;
            var webp = Extract("wxwebp.dll", Resource.Read("res_webp.dll.gz"));
            if (LoadLibrary(webp) == IntPtr.Zero) throw new InvalidOperationException("无法加载 WebP 解码组件。");
        }

        /// <summary>
        /// Extraction of optigif.exe is deferred until OptiGif is first read and then done once.
        /// </summary>
        static readonly Lazy<string> OptiGifPath = new Lazy<string>(() => Extract("optigif.exe", Resource.Read("res_optigif.exe.gz")));
        internal static string OptiGif => OptiGifPath.Value;

        static string Extract(string name, byte[] compressed)
        {
            string hash;
            // The lowercase SHA-256 of the compressed bytes names the folder, so different
            // embedded builds never share files.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(compressed)).Replace("-", "").ToLowerInvariant();
            // Never reuse a loose DLL: another process in the same AppData
            // directory could have replaced it between extraction and LoadLibrary.
            var baseDir = Path.Combine(Config.AppDir, "native"); var dir = Path.Combine(baseDir, hash);
            UpdateEngine.CheckPath(dir); Directory.CreateDirectory(dir); var target = Path.Combine(dir, name); UpdateEngine.CheckPath(target);
            if (!File.Exists(target)) {
                // Writes to a unique temp file first; if the move fails but the target now exists,
                // another writer won and its file is used.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress))
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) gz.CopyTo(output);
                    try { File.Move(temp, target); }
                    catch (IOException) { if (!File.Exists(target)) throw; }
                } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            string expected;
            // Each file name has a fixed expected hash; any other name throws.
            switch (name) {
            case "wxsticker.dll": expected = "26264543cd2d32fe10fa3ca5bc27cbda45c5f27b3fa3043c7e9280842062e880"; break;
            case "wxwebp.dll": expected = "353950a74b06eff0e3b430ffe7bba2f5d0082cd4e2be800a8b0d1e1c15de6785"; break;
            case "optigif.exe": expected = "b7c1a5e5800cf2808c12804c23e950c1a96a8e6afc310ef2a709d2bd9d060093"; break;
            default: throw new InvalidDataException("未知图片组件");
            }
            // Runs on every call, including when the file was already present.
            if (UpdateRelease.Hash(target) != expected) throw new InvalidDataException("图片组件完整性校验失败，请检查文件是否损坏或被拦截。程序未修改安全防护设置。");
            return target;
        }
    }

    static class Resource
    {
        /// <summary>
        /// Throws if the named resource is absent.
        /// </summary>
        public static byte[] Read(string name)
        {
            using (var s = typeof(Resource).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("缺少内嵌资源: " + name);
                using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
            }
        }
    }

    static class Config
    {
        public static readonly string AppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WxStickerNet");
        static readonly string FilePath = Path.Combine(AppDir, "config.ini");
        public static string AccountRoot;
        public static string ExportDir;

        /// <summary>
        /// Later lines override earlier ones; lines with no '=' or starting with '=' are ignored.
        /// An empty value counts as unset, so the JSON fallback can still fill it.
        /// </summary>
        public static void Load()
        {
            Directory.CreateDirectory(AppDir);
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    if (k == "account_root") AccountRoot = v;
                    else if (k == "export_dir") ExportDir = v;
                }
            }

            string cfg = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WxSticker", "config.json");
            if (File.Exists(cfg))
            {
                try
                {
                    string json = File.ReadAllText(cfg, Encoding.UTF8);
                    if (string.IsNullOrEmpty(AccountRoot))
                    {
                        // Matches either "account" or "account_root"; the value stops at the first
                        // quote, and errors in this block are swallowed.
                        var m = Regex.Match(json, "\"account(?:_root)?\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success) AccountRoot = UnescapeJson(m.Groups[1].Value);
                    }
                    if (string.IsNullOrEmpty(ExportDir))
                    {
                        var m = Regex.Match(json, "\"export_dir\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success) ExportDir = UnescapeJson(m.Groups[1].Value);
                    }
                }
                catch {}
            }

            if (string.IsNullOrEmpty(ExportDir))
                ExportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "微信表情");
        }

        /// <summary>
        /// Only undoes \\ and \/; other escapes stay as written.
        /// </summary>
        static string UnescapeJson(string s)
        {
            return s.Replace("\\\\", "\\").Replace("\\/", "/");
        }

        /// <summary>
        /// Writes both keys even when null, which Load reads back as empty values; write errors are
        /// ignored.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDir);
                var sb = new StringBuilder();
                sb.AppendLine("account_root=" + AccountRoot);
                sb.AppendLine("export_dir=" + ExportDir);
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch {}
        }
    }
}
