using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StoreHelper.Core.Kernel;
using Xunit;

namespace StoreHelper.Tests;

public class KernelClientTests
{
    /// <summary>
    /// Records every progress report in arrival order, so a test can compare the exact sequence of
    /// (fetched, total) pairs.
    /// </summary>
    sealed class Collect : IProgress<(int fetched, int total)>
    {
        public readonly List<(int, int)> Seen = new();
        public void Report((int fetched, int total) value) => Seen.Add(value);
    }

    [Fact]
    public async Task LoginAsync_fills_the_session_and_sets_the_token()
    {
        using var kernel = new KernelFixture();
        using var client = new KernelClient(kernel.Url);
        var session = await client.LoginAsync("kasiyer", "1234");
        Assert.Equal(("kasiyer", "Ayşe Yılmaz", "cashier", "Örnek Market Ltd. Şti."), (session.Username, session.FullName, session.Role, session.Company));
        Assert.False(string.IsNullOrEmpty(client.Token));
        Assert.Equal("Ayşe Yılmaz", (await client.MeAsync()).FullName);
    }

    [Fact]
    public async Task GetAllProductsAsync_joins_every_page_and_reports_progress()
    {
        // Only the items are replaced, with 1500 products U0001 to U1500; the shipped users and
        // company stay, so the login below still works.
        var file = Path.GetTempFileName();
        var data = JObject.Parse(File.ReadAllText(KernelFixture.ShippedData));
        data["items"] = new JArray(Enumerable.Range(1, 1500).Select(i => new JObject { ["code"] = $"U{i:0000}", ["grossPrice"] = i }));
        File.WriteAllText(file, data.ToString());
        using var kernel = new KernelFixture(file);
        using var client = new KernelClient(kernel.Url);
        await client.LoginAsync("kasiyer", "1234");
        var progress = new Collect();
        // The distinct-code check catches pages that overlap or repeat, which a wrong page index
        // or page size would cause.
        var products = await client.GetAllProductsAsync(progress);
        Assert.Equal(1500, products.Select(p => p.Code).Distinct().Count());
        Assert.Equal(new[] { (1000, 1500), (1500, 1500) }, progress.Seen);
        File.Delete(file);
    }

    [Fact]
    public async Task Wrong_password_raises_auth_error_with_the_servers_message()
    {
        using var kernel = new KernelFixture();
        using var client = new KernelClient(kernel.Url);
        var ex = await Assert.ThrowsAsync<KernelAuthException>(() => client.LoginAsync("kasiyer", "yanlış"));
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", ex.Message);
    }

    [Fact]
    public async Task Closed_port_raises_kernel_error()
    {
        // FreePort released the port again, so nothing listens there and the connection is
        // refused; the address is given without a scheme.
        using var client = new KernelClient($"127.0.0.1:{KernelFixture.FreePort()}");
        // xUnit's ThrowsAsync needs exactly KernelException, not a derived type, whose message
        // starts with the connection-failure text.
        var ex = await Assert.ThrowsAsync<KernelException>(() => client.MeAsync());
        Assert.StartsWith("Kernel'e bağlanılamadı", ex.Message);
    }
}
