/*
 * Builds a real label report for preset 4 in sheet mode and checks that the rendered page count
 * matches what SheetLayout predicts.
 */
using System;
using StoreHelper.App.Reports;
using StoreHelper.Core;
using StoreHelper.Core.Labels;
using Xunit;

namespace StoreHelper.Tests;

public class LabelReportTests
{
    static PrintLine Line(int copies) => new() { Product = new Product { Code = "A", Name = "Domates", GrossPrice = 49.9m, Barcodes = { "8690000000011" } }, Copies = copies };

    [Fact]
    public void Sheet_mode_prints_the_sheets_the_layout_predicts_with_skipped_cells()
    {
        var t = new LabelTemplate();
        LabelPreset.All[4].ApplyTo(t);
        // 5 skipped cells plus 40 copies make 45 cells; at 21 labels a sheet this fills 21 + 21 +
        // 3, which is 3 pages.
        var items = LabelPlan.Expand(new[] { Line(40) }, 5, DateTime.Now);
        using var report = LabelReportFactory.Build(t, PrintMode.Sheet, items);
        report.CreateDocument();
        // CreateDocument must run first, since an XtraReport fills Pages only when its document is
        // created.
        Assert.Equal(SheetLayout.Sheets(t, items.Count), report.Pages.Count);
        Assert.Equal(3, report.Pages.Count);
    }
}
