using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WxEmojiSearch;
using WxFav;
using Xunit;

public class StoreTests
{
    /// <summary>Runs with the files put back as they were, since the program keeps them in the user's folders.</summary>
    static void Keeping(string[] paths, Action test)
    {
        var saved = paths.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
        try { test(); }
        finally
        {
            for (var i = 0; i < paths.Length; i++)
                if (saved[i] != null) File.WriteAllBytes(paths[i], saved[i]);
                else if (File.Exists(paths[i])) File.Delete(paths[i]);
        }
    }

    [Fact]
    public void ConfigReadsAndWritesIniAndTakesOnlyWhatIsStillEmptyFromTheOlderJson()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var ini = Path.Combine(Config.AppDir, "config.ini");
        var json = Path.Combine(local, "WxSticker", "config.json");
        Keeping(new[] { ini, json }, () =>
        {
            Directory.CreateDirectory(Config.AppDir);
            Directory.CreateDirectory(Path.GetDirectoryName(json));
            File.WriteAllText(ini, "account_root=/ini/wxid_a\nnot a setting\nexport_dir=\n");
            File.WriteAllText(json, "{\"account\":\"/json/wxid_b\",\"export_dir\":\"D:\\\\表情\"}");
            Config.AccountRoot = Config.ExportDir = null;
            Config.Load();
            Assert.Equal("/ini/wxid_a", Config.AccountRoot);
            Assert.Equal("D:\\表情", Config.ExportDir);
            Config.ExportDir = "/out";
            Config.Save();
            Assert.Equal(new[] { "account_root=/ini/wxid_a", "export_dir=/out" }, File.ReadAllLines(ini));
            File.Delete(ini);
            File.Delete(json);
            Config.AccountRoot = Config.ExportDir = null;
            Config.Load();
            Assert.Null(Config.AccountRoot);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "微信表情"), Config.ExportDir);
        });
    }

    static string Job(string id, string target, string folder = null, int padding = 0)
    {
        folder = folder ?? Path.Combine(UpdateEngine.CacheRoot, id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "job.json");
        File.WriteAllText(path, JsonFields.Encode(new Dictionary<string, object> {
            { "Id", id }, { "OldHash", new string('a', 64) }, { "ParentId", 1 }, { "ParentStarted", 1L },
            { "Target", target }, { "Envelope", new string(' ', padding) } }));
        return path;
    }

    [Fact]
    public void UpdateJobReadRefusesSizeIdPlaceAndTarget()
    {
        var id = Guid.NewGuid().ToString("N");
        var other = Path.Combine(Path.GetTempPath(), "job_" + id);
        // The target is the installed program, which sits outside the update cache.
        var target = Path.Combine(Path.GetTempPath(), "x.exe");
        try
        {
            Assert.Equal(Path.Combine(UpdateEngine.CacheRoot, id), UpdateJob.Read(Job(id, target)).DirectoryPath);
            Assert.Equal("更新任务过大", Assert.Throws<InvalidDataException>(() => UpdateJob.Read(Job(id, target, null, 40000))).Message);
            Assert.Equal("更新任务无效", Assert.Throws<InvalidDataException>(() => UpdateJob.Read(Job("../" + id, target, Path.Combine(UpdateEngine.CacheRoot, id)))).Message);
            Assert.Equal("更新任务位置无效", Assert.Throws<InvalidDataException>(() => UpdateJob.Read(Job(id, target, other))).Message);
            Assert.Equal("更新目标无效", Assert.Throws<InvalidDataException>(() => UpdateJob.Read(Job(id, Path.Combine(UpdateEngine.CacheRoot, id, "update.exe")))).Message);
            Assert.Equal("更新目标无效", Assert.Throws<InvalidDataException>(() => UpdateJob.Read(Job(id, Path.Combine(Path.GetTempPath(), "x.txt")))).Message);
        }
        finally
        {
            Directory.Delete(Path.Combine(UpdateEngine.CacheRoot, id), true);
            Directory.Delete(other, true);
        }
    }

    [Fact]
    public void DownloadsGoFirstToTheExactAddressThenOnlyToKnownHosts()
    {
        Assert.True(UpdateEngine.AllowedDownload(new Uri(UpdateRelease.DownloadUrl), true));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("https://stickers-vendor.example/wxyy/download?x=1"), true));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("https://files.lanzoux.com/abc"), true));
        Assert.True(UpdateEngine.AllowedDownload(new Uri("https://files.lanzoux.com/abc"), false));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("https://lanzoux.com.evil.example/abc"), false));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("http://files.lanzoux.com/abc"), false));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("https://files.lanzoux.com:8443/abc"), false));
        Assert.False(UpdateEngine.AllowedDownload(new Uri("https://user@files.lanzoux.com/abc"), false));
    }

    [Fact]
    public void CheckPathRefusesALinkAndQuoteRefusesQuotesAndBreaks()
    {
        var top = Path.Combine(Path.GetTempPath(), "links_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(top, "real"));
        try
        {
            UpdateEngine.CheckPath(Path.Combine(top, "real", "a.exe"));
            Process.Start("ln", "-s real " + Path.Combine(top, "link")).WaitForExit();
            Assert.Throws<IOException>(() => UpdateEngine.CheckPath(Path.Combine(top, "link", "a.exe")));
        }
        finally { Directory.Delete(top, true); }
        Assert.Equal("\"/a b/c.exe\"", UpdateEngine.Quote("/a b/c.exe"));
        Assert.Throws<InvalidDataException>(() => UpdateEngine.Quote("/a\"b"));
        Assert.Throws<InvalidDataException>(() => UpdateEngine.Quote("/a\nb"));
    }

    [Fact]
    public void HistoryIsCleanedCappedAndKeepsTheFirstSpellingOfADuplicate()
    {
        Assert.Equal("a b c", HistoryStore.Clean("  a\r\n b\t\tc "));
        Assert.Equal(new string('x', 59), HistoryStore.Clean(new string('x', 59) + " " + new string('y', 10)));
        Keeping(new[] { Path.Combine(HistoryStore.DataDirectory, "history.txt") }, () =>
        {
            var terms = new List<string> { "Cat", "cat", " ", "CAT " };
            for (var i = 0; i < 15; i++) terms.Add("t" + i);
            HistoryStore.Save(terms);
            var loaded = HistoryStore.Load();
            Assert.Equal(12, loaded.Count);
            Assert.Equal("Cat", loaded[0]);
            Assert.Equal("t10", loaded[11]);
        });
    }

    [Fact]
    public void OldClipboardFilesGoAndStickerFilesAreNamedByAddressAndReused()
    {
        var hit = new StickerHit { ImageId = "h", ImageUrl = "https://stickers-vendor.example/i/" + Guid.NewGuid() + ".png", Extension = "PNG" };
        var path = StickerActions.EnsureClipboardFile(hit, new byte[] { 1, 2, 3 });
        var old = Path.Combine(HistoryStore.ClipboardDirectory, "wxemoji_old_" + Guid.NewGuid().ToString("N"));
        var other = Path.Combine(HistoryStore.ClipboardDirectory, "other_" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Matches("^wxemoji_[0-9a-f]{20}\\.png$", Path.GetFileName(path));
            // Same address and length: the file is kept as it is; another length rewrites it.
            Assert.Equal(path, StickerActions.EnsureClipboardFile(hit, new byte[] { 9, 9, 9 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            StickerActions.EnsureClipboardFile(hit, new byte[] { 9, 9 });
            Assert.Equal(new byte[] { 9, 9 }, File.ReadAllBytes(path));
            hit.Extension = "webp";
            Assert.EndsWith(".gif", StickerActions.EnsureClipboardFile(hit, new byte[] { 1 }));
            File.WriteAllText(old, "");
            File.WriteAllText(other, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8));
            File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-8));
            HistoryStore.CleanupClipboard();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(path));
            Assert.True(File.Exists(other));
        }
        finally
        {
            foreach (var file in new[] { path, Path.ChangeExtension(path, ".gif"), old, other }) if (File.Exists(file)) File.Delete(file);
        }
    }
}
