/*
 * Builds DevExpress label reports from a LabelTemplate whose sizes are in millimetres.
 * LoadOrCreate either parses a stored RepX layout or generates the default layout through
 * CreateDefault, then binds a single sample row. Build starts from that report, swaps in the real
 * items, and sizes the page to one label or to a sheet with columns. It then adds visibility
 * bindings so blank items print nothing. ToRepx and LabelSizeMm go the other way, turning a
 * designed report back into XML text and millimetres. Every mm-to-unit conversion goes through U,
 * so all geometry is whole report units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using StoreHelper.Core;
using StoreHelper.Core.Labels;

namespace StoreHelper.App.Reports;

/// <summary>
/// Varsayılan (yerleşik) etiket yerleşimi + rapor üretimi ("Önizle / Yazdır / PDF").
///
/// Şablondaki tüm ölçüler mm cinsindendir; rapor birimine U() ile çevrilir:
///   U = Math.Round(mm * PerMm(birim)) — decimal aritmetik, yarıda çifte yuvarlama.
/// </summary>
public static class LabelReportFactory
{
    /// <summary>Varsayılan yerleşimin rapor birimi (inçin yüzde biri).</summary>
    public const ReportUnit DesignUnit = ReportUnit.HundredthsOfAnInch;

    /// <summary>
    /// Any unit other than the two listed falls to the 96 DPI pixel factor.
    /// </summary>
    private static decimal PerMm(ReportUnit unit) => unit switch
    {
        ReportUnit.TenthsOfAMillimeter => 10m,
        ReportUnit.HundredthsOfAnInch => 3.9370078740157480314960629921m,   // 100 / 25.4
        _ => 3.7795275590551181102362204724m,   // piksel, 96 DPI: 96 / 25.4
    };

    /// <summary>
    /// With hundredths of an inch, 40 mm gives 157.48, which rounds to 157.
    /// </summary>
    private static int U(ReportUnit unit, decimal mm) =>
        (int)Math.Round(mm * PerMm(unit));

    public static XtraReport CreateDefault(LabelTemplate t)
    {
        var r = new XtraReport { ReportUnit = DesignUnit, PaperKind = DXPaperKind.Custom };
        ReportUnit unit = r.ReportUnit;
        r.PageWidth = U(unit, t.LabelWidthMm);
        r.PageHeight = U(unit, t.LabelHeightMm);
        r.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

        // These recompute the page size in whole units. A 50 mm wide label gives pw 197, so pad is
        // 197 / 30 = 6 by integer division. Labels narrower than about 15 mm are held at the
        // minimum pad of 2.
        int pw = U(unit, t.LabelWidthMm), ph = U(unit, t.LabelHeightMm);
        int pad = Math.Max(2, pw / 30);
        var band = new DetailBand { Name = "Detail" };
        r.Bands.Add(band);
        band.HeightF = ph;
        band.Padding = new PaddingInfo(0, 0, 0, 0);

        // Ürün adı: üst kısmın tamamı
        XRLabel lblName = NewLabel(band, "lblName", pad, (int)(ph * 0.05), pw - 2 * pad, (int)(ph * 0.30),
            "[Name]", size: 11f, style: System.Drawing.FontStyle.Bold);
        // The name box covers 5%–35% of the height. Wrapping stays inside that fixed box because
        // it cannot grow.
        lblName.TextAlignment = TextAlignment.TopLeft;
        lblName.WordWrap = true;
        lblName.CanGrow = false;

        // Fiyat + birim
        XRLabel lblPrice = NewLabel(band, "lblPrice", pad, (int)(ph * 0.36), (int)(pw * 0.68), (int)(ph * 0.32),
            "Iif([IsBlank], '', '₺' + [PriceText])", Math.Min(40f, Math.Max(12f, (float)t.LabelHeightMm * 0.42f)),
            System.Drawing.FontStyle.Bold);
        // The price font is 0.42 pt per mm of label height, clamped to 12–40 pt, so a 30 mm label
        // gets 12.6 pt. The box spans the left 68% of the width and 36%–68% of the height.
        lblPrice.TextAlignment = TextAlignment.MiddleLeft;

        // The unit box begins where the price box ends. With pw 197 and pad 6 it starts at 6 + 133
        // = 139 and is 197 − 133 − 12 = 52 wide, ending at pw − pad.
        XRLabel lblUnit = NewLabel(band, "lblUnit", pad + (int)(pw * 0.68), (int)(ph * 0.36), pw - (int)(pw * 0.68) - 2 * pad, (int)(ph * 0.32),
            "Iif([IsBlank], '', '/ ' + [Unit])", size: 10f, style: System.Drawing.FontStyle.Regular);
        lblUnit.TextAlignment = TextAlignment.MiddleLeft;

        // Barkod: altta
        var bc = new XRBarCode { Name = "barcode" };
        band.Controls.Add(bc);
        // The barcode takes 70%–97% of the height, leaving a small strip at the bottom.
        bc.LocationF = new System.Drawing.PointF(pad, (int)(ph * 0.70));
        bc.SizeF = new System.Drawing.SizeF(pw - 2 * pad, (int)(ph * 0.27));
        bc.Symbology = new Code128Generator();
        // AutoModule lets the bar width follow the control width instead of a fixed module size.
        bc.AutoModule = true;
        bc.ShowText = true;
        bc.Font = new DXFont("Segoe UI", 8f);
        bc.Padding = new PaddingInfo(0, 0, 0, 0);
        bc.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[Barcode]"));

        return r;
    }

    /// <summary>
    /// Adds the label to the band, then zeroes padding and borders so the box matches the computed
    /// rectangle. The expression sets Text just before each row prints.
    /// </summary>
    private static XRLabel NewLabel(DetailBand band, string name, int x, int y, int w, int h,
        string expression, float size, System.Drawing.FontStyle style)
    {
        var l = new XRLabel { Name = name };
        band.Controls.Add(l);
        l.LocationF = new System.Drawing.PointF(x, y);
        l.SizeF = new System.Drawing.SizeF(w, h);
        l.Font = new System.Drawing.Font("Segoe UI", size, style);
        l.Padding = new PaddingInfo(0, 0, 0, 0);
        l.CanGrow = false;
        l.CanShrink = false;
        l.BorderWidth = 0;
        l.Borders = BorderSide.None;
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expression));
        return l;
    }

    /// <summary>Kayıtlı RepX varsa onu, yoksa varsayılanı yükle (yarat).</summary>
    public static XtraReport LoadOrCreate(LabelTemplate t)
    {
        XtraReport r;
        // Whitespace-only RepX text counts as no stored layout.
        if (string.IsNullOrWhiteSpace(t.Repx))
        {
            r = CreateDefault(t);
        }
        else
        {
            r = new XtraReport();
            // The stored layout is read as UTF-8, the same encoding ToRepx writes, so the two
            // round-trip.
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(t.Repx));
            r.LoadLayoutFromXml(ms);
        }
        // Tasarım için örnek satır (bir etiket önizlemesi için yeterli).
        r.DataSource = new List<LabelItem> { LabelItem.Sample() };
        return r;
    }

    /// <summary>Rapor RepX XML metni olarak (tasarımcıdan) al.</summary>
    public static string ToRepx(XtraReport report)
    {
        using var ms = new MemoryStream();
        report.SaveLayoutToXml(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Raporun genişlik/yükseklik mm cinsinden (okunabilir gösterim için).</summary>
    public static (decimal WidthMm, decimal HeightMm) LabelSizeMm(XtraReport report)
    {
        // This is the inverse of PerMm. For example, 197 hundredths of an inch gives 50.038 mm,
        // and rounding to 0.1 mm shows 50.0, absorbing the rounding done by U.
        static decimal toMm(ReportUnit u, float v) => u switch
        {
            ReportUnit.TenthsOfAMillimeter => (decimal)v / 10m,
            ReportUnit.HundredthsOfAnInch => (decimal)v * 0.254m,           // 1/100 inç = 0.254 mm
            _ => (decimal)v * 25.4m / 96m,                                   // piksel, 96 DPI
        };
        return (Math.Round(toMm(report.ReportUnit, report.PageWidth), 1),
                Math.Round(toMm(report.ReportUnit, report.PageHeight), 1));
    }

    /// <summary>Seçilen mod + veri + şablon ile çalışma raporu üret.
    ///   - SingleLabel: sayfa = etiket ölçüsü; tek sütun.
    ///   - Diğer: sayfa = kağıt ölçüsü; kenar boşlukları, sütun sayısı ve aralıklar şablondan;
    ///     etiketler önce yana, sonra aşağı dizilir.</summary>
    public static XtraReport Build(LabelTemplate t, PrintMode mode, IList<LabelItem> items)
    {
        // Replaces the sample row with the real items. Clearing DataMember makes the list itself
        // the row source.
        XtraReport r = LoadOrCreate(t);
        r.DataSource = items;
        r.DataMember = null;

        // A loaded RepX layout with no detail band cannot be printed, so this fails early.
        var detail = r.Bands.OfType<DetailBand>().FirstOrDefault()
            ?? throw new InvalidOperationException("Tasarımda Detail bandı yok.");

        ReportUnit unit = r.ReportUnit;
        // Page and band sizes come from the template, overriding whatever page size a stored
        // layout carried.
        int labelH = U(unit, t.LabelHeightMm);
        r.PaperKind = DXPaperKind.Custom;

        if (mode == PrintMode.SingleLabel)
        {
            r.PageWidth = U(unit, t.LabelWidthMm);
            r.PageHeight = labelH;
            r.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
            detail.HeightF = labelH;
            detail.MultiColumn.Mode = MultiColumnMode.None;
        }
        else
        {
            r.PageWidth = U(unit, t.SheetWidthMm);
            r.PageHeight = U(unit, t.SheetHeightMm);
            // The bottom margin is always 0; the right margin comes from SheetLayout.
            r.Margins = new System.Drawing.Printing.Margins(
                U(unit, t.MarginLeftMm), U(unit, SheetLayout.RightMargin(t)), U(unit, t.MarginTopMm), 0);
            // Each band row includes the vertical gap. A 30 mm label with a 2 mm gap gives 118 + 8
            // = 126 units.
            detail.HeightF = labelH + U(unit, t.GapYMm);
            detail.MultiColumn.Mode = MultiColumnMode.UseColumnCount;
            detail.MultiColumn.ColumnCount = t.Columns;
            detail.MultiColumn.ColumnSpacing = U(unit, t.GapXMm);
            // Items fill a row of columns left to right before moving down, so item i lands in
            // column i mod Columns.
            detail.MultiColumn.Layout = ColumnLayout.AcrossThenDown;
        }

        // Runs in both modes on the freshly loaded report, so bindings are never added twice to
        // the same report.
        HideControlsOfBlankItems(detail);
        return r;
    }

    /// <summary>Detail bandındaki (iç içe olanlar dahil) görünür ve Visible bağlaması olmayan
    /// tüm kontrollere "Not [IsBlank]" Visible ifadesi ekle — boş kayıtlar basılmaz.</summary>
    private static void HideControlsOfBlankItems(DetailBand detail)
    {
        // Boş kayıtlarda da görünür kalan 1x1 yer tutucu.
        var keeper = new XRLabel
        {
            Name = "__keeper", LocationF = new System.Drawing.PointF(0, 0), SizeF = new System.Drawing.SizeF(1, 1),
            Font = new DXFont("Segoe UI", 1f), CanGrow = false, CanShrink = false,
            Padding = new PaddingInfo(0, 0, 0, 0), Borders = BorderSide.None,
        };
        // The keeper is added before the scan but excluded by reference, so it keeps no Visible
        // binding.
        detail.Controls.Add(keeper);

        // Controls already hidden, or already bound on Visible, are left untouched. Nested
        // controls are included through Flatten.
        foreach (var c in Flatten(detail.Controls).Where(c => !ReferenceEquals(c, keeper) && c.Visible
            && !c.ExpressionBindings.Cast<ExpressionBinding>().Any(x => x.PropertyName == "Visible")))
        {
            c.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "Not [IsBlank]"));
        }
    }

    /// <summary>
    /// Walks depth-first, returning each control before its children, recursively to any depth.
    /// </summary>
    private static IEnumerable<XRControl> Flatten(XRControlCollection collection)
    {
        foreach (XRControl c in collection)
        {
            yield return c;
            foreach (XRControl i in Flatten(c.Controls))
            {
                yield return i;
            }
        }
    }
}
