using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using StoreHelper.App.Reports;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using StoreHelper.Core.Labels;

namespace StoreHelper.App.Panels;

/// <summary>
/// "Etiket tasarımları": etiket şablonları — etiket/tabaka ölçüleri, sütunlar, kenarlar ve tasarımcıda
/// düzenlenen yerleşim. Etiket basımı sekmesi buradaki şablonlardan seçer.
/// </summary>
public sealed class TemplatesPanel : XtraUserControl
{
    private readonly AppSession _session;
    private readonly Store _store;

    // ---- sol panel: şablon listesi ----
    private readonly GridControl _grid = new();
    private GridView _view = null!;

    // ---- sağ panel: şablon formu ----
    private readonly Panel _editor = new();
    private readonly TextEdit _name = new();
    private readonly ComboBoxEdit _preset = UiHelpers.Combo(new[] { "(hazır ölçü seçin)" }.Concat(LabelPreset.All.Select(p => p.ToString())).ToArray());
    private readonly SpinEdit _labelWidth = UiHelpers.Number(1, 1000, 60, 1);
    private readonly SpinEdit _labelHeight = UiHelpers.Number(1, 1000, 40, 1);
    private readonly SpinEdit _sheetWidth = UiHelpers.Number(1, 1000, 210, 1);
    private readonly SpinEdit _sheetHeight = UiHelpers.Number(1, 2000, 297, 1);
    private readonly SpinEdit _columns = UiHelpers.Number(0, 20, 3);
    private readonly SpinEdit _marginLeft = UiHelpers.Number(0, 500, 7, 1);
    private readonly SpinEdit _marginTop = UiHelpers.Number(0, 500, 10, 1);
    private readonly SpinEdit _gapX = UiHelpers.Number(0, 100, 2, 1);
    private readonly SpinEdit _gapY = UiHelpers.Number(0, 100, 0, 1);
    private readonly LabelControl _summary = new();

    private LabelTemplate? _current;
    /// <summary>
    /// Set while the panel fills the grid or the fields itself, so the change handlers do not
    /// re-enter SelectRow, UpdateSummary or ApplyPreset partway through.
    /// </summary>
    private bool _loading;

    /// <summary>Bir şablon eklendi, değişti veya silindi.</summary>
    public event EventHandler? TemplatesChanged;

    public TemplatesPanel(AppSession session)
    {
        _session = session;
        _store = session.Store;
        Dock = DockStyle.Fill;

        BuildUi();
        Reload();
    }

    private void BuildUi()
    {
        var split = new SplitContainerControl
        {
            Dock = DockStyle.Fill,
            Horizontal = true,
            SplitterPosition = 360,
            FixedPanel = SplitFixedPanel.Panel1,
        };
        Controls.Add(split);

        // Sol: şablon listesi.
        _view = UiHelpers.SimpleGrid(_grid);
        UiHelpers.Cols(_view, ("Name", "Tasarım", 170), ("Size", "Etiket", 110), ("Columns", "Sütun", 60));
        _grid.Dock = DockStyle.Fill;
        // Focus changes during Reload's rebind are ignored; Reload calls SelectRow itself once
        // binding is finished.
        _view.FocusedRowChanged += (_, _) => { if (!_loading) SelectRow(); };
        var gridTop = UiHelpers.Buttons(UiHelpers.Button("Yeni tasarım", (s, e) => NewTemplate(), primary: true));
        gridTop.Dock = DockStyle.Bottom;
        split.Panel1.Controls.Add(_grid);
        split.Panel1.Controls.Add(gridTop);

        // Sağ: seçili şablonun formu.
        _editor.Dock = DockStyle.Fill;
        _editor.AutoScroll = true;
        _editor.Padding = new Padding(16, 8, 16, 8);
        split.Panel2.Controls.Add(_editor);

        var form = UiHelpers.Form(170);
        UiHelpers.Row(form, "Tasarım adı", _name);
        UiHelpers.Row(form, "Hazır ölçü", _preset);
        _preset.SelectedIndexChanged += (_, _) => ApplyPreset();
        UiHelpers.Row(form, "Etiket genişliği (mm)", _labelWidth);
        UiHelpers.Row(form, "Etiket yüksekliği (mm)", _labelHeight);
        UiHelpers.Row(form, "Tabaka genişliği (mm)", _sheetWidth);
        UiHelpers.Row(form, "Tabaka yüksekliği (mm)", _sheetHeight);
        UiHelpers.Row(form, "Sütun sayısı", _columns);
        UiHelpers.Row(form, "Sol kenar (mm)", _marginLeft);
        UiHelpers.Row(form, "Üst kenar (mm)", _marginTop);
        UiHelpers.Row(form, "Yatay aralık (mm)", _gapX);
        UiHelpers.Row(form, "Dikey aralık (mm)", _gapY);
        // Each field edit re-runs the summary, but not while the fields are being filled.
        foreach (var spin in new[] { _labelWidth, _labelHeight, _sheetWidth, _sheetHeight, _columns, _marginLeft, _marginTop, _gapX, _gapY })
            spin.EditValueChanged += (_, _) => { if (!_loading) UpdateSummary(); };

        _summary.Dock = DockStyle.Top;
        _summary.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _summary.Padding = new Padding(0, 8, 0, 8);

        var bar = UiHelpers.Buttons(
            UiHelpers.Button("Kaydet", (s, e) => Save(), primary: true),
            UiHelpers.Button("Tasarla", (s, e) => Design()),
            UiHelpers.Button("Sil", (s, e) => Delete()));

        _editor.Controls.Add(bar);
        _editor.Controls.Add(_summary);
        _editor.Controls.Add(form);
        // Stays disabled until SelectRow finds a template for the focused row.
        _editor.Enabled = false;
    }

    private void Reload(long? select = null)
    {
        // The flag must be set before binding, because rebinding moves the focused row and would
        // otherwise run SelectRow against a half-built list.
        _loading = true;
        var templates = _store.GetTemplates();
        UiHelpers.Bind(_grid, _view, new BindingList<Row>(templates.Select(t => new Row
        {
            Id = t.Id,
            Name = t.Name,
            Size = $"{t.LabelWidthMm:0.#} × {t.LabelHeightMm:0.#} mm",
            Columns = t.Columns,
        }).ToList()));
        _loading = false;
        // Selection priority: the requested id, then the template already shown, otherwise the
        // first row. An id that is no longer in the list falls back to row 0.
        var index = select is { } id ? templates.FindIndex(t => t.Id == id)
            : _current is { } cur ? templates.FindIndex(t => t.Id == cur.Id) : 0;
        _view.FocusedRowHandle = index >= 0 ? index : 0;
        SelectRow();
    }

    private void SelectRow()
    {
        // Reads the template again from the store instead of the grid row, so the form and the
        // clone in ReadFields carry the stored design and every size field.
        _current = _view.GetFocusedRow() is Row r ? _store.GetTemplates().FirstOrDefault(t => t.Id == r.Id) : null;
        _editor.Enabled = _current is not null;
        if (_current is null) return;
        _loading = true;
        _name.Text = _current.Name;
        // Resets to the placeholder so that picking any preset is always a change. ApplyPreset
        // also returns early here because of the flag.
        _preset.SelectedIndex = 0;
        ShowSizes(_current);
        _loading = false;
        // Runs once after all fields are filled, instead of once per spin change.
        UpdateSummary();
    }

    private void ShowSizes(LabelTemplate t)
    {
        _labelWidth.Value = t.LabelWidthMm;
        _labelHeight.Value = t.LabelHeightMm;
        _sheetWidth.Value = t.SheetWidthMm;
        _sheetHeight.Value = t.SheetHeightMm;
        _columns.Value = t.Columns;
        _marginLeft.Value = t.MarginLeftMm;
        _marginTop.Value = t.MarginTopMm;
        _gapX.Value = t.GapXMm;
        _gapY.Value = t.GapYMm;
    }

    /// <summary>Formdaki değerler, <see cref="_current"/>'ın kimliği ve tasarımıyla.</summary>
    private LabelTemplate ReadFields()
    {
        // The clone keeps the current template's Id and design. Only the fields below come from
        // the form. Callers must make sure _current is not null.
        var t = _current!.Clone();
        t.Name = _name.Text.Trim();
        t.LabelWidthMm = _labelWidth.Value;
        t.LabelHeightMm = _labelHeight.Value;
        t.SheetWidthMm = _sheetWidth.Value;
        t.SheetHeightMm = _sheetHeight.Value;
        // The spin allows 0 columns. SheetLayout.Validate is what reports it.
        t.Columns = (int)_columns.Value;
        t.MarginLeftMm = _marginLeft.Value;
        t.MarginTopMm = _marginTop.Value;
        t.GapXMm = _gapX.Value;
        t.GapYMm = _gapY.Value;
        return t;
    }

    private void ApplyPreset()
    {
        if (_loading || _current is null || _preset.SelectedIndex < 1) return;
        var t = ReadFields();
        // Subtracts 1 because combo item 0 is the placeholder. The preset is applied on top of the
        // form values, so any field it does not set keeps what the user typed.
        LabelPreset.All[_preset.SelectedIndex - 1].ApplyTo(t);
        // The flag is set so the nine spin updates cause one summary refresh instead of nine.
        _loading = true;
        ShowSizes(t);
        _loading = false;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        if (_current is null) return;
        var t = ReadFields();
        // The check always uses sheet mode, whatever the template will be used for.
        var problem = SheetLayout.Validate(t, PrintMode.Sheet);
        _summary.Text = problem is null
            ? $"A4 / tabaka: sayfa başına {SheetLayout.LabelsPerSheet(t)} etiket ({SheetLayout.Rows(t)} satır × {t.Columns} sütun) · sağ kenar {SheetLayout.RightMargin(t):0.#} mm"
            : "Tabaka yazdırmaya uygun değil: " + problem;
        _summary.Appearance.ForeColor = problem is null ? Color.SeaGreen : Color.DarkOrange;
    }

    private void NewTemplate()
    {
        using var dialog = UiHelpers.WithIcon(new XtraForm { Text = "Yeni etiket tasarımı", ClientSize = new Size(460, 130), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Padding = new Padding(12) });
        var form = UiHelpers.Form(110);
        var name = UiHelpers.Row(form, "Tasarım adı", new TextEdit { Text = "Raf etiketi" });
        var preset = UiHelpers.Row(form, "Hazır ölçü", UiHelpers.Combo(LabelPreset.All.Select(p => p.ToString()).ToArray()));
        var ok = UiHelpers.Button("Oluştur", (s, e) => { }, primary: true, width: 100);
        ok.DialogResult = DialogResult.OK;
        var bar = UiHelpers.Buttons(ok);
        bar.Dock = DockStyle.Bottom;
        dialog.Controls.Add(form);
        dialog.Controls.Add(bar);
        dialog.AcceptButton = ok;
        // Cancelling or leaving the name blank creates nothing.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || string.IsNullOrWhiteSpace(name.Text)) return;

        var template = new LabelTemplate { Name = name.Text.Trim() };
        // When no preset is picked, SelectedIndex is -1, so the first preset is used.
        LabelPreset.All[Math.Max(0, preset.SelectedIndex)].ApplyTo(template);
        // A new template is stored together with a default layout built for its size.
        template.Repx = LabelReportFactory.ToRepx(LabelReportFactory.CreateDefault(template));
        _store.SaveTemplate(template);
        Reload(select: template.Id);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Save()
    {
        if (_current is null) return;
        var template = ReadFields();
        // The name is already trimmed, so a name of only spaces is rejected here as well.
        if (template.Name.Length == 0) { UiHelpers.Warn(this, "Tasarım adı boş olamaz."); return; }
        _store.SaveTemplate(template);
        Reload(select: template.Id);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Design()
    {
        if (_current is null) return;
        // The unsaved form values go to the designer. A save there stores them, with the label
        // size replaced by the report page size. If nothing was saved, nothing is reloaded.
        if (!DesignerHost.Edit(ReadFields(), _store, FindForm())) return;
        Reload(select: _current.Id);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Delete()
    {
        if (_current is null || !UiHelpers.Confirm(this, $"“{_current.Name}” tasarımı silinsin mi?")) return;
        _store.DeleteTemplate(_current.Id);
        // Cleared before Reload so selection falls to the first row instead of searching for the
        // deleted id.
        _current = null;
        Reload();
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A grid row. Only Id is used to find the template again.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Size { get; set; } = "";
        public int Columns { get; set; }
    }
}
