using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WxFav
{
    internal sealed class UpdateRelease {
        internal const int MaximumBytes=16777216;
        internal const string Product="SiWechatStickers.Free";
        internal const string DownloadUrl="https://stickers-vendor.example/wxyy/download";
        /// <summary>
        /// Only the major version is compared.
        /// </summary>
        internal static readonly int CurrentVersion=Assembly.GetExecutingAssembly().GetName().Version.Major;
        internal int Version,Size;
        internal string Sha256,Envelope,Nonce;
        internal static UpdateRelease Parse(string envelope,string nonce,string publicKey=null){
            Dictionary<string,object> outer=JsonFields.Parse(envelope);
            byte[] data=Convert.FromBase64String(JsonFields.Text(outer,"payload")),signature=Convert.FromBase64String(JsonFields.Text(outer,"signature"));
            if ((data.Length>8192)||(signature.Length!=256)) {
                throw new InvalidDataException("更新签名长度无效");
            }
            string key="<RSAKeyValue><Modulus>ixGlYVaLymH3XIIN6V+CBL5PAPhW9NCGVEe70r/U84hRHmKyWRNuqjfy5zC21KgCpj453ZBld8TGYAw5Uwyw0LI9in+PIzcb/nWaJzyRI7tL3zddpXVEHphqnoQ1yZUf0XCYRDygGbZxIh8hfKReqgkHxTmTauk89D2saWFH3m1+Fyv92raZwhagoVoIolq6L8KOhyVMbv5U6GxC/tUMMvbAnWu8DLxXJ6aZNhc4TCJ7FugNnV/AtqeW0OvQ2avFarFVxw19rK+2F4dLsHvyUPRNVseoxdA5ZoOZtJHiTF2BKOyE+pi0NWZRtw4V0FMHPfxUQ/p0RJrlUAkTomkCAw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
                // Keeps the imported public key out of the persistent key container.
                rsa.PersistKeyInCsp=false;
                // Callers may pass another key. Otherwise the embedded key is used.
                rsa.FromXmlString(publicKey??key);
                if (!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),signature)) {
                    throw new InvalidDataException("更新签名校验失败");
                }
            }
            // The throwing decoder rejects invalid UTF-8 instead of substituting characters.
            Dictionary<string,object> manifest=JsonFields.Parse(new UTF8Encoding(false,true).GetString(data));
            // The signed payload must echo the nonce sent with this request. This ties the notice
            // to one fetch, and the nonce must be 32 lowercase hex characters, as Guid "N"
            // produces.
            if ((JsonFields.Text(manifest,"request_nonce")!=nonce)
                  || (!Regex.IsMatch(nonce??"","\\A[0-9a-f]{32}\\z")) || (JsonFields.Text(manifest,"product")!=Product)
                  || !((JsonFields.Get(manifest,"schema") is int) && ((int)JsonFields.Get(manifest,"schema")==1))
                  || (JsonFields.Text(manifest,"download_url")!=DownloadUrl)) {
                throw new InvalidDataException("更新响应身份无效");
            }
            object timestamp=JsonFields.Get(manifest,"server_time");
            if (!((timestamp is int) || (timestamp is long))) {
                throw new InvalidDataException("更新时间无效");
            }
            long serverTime=Convert.ToInt64(timestamp);
            // Notices more than 600 seconds from the local clock, in either direction, are
            // rejected. This stops an old signed notice from being replayed.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-serverTime)>600) {
                throw new InvalidDataException("更新信息已过期，请校准系统时间后重试");
            }
            // A disabled service raises ServiceException rather than a data error.
            if (!((JsonFields.Get(manifest,"enabled") is bool)&&((bool)JsonFields.Get(manifest,"enabled")))) {
                throw new ServiceException("服务已关闭",null);
            }
            object version=JsonFields.Get(manifest,"version"),size=JsonFields.Get(manifest,"size");
            if (!((version is int)&&((int)version>=1)&&((int)version<=65535)&&(size is int))) {
                throw new InvalidDataException("更新版本无效");
            }
            UpdateRelease release=new UpdateRelease(){Version=(int)version,Size=(int)size,
                  Sha256=JsonFields.Text(manifest,"sha256"),Envelope=envelope,Nonce=nonce};
            // Size and hash are enforced only for newer versions. A version that is not newer
            // makes Prepare return null.
            if ((release.Version>CurrentVersion)
                  && ((release.Size<1024)||(release.Size>MaximumBytes)
                  || (!Regex.IsMatch(release.Sha256,"\\A[0-9a-f]{64}\\z")))) {
                throw new InvalidDataException("更新文件校验信息不完整");
            }
            return release;
        }
        internal static UpdateRelease Fetch(CancellationToken cancel){
            string nonce=Guid.NewGuid().ToString("N");
            return Parse(UpdateEngine.GetManifest(nonce,cancel),nonce);
        }
        internal static string Hash(string path){
            using (FileStream input=File.OpenRead(path))
            using (SHA256 sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
        }
        internal void ValidateFile(string path){
            FileInfo file=new FileInfo(path);
            if ((file.Length!=Size)||(Hash(path)!=Sha256)) {
                throw new InvalidDataException("更新文件大小或 SHA-256 校验失败，原程序已保留");
            }
            AssemblyName downloaded=AssemblyName.GetAssemblyName(path);
            FileVersionInfo info=FileVersionInfo.GetVersionInfo(path);
            // The downloaded assembly must carry the expected name, be Amd64, and have version
            // exactly Version.0.0.0 in both assembly and file version.
            if ((downloaded.Name!="肆肆微信表情导YY")
                  || (downloaded.ProcessorArchitecture!=ProcessorArchitecture.Amd64)
                  || (downloaded.Version!=new Version(Version,0,0,0))
                  || (info.ProductName!="肆肆微信表情导YY")
                  || (info.FileMajorPart!=Version)
                  || (info.FileMinorPart!=0)
                  || (info.FileBuildPart!=0)
                  || (info.FilePrivatePart!=0)) {
                throw new InvalidDataException("下载文件的程序身份或版本不匹配，原程序已保留");
            }
        }
    }
    internal sealed class UpdateJob {
        public string Target,OldHash,Envelope,Nonce,Id;
        public int ParentId;
        public long ParentStarted;
        internal string DirectoryPath,JobPath;
        internal string Staged { get { return Path.Combine(DirectoryPath,"update.exe"); } }
        internal string Receipt { get { return Path.Combine(DirectoryPath,"started.txt"); } }
        internal void Save(){ File.WriteAllText(JobPath,JsonFields.Encode(this),new UTF8Encoding(false)); }
        internal static UpdateJob Read(string path){
            path=Path.GetFullPath(path);
            // The size is capped before the file is deserialized.
            if (new FileInfo(path).Length>32768) {
                throw new InvalidDataException("更新任务过大");
            }
            UpdateJob job=new JavaScriptSerializer().Deserialize<UpdateJob>(File.ReadAllText(path,Encoding.UTF8));
            if ((job==null)||(!Regex.IsMatch(job.Id??"","\\A[0-9a-f]{32}\\z"))
                  || (!Regex.IsMatch(job.OldHash??"","\\A[0-9a-f]{64}\\z")) || job.ParentId<=0
                  || (job.ParentStarted<=0)) {
                throw new InvalidDataException("更新任务无效");
            }
            job.DirectoryPath=Path.GetDirectoryName(path);
            job.JobPath=path;
            // The job must sit exactly at CacheRoot\<Id>\job.json, so job files anywhere else are
            // refused.
            string expected=Path.Combine(UpdateEngine.CacheRoot,job.Id,"job.json");
            if (!string.Equals(path,expected,StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("更新任务位置无效");
            }
            job.Target=Path.GetFullPath(job.Target);
            // Only .exe targets outside the cache root are accepted.
            if ((!job.Target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))
                  || job.Target.StartsWith(UpdateEngine.CacheRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("更新目标无效");
            }
            UpdateEngine.CheckPath(path);
            UpdateEngine.CheckPath(job.Target);
            return job;
        }
    }
    internal static class UpdateEngine {
        internal static string CacheRoot {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                      "WxStickerNet","updates");
            }
        }
        static HttpWebRequest Request(string address,int timeout){
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(address);
            // Redirects are followed manually so that every hop passes AllowedDownload.
            request.AllowAutoRedirect=false;
            request.Timeout=request.ReadWriteTimeout=timeout;
            request.UserAgent="SiWechatStickers/1";
            request.Headers[HttpRequestHeader.CacheControl]="no-cache";
            return request;
        }
        internal static string GetManifest(string nonce,CancellationToken cancel){
            HttpWebRequest request=Request("https://stickers-vendor.example/api/v1/wechat-stickers/update",10000);
            request.Headers["X-Nonce"]=nonce;request.Accept="application/json";
            // Cancelling aborts the request that is in flight.
            using (cancel.Register(request.Abort))
            using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                if ((response.StatusCode!=HttpStatusCode.OK)
                      || !response.ContentType.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("更新服务响应无效");
                }
                using (Stream stream=response.GetResponseStream())
                using (MemoryStream output=new MemoryStream()) {
                    byte[] buffer=new byte[4096];
                    for (int n; (n=stream.Read(buffer,0,buffer.Length))>0;) {
                        cancel.ThrowIfCancellationRequested();
                        // The manifest body is capped at 16384 bytes.
                        if (output.Length+n>16384) {
                            throw new InvalidDataException("更新信息过大");
                        }
                        output.Write(buffer,0,n);
                    }
                    return new UTF8Encoding(false,true).GetString(output.ToArray());
                }
            }
        }
        internal static bool AllowedDownload(Uri url,bool first){
            if ((url==null)||(url.Scheme!="https")||!url.IsDefaultPort||(url.UserInfo.Length>0)||(url.Fragment.Length>0)) {
                return false;
            }
            if (first) {
                // The first hop must equal DownloadUrl exactly. Later hops are matched only by
                // host pattern.
                return url.AbsoluteUri==UpdateRelease.DownloadUrl;
            }
            return Regex.IsMatch(url.DnsSafeHost,
                  "\\A(?:[a-z0-9-]+\\.)*(?:lanrar|lanzou[a-z]?|lanzov|lanzn|webgetstore)\\.com\\z",
                  RegexOptions.IgnoreCase);
        }
        internal static void Download(UpdateRelease release,string path,CancellationToken cancel){
            Uri url=new Uri(UpdateRelease.DownloadUrl);
            Stopwatch timer=Stopwatch.StartNew();
            // At most six requests are made, which allows five redirects.
            for (int hop=0;hop<6;hop++) {
                if (!AllowedDownload(url,hop==0)) {
                    throw new InvalidDataException("更新下载地址不受支持");
                }
                cancel.ThrowIfCancellationRequested();
                HttpWebRequest request=Request(url.AbsoluteUri,15000);
                using (cancel.Register(request.Abort))
                using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                    int status=(int)response.StatusCode;
                    if ((status==301)||(status==302)||(status==303)||(status==307)||(status==308)) {
                        // A relative Location header is resolved against the current URL.
                        url=new Uri(url,response.Headers["Location"]);
                        continue;
                    }
                    // An unknown ContentLength (-1) passes here, and the read loop then enforces
                    // the size. No content encoding is allowed, so the hashed bytes are the file
                    // bytes.
                    if ((status!=200)||(response.ContentLength>release.Size)||!string.IsNullOrEmpty(response.ContentEncoding)) {
                        throw new InvalidDataException("官网未返回有效更新文件");
                    }
                    using (Stream input=response.GetResponseStream())
                    using (FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                        byte[] buffer=new byte[65536];
                        for (int n; (n=input.Read(buffer,0,buffer.Length))>0;) {
                            cancel.ThrowIfCancellationRequested();
                            // The timer started before the first hop, so 120 seconds bounds the
                            // whole download including redirects.
                            if ((timer.Elapsed.TotalSeconds>120)||(output.Length+n>release.Size)) {
                                throw new InvalidDataException("更新下载超时或文件过大");
                            }
                            output.Write(buffer,0,n);
                        }
                        // Flushes to disk before the file is hashed and its identity read.
                        output.Flush(true);
                    }
                    release.ValidateFile(path);
                    return;
                }
            }
            throw new InvalidDataException("更新下载跳转过多");
        }
        internal static UpdateJob Prepare(CancellationToken cancel,Action<string> status){
            UpdateRelease release=UpdateRelease.Fetch(cancel);
            if (release.Version<=UpdateRelease.CurrentVersion) {
                return null;
            }
            status("正在下载 V"+release.Version+"，校验通过后自动更新…");
            string id=Guid.NewGuid().ToString("N"),directory=Path.Combine(CacheRoot,id);
            CheckPath(CacheRoot);
            Directory.CreateDirectory(directory);
            Process current=Process.GetCurrentProcess();
            UpdateJob job=new UpdateJob(){Id=id,DirectoryPath=directory,
                  JobPath=Path.Combine(directory,"job.json"),Target=Application.ExecutablePath,
                  ParentId=current.Id,ParentStarted=current.StartTime.ToUniversalTime().Ticks};
            job.OldHash=UpdateRelease.Hash(Application.ExecutablePath);
            job.Envelope=release.Envelope;job.Nonce=release.Nonce;
            try {
                Download(release,job.Staged,cancel);
                cancel.ThrowIfCancellationRequested();
                // A second signed fetch after the download confirms that the release did not
                // change meanwhile. Its fresher envelope and nonce are what the job stores.
                UpdateRelease latest=UpdateRelease.Fetch(cancel);
                if (latest.Version!=release.Version||latest.Sha256!=release.Sha256||latest.Size!=release.Size) {
                    throw new InvalidDataException("发布版本已变化，请重新检查更新");
                }
                job.Envelope=latest.Envelope;job.Nonce=latest.Nonce;
                job.Save();
                return job;
            } catch {
                // Any failure, including cancellation, removes the job directory.
                Cleanup(job);
                throw;
            }
        }
        internal static string Quote(string path){
            // The path is wrapped in double quotes, so quotes or line breaks inside it would break
            // the argument.
            if (path.Contains("\"")||path.Contains("\r")||path.Contains("\n")) {
                throw new InvalidDataException("更新路径无效");
            }
            return "\""+path+"\"";
        }
        internal static void Start(UpdateJob job){
            CheckPath(job.JobPath);
            // The staged file is re-verified just before it is executed.
            UpdateRelease.Parse(job.Envelope,job.Nonce).ValidateFile(job.Staged);
            Process.Start(new ProcessStartInfo(job.Staged,"--apply-update "+Quote(job.JobPath))
                  {UseShellExecute=false,WorkingDirectory=job.DirectoryPath});
        }
        internal static void CheckPath(string path){
            // Every ancestor up to the root is checked. The loop ends when GetDirectoryName
            // returns null.
            for (string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)) {
                if ((File.Exists(current)||Directory.Exists(current))
                      && ((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)) {
                    throw new IOException("更新路径不能包含链接或重解析目录");
                }
            }
        }
        internal static void WaitForParent(UpdateJob job){
            try {
                // The matching start time guards against the parent's id being reused by another
                // process. ArgumentException means the parent has already exited.
                using (Process parent=Process.GetProcessById(job.ParentId)) {
                    if ((parent.StartTime.ToUniversalTime().Ticks==job.ParentStarted)
                          && !parent.WaitForExit(20000)) {
                        throw new IOException("原程序尚未退出，未替换文件");
                    }
                }
            } catch (ArgumentException) {
            }
        }
        internal static void Apply(UpdateJob job,string publicKey=null){
            // Parsing the stored envelope again re-applies the 600-second freshness rule, so an
            // update must be applied within ten minutes of the second fetch in Prepare.
            UpdateRelease release=UpdateRelease.Parse(job.Envelope,job.Nonce,publicKey);
            release.ValidateFile(job.Staged);
            WaitForParent(job);
            CheckPath(job.Target);
            CheckPath(job.Staged);
            string replacement=job.Target+".update-"+job.Id;
            string backup=job.Target+".previous-"+job.Id;
            bool replaced=false,committed=false,copied=false;Process next=null;
            try {
                // The target must still be the exact file hashed during Prepare.
                if (UpdateRelease.Hash(job.Target)!=job.OldHash) {
                    throw new IOException("原程序已变化，未替换文件");
                }
                FileVersionInfo current=FileVersionInfo.GetVersionInfo(job.Target);
                if ((current.ProductName!="肆肆微信表情导YY")
                      || (current.FileMajorPart >= release.Version)) {
                    throw new IOException("目标程序身份或升级顺序无效");
                }
                // Names include the job id, and existing ones are never overwritten.
                if (File.Exists(replacement)||File.Exists(backup)) {
                    throw new IOException("更新临时文件已存在");
                }
                // The staged file is copied beside the target so File.Replace works within one
                // folder. The copy is validated again before the swap.
                File.Copy(job.Staged,replacement);
                copied=true;
                release.ValidateFile(replacement);
                File.Replace(replacement,job.Target,backup,true);
                replaced=true;
                next=Process.Start(new ProcessStartInfo(job.Target,"--updated "+Quote(job.JobPath))
                      {UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(job.Target)});
                Stopwatch timer=Stopwatch.StartNew();
                while (timer.Elapsed.TotalSeconds<20) {
                    // The new version writes this receipt from Acknowledge. Polling every 100 ms
                    // for 20 seconds gives it about 200 chances to commit.
                    if (File.Exists(job.Receipt)&&File.ReadAllText(job.Receipt)==job.Id) {
                        committed=true;break;
                    }
                    // If the new process exits before writing the receipt, that counts as a failed
                    // start and leads to rollback.
                    if (next.HasExited) {
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (!committed) {
                    throw new IOException("新版未正常启动，正在恢复原程序");
                }
                // A leftover backup is only logged; the update is already committed.
                try {
                    File.Delete(backup);
                } catch (Exception ex) {
                    Program.Log(ex);
                }
            } catch {
                // Rollback applies only between the swap and the commit. Before the swap the
                // target is untouched, and after the commit the new version stays.
                if (replaced&&!committed) {
                    if ((next!=null)&&!next.HasExited) {
                        next.Kill();next.WaitForExit(5000);
                    }
                    // Both files must hash as expected before swapping back. Otherwise the backup
                    // is left in place and its path is reported.
                    if ((UpdateRelease.Hash(job.Target)!=release.Sha256)
                          || (UpdateRelease.Hash(backup)!=job.OldHash)) {
                        throw new IOException("更新回滚校验失败，已保留备份："+backup);
                    }
                    // A null backup name means the failed new version is discarded.
                    File.Replace(backup,job.Target,null,true);
                    // This flag sets SkipUpdateOnce, so the restored program does not immediately
                    // try the same update again.
                    Process.Start(new ProcessStartInfo(job.Target,"--update-rollback")
                          {UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(job.Target)});
                }
                throw;
            } finally {
                // After a successful File.Replace the replacement no longer exists. It is deleted
                // only if it still holds the release bytes.
                if (copied&&File.Exists(replacement)&&(UpdateRelease.Hash(replacement)==release.Sha256)) {
                    File.Delete(replacement);
                }
                if (next!=null) {
                    next.Dispose();
                }
            }
        }
        internal static bool HandleArguments(string[] args){
            if ((args.Length<1)||(args[0]!="--apply-update")) {
                return false;
            }
            try {
                if (args.Length!=2) {
                    throw new InvalidDataException("更新参数无效");
                }
                UpdateJob job=UpdateJob.Read(args[1]);
                // The updater must run from the staged copy.
                if (!string.Equals(Application.ExecutablePath,job.Staged,StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("更新程序位置无效");
                }
                Apply(job);
            } catch (Exception ex) {
                Program.Log(ex);
                // Returning true afterwards means the updater process never opens the main window.
                AssistantMessageBox.Show("自动更新未完成："+ex.Message+"\r\n"
                      +"请关闭占用或检查目录写入权限，再启动原程序重试。","程序更新",MessageBoxButtons.OK,MessageBoxIcon.None);
            }
            return true;
        }
        internal static void Acknowledge(string[] args){
            if ((args.Length!=2)||(args[0]!="--updated")) {
                return;
            }
            UpdateJob job=UpdateJob.Read(args[1]);
            // Only the installed target may acknowledge, and only after it validates as the
            // release.
            if (!string.Equals(Application.ExecutablePath,job.Target,StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("更新启动路径无效");
            }
            UpdateRelease.Parse(job.Envelope,job.Nonce).ValidateFile(job.Target);
            File.WriteAllText(job.Receipt,job.Id,Encoding.ASCII);
        }
        internal static void Cleanup(UpdateJob job){
            // Only known file names are deleted. The non-recursive Directory.Delete then fails,
            // and is logged, if anything else remains.
            string[] names={"update.exe","job.json","started.txt"};
            for (int index=0;index<names.Length;index++) {
                try {
                    string path=Path.Combine(job.DirectoryPath,names[index]);
                    CheckPath(path);
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                } catch (Exception ex) {
                    Program.Log(ex);
                }
            }
            try {
                Directory.Delete(job.DirectoryPath,false);
            } catch (Exception ex) {
                Program.Log(ex);
            }
        }
    }
    internal static class StandaloneProgram {
        [STAThread]
        static void Main(string[] args){
            // .NET Framework 4.5 does not enable TLS 1.2 by default.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Update arguments are handled before the mutex, because the parent may still hold it.
            if (UpdateEngine.HandleArguments(args)) {
                return;
            }
            bool created;
            // A single instance is enforced per session through the Local namespace.
            using (Mutex instance=new Mutex(true,"Local\\SiWechatStickersFree",out created)) {
                if (!created) {
                    AssistantMessageBox.Show("肆肆微信表情导YY已在运行，请使用已打开的窗口。","提示",MessageBoxButtons.OK,MessageBoxIcon.None);
                    return;
                }
                try {
#if !MONO
                    Native.Prepare();
#endif
                    using (MainForm main=new MainForm())
                    using (YyPortService service=new YyPortService(main)){
                        YyPortService.Current=service;main.StartupRequired=true;
                        main.SkipUpdateOnce=(args.Length==1)&&(args[0]=="--update-rollback");
                        // If this throws, no receipt is written and the updater rolls back.
                        UpdateEngine.Acknowledge(args);
                        main.Shown+=async delegate {
                            await main.StartApplication(service);
                        };
                        Application.Run(main);
                        YyPortService.Current=null;
                    }
                } catch (Exception ex) {
                    Program.Log(ex);
                    AssistantMessageBox.Show("启动失败："+ex.Message,"微信表情导入YY",MessageBoxButtons.OK,MessageBoxIcon.None);
                }
            }
        }
    }
    internal sealed class StartupGate {
        readonly Func<ImportPolicy> fetch;
        readonly Action open;
        int opened;
        bool ready;
        internal StartupGate(Func<ImportPolicy> policy=null,Action website=null){
            fetch=policy??ImportPolicy.Fetch;
            open=website??delegate { Process.Start(new ProcessStartInfo("https://stickers-vendor.example/") {UseShellExecute=true});};
        }
        internal ImportPolicy Check(){
            // Reset first, so a failed check leaves OpenWebsite disabled.
            ready=false;
            ImportPolicy value=fetch();
            if (value==null) {
                throw new ServiceException("微信表情服务配置无效",null);
            }
            ready=true;
            return value;
        }
        internal void OpenWebsite(){
            if (!ready) {
                throw new InvalidOperationException("请先确认微信表情服务已开启");
            }
            // The website opens at most once per gate.
            if (Interlocked.Exchange(ref opened,1)==0) {
                open();
            }
        }
    }
}
