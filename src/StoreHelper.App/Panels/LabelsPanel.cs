using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using StoreHelper.App.Reports;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using StoreHelper.Core.Labels;

namespace StoreHelper.App.Panels
{
    /// <summary>
    /// Left side lists active products from the local cache. Right side holds the print list with
    /// template, print type, skipped cells and printer. These choices persist in store settings
    /// under labels.*.
    /// </summary>
    public sealed class LabelsPanel : XtraUserControl
    {
        private readonly GridControl _productsGrid = new GridControl();
        private readonly GridControl _listGrid = new GridControl();
        private GridView _productsView;
        private GridView _listView;
        private readonly BindingList<PrintRow> _rows = new BindingList<PrintRow>();

        private readonly LabelControl _productsTitle = new LabelControl();
        private readonly TextEdit _scan = new TextEdit();
        private readonly LabelControl _scanInfo = new LabelControl();

        private readonly ComboBoxEdit _template = new ComboBoxEdit();
        private readonly RadioGroup _mode = new RadioGroup();
        /// <summary>
        /// Empty cells to leave at the start of a sheet, 0 to 500; used only in sheet mode.
        /// </summary>
        private readonly SpinEdit _skip = UiHelpers.Number(0, 500, 0, 0);
        private readonly ComboBoxEdit _printer = new ComboBoxEdit();
        private readonly LabelControl _summary = new LabelControl();
        private Control _skipRow, _printerRow;

        private readonly AppSession _session;
        private List<LabelTemplate> _templates = new List<LabelTemplate>();
        private List<Product> _products = new List<Product>();

        public LabelsPanel(AppSession session)
        {
            _session = session;
            Dock = DockStyle.Fill;
            BuildUi();
            // ProductsChanged can arrive from a worker thread, hence BeginInvoke. BeginInvoke
            // cannot be used before the handle exists, and the constructor's own load below covers
            // that case.
            _session.ProductsChanged += (s, e) => { if (IsHandleCreated) BeginInvoke((Action)ReloadProducts); };
            ReloadProducts();
            // Templates load after BuildUi, so RestoreChoice has run by the time the first
            // template selection triggers SaveChoice.
            ReloadTemplates();
        }

        // ---------------------------------------------------------------------
        // build
        private void BuildUi()
        {
            var split = new SplitContainerControl
            {
                Dock = DockStyle.Fill,
                Horizontal = true,
                SplitterPosition = 620,
                FixedPanel = SplitFixedPanel.None,
            };
            split.Panel1.Text = "Ürünler";
            split.Panel2.Text = "Basım listesi";
            Controls.Add(split);

            // ---------- üst: ürün seçimi ----------
            _productsView = UiHelpers.SimpleGrid(_productsGrid, findPanel: true, multiSelect: true);
            UiHelpers.Cols(_productsView,
                ("Code", "Kod", 110), ("Name", "Ürün adı", 260), ("Price", "Fiyat (KDV dahil)", 130),
                ("Unit", "Birim", 80), ("Category", "Kategori", 130), ("Barcodes", "Barkodlar", 170));
            _productsGrid.Dock = DockStyle.Fill;
            _productsView.DoubleClick += (s, e) => AddSelected();

            _productsTitle.Dock = DockStyle.Top;
            _productsTitle.Padding = new Padding(2, 4, 0, 6);
            _productsTitle.Appearance.Font = new Font("Segoe UI Semibold", 10f);

            var addBar = UiHelpers.Buttons(
                UiHelpers.Button("Seçilenleri listeye ekle  →", (s, e) => AddSelected(), primary: true),
                UiHelpers.Button("Fiyatı değişenleri ekle", (s, e) => AddChangedPrices()));
            addBar.Dock = DockStyle.Bottom;

            // Added first so it is docked last and fills the space left by the button bar and
            // title.
            split.Panel1.Controls.Add(_productsGrid);
            split.Panel1.Controls.Add(addBar);
            split.Panel1.Controls.Add(_productsTitle);

            // ---------- alt: basım listesi + ayarlar ----------
            _listView = UiHelpers.SimpleGrid(_listGrid, findPanel: false, multiSelect: false);
            _listGrid.Dock = DockStyle.Fill;
            UiHelpers.Cols(_listView,
                ("Code", "Kod", 90), ("Name", "Ürün", 200), ("Price", "Fiyat", 80), ("Copies", "Adet", 70));
            // PrintRow raises no property-change notifications, so only adds, removes and clears
            // raise ListChanged. Edits to existing rows need RefreshDataSource and an explicit
            // UpdateSummary.
            UiHelpers.Bind(_listGrid, _listView, _rows);
            _listView.Columns["Price"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _listView.Columns["Price"].DisplayFormat.FormatString = "N2";
            _listView.Columns["Copies"].OptionsColumn.AllowEdit = true;
            // Copies typed in the grid are limited to 1 to 999.
            var copyEdit = new DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit { MinValue = 1, MaxValue = 999 };
            copyEdit.Mask.EditMask = "n0";
            _listGrid.RepositoryItems.Add(copyEdit);
            _listView.Columns["Copies"].ColumnEdit = copyEdit;
            _listView.OptionsBehavior.Editable = true;
            _listView.OptionsView.ShowAutoFilterRow = false;
            // Grid edits to Copies raise no ListChanged, so the summary is also updated from here.
            _listView.CellValueChanged += (s, e) => UpdateSummary();
            _rows.ListChanged += (s, e) => UpdateSummary();

            _scan.Properties.NullValuePrompt = "Barkod okutun veya ürün kodu yazıp Enter'a basın";
            _scan.Dock = DockStyle.Top;
            _scan.Margin = new Padding(0, 0, 0, 4);
            // SuppressKeyPress keeps the Enter from going on to the editor once the scan is
            // handled.
            _scan.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ScanAdd(); } };
            _scanInfo.Dock = DockStyle.Top;
            _scanInfo.Padding = new Padding(2, 2, 0, 4);

            var listBar = UiHelpers.Buttons(
                UiHelpers.Button("Seçili satırı sil", (s, e) => { if (_listView.FocusedRowHandle >= 0) _rows.RemoveAt(_listView.GetDataSourceRowIndex(_listView.FocusedRowHandle)); }),
                UiHelpers.Button("Listeyi temizle", (s, e) => _rows.Clear()));
            listBar.Dock = DockStyle.Bottom;

            var form = UiHelpers.Form(130);
            form.Dock = DockStyle.Bottom;
            UiHelpers.Row(form, "Etiket tasarımı", _template);
            _template.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _template.SelectedIndexChanged += (s, e) => { SaveChoice(); UpdateSummary(); };

            // Item values are the PrintMode numbers; Mode reads them back.
            _mode.Properties.Items.AddRange(new[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem((int)PrintMode.SingleLabel, "Etiket yazıcısı / rulo (her etiket ayrı sayfa)"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem((int)PrintMode.Sheet,  "A4 / tabaka yazıcısı (ızgara)"),
            });
            _mode.Properties.Columns = 1;
            _mode.EditValue = (int)PrintMode.SingleLabel;
            _mode.SelectedIndexChanged += (s, e) => { UpdateModeVisibility(); SaveChoice(); UpdateSummary(); };
            UiHelpers.Row(form, "Yazdırma türü", _mode, 52);

            _skipRow = UiHelpers.Row(form, "İlk boş hücre sayısı", _skip);

            _printer.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            // Index 0 is the ask-when-printing entry, so an index above 0 always means a named
            // installed printer.
            _printer.Properties.Items.Add("(Yazdırırken sor)");
            foreach (var p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _printer.Properties.Items.Add(p);
            _printer.SelectedIndex = 0;
            // Hooked after the initial selection so that setting index 0 here does not save a
            // choice.
            _printer.SelectedIndexChanged += (s, e) => SaveChoice();
            _printerRow = UiHelpers.Row(form, "Yazıcı", _printer);

            _skip.EditValueChanged += (s, e) => UpdateSummary();

            _summary.Dock = DockStyle.Top;
            _summary.Padding = new Padding(2, 6, 0, 2);
            _summary.Appearance.Font = new Font("Segoe UI Semibold", 9.5f);

            var go = UiHelpers.Buttons(
                UiHelpers.Button("Önizleme", (s, e) => Print(preview: true), width: 120),
                UiHelpers.Button("Yazdır", (s, e) => Print(preview: false), primary: true, width: 120));
            go.Dock = DockStyle.Bottom;

            split.Panel2.Controls.Add(_listGrid);
            split.Panel2.Controls.Add(_scanInfo);
            split.Panel2.Controls.Add(_scan);
            split.Panel2.Controls.Add(listBar);
            split.Panel2.Controls.Add(_summary);
            split.Panel2.Controls.Add(form);
            split.Panel2.Controls.Add(go);

            // Runs after every handler is attached. Setting the mode here fires SaveChoice, and
            // the early return in SaveChoice makes that call do nothing until templates are
            // loaded.
            RestoreChoice();
            UpdateModeVisibility();
        }

        // ---------------------------------------------------------------------
        // ürünler
        public void ReloadProducts()
        {
            // Inactive products are not shown here and are not offered by the sample fill or the
            // price-change check; scanning looks up the store directly.
            _products = _session.Store.GetProducts().Where(p => p.Active).ToList();
            UiHelpers.Bind(_productsGrid, _productsView,
                new BindingList<ProductRow>(_products.Select(p => new ProductRow(p)).ToList()));
            _productsView.Columns["Price"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _productsView.Columns["Price"].DisplayFormat.FormatString = "N2";
            var synced = _session.Store.ProductsSyncedAt();
            _productsTitle.Text = _products.Count == 0
                ? "Ürün yok — üstteki \"Ürünleri eşitle\" ile kernel'den çekin."
                : string.Format("Ürünler ({0:N0})", _products.Count) + (synced.HasValue ? string.Format(" · son eşitleme {0:dd.MM.yyyy HH:mm}", synced) : "");
            // liste satırları elimizdeki ürünle eşleşsin (ürün değişmiş olabilir)
            foreach (var row in _rows)
            {
                // Rows are matched by code; a row whose code is no longer among the active
                // products keeps its old name and price.
                var p = _products.FirstOrDefault(x => x.Code == row.Code);
                // Refreshing Price here also changes what LogPrinted records later.
                if (p != null) { row.Product = p; row.Name = p.Name; row.Price = p.GrossPrice; }
            }
            // Needed because the row edits above raise no change notifications.
            _listGrid.RefreshDataSource();
        }

        public void ReloadTemplates()
        {
            // On the first call nothing is selected, so the saved name is used. A renamed or
            // deleted template falls back to the first one.
            var keep = _template.EditValue as string ?? _session.Store.GetSetting("labels.template", "");
            _templates = _session.Store.GetTemplates();
            _template.Properties.Items.Clear();
            _template.Properties.Items.AddRange(_templates.Select(t => t.Name).ToArray());
            var idx = _templates.FindIndex(t => t.Name == keep);
            if (idx >= 0) _template.SelectedIndex = idx;
            else if (_templates.Count > 0) _template.SelectedIndex = 0;
            UpdateSummary();
        }

        /// <summary>İlk ürünlerden örnek bir liste ekler (her birinden 2 adet).</summary>
        public void FillSample(int count)
        {
            // Goes through AddProduct, so a product already in the list gets 2 more copies rather
            // than a second row.
            foreach (var p in _products.Take(count)) AddProduct(p, 2);
        }

        // ---------------------------------------------------------------------
        // satırlar
        private sealed class PrintRow
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public decimal Price { get; set; }
            /// <summary>
            /// New rows default to one copy.
            /// </summary>
            public int Copies { get; set; } = 1;
            /// <summary>
            /// Hidden from the grid's generated columns but kept for printing.
            /// </summary>
            [Browsable(false)] public Product Product { get; set; }
        }

        private sealed class ProductRow
        {
            public ProductRow(Product p)
            {
                Product = p; Code = p.Code; Name = p.Name; Price = p.GrossPrice;
                Unit = p.UnitName; Category = p.CategoryName; Barcodes = p.BarcodesText;
            }
            public string Code { get; } public string Name { get; } public decimal Price { get; }
            public string Unit { get; } public string Category { get; } public string Barcodes { get; }
            public Product Product { get; }
        }

        private void AddProduct(Product p, int copies = 1)
        {
            // The list holds at most one row per product code; adding the same code again raises
            // its count.
            var existing = _rows.FirstOrDefault(r => r.Code == p.Code);
            // Changing Copies raises no ListChanged, so the grid and summary are refreshed by
            // hand. The Add below updates the summary through ListChanged.
            if (existing != null) { existing.Copies += copies; _listGrid.RefreshDataSource(); UpdateSummary(); return; }
            _rows.Add(new PrintRow { Code = p.Code, Name = p.Name, Price = p.GrossPrice, Copies = copies, Product = p });
        }

        private void AddSelected()
        {
            var take = _productsView.GetSelectedRows().Select(h => _productsView.GetRow(h) as ProductRow).Where(r => r != null).ToList();
            // With no selection, only the focused row is added.
            if (take.Count == 0 && _productsView.FocusedRowHandle >= 0 && _productsView.GetFocusedRow() is ProductRow one) take.Add(one);
            foreach (var r in take) AddProduct(r.Product, 1);
            // Clears the selection so the next click does not add the same products again.
            _productsView.ClearSelection();
        }

        /// <summary>Son basımdan bu yana fiyatı değişen ürünleri ekler (log'a göre).</summary>
        private void AddChangedPrices()
        {
            // Last printed price by code, from the print log; products never printed are absent
            // and so never count as changed.
            var last = _session.Store.LastPrintedPrices();
            // For example, a product last printed at 12.50 and now at 13.00 is added. One still at
            // 12.50, or never printed, is skipped.
            var changed = _products.Where(p => last.TryGetValue(p.Code, out var old) && old != p.GrossPrice).ToList();
            if (changed.Count == 0) { UiHelpers.Info(this, "Son basımdan beri fiyatı değişen (daha önce etiketi basılmış) ürün yok."); return; }
            foreach (var p in changed) AddProduct(p, 1);
        }

        private void ScanAdd()
        {
            // Whatever the scanner or user typed, trimmed; blank input is ignored.
            var code = _scan.Text.Trim();
            if (code.Length == 0) return;
            // Looked up through the store, not through the active-only list shown on the left.
            var p = _session.Store.FindByCode(code);
            if (p == null) { _scanInfo.Text = "“" + code + "” bulunamadı."; _scanInfo.Appearance.ForeColor = Color.Firebrick; }
            else { AddProduct(p); _scanInfo.Text = string.Format("Eklendi: {0} — {1:N2} ₺", p.Name, p.GrossPrice); _scanInfo.Appearance.ForeColor = Color.SeaGreen; }
            _scan.SelectAll();
            // Emptied either way so the next scan starts clean.
            _scan.Text = "";
        }

        // ---------------------------------------------------------------------
        // seçimler
        private PrintMode Mode => Convert.ToInt32(_mode.EditValue) == (int)PrintMode.Sheet ? PrintMode.Sheet : PrintMode.SingleLabel;
        /// <summary>
        /// Bounds-checked because the combo and _templates are refilled separately; null when
        /// nothing is selected.
        /// </summary>
        private LabelTemplate SelectedTemplate => _template.SelectedIndex >= 0 && _template.SelectedIndex < _templates.Count ? _templates[_template.SelectedIndex] : null;

        private void UpdateModeVisibility()
        {
            var sheet = Mode == PrintMode.Sheet;
            // Skipped cells only apply to sheets.
            UiHelpers.SetVisible(_skipRow, sheet);
        }

        private void SaveChoice()
        {
            // Skips the calls made while the constructor restores choices, before any template
            // exists. Saving at that point would overwrite the stored printer with the
            // not-yet-restored default.
            if (!IsHandleCreated && _template.SelectedIndex < 0) return;
            var s = _session.Store;
            if (SelectedTemplate != null) s.SetSetting("labels.template", SelectedTemplate.Name);
            // Stored as the PrintMode number; RestoreChoice treats only "1" as sheet and anything
            // else as single label.
            s.SetSetting("labels.mode", Convert.ToInt32(_mode.EditValue).ToString());
            // An empty value means ask when printing.
            s.SetSetting("labels.printer", _printer.SelectedIndex > 0 ? _printer.Text : "");
        }

        private void RestoreChoice()
        {
            _mode.EditValue = _session.Store.GetSetting("labels.mode", "0") == "1" ? (int)PrintMode.Sheet : (int)PrintMode.SingleLabel;
            var saved = _session.Store.GetSetting("labels.printer", "");
            // A saved printer that is no longer installed falls back to asking.
            var idx = saved.Length == 0 ? -1 : _printer.Properties.Items.IndexOf(saved);
            _printer.SelectedIndex = idx >= 0 ? idx : 0;
        }

        // ---------------------------------------------------------------------
        // yazdır
        private void UpdateSummary()
        {
            // One label per copy across all rows.
            var copies = _rows.Sum(r => r.Copies);
            var t = SelectedTemplate;
            var text = string.Format("{0} ürün · {1} etiket", _rows.Count, copies);
            if (t != null && Mode == PrintMode.Sheet)
            {
                // Skipped cells use sheet positions too. For example, 5 labels after 3 skipped
                // cells need 8 slots.
                var slots = copies + Convert.ToInt32(_skip.Value);
                var per = SheetLayout.LabelsPerSheet(t);
                // A layout with no labels per sheet gets no page count.
                if (per > 0) text += string.Format(" · {0} sayfa ({1} etiket/sayfa)", SheetLayout.Sheets(t, slots), per);
            }
            _summary.Text = text;
        }

        private void Print(bool preview)
        {
            var template = SelectedTemplate;
            if (template == null) { UiHelpers.Warn(this, "Önce \"Etiket tasarımları\" sekmesinden bir etiket tasarımı oluşturun."); return; }
            if (_rows.Count == 0) { UiHelpers.Warn(this, "Basım listesi boş. Soldan ürün seçip listeye ekleyin."); return; }
            // Checked before building, so an unsuitable template gets a message instead of a
            // failed report.
            var problem = SheetLayout.Validate(template, Mode);
            if (problem != null) { UiHelpers.Warn(this, "“" + template.Name + "” bu yazdırma türü için uygun değil:\n" + problem); return; }

            try
            {
                // The skip count only applies in sheet mode.
                var items = LabelPlan.Expand(_rows.Select(r => new PrintLine { Product = r.Product, Copies = r.Copies }),
                                             Mode == PrintMode.Sheet ? Convert.ToInt32(_skip.Value) : 0, DateTime.Now);
                using (var report = LabelReportFactory.Build(template, Mode, items))
                using (var tool = new DevExpress.XtraReports.UI.ReportPrintTool(report, false))
                {
                    // The log is written from the printing system's EndPrint event, using the list
                    // as it is at that moment.
                    tool.PrintingSystem.EndPrint += (s, e) => LogPrinted();
                    // Index 0 is the ask entry.
                    var printer = _printer.SelectedIndex > 0 ? _printer.Text : null;
                    if (preview)
                    {
                        if (tool.PreviewRibbonForm != null) UiHelpers.WithIcon(tool.PreviewRibbonForm);
                        tool.ShowRibbonPreviewDialog(DevExpress.LookAndFeel.UserLookAndFeel.Default);
                    }
                    else if (printer != null) tool.Print(printer);
                    else tool.PrintDialog();
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or printing the report is reported here.
                UiHelpers.Error(this, "Etiket yazdırılamadı:\n" + ex.Message);
            }
        }

        private void LogPrinted()
        {
            // The row's price is the value AddChangedPrices later compares against.
            foreach (var r in _rows) _session.Store.LogPrint(r.Code, r.Price, r.Copies);
        }
    }
}
