/*
 * Runs YyPortService end to end on sample stickers. Convert writes a resized file under an
 * ImportPolicy and returns its path, FindAccounts locates accounts from the config folder, and
 * Import copies a converted file into an account's CustomFace folder. A final test checks that
 * Wx.ScanNewFavorites reports only favorites saved after a baseline of sticker ids was captured.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using WxFav;
using Xunit;

public class YyTests
{
    /// <summary>
    /// Every image must fit within 100 pixels a side, every second GIF frame is kept, and output
    /// may reach 512 KiB; the assertions below depend on these values.
    /// </summary>
    static readonly ImportPolicy Policy = new ImportPolicy { MaxSide = 100, GifQuality = 80, FrameStep = 2, MaxBytes = 512 * 1024 };

    static byte[] Sample(string name) { return File.ReadAllBytes(Path.Combine(FavoritesTests.Samples, name)); }

    [Fact]
    public void AnimatedGifKeepsThePolicy()
    {
        using (var service = new YyPortService(null))
        {
            var gif = File.ReadAllBytes(service.Convert(Sample("anim.gif"), Policy, CancellationToken.None));
            // Four frames of 10, 20, 30 and 40 cs, every second one kept with its skipped frame's time.
            Assert.Equal(new[] { 30, 70 }, GifMetadata.FrameDelays(gif));
            Assert.Equal(0, GifMetadata.LoopCount(gif));
            using (var image = Image.FromStream(new MemoryStream(gif))) Assert.Equal(new Size(100, 100), image.Size);
            // This is the same policy but allows only 300 bytes, which the converted GIF cannot
            // meet, so Convert throws with a message containing the expected fragment.
            var tight = new ImportPolicy { MaxSide = 100, GifQuality = 80, FrameStep = 2, MaxBytes = 300 };
            Assert.Contains("仍超过", Assert.Throws<InvalidDataException>(() => service.Convert(Sample("anim.gif"), tight, CancellationToken.None)).Message);
        }
    }

    [Fact]
    public void StillBecomesAPngAndWxgfCannotBeConverted()
    {
        using (var service = new YyPortService(null))
        {
            var png = service.Convert(Sample("still.png"), Policy, CancellationToken.None);
            Assert.Equal(".png", Path.GetExtension(png));
            using (var image = Image.FromFile(png)) Assert.Equal(new Size(100, 100), image.Size);
            // A WXGF sample has no conversion and is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => service.Convert(Sample("sample.wxgf"), Policy, CancellationToken.None));
        }
    }

    [Fact]
    public void ImportAddsAStickerThenFindsItThereAndNoAccountIsUnavailable()
    {
        var home = Path.Combine(Path.GetTempPath(), "yy_" + Guid.NewGuid().ToString("N"));
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at an empty temp folder means account lookup sees only what the
        // test creates; the saved value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            using (var service = new YyPortService(null))
            {
                Assert.Throws<YyUnavailable>(() => service.FindAccounts());
                // A numbered folder holding a CustomFace subfolder under duowan/yy is what makes
                // FindAccounts report exactly one account.
                Directory.CreateDirectory(Path.Combine(home, "duowan", "yy", "1234", "CustomFace"));
                var account = Assert.Single(service.FindAccounts());
                var file = service.Convert(Sample("anim.gif"), Policy, CancellationToken.None);
                Assert.Equal("added", service.Import(file, account, "abc"));
                Assert.True(File.Exists(Path.Combine(account.CustomFace, "abc.gif")));
                // Importing under the same name a second time does not copy again but reports
                // exists.
                Assert.Equal("exists", service.Import(file, account, "abc"));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }

    [Fact]
    public void FavoritesSavedWhileWorkRunsAreFound()
    {
        var account = FavoritesTests.MakeAccount(Path.Combine(Path.GetTempPath(), "wxid_" + Guid.NewGuid().ToString("N")));
        try
        {
            FavoritesTests.Save(account, "still.png", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", DateTime.Now);
            // The baseline holds the ids present after the first save, so only the second favorite
            // counts as new.
            var baseline = Wx.CaptureStickerIds(account.Persist, CancellationToken.None);
            FavoritesTests.Save(account, "anim.gif", "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", DateTime.Now);
            var added = Wx.ScanNewFavorites(account, baseline, CancellationToken.None);
            Assert.Equal("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", Assert.Single(added.Items).Md5);
        }
        finally { Directory.Delete(account.Root, true); }
    }
}
