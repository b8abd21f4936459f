/*
 * Tests Store, a file-backed store of templates, scales, products, print log and settings. The
 * tests cover saves that update in place, lookup by code or barcode, replacing the product set,
 * the latest printed price per code, and data kept after the file is reopened.
 */
using System;
using System.IO;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using Xunit;

namespace StoreHelper.Tests;

public class StoreTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The sub folder is never created here, so the tests expect Store to create missing parent
    /// folders.
    /// </summary>
    string DbPath => Path.Combine(_dir, "sub", "store.db");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Saving_inserts_then_updates_under_the_same_id()
    {
        using var store = new Store(DbPath);
        var t = new LabelTemplate { Name = "B" };
        // The first save assigns t.Id, and saving again updates that row, so the rename leaves two
        // templates, not three.
        store.SaveTemplate(t);
        var id = t.Id;
        t.Name = "A";
        store.SaveTemplate(t);
        store.SaveTemplate(new LabelTemplate { Name = "C" });
        Assert.Equal(new[] { "A", "C" }, store.GetTemplates().ConvertAll(x => x.Name));
        Assert.Equal(id, store.GetTemplates()[0].Id);

        var s = new ScaleDevice { Name = "Manav" };
        var sid = store.SaveScale(s);
        s.Name = "Kasap";
        // SaveScale returns the row id, which stays the same when the same object is saved again.
        Assert.Equal(sid, store.SaveScale(s));
        store.RecordScaleExport(sid, "3 ürün gönderildi");
        var saved = Assert.Single(store.GetScales());
        // RecordScaleExport is expected to store the text and set the export time.
        Assert.Equal(("Kasap", "3 ürün gönderildi", true), (saved.Name, saved.LastExportResult, saved.LastExportAt.HasValue));
    }

    [Fact]
    public void FindByCode_finds_by_code_or_barcode_else_null()
    {
        using var store = new Store(DbPath);
        // There is no sync time before the first ReplaceProducts.
        Assert.Null(store.ProductsSyncedAt());
        store.ReplaceProducts(new[] { new Product { Code = "P1", Barcodes = { "8690000000011", "8690000000028" } }, new Product { Code = "P2" } });
        Assert.Equal("P1", store.FindByCode("8690000000028")?.Code);
        Assert.Equal("P2", store.FindByCode("P2")?.Code);
        Assert.Null(store.FindByCode("P3"));
        // ReplaceProducts swaps out the whole set, so only P3 is left.
        store.ReplaceProducts(new[] { new Product { Code = "P3" } });
        Assert.Equal(1, store.CountProducts());
    }

    [Fact]
    public void LastPrintedPrices_keeps_the_newest_price_of_each_code()
    {
        using var store = new Store(DbPath);
        store.LogPrint("A", 10.5m, 2);
        store.LogPrint("B", 3m, 1);
        store.LogPrint("A", 12.25m, 1);
        var last = store.LastPrintedPrices();
        // A was logged twice, so the later 12.25 wins, and the map holds one entry per code.
        Assert.Equal((12.25m, 3m, 2), (last["A"], last["B"], last.Count));
    }

    [Fact]
    public void Everything_survives_reopening_the_file()
    {
        // Disposing the first Store before opening a second one on the same path means these reads
        // come from the file.
        using (var store = new Store(DbPath))
        {
            store.ReplaceProducts(new[] { new Product { Code = "P1", GrossPrice = 49.9m, WeightCodes = { "12" } } });
            store.SaveTemplate(new LabelTemplate { Name = "Rulo", Repx = "<x/>", LabelWidthMm = 50.5m });
            store.SaveScale(new ScaleDevice { Name = "Manav" });
            store.SetSetting("labels.mode", "1");
            store.LogPrint("P1", 40m, 1);
        }
        using var again = new Store(DbPath);
        var p = Assert.Single(again.GetProducts());
        // Plu reads the weight code "12" as the number 12.
        Assert.Equal((49.9m, 12), (p.GrossPrice, p.Plu));
        Assert.NotNull(again.ProductsSyncedAt());
        var t = Assert.Single(again.GetTemplates());
        Assert.Equal(("<x/>", 50.5m), (t.Repx, t.LabelWidthMm));
        Assert.Equal("Manav", Assert.Single(again.GetScales()).Name);
        Assert.Equal("1", again.GetSetting("labels.mode", "0"));
        // A key that was never set returns the given default.
        Assert.Equal("x", again.GetSetting("labels.printer", "x"));
        Assert.Equal(40m, again.LastPrintedPrices()["P1"]);
    }
}
