/*
 * Exports weighed products to a scale as delimited text. ExportAsync selects active weighed
 * products that have a usable PLU, keeping one product per PLU. It then builds one row per product
 * from the device's column keys and encodes the text with the device encoding. The result is
 * either written over TCP or written to a temp file that replaces the target file. The device
 * settings control each step: separator, Turkish folding, length limit, price format and header
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StoreHelper.Core.Scales;

public static class ScaleColumns
{
    /// <summary>Anahtar · görünür ad · açıklama.</summary>
    public static readonly (string Key, string Title, string Help)[] All =
    {
        ("plu",        "PLU",                  "Terazi PLU numarası (tartı kısa kodu, baştaki sıfırlar atılmış)"),
        ("plu5",       "PLU (5 hane)",          "PLU, baştaki sıfırlarla 5 hane (00123)"),
        ("code",       "Ürün kodu",             "Mikro stok kodu"),
        ("name",       "Ürün adı",              "Terazi ekranına sığacak şekilde kısaltılır"),
        ("price",      "Fiyat",                 "KDV dahil birim fiyat (fiyat biçimine göre)"),
        ("vat",         "KDV %",                "KDV oranı"),
        ("unit",        "Birim",                "KG veya AD"),
        ("unitno",      "Birim no",             "0 = kg, 1 = adet"),
        ("barcode",     "Barkod",               "Ürünün normal barkodu (varsa)"),
        ("barcodekind", "Barkod türü",          "0 = ağırlıklı, 1 = tutarlı"),
        ("category",    "Kategori",             "Kategori adı"),
    };

    /// <summary>
    /// Unknown keys come back unchanged, because FirstOrDefault on the tuple array yields a default
    /// tuple whose Title is null.
    /// </summary>
    public static string Title(string key) => All.FirstOrDefault(c => c.Key == key).Title ?? key;
}

public sealed class ScaleExportResult
{
    public int Count { get; set; }
    /// <summary>
    /// This counts products that Select left out for lacking a PLU. Count holds the products
    /// actually sent.
    /// </summary>
    public int SkippedNoPlu { get; set; }
    public string Destination { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Ürün listesini terazinin okuyacağı CSV'ye çevirip dosyaya veya TCP ile gönderir.</summary>
public static class ScaleExport
{
    public static Encoding GetEncoding(string name)
    {
        switch ((name ?? "").ToLowerInvariant())
        {
            // UTF-8 is used without a byte order mark, so the output starts directly with data.
            case "utf-8": return new UTF8Encoding(false);
            case "ascii": return Encoding.ASCII;
            default:
                // Any other name, including null or unknown ones, uses code page 1254. If that
                // lookup throws ArgumentException, UTF-8 is used instead.
                try { return Encoding.GetEncoding(1254); }
                catch (ArgumentException) { return new UTF8Encoding(false); }
        }
    }

    /// <summary>Tartılı ürünlerden gönderilecekleri seç. PLU'suz olanlar teraziye
    /// giremediği için dışarıda kalır; sayıları döner.</summary>
    public static (List<Product> Products, int SkippedNoPlu) Select(IEnumerable<Product> products)
    {
        var all = new List<Product>();
        int skipped = 0;
        // A product qualifies if it is active and either weighed or has any weight code. Among
        // those, a product with no valid PLU is counted as skipped.
        foreach (var p in products.Where(p => p.Active && (p.Weighed || p.WeightCodes.Count > 0)))
        {
            if (p.Plu == null) { skipped++; continue; }
            all.Add(p);
        }
        // aynı PLU birden çok üründe varsa yalnız ilki gider
        var seen = new HashSet<int>();
        // OrderBy is stable, so among products with equal PLUs the first one in input order is
        // kept. HashSet.Add returns false for repeats. Products dropped as duplicates are not
        // added to SkippedNoPlu.
        all = all.OrderBy(p => p.Plu).Where(p => seen.Add(p.Plu.Value)).ToList();
        return (all, skipped);
    }

    public static string FormatPrice(decimal price, string format)
    {
        switch (format)
        {
            // This format writes whole minor units. Example: 49.895 × 100 = 4989.5, which becomes
            // 4990 with AwayFromZero.
            case "kurus": return ((long)Math.Round(price * 100, MidpointRounding.AwayFromZero))
                    .ToString(CultureInfo.InvariantCulture);
            case "decimal-dot": return price.ToString("0.00", CultureInfo.InvariantCulture);
            // This branch covers decimal-comma and any unrecognised format. Example: 49.9 becomes
            // "49,90", with no group separator.
            default: return price.ToString("0.00", new CultureInfo("tr-TR"));
        }
    }

    /// <summary>Alan değeri: ayırıcı/satır kırıcı karakterlerinden arındırılır
    /// (terazi bunu sınır sanıp satırı bölüyordu).</summary>
    static string Clean(string text, ScaleDevice scale)
    {
        // Only name and category pass through this cleaning. Code and barcode are written as they
        // are.
        var t = (text ?? "")
            .Replace("\r", " ").Replace("\n", " ").Replace("\t", " ")
            .Replace(scale.Separator, " ")
            .Replace("\"", "'");
        // Folding also applies when the encoding is exactly "ascii", since ASCII cannot represent
        // Turkish letters.
        if (scale.FoldTurkish || scale.Encoding == "ascii") t = TextTools.FoldToAscii(t);
        t = t.Trim();
        // The text is trimmed before the length cut, and TrimEnd removes any space the cut leaves
        // at the end. The same limit applies to the category.
        if (scale.NameMaxLength > 0 && t.Length > scale.NameMaxLength)
            t = t.Substring(0, scale.NameMaxLength).TrimEnd();
        return t;
    }

    static string Cell(string key, Product p, ScaleDevice scale) => key switch
    {
        "plu" => p.Plu?.ToString(CultureInfo.InvariantCulture) ?? "",
        "plu5" => p.Plu.GetValueOrDefault().ToString("00000", CultureInfo.InvariantCulture),
        "code" => p.Code,
        "name" => Clean(p.Name, scale),
        "price" => FormatPrice(p.GrossPrice, scale.PriceFormat),
        "vat" => p.VatRate.ToString("0.##", CultureInfo.InvariantCulture),
        "unit" => (p.UnitCode == "GRM" || p.UnitCode == "KGM" || p.Weighed) ? "KG" : "AD",
        "unitno" => p.Weighed ? "0" : "1",
        "barcode" => p.Barcodes.FirstOrDefault() ?? "",
        "barcodekind" => scale.BarcodeKind == "price" ? "1" : "0",
        "category" => Clean(p.CategoryName, scale),
        _ => "",
    };

    public static string BuildCsv(ScaleDevice scale, IEnumerable<Product> products)
    {
        var keys = scale.ColumnKeys;
        if (keys.Count == 0) throw new InvalidOperationException("Terazi için en az bir sütun seçin.");
        // The two-character text \t in the settings stands for a tab.
        var sep = scale.Separator == "\\t" ? "\t" : scale.Separator;
        var sb = new StringBuilder();
        if (scale.IncludeHeader)
        {
            var fold = scale.FoldTurkish || scale.Encoding == "ascii";
            // Header titles are folded under the same rule as field values, and unknown keys
            // appear as the key itself.
            var header = keys.Select(ScaleColumns.Title).Select(t => fold ? TextTools.FoldToAscii(t) : t);
            // Every row ends with CRLF, including the last one.
            sb.Append(string.Join(sep, header)).Append("\r\n");
        }
        foreach (var p in products)
            sb.Append(string.Join(sep, keys.Select(k => Cell(k, p, scale)))).Append("\r\n");
        return sb.ToString();
    }

    static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become underscores, and a null name becomes
        // "terazi".
        return new string((name ?? "terazi").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    public static string ResolveFilePath(ScaleDevice scale)
    {
        var p = (scale.OutputPath ?? "").Trim();
        if (p.Length == 0) throw new InvalidOperationException("CSV için bir klasör veya dosya yolu girin.");
        // A path without an extension is treated as a folder, and the file inside it is named
        // after the device with ".csv". A path with any extension is used as the file itself.
        if (!Path.HasExtension(p))
            return Path.Combine(p, SafeFileName(scale.Name) + ".csv");
        return p;
    }

    /// <summary>Ürün listesini terazinin okuyabileceği CSV'ye çevirir ve hedefe
    /// (dosya / TCP) gönderir.</summary>
    public static async Task<ScaleExportResult> ExportAsync(ScaleDevice scale,
        IEnumerable<Product> allProducts, CancellationToken ct = default)
    {
        var (products, skipped) = Select(allProducts);
        var csv = BuildCsv(scale, products);
        // All text is built and encoded before any connection or file access. An empty column list
        // therefore fails before the destination is touched.
        var bytes = GetEncoding(scale.Encoding).GetBytes(csv);
        var result = new ScaleExportResult { Count = products.Count, SkippedNoPlu = skipped };

        if (scale.Output == "tcp-text")
        {
            if (string.IsNullOrWhiteSpace(scale.Ip) || scale.Port <= 0)
                throw new InvalidOperationException("TCP gönderimi için IP adresi ve port girin.");
            using var client = new TcpClient();
            var connect = client.ConnectAsync(scale.Ip.Trim(), scale.Port);
            // The wait lasts at most 5 seconds. A cancelled ct also ends the wait early and raises
            // this same IOException.
            if (await Task.WhenAny(connect, Task.Delay(5000, ct)).ConfigureAwait(false) != connect)
                throw new IOException($"{scale.Ip}:{scale.Port} adresine 5 sn içinde bağlanılamadı.");
            // Awaiting the finished connect task rethrows any connection error, such as a refused
            // connection.
            await connect.ConfigureAwait(false);
            var stream = client.GetStream();
            // The whole payload is written in one call and flushed. No reply is read, and the
            // socket closes when the client is disposed.
            await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            result.Destination = $"{scale.Ip}:{scale.Port}";
        }
        else
        {
            var file = ResolveFilePath(scale);
            // GetFullPath turns a relative path or bare file name into an absolute one, so
            // GetDirectoryName returns a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // terazi yazarken okumasın diye geçici ad + rename
            var tmp = file + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // File.Move without the overwrite option fails when the target exists, which is why
            // the old file is deleted first. Between the delete and the move, no file exists at
            // the target.
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
            result.Destination = file;
        }
        result.Message = $"{result.Count} ürün gönderildi → {result.Destination}"
                         + (skipped > 0 ? $" ({skipped} ürün PLU kodu olmadığı için atlandı)" : "");
        return result;
    }
}
