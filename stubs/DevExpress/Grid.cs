// Stand-in for the DevExpress XtraGrid (WinForms): a find box over a DataGridView in virtual mode that
// shows the rows of the bound list in the declared columns; only the members that StoreHelper calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public class GridControl : UserControl
    {
        private object? _dataSource;
        internal readonly DataGridView Table = new()
        {
            Dock = DockStyle.Fill, VirtualMode = true, AutoGenerateColumns = false, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            BackgroundColor = System.Drawing.SystemColors.Window, AllowUserToResizeRows = false,
        };
        internal readonly TextEdit FindBox = new() { Dock = DockStyle.Top, Visible = false };

        public GridControl()
        {
            Controls.Add(Table);
            Controls.Add(FindBox);
        }

        public GridView? MainView { get; set; }
        public List<GridView> ViewCollection { get; } = new();
        public List<RepositoryItem> RepositoryItems { get; } = new();

        public object? DataSource
        {
            set
            {
                if (_dataSource is IBindingList old) old.ListChanged -= OnListChanged;
                _dataSource = value;
                if (_dataSource is IBindingList list) list.ListChanged += OnListChanged;
                MainView?.Populate(true);
            }
        }

        internal IList Rows => _dataSource as IList ?? new object[0];

        public void RefreshDataSource() => MainView?.Populate(false);

        private void OnListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType != ListChangedType.ItemChanged) RefreshDataSource();
            else Table.Invalidate();
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public sealed class FocusedRowChangedEventArgs : EventArgs { }
    public sealed class CellValueChangedEventArgs : EventArgs { }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum GridMultiSelectMode { CheckBoxRowSelect }

    public sealed class OptionsColumn { public bool AllowEdit { get; set; } = true; }

    public sealed class GridColumn
    {
        internal GridColumn(string field) => FieldName = field;
        public string FieldName { get; }
        public string Caption { get; set; } = "";
        public int Width { get; set; } = 75;
        public bool Visible { get; set; }
        public FormatInfo DisplayFormat { get; } = new();
        public OptionsColumn OptionsColumn { get; } = new();
        public RepositoryItem? ColumnEdit { get; set; }
    }

    public sealed class GridColumnCollection : List<GridColumn>
    {
        public GridColumn AddField(string field) { var c = new GridColumn(field); Add(c); return c; }
        /// <summary>
        /// A field name with no column throws InvalidOperationException from First in this stub,
        /// whereas the DevExpress indexer gives null.
        /// </summary>
        public GridColumn this[string field] => this.First(c => c.FieldName == field);
    }

    /// <summary>
    /// AutoPopulateColumns is only stored: this stub never creates columns from the bound rows and
    /// shows only the declared visible columns, while DevExpress generates columns when none are
    /// declared.
    /// </summary>
    public sealed class OptionsBehavior { public bool Editable { get; set; } = true; public bool AutoPopulateColumns { get; set; } = true; }
    public sealed class OptionsView { public bool ShowGroupPanel { get; set; } public bool ColumnAutoWidth { get; set; } public bool ShowIndicator { get; set; } public bool ShowAutoFilterRow { get; set; } }
    /// <summary>
    /// MultiSelectMode is only stored; no check-box column appears in this stub, unlike DevExpress
    /// CheckBoxRowSelect.
    /// </summary>
    public sealed class OptionsSelection { public bool MultiSelect { get; set; } public GridMultiSelectMode MultiSelectMode { get; set; } }
    public sealed class OptionsFind
    {
        public bool AlwaysVisible { get; set; }
        public string FindNullPrompt { get; set; } = "";
        public bool ShowCloseButton { get; set; }
        public bool ShowFindButton { get; set; }
        public bool ShowClearButton { get; set; }
        /// <summary>
        /// FindDelay and the find panel's close, find and clear button options are only stored;
        /// this stub filters again on every change of the find text instead of after the delay.
        /// </summary>
        public int FindDelay { get; set; }
    }

    /// <summary>The grid's rows: a row handle is a shown row, whose source index is kept in _shown.</summary>
    public class GridView
    {
        private readonly GridControl _grid;
        private DataGridView Table => _grid.Table;
        private List<int> _shown = new();
        private List<GridColumn> _visible = new();
        private int _focused = -1;

        public GridView(GridControl grid)
        {
            _grid = grid;
            Table.CellValueNeeded += (s, e) => e.Value = Read(e.RowIndex, _visible[e.ColumnIndex]);
            Table.CellValuePushed += (s, e) => Write(e.RowIndex, _visible[e.ColumnIndex], e.Value);
            Table.CellBeginEdit += (s, e) => e.Cancel = !OptionsBehavior.Editable || !_visible[e.ColumnIndex].OptionsColumn.AllowEdit;
            Table.CellFormatting += (s, e) =>
            {
                var format = _visible[e.ColumnIndex].DisplayFormat.FormatString;
                if (format.Length > 0 && e.Value is IFormattable f) { e.Value = f.ToString(format, CultureInfo.CurrentCulture); e.FormattingApplied = true; }
            };
            Table.CurrentCellChanged += (s, e) => Focus(Table.CurrentCell?.RowIndex ?? -1);
            Table.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) DoubleClick?.Invoke(this, EventArgs.Empty); };
            _grid.FindBox.TextChanged += (s, e) => Populate(false);
        }

        public GridColumnCollection Columns { get; } = new();
        public OptionsBehavior OptionsBehavior { get; } = new();
        public OptionsView OptionsView { get; } = new();
        public OptionsSelection OptionsSelection { get; } = new();
        public OptionsFind OptionsFind { get; } = new();

        public event EventHandler? DoubleClick;
        public event FocusedRowChangedEventHandler? FocusedRowChanged;
        public event CellValueChangedEventHandler? CellValueChanged;

        public int FocusedRowHandle
        {
            get => _focused;
            set
            {
                if (value < 0 || value >= _shown.Count || _visible.Count == 0) return;
                Table.CurrentCell = Table.Rows[value].Cells[0];
                Focus(value);
            }
        }

        public object? GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < _shown.Count ? _grid.Rows[_shown[rowHandle]] : null;
        public object? GetFocusedRow() => GetRow(_focused);
        public int GetDataSourceRowIndex(int rowHandle) => rowHandle >= 0 && rowHandle < _shown.Count ? _shown[rowHandle] : -1;
        public int[] GetSelectedRows() => Table.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToArray();
        public void ClearSelection() => Table.ClearSelection();

        private void Focus(int handle)
        {
            if (handle == _focused) return;
            _focused = handle;
            FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs());
        }

        /// <summary>Shows the bound list again: the declared columns, and the rows the find text keeps.</summary>
        internal void Populate(bool columns)
        {
            if (columns || Table.Columns.Count != Columns.Count(c => c.Visible))
            {
                _visible = Columns.Where(c => c.Visible).ToList();
                Table.Columns.Clear();
                foreach (var c in _visible)
                    Table.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Caption, Width = c.Width, FillWeight = c.Width, SortMode = DataGridViewColumnSortMode.NotSortable });
                Table.AutoSizeColumnsMode = OptionsView.ColumnAutoWidth ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
                Table.RowHeadersVisible = OptionsView.ShowIndicator;
                Table.MultiSelect = OptionsSelection.MultiSelect;
                _grid.FindBox.Visible = OptionsFind.AlwaysVisible;
                _grid.FindBox.Properties.NullValuePrompt = OptionsFind.FindNullPrompt;
            }
            var find = _grid.FindBox.Text.Trim();
            var compare = CultureInfo.CurrentCulture.CompareInfo;
            _shown = Enumerable.Range(0, _grid.Rows.Count).Where(i => find.Length == 0
                || _visible.Any(c => compare.IndexOf(Format(_grid.Rows[i], c), find, CompareOptions.IgnoreCase) >= 0)).ToList();
            var keep = _focused;
            Table.RowCount = 0;
            Table.RowCount = _shown.Count;
            Table.ClearSelection();
            if (_shown.Count == 0) Focus(-1);
            else FocusedRowHandle = Math.Max(0, Math.Min(keep, _shown.Count - 1));
            Table.Invalidate();
        }

        private static string Format(object row, GridColumn c)
        {
            var value = Property(row, c)?.GetValue(row);
            return c.DisplayFormat.FormatString.Length > 0 && value is IFormattable f
                ? f.ToString(c.DisplayFormat.FormatString, CultureInfo.CurrentCulture) : Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        }

        private static PropertyDescriptor? Property(object row, GridColumn c) => TypeDescriptor.GetProperties(row)[c.FieldName];

        private object? Read(int handle, GridColumn c)
        {
            var row = GetRow(handle);
            return row == null ? null : Property(row, c)?.GetValue(row);
        }

        /// <summary>An edited cell: a number editor's column keeps the number within its range.</summary>
        private void Write(int handle, GridColumn c, object? value)
        {
            var row = GetRow(handle);
            var property = row == null ? null : Property(row, c);
            if (property == null || property.IsReadOnly) return;
            object? converted;
            try
            {
                converted = c.ColumnEdit is RepositoryItemSpinEdit spin
                    ? Convert.ChangeType(spin.Clamp(Convert.ToDecimal(value, CultureInfo.CurrentCulture)), property.PropertyType, CultureInfo.CurrentCulture)
                    : Convert.ChangeType(value, property.PropertyType, CultureInfo.CurrentCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return; }
            property.SetValue(row, converted);
            Table.InvalidateRow(handle);
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs());
        }
    }
}
