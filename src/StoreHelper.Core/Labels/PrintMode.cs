namespace StoreHelper.Core.Labels;

/// <summary>Yazdırma türü: rulo yazıcıda her etiket ayrı sayfa, ya da A4 tabakada ızgara.</summary>
public enum PrintMode
{
    SingleLabel = 0,
    Sheet = 1,
}
