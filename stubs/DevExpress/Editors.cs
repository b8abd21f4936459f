// Stand-in for DevExpress XtraEditors (WinForms): each control is the Windows Forms control that does
// its work, with only the members that StoreHelper calls.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils
{
    public enum FormatType { Numeric }
    public enum WordWrap { Wrap }

    public sealed class TextOptions
    {
        public WordWrap WordWrap { get; set; }
    }

    /// <summary>A control's look: font and colour go straight to the control.</summary>
    public sealed class AppearanceObject
    {
        private readonly Control _owner;
        internal AppearanceObject(Control owner) => _owner = owner;
        public Font Font { get => _owner.Font; set => _owner.Font = value; }
        public Color ForeColor { set => _owner.ForeColor = value; }
        public TextOptions TextOptions { get; } = new();
    }

    public sealed class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
    }
}

namespace DevExpress.LookAndFeel
{
    public sealed class UserLookAndFeel
    {
        public static UserLookAndFeel Default { get; } = new();
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum TextEditStyles { HideTextEditor }

    public sealed class RadioGroupItem
    {
        public RadioGroupItem(object? value, string description) { Value = value; Description = description; }
        public object? Value { get; }
        public string Description { get; }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public abstract class RepositoryItem { }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        internal Action? Changed;
        private string _prompt = "";
        private bool _password;
        public string NullValuePrompt { get => _prompt; set { _prompt = value; Changed?.Invoke(); } }
        public bool UseSystemPasswordChar { get => _password; set { _password = value; Changed?.Invoke(); } }
    }

    public sealed class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        public event EventHandler? ButtonClick;
        internal void RaiseButtonClick(object sender) => ButtonClick?.Invoke(sender, EventArgs.Empty);
    }

    public sealed class MaskProperties
    {
        internal Action? Changed;
        private string _mask = "";
        /// <summary>
        /// Only a mask of one letter followed by digits has any effect here, and only on the
        /// decimals shown; unlike DevExpress, the mask is not enforced while typing, and
        /// UseMaskAsDisplayFormat is only stored.
        /// </summary>
        public string EditMask { set { _mask = value; Changed?.Invoke(); } }
        public bool UseMaskAsDisplayFormat { get; set; }
        /// <summary>"n2" → 2 decimals.</summary>
        internal int Decimals => _mask.Length > 1 && int.TryParse(_mask.Substring(1), out var d) ? d : 0;
    }

    /// <summary>A number editor's range and mask; applied to its SpinEdit as they are set.</summary>
    public sealed class RepositoryItemSpinEdit : RepositoryItem
    {
        internal Action? Changed;
        private decimal _min = decimal.MinValue, _max = decimal.MaxValue, _increment = 1;
        public RepositoryItemSpinEdit() => Mask.Changed = () => Changed?.Invoke();
        public decimal MinValue { get => _min; set { _min = value; Changed?.Invoke(); } }
        public decimal MaxValue { get => _max; set { _max = value; Changed?.Invoke(); } }
        public decimal Increment { get => _increment; set { _increment = value; Changed?.Invoke(); } }
        /// <summary>
        /// IsFloatValue is only stored in this stub, so the decimal places follow the mask alone;
        /// in DevExpress, false keeps the editor's value to whole numbers.
        /// </summary>
        public bool IsFloatValue { get; set; }
        public MaskProperties Mask { get; } = new();
        internal decimal Clamp(decimal v) => Math.Max(_min, Math.Min(_max, v));
    }

    public sealed class RepositoryItemComboBox : RepositoryItem
    {
        private readonly ComboBox _owner;
        internal RepositoryItemComboBox(ComboBox owner) => _owner = owner;
        public ComboBox.ObjectCollection Items => _owner.Items;
        /// <summary>HideTextEditor: a list to pick from, with no typing.</summary>
        public TextEditStyles TextEditStyle { set => _owner.DropDownStyle = ComboBoxStyle.DropDownList; }
    }

    public sealed class RepositoryItemMemoEdit : RepositoryItem
    {
        private readonly TextBox _owner;
        internal RepositoryItemMemoEdit(TextBox owner) => _owner = owner;
        public bool ReadOnly { set => _owner.ReadOnly = value; }
        public ScrollBars ScrollBars { set => _owner.ScrollBars = value; }
        public bool WordWrap { set => _owner.WordWrap = value; }
    }

    public sealed class RadioGroupItemCollection : Collection<RadioGroupItem>
    {
        internal Action? Changed;
        public void AddRange(RadioGroupItem[] items) { foreach (var i in items) Add(i); }
        protected override void InsertItem(int index, RadioGroupItem item) { base.InsertItem(index, item); Changed?.Invoke(); }
    }

    public sealed class RepositoryItemRadioGroup : RepositoryItem
    {
        internal Action? Changed;
        private int _columns;
        public RepositoryItemRadioGroup() => Items.Changed = () => Changed?.Invoke();
        public RadioGroupItemCollection Items { get; } = new();
        public int Columns { get => _columns; set { _columns = value; Changed?.Invoke(); } }
    }
}

namespace DevExpress.XtraEditors
{
    public class XtraUserControl : UserControl { }

    public class XtraForm : Form
    {
        public XtraForm() => Font = new Font("Segoe UI", 9f);

        /// <summary>Mono's DrawToBitmap paints the form alone: there, the child controls are painted too.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (new System.Diagnostics.StackTrace().GetFrames().Any(f => f.GetMethod()?.Name == nameof(DrawToBitmap)))
                PaintChildren(this, e.Graphics, Point.Empty);
        }

        private static readonly System.Reflection.MethodInfo?[] PaintSteps = new[] { "OnPaintBackground", "OnPaintBackgroundInternal", "OnPaintInternal", "OnPaint" }
            .Select(n => typeof(Control).GetMethod(n, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).ToArray();

        private static void PaintChildren(Control parent, Graphics g, Point origin)
        {
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                var child = parent.Controls[i];
                if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
                var at = new Point(origin.X + child.Left, origin.Y + child.Top);
                var state = g.Save();
                g.TranslateTransform(at.X, at.Y);
                g.IntersectClip(new Rectangle(0, 0, child.Width, child.Height));
                var args = new PaintEventArgs(g, new Rectangle(0, 0, child.Width, child.Height));
                foreach (var step in PaintSteps)
                    try { step?.Invoke(child, new object[] { args }); } catch (System.Reflection.TargetInvocationException) { }
                g.Restore(state);
                PaintChildren(child, g, at);
            }
        }
    }

    public enum LabelAutoSizeMode { Vertical }

    public class LabelControl : Label
    {
        private bool _vertical;
        public LabelControl() { AutoSize = true; Appearance = new AppearanceObject(this); }
        public AppearanceObject Appearance { get; }

        /// <summary>Vertical: the width follows the container, the height the wrapped text.</summary>
        public LabelAutoSizeMode AutoSizeMode { set { _vertical = true; AutoSize = false; FitHeight(); } }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitHeight(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); FitHeight(); }

        private void FitHeight()
        {
            if (!_vertical || Width <= Padding.Horizontal) return;
            var text = TextRenderer.MeasureText(Text + " ", Font, new Size(Width - Padding.Horizontal, int.MaxValue), TextFormatFlags.WordBreak);
            var height = text.Height + Padding.Vertical;
            if (Height != height) Height = height;
        }
    }

    public class SimpleButton : Button
    {
        public SimpleButton() => Appearance = new AppearanceObject(this);
        public AppearanceObject Appearance { get; }
    }

    /// <summary>A text box whose empty text shows a grey prompt.</summary>
    public class TextEdit : TextBox
    {
        private readonly Label _prompt = new() { ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Dock = DockStyle.Fill, AutoSize = false };

        public TextEdit() : this(new RepositoryItemTextEdit()) { }

        protected TextEdit(RepositoryItemTextEdit properties)
        {
            Properties = properties;
            properties.Changed = () => { UseSystemPasswordChar = properties.UseSystemPasswordChar; ShowPrompt(); };
            _prompt.Click += (s, e) => Focus();
            Controls.Add(_prompt);
        }

        public RepositoryItemTextEdit Properties { get; }

        private void ShowPrompt()
        {
            _prompt.Text = Properties.NullValuePrompt;
            _prompt.Visible = TextLength == 0 && !Focused && _prompt.Text.Length > 0;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); ShowPrompt(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); ShowPrompt(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); ShowPrompt(); }
    }

    /// <summary>A text box with a "…" button on its right that raises Properties.ButtonClick.</summary>
    public class ButtonEdit : TextEdit
    {
        public ButtonEdit() : base(new RepositoryItemButtonEdit())
        {
            var button = new Button { Text = "…", Dock = DockStyle.Right, Width = 26, Cursor = Cursors.Default };
            button.Click += (s, e) => Properties.RaiseButtonClick(this);
            Controls.Add(button);
        }

        public new RepositoryItemButtonEdit Properties => (RepositoryItemButtonEdit)base.Properties;
    }

    public class ComboBoxEdit : ComboBox
    {
        public ComboBoxEdit() => Properties = new RepositoryItemComboBox(this);
        public RepositoryItemComboBox Properties { get; }
        public object? EditValue => SelectedItem;
    }

    public class MemoEdit : TextBox
    {
        public MemoEdit() { Multiline = true; Properties = new RepositoryItemMemoEdit(this); }
        public RepositoryItemMemoEdit Properties { get; }
    }

    /// <summary>A number box. Its range starts wide, so a value may be set before the range.</summary>
    public class SpinEdit : NumericUpDown
    {
        public SpinEdit()
        {
            Minimum = decimal.MinValue;
            Maximum = decimal.MaxValue;
            Properties.Changed = () =>
            {
                Minimum = Properties.MinValue;
                Maximum = Properties.MaxValue;
                Increment = Properties.Increment;
                DecimalPlaces = Properties.Mask.Decimals;
            };
            ValueChanged += (s, e) => EditValueChanged?.Invoke(this, e);
        }

        public RepositoryItemSpinEdit Properties { get; } = new();
        public event EventHandler? EditValueChanged;
        public new decimal Value { get => base.Value; set => base.Value = Math.Max(Minimum, Math.Min(Maximum, value)); }
    }

    public class ToggleSwitch : CheckBox
    {
        public ToggleSwitch() => Text = "Açık";
        public bool IsOn { get => Checked; set => Checked = value; }
    }

    /// <summary>Radio buttons laid out in Properties.Columns columns; EditValue is the checked item's value.</summary>
    public class RadioGroup : TableLayoutPanel
    {
        public RadioGroup()
        {
            AutoSize = true;
            Properties.Changed = Rebuild;
        }

        public RepositoryItemRadioGroup Properties { get; } = new();
        public event EventHandler? SelectedIndexChanged;

        public int SelectedIndex
        {
            get { for (int i = 0; i < Controls.Count; i++) if (((RadioButton)Controls[i]).Checked) return i; return -1; }
            set { for (int i = 0; i < Controls.Count; i++) ((RadioButton)Controls[i]).Checked = i == value; }
        }

        public object? EditValue
        {
            get => SelectedIndex >= 0 ? Properties.Items[SelectedIndex].Value : null;
            set
            {
                for (int i = 0; i < Properties.Items.Count; i++)
                    if (Equals(Properties.Items[i].Value, value)) { SelectedIndex = i; return; }
            }
        }

        private void Rebuild()
        {
            var selected = SelectedIndex;
            Controls.Clear();
            ColumnCount = Math.Max(1, Properties.Columns);
            foreach (var item in Properties.Items)
            {
                var radio = new RadioButton { Text = item.Description, AutoSize = true };
                radio.CheckedChanged += (s, e) => { if (radio.Checked) SelectedIndexChanged?.Invoke(this, EventArgs.Empty); };
                Controls.Add(radio);
            }
            if (selected >= 0 && selected < Controls.Count) SelectedIndex = selected;
        }
    }

    public enum SplitFixedPanel { None, Panel1 }

    /// <summary>Two panels side by side (Horizontal) or one over the other.</summary>
    public class SplitContainerControl : SplitContainer
    {
        private int _position = -1;

        public bool Horizontal { get => Orientation == Orientation.Vertical; set => Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }

        public int SplitterPosition { set { _position = value; ApplyPosition(); } }

        public new SplitFixedPanel FixedPanel { set => base.FixedPanel = (FixedPanel)(int)value; }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); ApplyPosition(); }

        private void ApplyPosition()
        {
            var length = Horizontal ? Width : Height;
            if (_position < 0 || length <= _position + SplitterWidth + Panel2MinSize) return;
            SplitterDistance = _position;
            _position = -1;
        }
    }

    public sealed class CheckedListBoxItem
    {
        public CheckedListBoxItem(object? value, string description, CheckState checkState)
        { Value = value; Description = description; CheckState = checkState; }
        public object? Value { get; }
        public string Description { get; }
        public CheckState CheckState { get; internal set; }
        public override string ToString() => Description;
    }

    /// <summary>Items that carry their value, text and check mark, also when they are moved.</summary>
    public sealed class CheckedListBoxItemCollection
    {
        private readonly CheckedListBox _owner;
        internal CheckedListBoxItemCollection(CheckedListBox owner) => _owner = owner;

        public void Clear() => _owner.Items.Clear();

        /// <summary>
        /// The enabled argument is ignored, so every item stays checkable in this stub, unlike
        /// DevExpress, where false disables the item.
        /// </summary>
        public void Add(object? value, string description, CheckState checkState, bool enabled) =>
            _owner.Items.Add(new CheckedListBoxItem(value, description, checkState), checkState);

        public CheckedListBoxItem this[int index]
        {
            get
            {
                var item = (CheckedListBoxItem)_owner.Items[index];
                item.CheckState = _owner.GetItemCheckState(index);
                return item;
            }
            set
            {
                _owner.Items[index] = value;
                _owner.SetItemCheckState(index, value.CheckState);
            }
        }
    }

    public class CheckedListBoxControl : CheckedListBox
    {
        public CheckedListBoxControl() => Items = new CheckedListBoxItemCollection(this);
        public new CheckedListBoxItemCollection Items { get; }
        public int ItemCount => base.Items.Count;
        public object? GetItemValue(int index) => ((CheckedListBoxItem)base.Items[index]).Value;
    }

    public static class XtraMessageBox
    {
        public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
            MessageBox.Show(owner, text, caption, buttons, icon);
    }

    public static class XtraInputBox
    {
        /// <summary>Asks for a line of text; null when cancelled.</summary>
        public static string? Show(string prompt, string title, string defaultResponse)
        {
            using var form = new XtraForm { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(360, 110), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
            var label = new Label { Text = prompt, Location = new Point(12, 10), AutoSize = true };
            var box = new TextBox { Text = defaultResponse, Location = new Point(12, 32), Width = 336 };
            var ok = new Button { Text = "Tamam", DialogResult = DialogResult.OK, Location = new Point(192, 70) };
            var cancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Location = new Point(273, 70) };
            form.Controls.AddRange(new Control[] { label, box, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            return form.ShowDialog() == DialogResult.OK ? box.Text : null;
        }
    }
}
