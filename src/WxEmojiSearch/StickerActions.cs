/*
 * Puts sticker images on the Windows clipboard and can show their files in Explorer. Animated
 * stickers are saved to a cache file named from a hash of their image URL, and that path goes on
 * the clipboard as a file drop. Static copies flatten the first frame onto white and put the
 * bitmap on the clipboard. Both paths use SetClipboard, which retries while the clipboard is busy.
 * StickerSelection holds one chosen sticker's hit, bytes, loading flag and error text.
 */
namespace WxEmojiSearch
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    internal static class StickerActions
    {
        /// <summary>
        /// Returns a stable path under HistoryStore.ClipboardDirectory for the sticker's bytes. The
        /// same URL always maps to the same file name, so a file already there is reused when its
        /// length equals data.Length.
        /// </summary>
        internal static string EnsureClipboardFile(StickerHit hit, byte[] data)
        {
            if (hit == null || data == null || data.Length == 0)
            {
                throw new ArgumentException("表情数据为空。");
            }
            Directory.CreateDirectory(HistoryStore.ClipboardDirectory);
            string ext = SafeExtension(hit.Extension);
            // SHA-1 of the URL, cut to 20 hex characters, gives a name like "wxemoji_" plus 20 hex
            // digits plus ".gif".
            string name = "wxemoji_" + ShortHash(hit.ImageUrl) + "." + ext;
            string path = Path.Combine(HistoryStore.ClipboardDirectory, name);
            bool write = true;
            try
            {
                FileInfo fi = new FileInfo(path);
                // Only the size is compared. A file of the same size is kept as it is.
                if (fi.Exists && fi.Length == data.Length)
                {
                    write = false;
                }
            }
            catch
            {
            }
            // Any failure while inspecting the existing file leaves write true, so the file is
            // rewritten.
            if (write)
            {
                // The bytes are written in full to a uniquely named temp file first, so the final
                // path only changes once a complete copy exists.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, data);
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(temp, path);
                }
                finally
                {
                    // If the delete or move throws, the leftover temp file is removed. After a
                    // successful move the temp file no longer exists.
                    try
                    {
                        if (File.Exists(temp))
                        {
                            File.Delete(temp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return path;
        }

        internal static void CopyAnimatedFile(StickerHit hit, byte[] data)
        {
            string path = EnsureClipboardFile(hit, data);
            DataObject obj = new DataObject();
            // A single-path FileDrop lets the paste target receive the file itself, which keeps
            // the animation.
            obj.SetData(DataFormats.FileDrop, new string[] { path });
            SetClipboard(obj);
        }

        internal static void CopyStaticImage(StickerImage image)
        {
            if (image == null)
            {
                throw new ArgumentException("表情还在加载。");
            }
            using (Bitmap first = image.CreateFirstFrameBitmap())
            {
                if (first == null)
                {
                    throw new InvalidOperationException("无法读取表情画面。");
                }
                // Drawing onto a 32bpp ARGB bitmap that is cleared to white fills transparent
                // pixels with white.
                using (Bitmap flat = new Bitmap(first.Width, first.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(flat))
                    {
                        g.Clear(Color.White);
                        g.DrawImageUnscaled(first, 0, 0);
                    }
                    SetClipboard(flat);
                }
            }
        }

        internal static void SetClipboard(object data)
        {
            ExternalException last = null;
            // Makes up to four attempts, each with its own 10 internal retries at 100 ms, and
            // sleeps 80 ms between attempts. Only ExternalException is retried, and the last one
            // caught is rethrown.
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true, 10, 100);
                    return;
                }
                catch (ExternalException ex)
                {
                    last = ex;
                    Thread.Sleep(80);
                }
            }
            if (last != null)
            {
                throw last;
            }
            throw new ExternalException("剪贴板不可用。");
        }

        internal static void ShowInExplorer(StickerHit hit, byte[] data)
        {
            string path = EnsureClipboardFile(hit, data);
            // /select opens the folder with the file highlighted. The quotes keep paths that
            // contain spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }

        private static string SafeExtension(string extension)
        {
            // For example, " GIF " becomes "gif", while "webp" or null becomes "gif".
            extension = (extension ?? "").Trim().ToLowerInvariant();
            if (extension == "gif" || extension == "png" || extension == "jpg")
            {
                return extension;
            }
            return "gif";
        }

        private static string ShortHash(string value)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                StringBuilder sb = new StringBuilder(20);
                // Uses 10 of SHA-1's 20 bytes, giving 20 lowercase hex characters.
                for (int i = 0; i < 10; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// A holder of mutable fields with no logic. Callers read and set them directly.
    /// </summary>
    internal sealed class StickerSelection
    {
        internal StickerHit Hit;
        internal byte[] Data;
        internal bool Loading;
        internal string Error;
    }
}
