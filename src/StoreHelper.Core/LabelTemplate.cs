using System;

namespace StoreHelper.Core;

/// <summary>Bir kâğıt/etiket tipi: tek sayfanın ölçüsü, kaç sütun var, boşluklar ve
/// hangi tasarım kullanılacağı. Mevcut DevExpress tasarımcı dosyası (.repx) saklanır.</summary>
public sealed class LabelTemplate
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>.repx içeriği (XML).</summary>
    public string Repx { get; set; } = "";

    /// <summary>Tek etiketin ölçüsü, mm.</summary>
    public decimal LabelWidthMm { get; set; } = 60;
    public decimal LabelHeightMm { get; set; } = 40;

    /// <summary>Tek sayfanın fiziksel ölçüsü, mm.</summary>
    public decimal SheetWidthMm { get; set; } = 210;
    public decimal SheetHeightMm { get; set; } = 297;

    /// <summary>Sayfada kaç sütun etiket var. 1 = rulo yazıcı.</summary>
    public int Columns { get; set; } = 3;
    public decimal MarginLeftMm { get; set; } = 7;
    public decimal MarginTopMm { get; set; } = 10;
    public decimal GapXMm { get; set; } = 2;
    /// <summary>
    /// No initializer, so rows touch vertically (0 mm) unless set.
    /// </summary>
    public decimal GapYMm { get; set; }

    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A shallow copy is enough here: every property is a value type or an immutable string, so
    /// editing the copy never changes the original.
    /// </summary>
    public LabelTemplate Clone() => (LabelTemplate)MemberwiseClone();
}
