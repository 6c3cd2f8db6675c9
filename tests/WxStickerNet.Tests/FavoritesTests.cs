using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using WxFav;
using Xunit;

public class FavoritesTests
{
    internal static readonly string Samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");

    internal static byte[] Encrypt(byte[] plain, byte[] key)
    {
        using (var aes = new AesManaged { Key = key, IV = key, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
        using (var encryptor = aes.CreateEncryptor())
            return encryptor.TransformFinalBlock(plain, 0, plain.Length);
    }

    internal static Account MakeAccount(string root)
    {
        var persist = Path.Combine(root, "business", "emoticon", "Persist");
        Directory.CreateDirectory(persist);
        return new Account { Root = root, Persist = persist, Name = Path.GetFileName(root) };
    }

    internal static string Save(Account account, string sample, string id, DateTime time, byte[] key = null, string folder = "")
    {
        var path = Path.Combine(account.Persist, folder, id);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Encrypt(File.ReadAllBytes(Path.Combine(Samples, sample)), key ?? Wx.EmojiKey));
        File.SetLastWriteTime(path, time);
        return path;
    }

    [Fact]
    public void ScanReadsNewestFirstKeepsADuplicateOnceAndRecoversTheOtherKeyFromTheCache()
    {
        var account = MakeAccount(Path.Combine(Path.GetTempPath(), "wxid_" + Guid.NewGuid().ToString("N")));
        try
        {
            var now = DateTime.Now;
            Save(account, "still.png", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", now.AddMinutes(-30));
            Save(account, "anim.gif", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", now.AddMinutes(-10));
            var newer = Save(account, "anim.gif", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", now.AddMinutes(-5), null, "mirror");
            var other = Save(account, "other.png", "cccccccccccccccccccccccccccccccc", now.AddMinutes(-20), new byte[16] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
            var cache = Path.Combine(account.Root, "cache", "2026-12", "emoticon");
            Directory.CreateDirectory(cache);
            File.Copy(Path.Combine(Samples, "other.png"), Path.Combine(cache, "cccccccccccccccccccccccccccccccc.png"));

            var result = Wx.ScanAccount(account, message => { });

            Assert.Equal(new[] { "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "cccccccccccccccccccccccccccccccc", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" }, result.Items.ConvertAll(f => f.Md5));
            Assert.Equal(new[] { 0, 1, 2 }, result.Items.ConvertAll(f => f.Index));
            Assert.Equal(newer, result.Items[0].Path);
            Assert.True(result.Items[0].Animated);
            Assert.Equal(other, result.Items[1].Path);
            Assert.Equal("png", result.Items[1].Ext);
            // No WeChat runs here, so the key search says so instead of throwing.
            Assert.Equal(EmoticonKey.NotRunning, result.KeyIssue);
            Assert.False(result.KeyDerived);
        }
        finally { Directory.Delete(account.Root, true); }
    }

    [Fact]
    public void KeySearchForAnotherSignedInAccountSaysSo()
    {
        int issue;
        Assert.Null(EmoticonKey.Find(new Account { Root = "/nowhere" }, false, message => { }, out issue, new List<string>(), () => false));
        Assert.Equal(EmoticonKey.OtherAccount, issue);
    }

    [Fact]
    public void StickerMediaKnowsEachFormat()
    {
        var time = new DateTime(2026, 3, 5, 14, 5, 0);
        Func<string, Favorite> create = name => StickerMedia.Create(File.ReadAllBytes(Path.Combine(Samples, name)), "p", "m", time);
        var gif = create("anim.gif");
        Assert.Equal("gif", gif.Ext);
        Assert.Equal(4, gif.Frames);
        Assert.True(gif.Animated);
        Assert.Equal(time, gif.Time);
        Assert.False(create("still.png").Animated);
        Assert.Equal("jpg", create("photo.jpg").Ext);
        Assert.Equal("webp", create("pic.webp").Ext);
        var wxgf = create("sample.wxgf");
        Assert.Equal(3, wxgf.Frames);
        Assert.True(wxgf.Animated);
        Assert.Null(StickerMedia.Create(new byte[64], "p", "m", time));
    }
}
