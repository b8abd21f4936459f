/*
 * Holds product data and turns it into label rows. Product derives a primary barcode and a scale
 * PLU from its lists. LabelItem.From rounds the gross price to two places and splits it into whole
 * and fractional parts. It formats those parts in Turkish culture and falls back to a unit name
 * based on the weighed flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StoreHelper.Core;

/// <summary>Mikro stok kartı — tüm okuyabildiğimiz alanlar.</summary>
public sealed class Product
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>İlk barkod; yoksa ürün kodu.</summary>
    public string PrimaryBarcode => Barcodes.FirstOrDefault() ?? Code;
    public string UnitCode { get; set; } = "NIU";
    public string UnitName { get; set; } = "";
    public string CategoryCode { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public bool Weighed { get; set; }
    public decimal VatRate { get; set; }
    public decimal NetPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public List<string> Barcodes { get; set; } = new();
    public List<string> WeightCodes { get; set; } = new();
    public bool Active { get; set; } = true;

    /// <summary>İlk tartı kodu pozitif bir sayıysa terazi PLU'su, değilse null.</summary>
    public int? Plu
    {
        get
        {
            var raw = WeightCodes.FirstOrDefault();
            // Only the first weight code counts. A non-numeric, zero or negative code gives null,
            // and the scale export counts such products as skipped.
            return raw != null && int.TryParse(raw, out var n) && n > 0 ? n : null;
        }
    }

    public string BarcodesText => string.Join(", ", Barcodes);
}

/// <summary>Tek bir etikete basılacak satır. <see cref="IsBlank"/> → boş hücre.</summary>
public sealed class LabelItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Barcode { get; set; } = "";
    /// <summary>Etikette gerçekten gösterilen fiyat: KDV dahil, 2 hane.</summary>
    public decimal Price { get; set; }
    public string PriceText { get; set; } = "";
    public string PriceInteger { get; set; } = "";
    public string PriceDecimal { get; set; } = "";
    public string Unit { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public decimal VatRate { get; set; }
    public string Date { get; set; } = "";
    public bool IsBlank { get; set; }

    /// <summary>Ürün → basılacak satır. Fiyat KDV dahil, 2 haneye yuvarlanır.</summary>
    public static LabelItem From(Product p, DateTime now)
    {
        var ci = new System.Globalization.CultureInfo("tr-TR");
        // Example: 49.899 rounds to 49.90, so whole = 49 and dec = 90. This gives PriceText
        // "49,90", PriceInteger "49" and PriceDecimal "90". N0 adds the Turkish thousands
        // separator, so 1234 shows as "1.234".
        var price = Math.Round(p.GrossPrice, 2);
        var whole = Math.Truncate(price);
        var dec = (int)Math.Round((price - whole) * 100);
        return new LabelItem
        {
            Code = p.Code,
            Name = p.Name,
            Barcode = p.PrimaryBarcode,
            Price = price,
            PriceText = price.ToString("N2", ci),
            PriceInteger = whole.ToString("N0", ci),
            PriceDecimal = dec.ToString("00"),
            Unit = string.IsNullOrWhiteSpace(p.UnitName) ? (p.Weighed ? "Kg" : "Adet") : p.UnitName,
            CategoryName = p.CategoryName,
            VatRate = p.VatRate,
            Date = now.ToString("dd.MM.yyyy", ci),
        };
    }

    /// <summary>
    /// A blank cell has empty strings and a zero price, so only IsBlank tells it apart from a real
    /// item.
    /// </summary>
    public static LabelItem Blank() => new() { IsBlank = true };

    /// <summary>Tasarımcı önizlemesi için örnek satır.</summary>
    public static LabelItem Sample() => new()
    {
        Code = "DOM001",
        Name = "Domates (Salkım)",
        Barcode = "8690000000011",
        Price = 49.90m,
        PriceText = "49,90",
        PriceInteger = "49",
        PriceDecimal = "90",
        Unit = "Kg",
        CategoryName = "Sebze",
        VatRate = 1m,
        Date = DateTime.Now.ToString("dd.MM.yyyy"),
    };
}
