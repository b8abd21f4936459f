/*
 * Drives the main window's labels and templates tabs through their real controls against a
 * temporary Store, then checks the print list and the database. Each test gets a new database in
 * its own temp folder with three products and a shown MainForm, and the folder is deleted on
 * dispose. Controls are found by walking the control tree and matching visible text, so changed
 * captions break these tests. Modal dialogs are answered by a timer started before the click that
 * opens them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using StoreHelper.App;
using StoreHelper.App.Reports;
using StoreHelper.Core;
using StoreHelper.Core.Data;
using StoreHelper.Core.Labels;
using Xunit;

// libgdiplus (fonts, text) is not safe to use from several threads at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoreHelper.Tests;

/// <summary>The labels and templates tabs, driven through their own controls in the main window.</summary>
public class PanelJobsTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance means no two tests share a database.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly Store _store;
    readonly MainForm _main;

    public PanelJobsTests()
    {
        _store = new Store(Path.Combine(_dir, "store.db"));
        // C has a barcode to scan; A and B have prices that the print log below is compared
        // against.
        _store.ReplaceProducts(new[] { new Product { Code = "A", GrossPrice = 10m }, new Product { Code = "B", GrossPrice = 20m }, new Product { Code = "C", Barcodes = { "8690000000033" } } });
        // The form is shown so its controls are created and respond to clicks and keys; it stays
        // off the taskbar.
        _main = new MainForm(new AppSession(_store)) { ShowInTaskbar = false };
        _main.Show();
    }

    public void Dispose()
    {
        // The window closes before the store is disposed, since its session holds the store.
        _main.Close();
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Walks the tree depth first, each control before its children, at any depth.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// First throws if no button has this caption, which fails the test.
    /// </summary>
    static void Click(Control panel, string text) => All(panel).OfType<SimpleButton>().First(b => b.Text == text).PerformClick();

    /// <summary>Answers the next window that matches from inside its modal loop.</summary>
    static void Answer(Func<Form, bool> match, Action<Form> answer)
    {
        // A WinForms timer ticks on the UI thread's message loop, so it still fires inside the
        // modal loop of the dialog the next click opens. Without it, that click would never
        // return. It disposes itself on the first match, so it answers one window only.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(match) is not { } form) return;
            timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    [Fact]
    public void Print_list_adds_scanned_codes_and_products_whose_price_changed()
    {
        // A was last printed at its current price 10; B was printed at 15 but now costs 20, so
        // only B counts as changed; C was never printed.
        _store.LogPrint("A", 10m, 1);
        _store.LogPrint("B", 15m, 1);
        // The scan box is found by its prompt text and the print list by its Adet column.
        var scan = All(_main).OfType<TextEdit>().First(t => t.Properties.NullValuePrompt.StartsWith("Barkod"));
        var list = All(_main).OfType<DataGridView>().First(t => t.Columns.Cast<DataGridViewColumn>().Any(c => c.HeaderText == "Adet"));
        // Cell 0 holds the code and cell 3 the copy count, as the expected C×2 shows.
        string[] Rows() => list.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}×{r.Cells[3].Value}").ToArray();
        void Enter(string text)
        {
            scan.Text = text;
            // OnKeyDown is protected, so reflection calls it to deliver Return as if it were
            // typed, which makes the panel look up the entered text.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(scan, new object[] { new KeyEventArgs(Keys.Return) });
        }

        Enter("8690000000033");
        // Scanning the same barcode again is expected to raise its count rather than add a second
        // row.
        Enter("8690000000033");
        Assert.Equal(new[] { "C×2" }, Rows());
        // An unknown code adds no row; it only shows a not-found message.
        Enter("YOK");
        Assert.Contains(All(_main), c => c is LabelControl && c.Text == "“YOK” bulunamadı.");
        Click(_main, "Fiyatı değişenleri ekle");
        // Only B is added, with 1 copy, after C; A's price has not changed since its last print.
        Assert.Equal(new[] { "C×2", "B×1" }, Rows());
    }

    [Fact]
    public void New_template_from_a_preset_is_stored_with_its_layout_and_delete_removes_it()
    {
        // The dialog picks index 8 in its combo box, so the test expects the combo to list presets
        // in LabelPreset.All order.
        var preset = LabelPreset.All[8];
        _main.SelectTab(1);
        var panel = All(_main).OfType<StoreHelper.App.Panels.TemplatesPanel>().Single();
        // The answer is set up before the click because the click opens the dialog modally and
        // returns only after it closes.
        Answer(f => f.Text == "Yeni etiket tasarımı", dialog =>
        {
            All(dialog).OfType<TextEdit>().First().Text = "Küçük raf";
            All(dialog).OfType<ComboBoxEdit>().First().SelectedIndex = 8;
            Click(dialog, "Oluştur");
        });
        Click(panel, "Yeni tasarım");

        var saved = Assert.Single(_store.GetTemplates());
        Assert.Equal(("Küçük raf", preset.Width, preset.Height, preset.Columns), (saved.Name, saved.LabelWidthMm, saved.LabelHeightMm, saved.Columns));
        // The stored report layout is loaded again to check that the report itself carries the
        // preset's label size, not only the database columns.
        using (var report = LabelReportFactory.LoadOrCreate(new LabelTemplate { Repx = saved.Repx }))
            Assert.Equal((preset.Width, preset.Height), LabelReportFactory.LabelSizeMm(report));
        // The labels tab's template combo is found through a sibling caption; it is expected to
        // list the new template at once.
        var labelsTemplate = All(_main).OfType<ComboBoxEdit>().First(c => c.Parent.Controls.Cast<Control>().Any(l => l.Text == "Etiket tasarımı"));
        Assert.Equal(new object[] { "Küçük raf" }, labelsTemplate.Properties.Items.Cast<object>());

        // The confirmation box is matched by its caption; setting DialogResult on a modal form
        // closes it, as if Yes were clicked.
        Answer(f => f.Text == "StoreHelper", box => box.DialogResult = DialogResult.Yes);
        Click(panel, "Sil");
        Assert.Empty(_store.GetTemplates());
        Assert.Empty(labelsTemplate.Properties.Items);
    }
}
