// Stand-in for the DevExpress report preview, printing and designer: plain Windows Forms windows over
// the stand-in's own page drawing, and printing through System.Drawing.Printing. Only the members
// that StoreHelper calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.UserDesigner
{
    public enum ReportCommand { SaveFile, SaveFileAs }
    public enum ReportState { Opened, Changed, Saved }

    public interface ICommandHandler
    {
        bool CanHandleCommand(ReportCommand command, ref bool useNextHandler);
        void HandleCommand(ReportCommand command, object?[] args);
    }

    public class XRDesignPanel : Panel
    {
        public XtraReport? Report { get; internal set; }
        public ReportState ReportState { get; set; } = ReportState.Opened;
    }

    /// <summary>Runs a command through the handlers added to it, newest first.</summary>
    public class XRDesignMdiController
    {
        private readonly List<ICommandHandler> _handlers = new();
        public XRDesignPanel? ActiveDesignPanel { get; internal set; }
        public void AddCommandHandler(ICommandHandler handler) => _handlers.Insert(0, handler);

        internal void Execute(ReportCommand command)
        {
            foreach (var handler in _handlers)
            {
                var next = true;
                if (handler.CanHandleCommand(command, ref next)) handler.HandleCommand(command, new object?[0]);
                if (!next) return;
            }
        }
    }

    /// <summary>The designer window: the report and its controls in a list, the picked one in a
    /// property grid (bindings included), and the first page drawn with the sample data.</summary>
    public class DesignRibbonForm : XtraForm
    {
        private readonly XtraReport _report;
        private readonly ListBox _items = new() { Dock = DockStyle.Fill, IntegralHeight = false, FormattingEnabled = true };
        private readonly PropertyGrid _properties = new() { Dock = DockStyle.Fill, ToolbarVisible = false };
        private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gray };

        public DesignRibbonForm(XtraReport report)
        {
            _report = report;
            Size = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterParent;
            DesignMdiController.ActiveDesignPanel = new XRDesignPanel { Report = report, Dock = DockStyle.Fill };

            // This stub's designer offers only Save and Close, so handlers only ever get SaveFile
            // and never SaveFileAs.
            var save = new ToolStripButton("Kaydet");
            save.Click += (s, e) => DesignMdiController.Execute(ReportCommand.SaveFile);
            var close = new ToolStripButton("Kapat");
            close.Click += (s, e) => Close();
            var bar = new ToolStrip { Dock = DockStyle.Top };
            bar.Items.AddRange(new ToolStripItem[] { save, close });

            var left = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            left.Panel1.Controls.Add(_items);
            left.Panel2.Controls.Add(_properties);
            var split = new SplitContainer { Dock = DockStyle.Fill };
            Load += (s, e) => (split.SplitterDistance, left.SplitterDistance) = (380, 200);
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(_preview);
            DesignMdiController.ActiveDesignPanel.Controls.Add(split);
            Controls.Add(DesignMdiController.ActiveDesignPanel);
            Controls.Add(bar);

            _items.Items.Add(report);
            foreach (var band in report.Bands) AddItems(band);
            _items.Format += (s, e) => e.Value = e.ListItem is XtraReport ? "Rapor (sayfa)" : e.ListItem.ToString();
            _items.SelectedIndexChanged += (s, e) => _properties.SelectedObject = _items.SelectedItem;
            _properties.PropertyValueChanged += (s, e) => { DesignMdiController.ActiveDesignPanel.ReportState = ReportState.Changed; ShowPreview(); };
            _items.SelectedIndex = 0;
            ShowPreview();
        }

        public XRDesignMdiController DesignMdiController { get; } = new();

        private void AddItems(XRControl control)
        {
            _items.Items.Add(control);
            foreach (var c in control.Controls) AddItems(c);
        }

        private void ShowPreview()
        {
            _report.CreateDocument();
            _preview.Image?.Dispose();
            _preview.Image = _report.PageCount > 0 ? _report.RenderPage(0, 150) : null;
        }
    }
}

namespace DevExpress.XtraReports.UI
{
    using DevExpress.XtraReports.UserDesigner;

    public class ReportDesignTool : IDisposable
    {
        public ReportDesignTool(XtraReport report) => DesignRibbonForm = new DesignRibbonForm(report);
        public DesignRibbonForm DesignRibbonForm { get; }
        public void ShowRibbonDesignerDialog() => DesignRibbonForm.ShowDialog();
        public void Dispose() => DesignRibbonForm.Dispose();
    }

    /// <summary>Preview, print dialog and printing of a report's pages.</summary>
    public class ReportPrintTool : IDisposable
    {
        private readonly XtraReport _report;

        /// <summary>The report is laid out when its pages are first asked for.</summary>
        public ReportPrintTool(XtraReport report, bool createDocument)
        {
            _report = report;
            PreviewRibbonForm = new XtraForm { Text = "Baskı önizleme", Size = new Size(900, 700), StartPosition = FormStartPosition.CenterParent };
        }

        public PrintingSystem PrintingSystem { get; } = new();
        public Form PreviewRibbonForm { get; }

        /// <summary>
        /// The look-and-feel argument is ignored in this stub, and the preview form keeps its plain
        /// Windows Forms appearance.
        /// </summary>
        public void ShowRibbonPreviewDialog(UserLookAndFeel lookAndFeel)
        {
            var pages = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Gray, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            for (int i = 0; i < _report.PageCount; i++)
            {
                var image = _report.RenderPage(i, 96);
                pages.Controls.Add(new PictureBox { Image = image, Size = image.Size, Margin = new Padding(12) });
            }
            var print = new ToolStripButton("Yazdır…");
            print.Click += (s, e) =>
            {
                try { if (PrintDialog() == DialogResult.OK) PreviewRibbonForm.Close(); }
                catch (Exception ex) { MessageBox.Show(PreviewRibbonForm, ex.Message, PreviewRibbonForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            var count = new ToolStripLabel($"{_report.PageCount} sayfa");
            PreviewRibbonForm.Controls.Add(pages);
            var bar = new ToolStrip { Dock = DockStyle.Top };
            bar.Items.AddRange(new ToolStripItem[] { print, count });
            PreviewRibbonForm.Controls.Add(bar);
            PreviewRibbonForm.ShowDialog();
        }

        public DialogResult PrintDialog()
        {
            using var document = Document();
            using var dialog = new System.Windows.Forms.PrintDialog { Document = document, UseEXDialog = true };
            var result = dialog.ShowDialog(PreviewRibbonForm.Visible ? PreviewRibbonForm : null);
            if (result == DialogResult.OK) Print(document);
            return result;
        }

        public void Print(string printerName)
        {
            using var document = Document();
            document.PrinterSettings.PrinterName = printerName;
            Print(document);
        }

        private void Print(PrintDocument document)
        {
            document.Print();
            PrintingSystem.RaiseEndPrint();
        }

        /// <summary>A page of the printer for each page of the report, at the report's size.</summary>
        private PrintDocument Document()
        {
            var document = new PrintDocument { DocumentName = "Etiketler", OriginAtMargins = false };
            var hundredths = 100f / _report.UnitsPerInch;
            document.DefaultPageSettings.PaperSize = new PaperSize("Etiket", (int)Math.Round(_report.PageWidth * hundredths), (int)Math.Round(_report.PageHeight * hundredths));
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            int page = 0;
            document.BeginPrint += (s, e) => page = 0;
            document.PrintPage += (s, e) =>
            {
                // drawn at 300 DPI and placed at its size in inches: text in a print Graphics is unreliable under Mono
                using var image = _report.RenderPage(page++, 300);
                e.Graphics.PageUnit = GraphicsUnit.Inch;
                e.Graphics.DrawImage(image, new RectangleF(0, 0, _report.PageWidth / _report.UnitsPerInch, _report.PageHeight / _report.UnitsPerInch));
                e.HasMorePages = page < _report.PageCount;
            };
            return document;
        }

        public void Dispose() => PreviewRibbonForm.Dispose();
    }
}
