using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WxFav
{
    // 厂商服务拒绝了请求；Message 原样显示给用户
    internal sealed class ServiceException : Exception
    {
        public ServiceException(string message, Exception inner) : base(message, inner) { }
    }

    static class JsonFields
    {
        public static Dictionary<string, object> Parse(string json)
        {
            Dictionary<string, object> result = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (result == null) throw new InvalidDataException("JSON 不是对象");
            return result;
        }

        public static object Get(Dictionary<string, object> fields, string name)
        {
            object value;
            return fields.TryGetValue(name, out value) ? value : null;
        }

        public static string Text(Dictionary<string, object> fields, string name)
        {
            return Get(fields, name) as string;
        }

        public static string Encode(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }

    // 厂商服务当前允许的导入：开关和 YY 转换的限制
    internal sealed class ImportPolicy
    {
        public int MaxSide, GifQuality, FrameStep, MaxBytes;

        public static ImportPolicy Fetch()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://stickers-vendor.example/api/v1/wechat-stickers/policy");
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 10000;
            request.UserAgent = "SiWechatStickers/1";
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            request.Accept = "application/json";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK
                    || !response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("微信表情服务响应无效");
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false, true)))
                {
                    char[] buffer = new char[16385];
                    int n = reader.ReadBlock(buffer, 0, buffer.Length);
                    if (n > 16384) throw new InvalidDataException("微信表情服务响应过大");
                    return Read(new string(buffer, 0, n));
                }
            }
        }

        // 服务关闭时抛 ServiceException；缺字段或超出范围返回 null
        internal static ImportPolicy Read(string json)
        {
            Dictionary<string, object> fields = JsonFields.Parse(json);
            object enabled = JsonFields.Get(fields, "enabled");
            if (!(enabled is bool)) return null;
            if (!(bool)enabled) throw new ServiceException("服务已关闭", null);
            ImportPolicy policy = new ImportPolicy();
            if (!Field(fields, "max_side", 16, 4096, out policy.MaxSide)
                || !Field(fields, "gif_quality", 1, 100, out policy.GifQuality)
                || !Field(fields, "frame_step", 1, 10, out policy.FrameStep)
                || !Field(fields, "max_bytes", 1024, UpdateRelease.MaximumBytes, out policy.MaxBytes)) return null;
            return policy;
        }

        static bool Field(Dictionary<string, object> fields, string name, int min, int max, out int value)
        {
            object raw = JsonFields.Get(fields, name);
            value = raw is int ? (int)raw : 0;
            return raw is int && value >= min && value <= max;
        }
    }
}
