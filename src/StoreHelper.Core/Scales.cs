using System;
using System.Collections.Generic;
using System.Linq;

namespace StoreHelper.Core;

/// <summary>Bir terazi cihazı — StoreHelper'ın ürün listesini terazinin kendi
/// kataloğuna çeviren CSV'yi nereden/nasıl vereceği.</summary>
public sealed class ScaleDevice
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    /// <summary>csv-file veya tcp-text.</summary>
    public string Output { get; set; } = "csv-file";
    /// <summary>CSV için dosya yolu veya klasör.</summary>
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// BuildCsv turns the two typed characters \t into a real tab. This must not be empty, because
    /// Clean passes it to string.Replace.
    /// </summary>
    public string Separator { get; set; } = ";";
    /// <summary>Türkçe karakterleri ASCII'ye katla.</summary>
    public bool FoldTurkish { get; set; }
    /// <summary>windows-1254, utf-8 veya ascii.</summary>
    public string Encoding { get; set; } = "windows-1254";
    public bool IncludeHeader { get; set; } = true;
    /// <summary>Virgülle ayrılmış alan anahtarları. Sıra önemli.</summary>
    public string Columns { get; set; } = "plu,name,price,unitno";
    /// <summary>Metin alanları için azami uzunluk. 0 = kırpma yok.</summary>
    public int NameMaxLength { get; set; } = 24;
    /// <summary>decimal-comma (49,90) veya decimal-dot (49.90) ya da kurus.</summary>
    public string PriceFormat { get; set; } = "decimal-comma";
    /// <summary>weight veya price.</summary>
    public string BarcodeKind { get; set; } = "weight";
    public bool Active { get; set; } = true;
    public DateTime? LastExportAt { get; set; }
    public string LastExportResult { get; set; } = "";

    /// <summary>Sütun anahtarları, yazıldıkları sırayla.</summary>
    public IReadOnlyList<string> ColumnKeys =>
        Columns.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(c => c.Trim().ToLowerInvariant()).ToList();
}
