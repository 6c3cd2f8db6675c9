using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace WxFav
{
    // 一个已登录的 YY 账号
    internal sealed class YyAccount
    {
        public string Uid, CustomFace, Name;

        public override string ToString() { return Name; }
    }

    // 没装 YY 或没人登录；Message 原样显示
    internal sealed class YyUnavailable : Exception
    {
        public YyUnavailable(string message) : base(message) { }
    }

    // 通往 YY 的唯一入口：找账号、按策略转换、写导出目录、导入账号
    internal sealed class YyPortService : IDisposable
    {
        public static YyPortService Current;
        public ImportPolicy Policy;
        readonly MainForm owner;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly string tempDir = Path.Combine(Path.GetTempPath(), "WxStickerNet-" + Guid.NewGuid().ToString("N"));

        public YyPortService(MainForm owner)
        {
            this.owner = owner;
        }

        public CancellationToken Token { get { return cancel.Token; } }

        // YY 把每个已登录账号放在 <ApplicationData>/duowan/yy/<uid>/，自己的表情在 <uid>/CustomFace/
        public List<YyAccount> FindAccounts()
        {
            List<YyAccount> list = new List<YyAccount>();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "duowan", "yy");
            if (Directory.Exists(root))
            {
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string uid = Path.GetFileName(dir);
                    if (Regex.IsMatch(uid, @"\A[0-9]+\z"))
                        list.Add(new YyAccount { Uid = uid, CustomFace = Path.Combine(dir, "CustomFace"), Name = "YY " + uid });
                }
            }
            if (list.Count == 0) throw new YyUnavailable("没有找到已登录的 YY，请先安装并登录 YY。");
            return list;
        }

        // 按策略把一个表情转成 YY 可用的文件，返回临时文件路径；转不了抛 InvalidDataException
        public string Convert(byte[] data, ImportPolicy policy, CancellationToken token)
        {
            string ext = Wx.SniffExt(data);
            if (ext == null) throw new InvalidDataException("无法识别的表情格式");
            int w, h, frames;
            Wx.ParseWxgfHeader(data, out w, out h, out frames);
            if (ext == "gif") frames = Wx.CountGifFrames(data);
            else if (ext != "wxgf") frames = 1;
            bool still = frames <= 1;
            Directory.CreateDirectory(tempDir);
            string output = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + (still ? ".png" : ".gif"));
            WxInfo info;
            int code = Native.wx_convert(data, data.Length, output, policy.MaxSide, still ? 1 : 0, policy.GifQuality, policy.FrameStep, out info);
            token.ThrowIfCancellationRequested();
            if (code != 0 || !File.Exists(output)) throw new InvalidDataException("这个表情无法转换（" + code + "）");
            if (info.Frames > 1)
            {
                int[] source = ext == "gif" ? GifMetadata.FrameDelays(data).Select(cs => cs * 10).ToArray()
                    : ext == "wxgf" ? WxgfTiming.Read(data, frames) : null;
                if (source == null || source.Length == 0) source = Enumerable.Repeat(100, Math.Max(frames, 1)).ToArray();
                // 每个保留下来的帧，带上被跳过的帧的时长
                List<int> merged = new List<int>();
                for (int k = 0; k < info.Frames; k++)
                    merged.Add(source.Skip(k * policy.FrameStep).Take(policy.FrameStep).DefaultIfEmpty(100).Sum());
                byte[] gif = Retime(File.ReadAllBytes(output), info.Frames, merged, policy.MaxBytes);
                // NormalizeDelays also refuses a frame count that does not match: that is no size problem
                if (gif == null && Retime(File.ReadAllBytes(output), info.Frames, merged, int.MaxValue) == null)
                    throw new InvalidDataException("转换结果无效");
                if (gif == null)
                {
                    string smaller = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".gif");
                    if (!OptiGif(output, smaller)) throw new InvalidDataException("转换后仍超过 " + policy.MaxBytes / 1024 + " KB，无法导入");
                    gif = Retime(File.ReadAllBytes(smaller), info.Frames, merged, policy.MaxBytes);
                    if (gif == null) throw new InvalidDataException("转换后仍超过 " + policy.MaxBytes / 1024 + " KB，无法导入");
                }
                File.WriteAllBytes(output, gif);
            }
            else if (new FileInfo(output).Length > policy.MaxBytes)
                throw new InvalidDataException("转换后仍超过 " + policy.MaxBytes / 1024 + " KB，无法导入");
            return output;
        }

        static byte[] Retime(byte[] gif, int frames, List<int> delays, int maxBytes)
        {
            byte[] result = GifMetadata.NormalizeDelays(gif, frames, maxBytes);
            if (result == null) return null;
            GifMetadata.SetDelays(result, delays);
            return GifMetadata.SetLoop(result, 0);
        }

        static bool OptiGif(string input, string output)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(Native.OptiGif,
                    UpdateEngine.Quote(input) + " " + UpdateEngine.Quote(output)) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!process.WaitForExit(60000)) { process.Kill(); return false; }
                    return process.ExitCode == 0 && File.Exists(output) && new FileInfo(output).Length < new FileInfo(input).Length;
                }
            }
            catch (Exception ex) { Program.Log(ex); return false; }
        }

        // 把转换好的文件放进账号的 CustomFace：已有同名文件是 "exists"，否则 "added"
        public string Import(string converted, YyAccount account, string id)
        {
            if (!Directory.Exists(Path.GetDirectoryName(account.CustomFace))) throw new YyUnavailable("YY 账号 " + account.Uid + " 已不在这台电脑上，请重新登录 YY。");
            Directory.CreateDirectory(account.CustomFace);
            foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
            string target = Path.Combine(account.CustomFace, id + Path.GetExtension(converted));
            if (File.Exists(target)) return "exists";
            File.Copy(converted, target);
            return "added";
        }

        // 写进导出目录（Config.ExportDir），同名覆盖
        public string Export(string converted, string id)
        {
            Directory.CreateDirectory(Config.ExportDir);
            string target = Path.Combine(Config.ExportDir, id + Path.GetExtension(converted));
            File.Copy(converted, target, true);
            return target;
        }

        // 导出或导入收藏时，期间新存进 Persist 的收藏在结束后补进窗口
        public T WithNewFavorites<T>(Account account, Func<T> work)
        {
            HashSet<string> baseline = Wx.CaptureStickerIds(account.Persist, Token);
            T result = work();
            ScanResult added = Wx.ScanNewFavorites(account, baseline, Token);
            if (added.Items.Count > 0) owner.BeginInvoke((Action)delegate { owner.AddNewFavorites(added.Items); });
            return result;
        }

        public void Dispose()
        {
            cancel.Cancel();
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
            catch (Exception ex) { Program.Log(ex); }
        }
    }
}
