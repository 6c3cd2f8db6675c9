using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WxFav;

namespace WxEmojiSearch
{
    /// <summary>One search result.</summary>
    internal sealed class StickerHit
    {
        internal string ImageId;
        internal string ImageUrl;
        internal string Extension;
    }

    /// <summary>An answer the client could not use; its Message is shown as it is.</summary>
    internal sealed class StickerSearchException : Exception
    {
        internal StickerSearchException(string message) : base(message) { }
    }

    internal sealed class StickerPage
    {
        internal List<StickerHit> Items = new List<StickerHit>();
        internal bool HasMore;
    }

    /// <summary>The vendor's online sticker library.</summary>
    internal static class StickerSearchClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        internal static async Task<StickerPage> SearchAsync(string keyword, int page, CancellationToken token)
        {
            var url = "https://stickers-vendor.example/api/v1/wechat-stickers/search?q=" + Uri.EscapeDataString(keyword) + "&page=" + page;
            using (var response = await SendAsync(url, token).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new StickerSearchException("搜索服务暂时不可用（" + (int)response.StatusCode + "），请稍后重试。");
                return ReadPage(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        internal static async Task<byte[]> DownloadAsync(string url, CancellationToken token)
        {
            using (var response = await SendAsync(url, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        private static async Task<HttpResponseMessage> SendAsync(string url, CancellationToken token)
        {
            try { return await Http.GetAsync(url, token).ConfigureAwait(false); }
            // HttpClient reports its own timeout as a cancellation the caller never asked for.
            catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException(); }
        }

        internal static StickerPage ReadPage(string json)
        {
            var page = new StickerPage();
            Dictionary<string, object> fields;
            try { fields = JsonFields.Parse(json); }
            catch (Exception) { throw new StickerSearchException("搜索结果无法识别，请稍后重试。"); }
            var items = JsonFields.Get(fields, "items") as object[];
            var more = JsonFields.Get(fields, "has_more");
            if (items == null || !(more is bool)) throw new StickerSearchException("搜索结果无法识别，请稍后重试。");
            foreach (var raw in items)
            {
                var item = raw as Dictionary<string, object>;
                var hit = item == null ? null : new StickerHit
                {
                    ImageId = JsonFields.Text(item, "image_id"),
                    ImageUrl = JsonFields.Text(item, "image_url"),
                    Extension = JsonFields.Text(item, "extension")
                };
                if (hit == null || string.IsNullOrEmpty(hit.ImageId) || !Uri.IsWellFormedUriString(hit.ImageUrl, UriKind.Absolute))
                    throw new StickerSearchException("搜索结果无法识别，请稍后重试。");
                page.Items.Add(hit);
            }
            page.HasMore = (bool)more;
            return page;
        }
    }
}
