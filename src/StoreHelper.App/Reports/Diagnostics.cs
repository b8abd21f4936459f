/*
 * Builds eight sample products and a print plan from them. It renders the same expanded label
 * cells twice: once as single labels from the first preset and once as a sheet from the fifth
 * preset. Page one of each is exported to PNG, and the page counts go into result.txt in the given
 * directory, which is also the returned text.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using DevExpress.XtraReports.UI;
using StoreHelper.Core;
using StoreHelper.Core.Labels;

namespace StoreHelper.App.Reports;

/// <summary>Renders sample roll and sheet labels to PNG and records the page counts, without
/// printing anything.</summary>
public static class Diagnostics
{
    public static string RenderSamples(string directory)
    {
        Directory.CreateDirectory(directory);

        var products = new List<Product>();
        // The products vary on purpose. Codes run from URUN001 to URUN008, every third product
        // gets a long name (i = 3 and 6), and even ones are sold by Kg. Price is 9.5 × i + 0.9,
        // for example 10.4 for i = 1 and 76.9 for i = 8.
        for (var i = 1; i <= 8; i++)
        {
            products.Add(new Product
            {
                Code = $"URUN{i:000}",
                Name = i % 3 == 0 ? "Çok uzun bir ürün adı örneği şeker pancarı 1 kg" : $"Örnek ürün {i}",
                GrossPrice = 9.5m * i + 0.9m,
                UnitName = i % 2 == 0 ? "Kg" : "Adet",
                Barcodes = { $"86900000000{i:00}" },
            });
        }

        // Only URUN003 ends in 3, so it gets 4 copies and the other seven get 2 each, 18 copies in
        // all before LabelPlan.Expand.
        var lines = products.Select(p => new PrintLine { Product = p, Copies = p.Code.EndsWith("3") ? 4 : 2 }).ToList();
        var cells = LabelPlan.Expand(lines, 2, DateTime.Now);

        var roll = new LabelTemplate { Name = "Rulo" };
        LabelPreset.All[0].ApplyTo(roll);
        // GetRange(2, 3) takes the cells at indexes 2, 3 and 4, which is why the summary expects 3
        // pages in single-label mode.
        var rollReport = LabelReportFactory.Build(roll, PrintMode.SingleLabel, cells.GetRange(2, 3));
        rollReport.CreateDocument();
        var rollPages = rollReport.Pages.Count;
        var rollFile = Path.Combine(directory, "single.png");
        rollReport.ExportToImage(rollFile, new ImageExportOptions
        {
            Format = DevExpress.Drawing.DXImageFormat.Png,
            ExportMode = DevExpress.XtraPrinting.ImageExportMode.DifferentFiles,
            PageRange = "1",
            Resolution = 150,
        });

        var sheet = new LabelTemplate { Name = "A4" };
        LabelPreset.All[4].ApplyTo(sheet);
        var sheetReport = LabelReportFactory.Build(sheet, PrintMode.Sheet, cells);
        sheetReport.CreateDocument();
        var sheetPages = sheetReport.Pages.Count;
        var sheetFile = Path.Combine(directory, "sheet.png");
        sheetReport.ExportToImage(sheetFile, new ImageExportOptions
        {
            Format = DevExpress.Drawing.DXImageFormat.Png,
            ExportMode = DevExpress.XtraPrinting.ImageExportMode.DifferentFiles,
            PageRange = "1",
            Resolution = 100,
        });

        var summary = $"tek etiket: {rollPages} sayfa (beklenen 3); A4: {sheetPages} sayfa (beklenen 1); {cells.Count} etiket → {directory}";
        File.WriteAllText(Path.Combine(directory, "result.txt"), summary);
        return summary;
    }
}
