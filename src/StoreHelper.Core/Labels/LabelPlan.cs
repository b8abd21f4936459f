/*
 * Turns label sizes into sheet geometry and into the cells to print. A preset copies its label
 * size and gaps into a LabelTemplate. For multi-column presets it also fixes the sheet to A4 and
 * centres the grid. SheetLayout then checks that template and works out rows, labels per sheet and
 * the sheet count from its margins. LabelPlan expands print lines into one cell per copy, with
 * blank cells first for the positions to skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StoreHelper.Core.Labels;

/// <summary>Hazır kâğıt ölçüsü — etiket + tabaka + kaç sütun. Sütunlu olanlar ticari bir
/// A4 kâğıdını, yoksa tek etiket basan rulo yazıcıyı varsayar.</summary>
public sealed class LabelPreset
{
    public string Name { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public int Columns { get; set; }
    public decimal GapX { get; set; }
    public decimal GapY { get; set; }

    /// <summary>
    /// Columns = 0 marks a roll preset. GapY is never set in these entries, so every preset applies
    /// a vertical gap of 0.
    /// </summary>
    public static readonly IReadOnlyList<LabelPreset> All = new List<LabelPreset>
    {
        new() { Name = "Rulo 60 × 40 mm",   Width = 60,   Height = 40,    Columns = 0 },
        new() { Name = "Rulo 50 × 30 mm",   Width = 50,   Height = 30,    Columns = 0 },
        new() { Name = "Rulo 40 × 25 mm",   Width = 40,   Height = 25,    Columns = 0 },
        new() { Name = "Rulo 100 × 50 mm",  Width = 100,  Height = 50,    Columns = 0 },
        new() { Name = "A4 · 3 × 7 = 21 etiket (63,5 × 38,1)",
                Width = 63.5m, Height = 38.1m, Columns = 3, GapX = 2.5m },
        new() { Name = "A4 · 3 × 8 = 24 etiket (70 × 37)",
                Width = 70, Height = 37, Columns = 3 },
        new() { Name = "A4 · 2 × 7 = 14 etiket (99,1 × 38,1)",
                Width = 99.1m, Height = 38.1m, Columns = 2, GapX = 2.5m },
        new() { Name = "A4 · 2 × 5 = 10 etiket (99,1 × 57)",
                Width = 99.1m, Height = 57m, Columns = 2, GapX = 2.5m },
        new() { Name = "A4 · 4 × 11 = 44 etiket (48,5 × 25,4)",
                Width = 48.5m, Height = 25.4m, Columns = 4 },
        new() { Name = "A4 · 2 × 4 = 8 etiket (105 × 74)",
                Width = 105, Height = 74, Columns = 2 },
    };

    public override string ToString() => Name;

    public void ApplyTo(LabelTemplate t)
    {
        t.LabelWidthMm = Width;
        t.LabelHeightMm = Height;
        t.GapXMm = GapX;
        t.GapYMm = GapY;
        // Only sheet presets overwrite the sheet size and margins. A roll preset keeps whatever
        // sheet size and margins the template already had, and sets Columns to 1.
        if (Columns > 0)
        {
            t.SheetWidthMm = 210;
            t.SheetHeightMm = 297;
            t.Columns = Columns;
            CenterOnSheet(t);
        }
        else { t.Columns = 1; }
    }

    /// <summary>Etiket ızgarasını tabakanın ortasına yerleştir; kenarlar 0,1 mm'ye yuvarlanır.</summary>
    public static void CenterOnSheet(LabelTemplate t)
    {
        // Example for the 3 × 21 preset: 3 × 63.5 + 2 × 2.5 = 195.5, and (210 − 195.5) / 2 = 7.25.
        // Decimal Math.Round uses round-half-to-even, so this gives 7.2. A grid wider than the
        // sheet is clamped to 0.
        t.MarginLeftMm = Math.Max(0, Math.Round(
            (t.SheetWidthMm - (t.Columns * t.LabelWidthMm + (t.Columns - 1) * t.GapXMm)) / 2, 1));
        // Here rows are counted from the full sheet height, ignoring any margin. Example:
        // floor(297 / 38.1) = 7 rows, 7 × 38.1 = 266.7, and (297 − 266.7) / 2 = 15.15, which
        // rounds to 15.2.
        int rows = (int)Math.Floor((double)((t.SheetHeightMm + t.GapYMm) / (t.LabelHeightMm + t.GapYMm)));
        t.MarginTopMm = Math.Max(0, Math.Round(
            (t.SheetHeightMm - (rows * t.LabelHeightMm + (rows - 1) * t.GapYMm)) / 2, 1));
    }
}

/// <summary>Şablon geometrisiyle ilgili hesaplar.</summary>
public static class SheetLayout
{
    /// <summary>Neden geçersiz? Geçerliyse null.</summary>
    public static string? Validate(LabelTemplate t, PrintMode mode)
    {
        // This size check runs in every mode. Single-label mode then skips all the sheet checks
        // that follow.
        if (t.LabelWidthMm < 10 || t.LabelHeightMm < 5)
            return "Etiket ölçüsü çok küçük (en az 10 × 5 mm).";
        if (mode == PrintMode.SingleLabel) return null;

        if (t.Columns < 1) return "Sütun sayısı en az 1 olmalı.";
        if (t.SheetWidthMm < t.LabelWidthMm || t.SheetHeightMm < t.LabelHeightMm)
            return "Tabaka etiketten küçük olamaz.";
        // The 0.01 mm tolerance keeps a layout that fits exactly from failing on decimal rounding.
        // Example: 7.2 + 195.5 = 202.7 mm against a 210 mm sheet.
        if (RequiredWidth(t) > t.SheetWidthMm + 0.01m)
            return $"Sütunlar tabakaya sığmıyor: {t.Columns} × {t.LabelWidthMm} mm + boşluklar + sol kenar = {RequiredWidth(t):0.#} mm, tabaka {t.SheetWidthMm:0.#} mm.";
        if (Rows(t) < 1) return "Etiket tabakaya dikey olarak sığmıyor.";
        return null;
    }

    /// <summary>
    /// This is the width used from the left edge: the left margin, all columns and the gaps between
    /// them. The right margin is not included.
    /// </summary>
    public static decimal RequiredWidth(LabelTemplate t) =>
        t.MarginLeftMm + t.Columns * t.LabelWidthMm + (t.Columns - 1) * t.GapXMm;

    public static int Rows(LabelTemplate t)
    {
        // Rows must fit in the height below the top margin. Adding one gap to the numerator
        // accounts for n labels needing only n − 1 gaps. Example: 297 − 15.2 = 281.8, and 281.8 /
        // 38.1 gives 7 rows.
        var usable = t.SheetHeightMm - t.MarginTopMm;
        if (usable < t.LabelHeightMm) return 0;
        return (int)Math.Floor((double)((usable + t.GapYMm) / (t.LabelHeightMm + t.GapYMm)));
    }

    /// <summary>
    /// A Columns value below 1 counts as one, so a roll template gives one label per row.
    /// </summary>
    public static int LabelsPerSheet(LabelTemplate t) => Rows(t) * Math.Max(1, t.Columns);

    public static decimal RightMargin(LabelTemplate t) =>
        Math.Max(0, t.SheetWidthMm - RequiredWidth(t));

    /// <summary>Kaç tabaka gerekir.</summary>
    public static int Sheets(LabelTemplate t, int labelCount)
    {
        var per = LabelsPerSheet(t);
        // This is ceiling division. Example: 50 labels at 21 per sheet gives (50 + 20) / 21 = 3
        // sheets. It returns 0 when no label fits, instead of dividing by zero.
        return per <= 0 ? 0 : (labelCount + per - 1) / per;
    }
}

/// <summary>Basılacak bir ürün + kaç kopya basılacağı.</summary>
public sealed class PrintLine
{
    public Product Product { get; set; } = null!;
    public int Copies { get; set; } = 1;
}

public static class LabelPlan
{
    /// <summary>Satırları kopya sayısı kadar hücreye aç. Baştan atlanacak hücreler
    /// boş eleman olarak eklenir.</summary>
    public static List<LabelItem> Expand(IEnumerable<PrintLine> lines, int skipCells, DateTime now)
    {
        var cells = new List<LabelItem>();
        // Negative skip counts add nothing. The blank cells come first so the first real label
        // lands right after the skipped positions.
        for (int i = 0; i < Math.Max(0, skipCells); i++) cells.Add(LabelItem.Blank());
        foreach (var line in lines)
        {
            // The item is built once per line, and every cell uses the same timestamp.
            var item = LabelItem.From(line.Product, now);
            // Copies below 1 still produce one cell. All copies of a line share the same LabelItem
            // instance, so changing one cell changes all of them.
            for (int k = 0; k < Math.Max(1, line.Copies); k++) cells.Add(item);
        }
        return cells;
    }
}
