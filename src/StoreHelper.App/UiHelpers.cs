/*
 * Builds common WinForms and DevExpress pieces for the forms. These are a lazily loaded
 * application icon, a two-column caption/editor table filled row by row, buttons and button
 * strips, spin and combo editors, read-only grids with declared columns, and message boxes with a
 * fixed caption. Row and SetVisible share state through Control.Tag: Row stores the caption label
 * there and SetVisible reads it back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace StoreHelper.App;

/// <summary>Small helpers that keep repetitive DevExpress wiring out of the forms.</summary>
internal static class UiHelpers
{
    /// <summary>
    /// AppIcon fills this with ??=, so a failed load leaves it null and the load is tried again on
    /// the next read.
    /// </summary>
    private static Icon? _appIcon;

    /// <summary>The application icon.</summary>
    public static Icon? AppIcon => _appIcon ??= TryLoadAppIcon();

    private static Icon? TryLoadAppIcon()
    {
        try
        {
            // Extract allocates a fresh Icon, so keep one for the whole session.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Any failure yields null, which WithIcon treats as a reason to leave the form's
            // existing icon in place.
            return null;
        }
    }

    /// <summary>Stamps <see cref="AppIcon"/> on a window's title bar and returns it, so designer
    /// forms and dialogs created by hand don't fall back to the default Windows icon.</summary>
    public static T WithIcon<T>(this T form) where T : Form
    {
        if (AppIcon is not null)
        {
            form.Icon = AppIcon;
        }
        return form;
    }

    /// <summary>A two-column table layout: caption on the left, the editor on the right.</summary>
    public static TableLayoutPanel Form(int labelWidth = 150)
    {
        // Column 0 is fixed at labelWidth pixels and column 1 takes all remaining width. AutoSize
        // with Dock Top lets the table grow as rows are added.
        return new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(0, 4, 0, 4),
            ColumnStyles = { new ColumnStyle(SizeType.Absolute, labelWidth), new ColumnStyle(SizeType.Percent, 100) },
        };
    }

    /// <summary>Adds a labelled row; returns the new control so callers can keep a reference.</summary>
    public static T Row<T>(this TableLayoutPanel table, string caption, T control, int height = 28) where T : Control
    {
        // RowCount++ returns the count before incrementing, so the new row's index is the old
        // count (0 for the first row) and rows are appended in call order.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var label = new LabelControl
        {
            Text = caption,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 6, 6),
        };
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 3, 0, 3);
        control.MinimumSize = new Size(0, height);
        // The caption label is kept in Tag so that SetVisible can hide it together with the
        // control; a caller that overwrites Tag breaks that link.
        control.Tag = label;
        table.Controls.Add(label, 0, row);
        table.Controls.Add(control, 1, row);
        return control;
    }

    /// <summary>Shows or hides a control and the caption that goes with it.</summary>
    public static void SetVisible(Control control, bool visible)
    {
        control.Visible = visible;
        // A control not built by Row, or whose Tag holds something else, only has its own
        // visibility changed.
        if (control.Tag is Control caption)
        {
            caption.Visible = visible;
        }
    }

    public static SimpleButton Button(string text, EventHandler onClick, bool primary = false, int width = 0)
    {
        var button = new SimpleButton
        {
            Text = text,
            Margin = new Padding(0, 0, 8, 0),
            Height = 30,
        };
        // A positive width fixes the button size; 0 or less lets the button size to its text.
        if (width > 0)
        {
            button.Width = width;
        }
        else
        {
            button.AutoSize = true;
        }
        if (primary)
        {
            // A primary button differs only by a bold copy of its current appearance font.
            button.Appearance.Font = new Font(button.Appearance.Font, FontStyle.Bold);
        }
        button.Click += onClick;
        return button;
    }

    public static FlowLayoutPanel Buttons(params Control[] buttons)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 6, 0, 6),
        };
        panel.Controls.AddRange(buttons);
        return panel;
    }

    public static SpinEdit Number(decimal min, decimal max, decimal value, int decimals = 0)
    {
        var spin = new SpinEdit { Value = value };
        spin.Properties.MinValue = min;
        spin.Properties.MaxValue = max;
        // With decimals > 0 the editor accepts fractions, steps by 0.5 and masks with "n" plus the
        // count, so decimals 2 gives "n2". Otherwise it holds integers, steps by 1 and masks with
        // "n0". The mask is also used for display.
        spin.Properties.IsFloatValue = decimals > 0;
        spin.Properties.Increment = decimals > 0 ? 0.5m : 1m;
        spin.Properties.Mask.EditMask = decimals > 0 ? "n" + decimals : "n0";
        spin.Properties.Mask.UseMaskAsDisplayFormat = true;
        return spin;
    }

    public static ComboBoxEdit Combo(params string[] items)
    {
        var combo = new ComboBoxEdit();
        combo.Properties.Items.AddRange(items);
        // HideTextEditor limits input to picking from the list, with no free text.
        combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        // An empty item list leaves nothing selected.
        if (items.Length > 0)
        {
            combo.SelectedIndex = 0;
        }
        return combo;
    }

    public static void Bind(this GridControl grid, GridView view, object dataSource)
    {
        grid.DataSource = dataSource;
    }

    /// <summary>Declares columns as field/caption/width and makes the grid show exactly those.</summary>
    public static void Cols(GridView view, params (string Field, string Caption, int Width)[] columns)
    {
        // Turning off auto-population stops binding from adding a column for every data field, and
        // Clear drops columns from an earlier call, so only the listed columns remain. For
        // example, ("Code", "Kod", 80) adds one 80-wide column captioned Kod bound to Code.
        view.OptionsBehavior.AutoPopulateColumns = false;
        view.Columns.Clear();
        foreach (var (field, caption, width) in columns)
        {
            var column = view.Columns.AddField(field);
            column.Caption = caption;
            column.Width = width;
            column.Visible = true;
        }
    }

    /// <summary>Creates a read-only GridView as the grid's main view. Callers bind data with
    /// <see cref="Bind"/> and columns with <see cref="Cols"/>.</summary>
    public static GridView SimpleGrid(GridControl grid, bool multiSelect = false, bool findPanel = false)
    {
        var view = new GridView(grid);
        grid.MainView = view;
        grid.ViewCollection.Add(view);
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;
        view.OptionsView.ColumnAutoWidth = true;
        view.OptionsView.ShowIndicator = false;
        view.OptionsFind.AlwaysVisible = findPanel;
        view.OptionsFind.FindNullPrompt = "Ürün kodu, adı, barkodu ara…";
        view.OptionsFind.ShowCloseButton = false;
        view.OptionsFind.ShowFindButton = false;
        view.OptionsFind.ShowClearButton = false;
        // The find panel applies its filter after a 250 ms delay rather than on every keystroke.
        view.OptionsFind.FindDelay = 250;
        if (multiSelect)
        {
            // CheckBoxRowSelect gives each row a check box that drives the multi-row selection.
            view.OptionsSelection.MultiSelect = true;
            view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CheckBoxRowSelect;
        }
        return view;
    }

    public static void Info(IWin32Window owner, string text) =>
        XtraMessageBox.Show(owner, text, "StoreHelper",
            MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Warn(IWin32Window owner, string text) =>
        XtraMessageBox.Show(owner, text, "StoreHelper",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

    public static void Error(IWin32Window owner, string text) =>
        XtraMessageBox.Show(owner, text, "StoreHelper",
            MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Returns true only when the dialog result is Yes; any other result gives false.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string text) =>
        XtraMessageBox.Show(owner, text, "StoreHelper",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}
