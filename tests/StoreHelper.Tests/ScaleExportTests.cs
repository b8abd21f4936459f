/*
 * Tests ScaleExport: Select picks which products go to a scale, BuildCsv and FormatPrice shape the
 * text from a ScaleDevice's settings, and ExportAsync writes that text as a file in a folder or
 * sends it over TCP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using StoreHelper.Core;
using StoreHelper.Core.Scales;
using Xunit;

namespace StoreHelper.Tests;

public class ScaleExportTests
{
    /// <summary>
    /// Builds an active weighed product priced 49.9 whose single weight code serves as its PLU.
    /// </summary>
    static Product Weighed(string code, string plu, string name = "Domates", bool active = true) =>
        new() { Code = code, Name = name, Weighed = true, GrossPrice = 49.9m, Active = active, WeightCodes = { plu } };

    [Fact]
    public void Select_keeps_active_weighed_products_once_per_plu_and_counts_the_plu_less()
    {
        // A and B match once the leading zeros of 00012 are dropped, so B is left out. D has no
        // PLU and is the one skipped product counted. E is neither weighed nor given a weight
        // code, so it drops out uncounted.
        var (list, skipped) = ScaleExport.Select(new List<Product>
        {
            Weighed("A", "00012"),
            Weighed("B", "12"),                // aynı PLU: gitmez
            Weighed("C", "7", active: false),   // pasif
            Weighed("D", ""),                  // PLU yok
            new() { Code = "E", Barcodes = { "8690000000011" } },  // tartılı değil
            new() { Code = "F", WeightCodes = { "5" } },           // tartı kodu var
        });
        // F (PLU 5) is expected before A (PLU 12), although A was listed first.
        Assert.Equal(new[] { "F", "A" }, list.ConvertAll(p => p.Code));
        Assert.Equal(1, skipped);
    }

    [Theory]
    [InlineData(true, "windows-1254")]
    [InlineData(false, "ascii")]
    public void BuildCsv_folds_header_and_cleans_and_cuts_names(bool fold, string encoding)
    {
        var scale = new ScaleDevice { FoldTurkish = fold, Encoding = encoding, Columns = "plu,name", NameMaxLength = 12 };
        var csv = ScaleExport.BuildCsv(scale, new[] { Weighed("A", "12", "Şeker;\r\nPancarı Kesme") });
        // Both cases expect the same text. The semicolon, CR and LF each become a space and Ş
        // becomes S, so Seker plus three spaces is 8 characters, and Panc fills the 12-character
        // limit.
        Assert.Equal("PLU;Urun adi\r\n12;Seker   Panc\r\n", csv);
    }

    [Fact]
    public void BuildCsv_writes_tab_separator_and_refuses_no_columns()
    {
        var csv = ScaleExport.BuildCsv(new ScaleDevice { Separator = "\\t", IncludeHeader = false, Columns = "plu,price" },
            new[] { Weighed("A", "12") });
        // The two-character backslash-t setting comes out as a real tab, and 49.9 prints as 49,90
        // with two decimals.
        Assert.Equal("12\t49,90\r\n", csv);
        // A device with no columns is refused even when there are no products to write.
        Assert.Throws<InvalidOperationException>(() => ScaleExport.BuildCsv(new ScaleDevice { Columns = "" }, new Product[0]));
    }

    [Theory]
    [InlineData("decimal-comma", "12,50")]
    [InlineData("decimal-dot", "12.50")]
    [InlineData("kurus", "1250")]
    public void FormatPrice_writes_each_format(string format, string expected) =>
        Assert.Equal(expected, ScaleExport.FormatPrice(12.5m, format));

    [Fact]
    public async Task ExportAsync_writes_named_file_in_a_folder_as_windows_1254()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // OutputPath names a folder, so the file takes the scale's name plus .csv. The folder is
        // not created beforehand.
        var scale = new ScaleDevice { Name = "Manav", OutputPath = dir, IncludeHeader = false, Columns = "name" };
        var result = await ScaleExport.ExportAsync(scale, new[] { Weighed("A", "1", "Şiş"), Weighed("B", "") });
        var file = Path.Combine(dir, "Manav.csv");
        Assert.Equal(file, result.Destination);
        // Comparing raw bytes checks the encoding as well as the text. The file holds one record
        // with no header, ending in 13, 10.
        Assert.Equal(new byte[] { 0xDE, 0x69, 0xFE, 13, 10 }, File.ReadAllBytes(file));
        Assert.Equal((1, 1), (result.Count, result.SkippedNoPlu));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ExportAsync_sends_csv_over_tcp()
    {
        // Port 0 lets the OS pick a free port, which is read back on the next lines.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            using var reader = new StreamReader(client.GetStream());
            // ReadToEnd returns only once the sender closes the connection.
            return reader.ReadToEnd();
        });
        var scale = new ScaleDevice { Output = "tcp-text", Ip = "127.0.0.1", Port = port, Encoding = "utf-8", Columns = "plu,price" };
        var result = await ScaleExport.ExportAsync(scale, new[] { Weighed("A", "7") });
        Assert.Equal("PLU;Fiyat\r\n7;49,90\r\n", await received);
        Assert.Equal($"127.0.0.1:{port}", result.Destination);
        listener.Stop();
    }

    [Fact]
    public async Task ExportAsync_refuses_missing_path_and_missing_tcp_address()
    {
        // A default ScaleDevice has no output path. The second device has an IP but no port.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ScaleExport.ExportAsync(new ScaleDevice(), new Product[0]));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ScaleExport.ExportAsync(new ScaleDevice { Output = "tcp-text", Ip = "127.0.0.1" }, new Product[0]));
    }
}
