using System.IO;
using WxFav;
using Xunit;

public class JsonFieldsTests
{
    [Fact]
    public void ReadsNumbersBoolsAndTextAsTheirTypesAndRefusesNonObjects()
    {
        var fields = JsonFields.Parse("{\"schema\":1,\"server_time\":1781481600000,\"enabled\":true,\"product\":\"p\"}");
        Assert.IsType<int>(JsonFields.Get(fields, "schema"));
        Assert.IsType<long>(JsonFields.Get(fields, "server_time"));
        Assert.Equal(true, JsonFields.Get(fields, "enabled"));
        Assert.Equal("p", JsonFields.Text(fields, "product"));
        Assert.Null(JsonFields.Text(fields, "schema"));
        Assert.Null(JsonFields.Get(fields, "missing"));
        Assert.Throws<InvalidDataException>(() => JsonFields.Parse("[1,2]"));
        Assert.Throws<InvalidDataException>(() => JsonFields.Parse("\"text\""));
    }
}
