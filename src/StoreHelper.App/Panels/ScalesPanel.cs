/*
 * Windows Forms panel that lists the configured label scales on the left and edits the selected
 * one on the right, turning the cached products into each scale's export through ScaleExport.
 * Reload rebuilds the grid rows from the store and focuses one row. SelectRow then reads that
 * scale from the store again and fills the form, and ReadFields turns the form back into a new
 * ScaleDevice for saving, previewing and sending. The _loading flag keeps the grid's focus-change
 * handler quiet while rows are rebound or the form is filled. Every send writes its outcome to the
 * store, and the list is then reloaded so the last-send column is current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using StoreHelper.Core.Scales;

namespace StoreHelper.App.Panels;

/// <summary>
/// "Etiket terazileri": önbellekteki ürünleri teraziye uygun biçime dönüştürür. Terazi biçimi ayarlanabilir;
/// üretilen dosya bir klasöre / ağ yoluna bırakılır ya da TCP ile metin olarak gönderilir.
/// </summary>
public sealed class ScalesPanel : XtraUserControl
{
    private readonly AppSession _session;
    private readonly Store _store;

    // ---- sol panel: terazi listesi ----
    private readonly GridControl _grid = new();
    /// <summary>
    /// Assigned in BuildUi, which the constructor runs before anything else reads it.
    /// </summary>
    private GridView _view = null!;

    // ---- sağ panel: terazi formu ----
    private readonly Panel _editor = new();
    private readonly TextEdit _name = new();
    private readonly ComboBoxEdit _output = UiHelpers.Combo("CSV dosyası (klasöre / ağ yoluna yaz)", "TCP ile gönder (IP:port'a metin)");
    private readonly ButtonEdit _path = new();
    private readonly TextEdit _ip = new();
    private readonly SpinEdit _port = UiHelpers.Number(0, 65535, 0);
    private readonly ComboBoxEdit _separator = UiHelpers.Combo(SeparatorNames);
    private readonly ComboBoxEdit _encoding = UiHelpers.Combo(EncodingNames);
    private readonly ComboBoxEdit _price = UiHelpers.Combo(PriceNames);
    private readonly SpinEdit _nameMax = UiHelpers.Number(0, 200, 24, 0);
    private readonly ComboBoxEdit _barcodeKind = UiHelpers.Combo("Ağırlıklı barkod (tartı)", "Tutarlı barkod (fiyat gömülü)");
    private readonly ToggleSwitch _fold = new();
    private readonly ToggleSwitch _header = new();
    private readonly ToggleSwitch _active = new();
    private readonly CheckedListBoxControl _columns = new();
    private readonly LabelControl _summary = new();
    /// <summary>
    /// Kept so UpdateOutputVisibility can hide the path row in TCP mode and the IP and port rows in
    /// file mode.
    /// </summary>
    private Control _pathRow = null!, _ipRow = null!, _portRow = null!;

    /// <summary>
    /// The stored scale shown in the form, or null when nothing is focused, in which case the
    /// editor is disabled. ReadFields copies its Id and last-export fields, so saving keeps the
    /// identity and send history.
    /// </summary>
    private ScaleDevice? _current;
    /// <summary>
    /// True while the grid is rebound or the form is filled, so FocusedRowChanged does not call
    /// SelectRow again in the middle of that work.
    /// </summary>
    private bool _loading;

    // Terazi biçimi yaygın seçenekler olarak verilen ayraç/kod sayfası/fiyat biçimi — drop-down'lara
    // karşılık gelen gerçek değerler.
    private static readonly string[] SeparatorNames = { "; (noktalı virgül)", ", (virgül)", "| (dikey çizgi)", "Sekme (Tab)" };
    /// <summary>
    /// Each Names array and its Values array match by index. SelectRow maps a stored value to an
    /// index and ReadFields maps an index back to a value, so reordering only one of them would
    /// change saved settings. Tab is stored as the two characters backslash and t.
    /// </summary>
    private static readonly string[] SeparatorValues = { ";", ",", "|", "\\t" };
    private static readonly string[] EncodingNames = { "Windows-1254 (Türkçe, çoğu terazi)", "UTF-8", "ASCII (Türkçe karakterler sadeleşir)" };
    private static readonly string[] EncodingValues = { "windows-1254", "utf-8", "ascii" };
    private static readonly string[] PriceNames = { "12,50 (virgüllü)", "12.50 (noktalı)", "1250 (kuruş, tam sayı)" };
    private static readonly string[] PriceValues = { "decimal-comma", "decimal-dot", "kurus" };

    public ScalesPanel(AppSession session)
    {
        _session = session;
        _store = session.Store;
        Dock = DockStyle.Fill;

        // BuildUi must run before Reload because Reload binds and focuses _view and _grid.
        BuildUi();
        Reload();

        // Ürünler önbellekte değiştiğinde özet anında güncellensin. Olay, panelin handle'ı oluşmadan da
        // gelebileceğinden handle kontrolü burada şart.
        _session.ProductsChanged += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(UpdateSummary)); };
    }

    private void BuildUi()
    {
        // Panel1 is fixed at 330 pixels, so resizing the window widens only the editor side.
        var split = new SplitContainerControl
        {
            Dock = DockStyle.Fill,
            Horizontal = true,
            SplitterPosition = 330,
            FixedPanel = SplitFixedPanel.Panel1,
        };
        Controls.Add(split);

        // Sol: terazi listesi.
        _view = UiHelpers.SimpleGrid(_grid);
        UiHelpers.Cols(_view,
            ("Name", "Terazi", 150), ("Target", "Hedef", 150), ("Last", "Son gönderim", 90));
        _grid.Dock = DockStyle.Fill;
        _view.FocusedRowChanged += (_, _) => { if (!_loading) SelectRow(); };
        var gridTop = UiHelpers.Buttons(
            UiHelpers.Button("Yeni terazi", (s, e) => NewScale(), primary: true),
            UiHelpers.Button("Tümüne gönder", async (s, e) => await SendAllAsync()));
        gridTop.Dock = DockStyle.Bottom;
        split.Panel1.Controls.Add(_grid);
        split.Panel1.Controls.Add(gridTop);

        // Sağ: seçili teraziyi düzenleme formu (kaydırılabilir).
        _editor.Dock = DockStyle.Fill;
        _editor.AutoScroll = true;
        _editor.Padding = new Padding(16, 8, 16, 8);
        split.Panel2.Controls.Add(_editor);

        var form = UiHelpers.Form();
        UiHelpers.Row(form, "Terazi adı", _name);
        UiHelpers.Row(form, "Aktarım şekli", _output);
        _output.SelectedIndexChanged += (_, _) => UpdateOutputVisibility();
        _pathRow = UiHelpers.Row(form, "Klasör / dosya yolu", _path);
        _path.Properties.ButtonClick += (_, e) => BrowseFolder();
        // Shows an example local folder and network path while the box is empty.
        _path.Properties.NullValuePrompt = @"C:\Terazi  veya  \\sunucu\paylasim\terazi.csv";
        _ipRow = UiHelpers.Row(form, "Terazi IP adresi", _ip);
        _portRow = UiHelpers.Row(form, "Port", _port);
        UiHelpers.Row(form, "Alan ayırıcı", _separator);
        UiHelpers.Row(form, "Karakter kodlaması", _encoding);
        UiHelpers.Row(form, "Fiyat biçimi", _price);
        UiHelpers.Row(form, "Ürün adı en çok (karakter)", _nameMax);
        UiHelpers.Row(form, "Barkod türü", _barcodeKind);
        UiHelpers.Row(form, "Türkçe karakterleri sadeleştir", _fold);
        UiHelpers.Row(form, "İlk satırda başlık olsun", _header);
        UiHelpers.Row(form, "Terazi aktif (toplu gönderime dahil)", _active);

        _columns.Height = 190;
        _columns.CheckOnClick = true;
        var colsLabel = new LabelControl
        {
            Dock = DockStyle.Top,
            Text = "Dosyaya yazılacak alanlar (işaretli olanlar, listedeki sırayla):",
            Padding = new Padding(0, 6, 0, 4),
        };
        var colsRow = UiHelpers.Buttons(
            UiHelpers.Button("↑ Yukarı", (s, e) => MoveColumn(-1)),
            UiHelpers.Button("↓ Aşağı", (s, e) => MoveColumn(1)));
        var colsWrap = new Panel { Dock = DockStyle.Top, Height = 200, Padding = new Padding(0) };
        _columns.Dock = DockStyle.Fill;
        colsWrap.Controls.Add(_columns);

        _summary.Dock = DockStyle.Top;
        _summary.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _summary.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _summary.Padding = new Padding(0, 8, 0, 8);

        var bar = UiHelpers.Buttons(
            UiHelpers.Button("Kaydet", (s, e) => Save(), primary: true),
            UiHelpers.Button("Önizle (CSV)", (s, e) => Preview()),
            UiHelpers.Button("Bu teraziye gönder", async (s, e) => await SendAsync(), primary: true),
            UiHelpers.Button("Sil", (s, e) => Delete()));

        // Top-docked siblings stack with the last-added one at the top, so these are added in the
        // reverse of their on-screen order.
        _editor.Controls.Add(bar);
        _editor.Controls.Add(_summary);
        _editor.Controls.Add(colsRow);
        _editor.Controls.Add(colsWrap);
        _editor.Controls.Add(colsLabel);
        _editor.Controls.Add(form);
        // Stays disabled until SelectRow finds a scale to edit.
        _editor.Enabled = false;
    }

    private void Reload(long? select = null)
    {
        _loading = true;
        var scales = _store.GetScales();
        // Inactive scales get a suffix on their name. A TCP scale shows ip:port, a file scale
        // shows its path or a dash if none is set, and the last send is shown as day.month
        // hour:minute.
        UiHelpers.Bind(_grid, _view, new BindingList<Row>(scales.Select(s => new Row
        {
            Id = s.Id,
            Name = s.Name + (s.Active ? "" : " (pasif)"),
            Target = s.Output == "tcp-text"
                ? $"{s.Ip}:{s.Port}"
                : (string.IsNullOrEmpty(s.OutputPath) ? "—" : s.OutputPath),
            Last = s.LastExportAt is { } at ? at.ToString("dd.MM HH:mm") : "—",
        }).ToList()));
        _loading = false;
        // Row to focus: the requested id first, then the scale already being edited, then the
        // first row. FindIndex returns -1 for a scale that is gone, and that falls back to row 0,
        // so after a delete the first scale is shown.
        var index = select is { } id ? scales.FindIndex(s => s.Id == id)
            : _current is { } cur ? scales.FindIndex(s => s.Id == cur.Id) : 0;
        _view.FocusedRowHandle = index >= 0 ? index : 0;
        // Called directly because the focus event was suppressed during binding and may not fire
        // if the row handle did not change.
        SelectRow();
    }

    /// <summary>Terazi satırındaki değerler, ekrana seçildiğinde tam (fresh) nesne üzerinde doldurulur.</summary>
    private void SelectRow()
    {
        // No focused row, for example an empty list, clears the selection and disables the form.
        if (_view.GetFocusedRow() is not Row r)
        {
            _current = null;
            _editor.Enabled = false;
            return;
        }
        // Read again from the store rather than from the grid Row, which holds only display text.
        _current = _store.GetScales().FirstOrDefault(s => s.Id == r.Id);
        _editor.Enabled = _current is not null;
        if (_current is null) return;
        _loading = true;

        _name.Text = _current.Name;
        _output.SelectedIndex = _current.Output == "tcp-text" ? 1 : 0;
        _path.Text = _current.OutputPath;
        _ip.Text = _current.Ip;
        _port.Value = _current.Port;
        // An unknown stored value gives IndexOf -1, which is raised to 0. A stored separator "#"
        // therefore shows as the first option, and the next save writes ";".
        _separator.SelectedIndex = Math.Max(0, Array.IndexOf(SeparatorValues, _current.Separator));
        _encoding.SelectedIndex = Math.Max(0, Array.IndexOf(EncodingValues, _current.Encoding));
        _price.SelectedIndex = Math.Max(0, Array.IndexOf(PriceValues, _current.PriceFormat));
        _nameMax.Value = _current.NameMaxLength;
        // Any kind other than "price" is shown as the weighed barcode.
        _barcodeKind.SelectedIndex = _current.BarcodeKind == "price" ? 1 : 0;
        _fold.IsOn = _current.FoldTurkish;
        _header.IsOn = _current.IncludeHeader;
        _active.IsOn = _current.Active;

        // Alan listesi: kayıtlı/bilinen tüm alanlar, kaydedilmiş sırayla, işaretler kayıtlı seçime göre.
        var chosen = _current.ColumnKeys.ToList();
        _columns.Items.Clear();
        foreach (var key in chosen.Concat(ScaleColumns.All.Select(c => c.Key).Where(k => !chosen.Contains(k)))
            .Where(k => ScaleColumns.All.Any(c => c.Key == k)))
        {
            var col = ScaleColumns.All.First(c => c.Key == key);
            // The item value is the column key, which ReadFields reads back in list order.
            _columns.Items.Add(key, col.Title + " — " + col.Help, chosen.Contains(key) ? CheckState.Checked : CheckState.Unchecked, true);
        }

        _loading = false;
        // Called directly because setting _output to its current index does not raise
        // SelectedIndexChanged.
        UpdateOutputVisibility();
        UpdateSummary();
    }

    private void UpdateOutputVisibility()
    {
        // Any index other than 1, including -1 for no selection, counts as file output.
        var fileMode = _output.SelectedIndex != 1;
        UiHelpers.SetVisible(_pathRow, fileMode);
        UiHelpers.SetVisible(_ipRow, !fileMode);
        UiHelpers.SetVisible(_portRow, !fileMode);
    }

    /// <summary>Formdaki her şeyi <see cref="_current"/>'daki kimlik/son-gönderim alanlarıyla birleştirip
    /// yeni bir <see cref="ScaleDevice"/> getirir — kaydetmek için de, önizleme/anlık gönderim için de.</summary>
    private ScaleDevice ReadFields() => new()
    {
        Id = _current!.Id,
        Name = _name.Text.Trim(),
        Output = _output.SelectedIndex == 1 ? "tcp-text" : "csv-file",
        OutputPath = _path.Text.Trim(),
        Ip = _ip.Text.Trim(),
        Port = (int)_port.Value,
        Separator = SeparatorValues[Math.Max(0, _separator.SelectedIndex)],
        Encoding = EncodingValues[Math.Max(0, _encoding.SelectedIndex)],
        PriceFormat = PriceValues[Math.Max(0, _price.SelectedIndex)],
        NameMaxLength = (int)_nameMax.Value,
        BarcodeKind = _barcodeKind.SelectedIndex == 1 ? "price" : "weight",
        FoldTurkish = _fold.IsOn,
        IncludeHeader = _header.IsOn,
        Active = _active.IsOn,
        LastExportAt = _current.LastExportAt,
        LastExportResult = _current.LastExportResult,
        Columns = string.Join(",", Enumerable.Range(0, _columns.ItemCount)
            .Where(i => _columns.GetItemChecked(i))
            .Select(i => (string)_columns.GetItemValue(i)!)),
    };

    /// <summary>Listenin sırasını değiştirir — dosyadaki sütun sırası da bu sıradır.</summary>
    private void MoveColumn(int delta)
    {
        // With no selection, or at the top or bottom edge, nothing happens. For index 0 and delta
        // -1 the target is -1, so it returns.
        var index = _columns.SelectedIndex;
        var target = index + delta;
        if (index < 0 || target < 0 || target >= _columns.ItemCount) return;
        var a = _columns.Items[index];
        var b = _columns.Items[target];
        _columns.Items[index] = b;
        _columns.Items[target] = a;
        // The selection follows the moved item, so repeated clicks keep moving the same field.
        _columns.SelectedIndex = target;
    }

    private void UpdateSummary()
    {
        // missing is the count the summary reports as skipped for having no PLU code.
        var (list, missing) = ScaleExport.Select(_store.GetProducts());
        // An empty cache is checked with CountProducts, separately from the filtered list, so it
        // gets its own message instead of a zero count.
        _summary.Text = _store.CountProducts() == 0
            ? "Ürün önbelleği boş: önce üstteki \"Ürünleri eşitle\" ile kernel'den ürünleri çekin."
            : $"Teraziye gidecek ürün: {list.Count}"
              + (missing > 0 ? $" · PLU (tartı kodu) tanımsız olduğu için atlanan: {missing} (Mikro'da ürüne 5 haneli tartı barkodu/kısa kod tanımlayın)" : "")
              + (_current?.LastExportResult is { Length: > 0 } last ? $"\nSon gönderim: {last}" : "");
        // Orange warns that nothing would be sent. Green means at least one product qualifies.
        _summary.Appearance.ForeColor = list.Count == 0 ? System.Drawing.Color.DarkOrange : System.Drawing.Color.SeaGreen;
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Terazi CSV dosyasının yazılacağı klasör",
            SelectedPath = _path.Text,
        };
        // The path changes only when the dialog is confirmed with OK.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) _path.Text = dialog.SelectedPath;
    }

    private void NewScale()
    {
        var name = XtraInputBox.Show("Terazinin adı:", "Yeni terazi", "Terazi 1");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Only the name is set, so every other field takes the ScaleDevice defaults. The returned
        // id is used to focus the new row.
        var id = _store.SaveScale(new ScaleDevice { Name = name.Trim() });
        Reload(select: id);
    }

    /// <returns>Kaydedilip kaydedilmediği — ad/kolon eksikse false, kullanıcıya uyarı verilir.</returns>
    private bool Save()
    {
        // Without a current scale there is nothing to save. Returning false also stops SendAsync.
        if (_current is null) return false;
        var scale = ReadFields();
        if (scale.Name.Length == 0) { UiHelpers.Warn(this, "Terazi adı boş olamaz."); return false; }
        // Columns is built from the checked items only, so an empty string means no field is
        // checked.
        if (scale.Columns.Length == 0) { UiHelpers.Warn(this, "En az bir alan işaretleyin."); return false; }
        _store.SaveScale(scale);
        // Reloading refreshes the list text and re-selects this scale, so _current is read again
        // from the store.
        Reload(select: scale.Id);
        return true;
    }

    private void Delete()
    {
        if (_current is null || !UiHelpers.Confirm(this, $"“{_current.Name}” terazisi silinsin mi?")) return;
        _store.DeleteScale(_current.Id);
        // Cleared so Reload does not try to re-select the deleted scale and falls back to the
        // first row.
        _current = null;
        Reload();
    }

    private void Preview()
    {
        if (_current is null) return;
        // Any failure while building or showing the preview is shown as an error message and
        // changes nothing.
        try
        {
            var scale = ReadFields();
            var (products, _) = ScaleExport.Select(_store.GetProducts());
            // Only the first 200 qualifying products are rendered, and the title shows min(200,
            // count).
            const int limit = 200;
            var csv = ScaleExport.BuildCsv(scale, products.Take(limit));
            using var dialog = UiHelpers.WithIcon(new XtraForm { Text = $"CSV önizleme — ilk {Math.Min(limit, products.Count)} ürün", Size = new System.Drawing.Size(760, 520), StartPosition = FormStartPosition.CenterParent });
            var memo = new MemoEdit { Dock = DockStyle.Fill, Text = csv, Properties = { ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false } , Font = new System.Drawing.Font("Consolas", 10f) };
            dialog.Controls.Add(memo);
            dialog.ShowDialog(FindForm());
        }
        catch (Exception ex) { UiHelpers.Error(this, ex.Message); }
    }

    /// <summary>Önce formu kaydeder (geçersizse uyarıyla işlemi keser), ardından şu anki ürün önbelleğinden
    /// dönüştürüp seçili terazinin hedefine iletir.</summary>
    private async Task SendAsync()
    {
        if (_current is null) return;
        // An invalid form stops the send after the warning, so a scale is never sent with unsaved
        // edits.
        if (!Save()) return;
        // The stored copy is sent, so the output matches what was just saved.
        var scale = _store.GetScales().First(x => x.Id == _current.Id);
        var message = await SendOneAsync(scale);
        UiHelpers.Info(this, message);
        // Reloads so the grid's last-send column shows this send.
        Reload(select: scale.Id);
    }

    private async Task SendAllAsync()
    {
        // Only active scales are sent. They are awaited one after another, and each result becomes
        // one line of the summary.
        var scales = _store.GetScales().Where(s => s.Active).ToList();
        if (scales.Count == 0) { UiHelpers.Warn(this, "Aktif terazi yok."); return; }
        var lines = new List<string>();
        foreach (var s in scales) lines.Add($"{s.Name}: {await SendOneAsync(s)}");
        UiHelpers.Info(this, string.Join("\n", lines));
        // With no id given, Reload keeps the scale currently being edited focused.
        Reload();
    }

    private async Task<string> SendOneAsync(ScaleDevice scale)
    {
        try
        {
            // The wait cursor is reset in finally, whether the export succeeds or throws.
            Cursor = Cursors.WaitCursor;
            var result = await ScaleExport.ExportAsync(scale, _store.GetProducts());
            // Success and failure messages are both recorded. A failure is stored with a prefix,
            // so the summary and grid show it as the last result.
            _store.RecordScaleExport(scale.Id, result.Message);
            return result.Message;
        }
        catch (Exception ex)
        {
            var message = "Gönderilemedi: " + ex.Message;
            _store.RecordScaleExport(scale.Id, message);
            return message;
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Display-only grid projection. Id is the only link back to the stored ScaleDevice.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Target { get; set; } = "";
        public string Last { get; set; } = "";
    }
}
