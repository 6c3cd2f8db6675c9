/*
 * Checks the Wx helpers against sample files and throwaway account folders from FavoritesTests. It
 * covers sticker decryption under Wx.EmojiKey, format sniffing and header parsing, finding the
 * Persist folder from any level of an account, and choosing accounts by the age of their session
 * database. Each folder test uses a uniquely named temp directory that is removed in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WxFav;
using Xunit;

public class WxTests
{
    [Fact]
    public void DecryptStripsOnlyWellFormedPadding()
    {
        var plain = File.ReadAllBytes(Path.Combine(FavoritesTests.Samples, "still.png"));
        Assert.Equal(plain, Wx.Decrypt(FavoritesTests.Encrypt(plain, Wx.EmojiKey)));
        // Sixteen bytes ending in 04 04 04 03 are no padding and stay whole.
        var block = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 4, 4, 4, 3 };
        // Only the first 16 bytes are kept, so Decrypt sees a single block whose plaintext ends in
        // that non-padding tail.
        var encrypted = FavoritesTests.Encrypt(block, Wx.EmojiKey).Take(16).ToArray();
        Assert.Equal(block, Wx.Decrypt(encrypted));
        // A 15-byte input, short of one block, yields null rather than throwing.
        Assert.Null(Wx.Decrypt(new byte[15]));
        // An 8-byte key passed as the second argument also yields null.
        Assert.Null(Wx.Decrypt(new byte[16], new byte[8]));
    }

    [Fact]
    public void HeadersAreSniffedAndCounted()
    {
        Func<string, byte[]> sample = name => File.ReadAllBytes(Path.Combine(FavoritesTests.Samples, name));
        // Expected extensions line up with the inputs in order, and sixteen zero bytes match no
        // signature and give null.
        Assert.Equal(new[] { "gif", "png", "jpg", "webp", "wxgf", null },
            new[] { sample("anim.gif"), sample("still.png"), sample("photo.jpg"), sample("pic.webp"), sample("sample.wxgf"), new byte[16] }.Select(Wx.SniffExt));
        int w, h, frames;
        Wx.ParseWxgfHeader(sample("sample.wxgf"), out w, out h, out frames);
        Assert.Equal(new[] { 160, 160, 3 }, new[] { w, h, frames });
        // A 15-byte buffer reports 0 frames; width and height are not checked here.
        Wx.ParseWxgfHeader(new byte[15], out w, out h, out frames);
        Assert.Equal(0, frames);
        var gif = sample("anim.gif");
        Assert.Equal(4, Wx.CountGifFrames(gif));
        Assert.Equal(0, Wx.CountGifFrames(sample("still.png")));
    }

    [Fact]
    public void ResolvePersistFindsItFromTheAccountItselfOrBelowIt()
    {
        var root = Path.Combine(Path.GetTempPath(), "wxid_" + Guid.NewGuid().ToString("N"));
        var persist = FavoritesTests.MakeAccount(root).Persist;
        var below = Path.Combine(persist, "Other");
        Directory.CreateDirectory(below);
        // The account root with a trailing slash, the Persist folder itself and a folder inside it
        // all resolve to the same Persist path, while the bare temp directory gives null.
        try
        {
            // Wx joins with backslashes, which MONO_IOMAP lets stand here.
            Assert.Equal(persist, Wx.ResolvePersist(root + "/").Replace('\\', '/'));
            Assert.Equal(persist, Wx.ResolvePersist(persist));
            Assert.Equal(persist, Wx.ResolvePersist(below));
            Assert.Null(Wx.ResolvePersist(Path.GetTempPath()));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ActiveAndLiveAccountsFollowTheSessionStamps()
    {
        var top = Path.Combine(Path.GetTempPath(), "accounts_" + Guid.NewGuid().ToString("N"));
        // Builds an account whose session.db was last written the given number of minutes ago,
        // which is the stamp the account selection compares.
        Func<string, int, Account> make = (name, minutes) =>
        {
            var account = FavoritesTests.MakeAccount(Path.Combine(top, name));
            var session = Path.Combine(account.Root, "db_storage", "session");
            Directory.CreateDirectory(session);
            File.WriteAllText(Path.Combine(session, "session.db"), "");
            File.SetLastWriteTime(Path.Combine(session, "session.db"), DateTime.Now.AddMinutes(-minutes));
            return account;
        };
        try
        {
            var a = make("a", 2);
            var b = make("b", 1);
            var old = make("old", 60);
            var accounts = new List<Account> { old, a, b };
            // b has the newest stamp (1 minute ago), so it is active; LiveAccounts lists b then a,
            // newest first, and leaves out old, whose stamp is 60 minutes back.
            Assert.Equal(b.Root, Wx.FindActiveRoot(accounts));
            Assert.Equal(new[] { b, a }, Wx.LiveAccounts(accounts));
            // A newer write-ahead log counts for its account.
            File.WriteAllText(Path.Combine(a.Root, "db_storage", "session", "session.db-wal"), "");
            Assert.Equal(a.Root, Wx.FindActiveRoot(accounts));
            // An account with no session folder at all gives no active root.
            Assert.Null(Wx.FindActiveRoot(new List<Account> { FavoritesTests.MakeAccount(Path.Combine(top, "none")) }));
        }
        finally { Directory.Delete(top, true); }
    }
}
