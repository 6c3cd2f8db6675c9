using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WxFav;
using Xunit;

public class StartupTests
{
    const string Nonce = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void GateRefusesANullPolicyAndOpensTheSiteOnceOnlyAfterAGoodCheck()
    {
        int opened = 0;
        ImportPolicy answer = null;
        var gate = new StartupGate(() => answer, () => opened++);
        Assert.Throws<InvalidOperationException>(() => gate.OpenWebsite());
        Assert.Throws<ServiceException>(() => gate.Check());
        Assert.Throws<InvalidOperationException>(() => gate.OpenWebsite());
        answer = new ImportPolicy();
        Assert.Same(answer, gate.Check());
        gate.OpenWebsite();
        gate.OpenWebsite();
        Assert.Equal(1, opened);
    }

    [Fact]
    public void ImportPolicyReadsOnOffAndMissingFields()
    {
        var on = ImportPolicy.Read("{\"enabled\":true,\"max_side\":120,\"gif_quality\":80,\"frame_step\":2,\"max_bytes\":524288}");
        Assert.Equal(120, on.MaxSide);
        Assert.Equal(2, on.FrameStep);
        Assert.Equal(524288, on.MaxBytes);
        Assert.Equal("服务已关闭", Assert.Throws<ServiceException>(() => ImportPolicy.Read("{\"enabled\":false}")).Message);
        Assert.Null(ImportPolicy.Read("{\"enabled\":true,\"max_side\":120,\"gif_quality\":80,\"max_bytes\":524288}"));
        Assert.Null(ImportPolicy.Read("{\"enabled\":true,\"max_side\":0,\"gif_quality\":80,\"frame_step\":2,\"max_bytes\":524288}"));
    }

    static Dictionary<string, object> Manifest()
    {
        return new Dictionary<string, object> {
            { "request_nonce", Nonce }, { "product", UpdateRelease.Product }, { "schema", 1 },
            { "download_url", UpdateRelease.DownloadUrl }, { "server_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
            { "enabled", true }, { "version", 2 }, { "size", 4096 }, { "sha256", new string('a', 64) } };
    }

    static UpdateRelease Parse(RSACryptoServiceProvider key, Dictionary<string, object> manifest, Action<byte[]> tamper = null)
    {
        byte[] payload = Encoding.UTF8.GetBytes(JsonFields.Encode(manifest));
        byte[] signature = key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        if (tamper != null) tamper(signature);
        string envelope = JsonFields.Encode(new Dictionary<string, object> {
            { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } });
        return UpdateRelease.Parse(envelope, Nonce, key.ToXmlString(false));
    }

    static string Refusal(RSACryptoServiceProvider key, string field, object value)
    {
        var manifest = Manifest();
        manifest[field] = value;
        return Assert.Throws<InvalidDataException>(() => Parse(key, manifest)).Message;
    }

    [Fact]
    public void UpdateReleaseChecksSignatureIdentityTimeAndVersion()
    {
        using (var key = new RSACryptoServiceProvider(2048))
        {
            var release = Parse(key, Manifest());
            Assert.Equal(2, release.Version);
            Assert.Equal(4096, release.Size);
            Assert.Equal("更新签名校验失败", Assert.Throws<InvalidDataException>(() => Parse(key, Manifest(), s => s[10] ^= 1)).Message);
            Assert.Equal("更新签名校验失败", Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(
                "{\"payload\":\"e30=\",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}", Nonce)).Message);
            Assert.Equal("更新响应身份无效", Refusal(key, "request_nonce", "ffffffffffffffffffffffffffffffff"));
            Assert.Equal("更新响应身份无效", Refusal(key, "product", "Other"));
            Assert.Equal("更新响应身份无效", Refusal(key, "download_url", "https://stickers-vendor.example/other"));
            Assert.Equal("更新响应身份无效", Refusal(key, "schema", 2));
            Assert.Equal("更新时间无效", Refusal(key, "server_time", "now"));
            Assert.Equal("更新信息已过期，请校准系统时间后重试", Refusal(key, "server_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 601));
            Assert.Equal("更新版本无效", Refusal(key, "version", 0));
            Assert.Equal("更新文件校验信息不完整", Refusal(key, "size", 1000));
            Assert.Equal("更新文件校验信息不完整", Refusal(key, "sha256", "ABC"));
            var closed = Manifest();
            closed["enabled"] = false;
            Assert.Equal("服务已关闭", Assert.Throws<ServiceException>(() => Parse(key, closed)).Message);
            // A release that is not newer is returned without its size and hash checked.
            var same = Manifest();
            same["version"] = 1;
            same["size"] = 1;
            Assert.Equal(1, Parse(key, same).Version);
        }
    }
}
