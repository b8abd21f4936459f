/*
 * Checks two static KernelClient helpers that need no server: normalizing a server address and
 * turning a product JSON object into a Product.
 */
using System;
using Newtonsoft.Json.Linq;
using StoreHelper.Core.Kernel;
using Xunit;

namespace StoreHelper.Tests;

public class KernelRulesTests
{
    [Theory]
    [InlineData("192.168.1.10", "http://192.168.1.10:4750")]
    [InlineData("http://kernel.local:8080/api", "http://kernel.local:8080")]
    [InlineData("https://kernel.example.com/x", "https://kernel.example.com")]
    public void NormalizeUrl_adds_http_and_the_default_port_only_where_missing(string url, string expected) =>
        Assert.Equal(expected, KernelClient.NormalizeUrl(url));

    [Fact]
    public void NormalizeUrl_refuses_empty() =>
        Assert.Throws<ArgumentException>(() => KernelClient.NormalizeUrl("  "));

    [Fact]
    public void ParseProduct_gives_defaults_for_missing_and_null_fields()
    {
        // Name, unit, weighed and active flags are missing and barcodes is null. The expected
        // defaults are an empty name, unit code NIU, not weighed, active, no barcodes, and PLU 42
        // read from the weight code 00042.
        var p = KernelClient.ParseProduct(JObject.Parse("{\"code\":\"X1\",\"grossPrice\":12.5,\"barcodes\":null,\"weightCodes\":[\"00042\"]}"));
        Assert.Equal(("X1", "", "NIU", false, 12.5m, true, 0, 42), (p.Code, p.Name, p.UnitCode, p.Weighed, p.GrossPrice, p.Active, p.Barcodes.Count, p.Plu));
    }
}
