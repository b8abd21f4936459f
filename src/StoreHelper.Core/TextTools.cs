/*
 * Maps the twelve Turkish-specific letters to plain Latin ones, one character at a time, and
 * builds lowercase search keys on top of that mapping.
 */
using System.Text;

namespace StoreHelper.Core;

/// <summary>Türkçe metin yardımcıları.</summary>
public static class TextTools
{
    /// <summary>Türkçe harfleri ASCII karşılıklarına çevirir.</summary>
    public static string FoldToAscii(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            sb.Append(ch switch
            {
                'ç' => 'c',
                'Ç' => 'C',
                'ğ' => 'g',
                'Ğ' => 'G',
                'ı' => 'i',
                'İ' => 'I',
                'ö' => 'o',
                'Ö' => 'O',
                'ş' => 's',
                'Ş' => 'S',
                'ü' => 'u',
                'Ü' => 'U',
                _ => ch,
            });
        }
        return sb.ToString();
    }

    /// <summary>Arama için karşılaştırma anahtarı: ASCII'ye katlanmış, küçük harf.</summary>
    public static string SearchKey(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return FoldToAscii(text.Replace('İ', 'i').Replace('I', 'i')).ToLowerInvariant();
    }
}
