/*
 * Covers the label rules in Core. LabelPlan.Expand turns print lines into cells, LabelItem formats
 * price, unit and date, and SheetLayout.Validate reports template faults per print mode. Presets
 * fill a template, and SheetLayout then counts labels and sheets from it.
 */
using System;
using StoreHelper.Core;
using StoreHelper.Core.Labels;
using Xunit;

namespace StoreHelper.Tests;

public class LabelRulesTests
{
    [Fact]
    public void Expand_puts_blank_skipped_cells_first_then_copies()
    {
        var a = new Product { Code = "A" };
        var b = new Product { Code = "B" };
        // The 2 is the number of skipped cells, which come first and are blank. B with 0 copies
        // still gets one cell, giving 2 blanks, A twice, then B.
        var cells = LabelPlan.Expand(new[] { new PrintLine { Product = a, Copies = 2 }, new PrintLine { Product = b, Copies = 0 } }, 2, DateTime.Now);
        Assert.Equal(new[] { true, true, false, false, false }, cells.ConvertAll(c => c.IsBlank));
        Assert.Equal(new[] { "", "", "A", "A", "B" }, cells.ConvertAll(c => c.Code));
    }

    [Fact]
    public void LabelItem_rounds_and_splits_price_and_falls_back_on_unit()
    {
        // 1234.567 rounds to 1234.57, shown with a dot for thousands and a comma for decimals,
        // then split at the comma. A weighed product without a unit name gets Kg, and the date is
        // day.month.year.
        var item = LabelItem.From(new Product { GrossPrice = 1234.567m, Weighed = true }, new DateTime(2026, 3, 5));
        Assert.Equal((1234.57m, "1.234,57", "1.234", "57", "Kg", "05.03.2026"),
            (item.Price, item.PriceText, item.PriceInteger, item.PriceDecimal, item.Unit, item.Date));
        // Without a unit name, a product that is not weighed gets Adet; a unit name that is set
        // wins even when weighed.
        Assert.Equal("Adet", LabelItem.From(new Product(), DateTime.Now).Unit);
        Assert.Equal("Paket", LabelItem.From(new Product { UnitName = "Paket", Weighed = true }, DateTime.Now).Unit);
    }

    [Fact]
    public void Validate_names_each_reason_and_lets_the_roll_mode_skip_the_sheet()
    {
        // Builds a default template with one change, so each assertion triggers exactly one fault;
        // the default template itself passes.
        LabelTemplate T(Action<LabelTemplate> change) { var t = new LabelTemplate(); change(t); return t; }
        Assert.StartsWith("Etiket ölçüsü", SheetLayout.Validate(T(t => t.LabelHeightMm = 4), PrintMode.SingleLabel));
        // Zero columns passes in single-label mode because only sheet mode checks columns, sheet
        // width, column fit and vertical fit, while the label size check runs in both modes.
        Assert.Null(SheetLayout.Validate(T(t => t.Columns = 0), PrintMode.SingleLabel));
        Assert.StartsWith("Sütun sayısı", SheetLayout.Validate(T(t => t.Columns = 0), PrintMode.Sheet));
        Assert.StartsWith("Tabaka etiketten", SheetLayout.Validate(T(t => t.SheetWidthMm = 50), PrintMode.Sheet));
        // Four default-size columns no longer fit the default sheet width; a 260 mm top margin
        // pushes the label below the sheet's bottom.
        Assert.StartsWith("Sütunlar tabakaya", SheetLayout.Validate(T(t => t.Columns = 4), PrintMode.Sheet));
        Assert.StartsWith("Etiket tabakaya dikey", SheetLayout.Validate(T(t => t.MarginTopMm = 260), PrintMode.Sheet));
        Assert.Null(SheetLayout.Validate(new LabelTemplate(), PrintMode.Sheet));
    }

    [Fact]
    public void Sheet_preset_is_centred_and_counts_labels_and_sheets()
    {
        var t = new LabelTemplate();
        LabelPreset.All[4].ApplyTo(t);
        // Preset 4 is a 3-column A4 sheet, 210 by 297 mm.
        Assert.Equal((3, 7.2m, 15.2m, 210m, 297m), (t.Columns, t.MarginLeftMm, t.MarginTopMm, t.SheetWidthMm, t.SheetHeightMm));
        // 21 labels fill one sheet, so 22 labels need 2 sheets; the right margin is what is left
        // of 210 mm after the left margin and the three columns.
        Assert.Equal(21, SheetLayout.LabelsPerSheet(t));
        Assert.Equal(2, SheetLayout.Sheets(t, 22));
        Assert.Equal(7.3m, SheetLayout.RightMargin(t));
    }

    [Fact]
    public void Roll_preset_sets_one_column_and_keeps_margins()
    {
        // The left margin is set first, so the check shows the preset changes size and columns but
        // leaves margins alone.
        var t = new LabelTemplate { MarginLeftMm = 3 };
        LabelPreset.All[1].ApplyTo(t);
        Assert.Equal((50m, 30m, 1, 3m), (t.LabelWidthMm, t.LabelHeightMm, t.Columns, t.MarginLeftMm));
    }
}
