// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>Caja de texto con botones a la derecha (EditorButton).</summary>
    public partial class ButtonEdit : TextEdit
    {
        private readonly List<Button> _botones = new List<Button>();

        protected override RepositoryItem CrearPropiedades() => new RepositoryItemButtonEdit();
        public new RepositoryItemButtonEdit Properties => (RepositoryItemButtonEdit)base.Properties;

        public event ButtonPressedEventHandler ButtonClick;
        public event ButtonPressedEventHandler ButtonPressed;

        /// <summary>Oprime un botón: avisa a ButtonPressed y ButtonClick.</summary>
        public void PerformClick(EditorButton boton)
        {
            var e = new ButtonPressedEventArgs(boton);
            // Both events fire at once from one call here. In DevExpress, ButtonPressed comes when
            // the mouse button goes down, and ButtonClick only after it is released over the
            // button.
            ButtonPressed?.Invoke(this, e);
            ButtonClick?.Invoke(this, e);
            Properties.RaiseButtonClick(this, e);
        }

        /// <summary>Los botones de lista (Combo, DropDown) los pone el control nativo; los demás van a la derecha.</summary>
        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            foreach (var b in _botones) { Controls.Remove(b); b.Dispose(); }
            _botones.Clear();
            foreach (var eb in Properties.Buttons)
            {
                if (!eb.Visible || eb.Kind == ButtonPredefines.Combo || eb.Kind == ButtonPredefines.DropDown) continue;
                if ((eb.Kind == ButtonPredefines.SpinUp || eb.Kind == ButtonPredefines.SpinDown) && !(Interno is TextBox)) continue;
                // Each editor button becomes a plain Button showing its caption or a text glyph
                // from TextoBoton, not a skinned DevExpress glyph. Image, ToolTip and IsLeft are
                // not used, so every button docks on the right, whereas DevExpress can place
                // buttons on the left and draw their images.
                var b = new Button { Dock = DockStyle.Right, Width = eb.Width > 0 ? eb.Width : 22, Enabled = eb.Enabled, TabStop = false, Text = TextoBoton(eb) };
                var boton = eb;
                b.Click += (s, e) => PerformClick(boton);
                _botones.Add(b);
                Controls.Add(b);
            }
            Interno.BringToFront();
        }

        private static string TextoBoton(EditorButton b) => !string.IsNullOrEmpty(b.Caption) ? b.Caption : b.Kind switch
        {
            ButtonPredefines.Ellipsis => "…", ButtonPredefines.Delete => "X", ButtonPredefines.Close => "X", ButtonPredefines.Clear => "X",
            ButtonPredefines.Plus => "+", ButtonPredefines.Minus => "-", ButtonPredefines.OK => "OK", ButtonPredefines.Search => "?",
            ButtonPredefines.Up => "▲", ButtonPredefines.Down => "▼", ButtonPredefines.SpinUp => "▲", ButtonPredefines.SpinDown => "▼",
            ButtonPredefines.Left => "◄", ButtonPredefines.Right => "►", ButtonPredefines.Undo => "↶", ButtonPredefines.Redo => "↷", _ => ""
        };
    }

    /// <summary>Editor con lista desplegable.</summary>
    public partial class PopupBaseEdit : ButtonEdit
    {
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemPopupBase();
        public new RepositoryItemPopupBase Properties => (RepositoryItemPopupBase)base.Properties;

        /// <summary>
        /// Only a ComboBox inner control can report open, so an editor with another inner control,
        /// such as DateEdit with its DateTimePicker, always gives false here. In DevExpress the
        /// property is true while the editor's popup is shown.
        /// </summary>
        public bool IsPopupOpen => Interno is ComboBox c && c.DroppedDown;

        public event EventHandler Popup;
        public event EventHandler Closed;
        public event System.ComponentModel.CancelEventHandler QueryPopUp;

        public virtual void ShowPopup()
        {
            var q = new System.ComponentModel.CancelEventArgs();
            QueryPopUp?.Invoke(this, q);
            if (q.Cancel) return;
            // With any other inner control nothing opens, so ShowPopup on a DateEdit shows no
            // calendar, while DevExpress opens the editor's dropdown.
            if (Interno is ComboBox c) c.DroppedDown = true;
        }
        public virtual void ClosePopup() { if (Interno is ComboBox c) c.DroppedDown = false; }
        public void CancelPopup() => ClosePopup();

        protected void AlAbrir() { Popup?.Invoke(this, EventArgs.Empty); Properties.RaisePopup(this); }
        protected void AlCerrar()
        {
            Closed?.Invoke(this, EventArgs.Empty);
            Properties.RaiseClosed(this);
        }

        /// <summary>Engancha los avisos de apertura y cierre del ComboBox nativo.</summary>
        protected void EngancharCombo(ComboBox c)
        {
            c.DropDown += (s, e) => AlAbrir();
            c.DropDownClosed += (s, e) => AlCerrar();
        }
    }

    /// <summary>Combo de elementos (Properties.Items); el valor es el elemento o el texto escrito.</summary>
    public partial class ComboBoxEdit : PopupBaseEdit
    {
        public ComboBoxEdit()
        {
            var c = Combo;
            EngancharCombo(c);
            c.SelectionChangeCommitted += (s, e) => ValorCapturado(c.SelectedItem);
        }

        protected override Control CrearInterno() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemComboBox();
        public new RepositoryItemComboBox Properties => (RepositoryItemComboBox)base.Properties;
        private ComboBox Combo => (ComboBox)Interno;

        public int SelectedIndex { get => Properties.Items.IndexOf(EditValue); set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value] : null; }
        public object SelectedItem { get => SelectedIndex >= 0 ? EditValue : null; set => EditValue = value; }

        public event EventHandler SelectedIndexChanged;
        public event EventHandler SelectedValueChanged;

        protected override object ValorDelInterno()
        {
            int i = Properties.Items.IndexOf(Combo.Text);
            return i >= 0 ? Properties.Items[i] : (object)Combo.Text;
        }

        protected override void OnEditValueChanged()
        {
            base.OnEditValueChanged();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectedValueChanged?.Invoke(this, EventArgs.Empty);
            Properties.RaiseSelectedIndexChanged(this);
        }

        protected override void PintarValor()
        {
            int i = Properties.Items.IndexOf(EditValue);
            if (i >= 0 && i < Combo.Items.Count) Combo.SelectedIndex = i;
            else { Combo.SelectedIndex = -1; Combo.Text = TextoDe(EditValue); }
        }

        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            Combo.BeginUpdate();
            Combo.Items.Clear();
            foreach (var i in Properties.Items) Combo.Items.Add(i ?? "");
            Combo.EndUpdate();
            Combo.DropDownStyle = Properties.TextEditStyle == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            Combo.Enabled = Enabled && !Properties.ReadOnly;
            Combo.MaxDropDownItems = Math.Max(1, Properties.DropDownRows);
            RefreshEditValue();
        }
    }

    /// <summary>Combo con imágenes: el valor es el Value del elemento.</summary>
    public partial class ImageComboBoxEdit : PopupBaseEdit
    {
        public ImageComboBoxEdit()
        {
            var c = Combo;
            EngancharCombo(c);
            c.SelectionChangeCommitted += (s, e) => ValorCapturado((c.SelectedItem as ImageComboBoxItem)?.Value);
        }

        protected override Control CrearInterno() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemImageComboBox();
        public new RepositoryItemImageComboBox Properties => (RepositoryItemImageComboBox)base.Properties;
        private ComboBox Combo => (ComboBox)Interno;

        public int SelectedIndex { get => Properties.Items.IndexOf(Properties.Items.GetItem(EditValue)); set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value].Value : null; }
        public object SelectedItem => Properties.Items.GetItem(EditValue);

        protected override object ValorDelInterno() => (Combo.SelectedItem as ImageComboBoxItem)?.Value;
        protected override void PintarValor() => Combo.SelectedIndex = Math.Min(SelectedIndex, Combo.Items.Count - 1);

        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            Combo.Items.Clear();
            // Items are added without images. ImageIndex is never used and the list shows each
            // item's Description, whereas DevExpress draws the item's image beside its text.
            foreach (var i in Properties.Items) Combo.Items.Add(i);
            Combo.Enabled = Enabled && !Properties.ReadOnly;
            RefreshEditValue();
        }
    }

    /// <summary>Base de los editores que eligen un renglón de un origen de datos: el valor es el campo ValueMember.</summary>
    public partial class LookUpEditBase : PopupBaseEdit
    {
        private IList _filas = new object[0];

        public LookUpEditBase()
        {
            var c = Combo;
            EngancharCombo(c);
            c.DropDown += (s, e) => Llenar();
            c.SelectionChangeCommitted += (s, e) =>
                ValorCapturado(c.SelectedIndex >= 0 && c.SelectedIndex < _filas.Count ? RepositoryItemLookUpEditBase.ValorDe(_filas[c.SelectedIndex], Properties.ValueMember) : null);
        }

        protected override Control CrearInterno() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemLookUpEditBase();
        public new RepositoryItemLookUpEditBase Properties => (RepositoryItemLookUpEditBase)base.Properties;
        private ComboBox Combo => (ComboBox)Interno;

        /// <summary>Posición del renglón elegido en el origen de datos.</summary>

        public object GetSelectedDataRow() => Properties.GetDataSourceRowByKeyValue(EditValue);

        public override string TextoDe(object valor) => Properties.GetDisplayText(valor);

        protected override object ValorDelInterno() => EditValue;

        /// <summary>Vuelve a leer los renglones del origen de datos en la lista.</summary>
        private void Llenar()
        {
            _filas = Properties.Filas();
            Combo.BeginUpdate();
            Combo.Items.Clear();
            // The popup is the native combo list with one text line per row. DevExpress instead
            // shows a multi-column list or a grid, and for SearchLookUpEdit a search box as well.
            foreach (var f in _filas) Combo.Items.Add(Properties.TextoDeFila(f));
            Combo.EndUpdate();
            RefreshEditValue();
        }

        protected override void PintarValor()
        {
            int i = Properties.IndiceDe(EditValue);
            if (i >= Combo.Items.Count) { Llenar(); return; }
            Combo.SelectedIndex = i;
        }

        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            Combo.Enabled = Enabled && !Properties.ReadOnly;
            Combo.MaxDropDownItems = Math.Max(1, Properties.DropDownRows);
            Llenar();
        }
    }

    /// <summary>Lista de búsqueda con columnas.</summary>
    public partial class LookUpEdit : LookUpEditBase
    {
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemLookUpEdit();
        public new RepositoryItemLookUpEdit Properties => (RepositoryItemLookUpEdit)base.Properties;
    }

    /// <summary>Lista de búsqueda sobre una rejilla (Properties.View).</summary>
    public partial class GridLookUpEdit : LookUpEditBase
    {
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemGridLookUpEdit();
        public new RepositoryItemGridLookUpEdit Properties => (RepositoryItemGridLookUpEdit)base.Properties;
    }

    /// <summary>Lista de búsqueda con buscador.</summary>
    public partial class SearchLookUpEdit : GridLookUpEdit
    {
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemSearchLookUpEdit();
        public new RepositoryItemSearchLookUpEdit Properties => (RepositoryItemSearchLookUpEdit)base.Properties;

        /// <summary>Ventana de la lista desplegada; aquí la lista es la del combo nativo, sin ventana propia.</summary>
        public Control GetPopupEditForm() => null;
    }

    /// <summary>Base de los editores numéricos con giro.</summary>
    public partial class BaseSpinEdit : ButtonEdit { }

    /// <summary>Editor numérico sobre un NumericUpDown: el valor es decimal.</summary>
    public partial class SpinEdit : BaseSpinEdit
    {
        public SpinEdit()
        {
            EditValue = 0m;
            var n = Numero;
            n.ValueChanged += (s, e) => ValorCapturado(n.Value);
        }

        protected override Control CrearInterno() => new CajaNumerica { Minimum = decimal.MinValue, Maximum = decimal.MaxValue, TextAlign = HorizontalAlignment.Right, Girar = Girar };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemSpinEdit();

        public event SpinEventHandler Spin;

        /// <summary>Avisa el giro; devuelve true si alguien lo detuvo.</summary>
        private bool Girar(bool arriba) { var e = new SpinEventArgs(arriba); Spin?.Invoke(this, e); return e.Handled; }

        /// <summary>NumericUpDown que pregunta antes de girar.</summary>
        private sealed class CajaNumerica : NumericUpDown
        {
            public Func<bool, bool> Girar;
            public override void UpButton() { if (Girar?.Invoke(true) != true) base.UpButton(); }
            public override void DownButton() { if (Girar?.Invoke(false) != true) base.DownButton(); }
        }
        public new RepositoryItemSpinEdit Properties => (RepositoryItemSpinEdit)base.Properties;
        private NumericUpDown Numero => (NumericUpDown)Interno;

        public decimal Value { get => EditValue == null || EditValue is DBNull ? 0m : Convert.ToDecimal(EditValue); set => EditValue = value; }

        protected override object ValorDelInterno() => Numero.Value;

        protected override void PintarValor()
        {
            var v = Value;
            Numero.Value = Math.Max(Numero.Minimum, Math.Min(Numero.Maximum, v));
        }

        /// <summary>Con MinValue y MaxValue en cero no hay límites; los decimales salen de la máscara o el formato.</summary>
        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            var p = Properties;
            bool limites = p.MinValue != 0 || p.MaxValue != 0;
            Numero.Minimum = limites ? p.MinValue : decimal.MinValue;
            Numero.Maximum = limites ? p.MaxValue : decimal.MaxValue;
            Numero.Increment = p.Increment;
            Numero.ReadOnly = p.ReadOnly;
            Numero.InterceptArrowKeys = !p.ReadOnly;
            Numero.DecimalPlaces = Decimales(p.Mask.EditMask) ?? Decimales(p.DisplayFormat.FormatString) ?? (p.IsFloatValue ? 2 : 0);
            RefreshEditValue();
        }

        /// <summary>
        /// NumericUpDown only takes a fixed count of decimals, so optional places count too: "0.0#"
        /// gives 2 and always shows two digits, where a .NET format would show one or two. "n3"
        /// gives 3, and a format with no point, such as "#,##0", gives 0.
        /// </summary>
        private static int? Decimales(string formato)
        {
            if (string.IsNullOrEmpty(formato)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(formato, @"^[nNcCfFpP](\d+)");
            if (m.Success) return int.Parse(m.Groups[1].Value);
            int punto = formato.IndexOf('.');
            return punto < 0 ? 0 : formato.Substring(punto + 1).TakeWhile(ch => ch == '0' || ch == '#').Count();
        }
    }

    /// <summary>Editor numérico con calculadora; aquí, caja numérica sin límites.</summary>
    public partial class CalcEdit : PopupBaseEdit
    {
        public CalcEdit()
        {
            EditValue = 0m;
            var n = Numero;
            n.ValueChanged += (s, e) => ValorCapturado(n.Value);
        }

        /// <summary>
        /// Decimals are fixed at two whatever the properties' display format says, while DevExpress
        /// formats the value with its DisplayFormat.
        /// </summary>
        protected override Control CrearInterno() => new NumericUpDown { Minimum = decimal.MinValue, Maximum = decimal.MaxValue, DecimalPlaces = 2, TextAlign = HorizontalAlignment.Right };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemCalcEdit();
        public new RepositoryItemCalcEdit Properties => (RepositoryItemCalcEdit)base.Properties;
        private NumericUpDown Numero => (NumericUpDown)Interno;

        public decimal Value { get => EditValue == null || EditValue is DBNull ? 0m : Convert.ToDecimal(EditValue); set => EditValue = value; }

        protected override object ValorDelInterno() => Numero.Value;
        protected override void PintarValor() => Numero.Value = Value;
        public override void AplicarPropiedades() { base.AplicarPropiedades(); Numero.ReadOnly = Properties.ReadOnly; }
    }

    /// <summary>Editor de fecha sobre un DateTimePicker; sin valor muestra la caja en blanco.</summary>
    public partial class DateEdit : PopupBaseEdit
    {
        public DateEdit()
        {
            var d = Fecha;
            d.ValueChanged += (s, e) =>
            {
                ValorCapturado(d.Format == DateTimePickerFormat.Custom && d.CustomFormat.IndexOfAny(new[] { 'H', 'h' }) >= 0 ? d.Value : d.Value.Date);
                if (EditValue != null && !(EditValue is DBNull)) AplicarFormato();
            };
            d.DropDown += (s, e) => AlAbrir();
            d.CloseUp += (s, e) => AlCerrar();
            PintarValor();
        }

        protected override Control CrearInterno() => new DateTimePicker { Format = DateTimePickerFormat.Short };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemDateEdit();
        public new RepositoryItemDateEdit Properties => (RepositoryItemDateEdit)base.Properties;
        private DateTimePicker Fecha => (DateTimePicker)Interno;

        /// <summary>Fecha del valor (DateTime.MinValue sin valor).</summary>
        public DateTime DateTime { get => EditValue is DateTime f ? f : (EditValue == null || EditValue is DBNull ? DateTime.MinValue : Convert.ToDateTime(EditValue)); set => EditValue = value; }
        public DateTime DateOnly => DateTime.Date;

        protected override object ValorDelInterno() => Fecha.Value;

        protected override void PintarValor()
        {
            var d = Fecha;
            if (EditValue == null || EditValue is DBNull) { d.Format = DateTimePickerFormat.Custom; d.CustomFormat = " "; return; }
            var f = DateTime;
            if (f >= d.MinDate && f <= d.MaxDate) d.Value = f;
            AplicarFormato();
        }

        private void AplicarFormato()
        {
            var fmt = Properties.DisplayFormat.FormatString;
            if (string.IsNullOrEmpty(fmt) && !string.IsNullOrEmpty(Properties.Mask.EditMask)) fmt = Properties.Mask.EditMask;
            if (fmt == "d" || string.IsNullOrEmpty(fmt)) Fecha.Format = DateTimePickerFormat.Short;
            else if (fmt == "D") Fecha.Format = DateTimePickerFormat.Long;
            else { Fecha.Format = DateTimePickerFormat.Custom; Fecha.CustomFormat = fmt == "g" ? "dd/MM/yyyy HH:mm" : fmt == "G" ? "dd/MM/yyyy HH:mm:ss" : fmt; }
        }

        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            var p = Properties;
            // Limits stay inside the DateTimePicker range, so a MinValue below
            // DateTimePicker.MinimumDateTime is raised to it, and PintarValor leaves a value
            // outside the range unshown. A DevExpress DateEdit has no such floor.
            Fecha.MinDate = p.MinValue > DateTimePicker.MinimumDateTime ? p.MinValue : DateTimePicker.MinimumDateTime;
            Fecha.MaxDate = p.MaxValue > Fecha.MinDate && p.MaxValue < DateTimePicker.MaximumDateTime ? p.MaxValue : DateTimePicker.MaximumDateTime;
            Fecha.Enabled = Enabled && !p.ReadOnly;
            RefreshEditValue();
        }
    }

    /// <summary>Editor de hora.</summary>
    public partial class TimeEdit : ButtonEdit
    {
        public TimeEdit()
        {
            var d = Hora;
            d.ValueChanged += (s, e) => ValorCapturado(d.Value);
        }

        protected override Control CrearInterno() => new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemTimeEdit();
        public new RepositoryItemTimeEdit Properties => (RepositoryItemTimeEdit)base.Properties;
        private DateTimePicker Hora => (DateTimePicker)Interno;

        public DateTime Time { get => EditValue is DateTime f ? f : DateTime.MinValue; set => EditValue = value; }

        protected override object ValorDelInterno() => Hora.Value;
        protected override void PintarValor() { if (EditValue is DateTime f && f >= DateTimePicker.MinimumDateTime) Hora.Value = f; }
    }

    /// <summary>Texto de varias líneas.</summary>
    public partial class MemoEdit : TextEdit
    {
        protected override Control CrearInterno() => new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemMemoEdit();
        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)base.Properties;

        public string[] Lines { get => MaskBox.Lines; set => EditValue = string.Join(Environment.NewLine, value); }
        /// <summary>Mono devuelve el TextBox a su alto inicial al crear su ventana: se acomoda de nuevo para que llene el editor.</summary>
        protected override void OnCreateControl() { base.OnCreateControl(); PerformLayout(); }

        public override void AplicarPropiedades()
        {
            base.AplicarPropiedades();
            MaskBox.ScrollBars = Properties.ScrollBars;
            MaskBox.WordWrap = Properties.WordWrap;
            MaskBox.AcceptsTab = Properties.AcceptsTab;
        }
    }

    /// <summary>Casilla: el valor es ValueChecked o ValueUnchecked.</summary>
    public partial class CheckEdit : BaseEdit
    {
        public CheckEdit()
        {
            EditValue = false;
            var c = Casilla;
            c.CheckStateChanged += (s, e) => ValorCapturado(c.CheckState == CheckState.Checked ? Properties.ValueChecked
                : c.CheckState == CheckState.Indeterminate ? Properties.ValueGrayed : Properties.ValueUnchecked);
        }

        protected override Control CrearInterno() => new CheckBox();
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemCheckEdit();
        public new RepositoryItemCheckEdit Properties => (RepositoryItemCheckEdit)base.Properties;
        private CheckBox Casilla => (CheckBox)Interno;

        public override string Text { get => Properties.Caption; set => Properties.Caption = value; }
        public bool Checked { get => CheckState == CheckState.Checked; set => EditValue = value ? Properties.ValueChecked : Properties.ValueUnchecked; }
        public CheckState CheckState
        {
            get => RepositoryItemLookUpEditBase.MismoValor(EditValue, Properties.ValueChecked) ? CheckState.Checked
                : Properties.AllowGrayed && RepositoryItemLookUpEditBase.MismoValor(EditValue, Properties.ValueGrayed) ? CheckState.Indeterminate : CheckState.Unchecked;
            set => EditValue = value == CheckState.Checked ? Properties.ValueChecked : value == CheckState.Indeterminate ? Properties.ValueGrayed : Properties.ValueUnchecked;
        }

        public event EventHandler CheckedChanged;
        public event EventHandler CheckStateChanged;

        protected override void OnEditValueChanged()
        {
            base.OnEditValueChanged();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            CheckStateChanged?.Invoke(this, EventArgs.Empty);
            Properties.RaiseCheckedChanged(this);
        }

        protected override void PintarValor() => Casilla.CheckState = CheckState;

        public override void AplicarPropiedades()
        {
            Casilla.Text = Properties.Caption;
            Casilla.ThreeState = Properties.AllowGrayed;
            Casilla.AutoCheck = !Properties.ReadOnly;
        }
    }

    /// <summary>Grupo de opciones: el valor es el Value de la opción elegida.</summary>
    public partial class RadioGroup : BaseEdit
    {
        protected override Control CrearInterno() => new TableLayoutPanel();
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemRadioGroup();
        public new RepositoryItemRadioGroup Properties => (RepositoryItemRadioGroup)base.Properties;
        private TableLayoutPanel Tabla => (TableLayoutPanel)Interno;

        public int SelectedIndex
        {
            get { for (int i = 0; i < Properties.Items.Count; i++) if (RepositoryItemLookUpEditBase.MismoValor(Properties.Items[i].Value, EditValue)) return i; return -1; }
            set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value].Value : null;
        }

        public event EventHandler SelectedIndexChanged;

        public override string Text { get => SelectedIndex >= 0 ? Properties.Items[SelectedIndex].Description : ""; set { } }

        protected override void OnEditValueChanged()
        {
            base.OnEditValueChanged();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            Properties.RaiseSelectedIndexChanged(this);
        }

        protected override void PintarValor()
        {
            int sel = SelectedIndex;
            for (int i = 0; i < Tabla.Controls.Count; i++) ((RadioButton)Tabla.Controls[i]).Checked = (int)Tabla.Controls[i].Tag == sel;
        }

        /// <summary>Un RadioButton por opción, en Columns columnas (0: todas en una fila).</summary>
        public override void AplicarPropiedades()
        {
            var t = Tabla;
            t.SuspendLayout();
            t.Controls.Clear();
            int n = Properties.Items.Count;
            int cols = Properties.Columns > 0 ? Properties.Columns : Math.Max(1, n);
            t.ColumnCount = cols;
            t.ColumnStyles.Clear();
            for (int c = 0; c < cols; c++) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            for (int i = 0; i < n; i++)
            {
                var it = Properties.Items[i];
                var rb = new RadioButton { Text = it.Description, Tag = i, Enabled = it.Enabled && !Properties.ReadOnly, AutoSize = true };
                rb.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) ValorCapturado(Properties.Items[(int)((RadioButton)s).Tag].Value); };
                t.Controls.Add(rb, i % cols, i / cols);
            }
            t.ResumeLayout();
            RefreshEditValue();
        }
    }

    /// <summary>Imagen: el valor es la imagen (o sus bytes).</summary>
    public partial class PictureEdit : BaseEdit
    {
        protected override Control CrearInterno() => new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemPictureEdit();
        public new RepositoryItemPictureEdit Properties => (RepositoryItemPictureEdit)base.Properties;
        private PictureBox Cuadro => (PictureBox)Interno;

        public Image Image { get => Cuadro.Image; set => EditValue = value; }

        protected override void PintarValor()
        {
            Cuadro.Image = EditValue switch
            {
                Image i => i,
                byte[] b when b.Length > 0 => Image.FromStream(new System.IO.MemoryStream(b)),
                _ => null
            };
        }

        public override void AplicarPropiedades()
        {
            // Squeeze becomes Zoom here, so small images are enlarged. In DevExpress, Squeeze
            // shows an image at its own size when it fits and shrinks it only when it is larger.
            Cuadro.SizeMode = Properties.SizeMode switch
            {
                PictureSizeMode.Clip => PictureBoxSizeMode.Normal,
                PictureSizeMode.Stretch => PictureBoxSizeMode.StretchImage,
                PictureSizeMode.Squeeze => PictureBoxSizeMode.Zoom,
                _ => PictureBoxSizeMode.Zoom
            };
        }

    }

    /// <summary>Combo de casillas: el valor es el texto de los valores marcados separados por SeparatorChar.</summary>
    public partial class CheckedComboBoxEdit : PopupBaseEdit
    {
        public CheckedComboBoxEdit()
        {
            MaskBox.ReadOnly = true;
            MaskBox.Click += (s, e) => ShowPopup();
        }

        protected override RepositoryItem CrearPropiedades() => new RepositoryItemCheckedComboBoxEdit();
        public new RepositoryItemCheckedComboBoxEdit Properties => (RepositoryItemCheckedComboBoxEdit)base.Properties;

        /// <summary>Elementos: los de Items o, si hay DataSource, uno por renglón.</summary>
        private List<CheckedListBoxItem> Elementos()
        {
            var p = Properties;
            if (p.DataSource == null) return p.Items.ToList();
            var l = new List<CheckedListBoxItem>();
            foreach (var f in (ListBindingHelper.GetList(p.DataSource) as IList) ?? new object[0])
                l.Add(new CheckedListBoxItem(RepositoryItemLookUpEditBase.ValorDe(f, p.ValueMember), Convert.ToString(RepositoryItemLookUpEditBase.ValorDe(f, p.DisplayMember))));
            return l;
        }

        internal CheckedListBoxItemCollection ElementosMarcados()
        {
            var marcados = Marcados();
            var c = new CheckedListBoxItemCollection();
            foreach (var i in Elementos()) c.Add(new CheckedListBoxItem(i.Value, i.Description, marcados.Contains(Convert.ToString(i.Value)) ? CheckState.Checked : CheckState.Unchecked));
            return c;
        }

        private string[] Marcados() => (Convert.ToString(EditValue) ?? "").Split(Properties.SeparatorChar).Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();

        protected override void PintarValor()
        {
            var marcados = Marcados();
            foreach (var i in Properties.Items) i.CheckState = marcados.Contains(Convert.ToString(i.Value)) ? CheckState.Checked : CheckState.Unchecked;
            MaskBox.Text = string.Join(Properties.SeparatorChar + " ", Elementos().Where(i => marcados.Contains(Convert.ToString(i.Value))).Select(i => i.ToString()));
        }

        protected override object ValorDelInterno() => EditValue;

        /// <summary>Pone como valor los elementos marcados.</summary>
        private void TomarMarcados(IEnumerable<CheckedListBoxItem> marcados) =>
            ValorCapturado(string.Join(Properties.SeparatorChar + " ", marcados.Select(i => Convert.ToString(i.Value))));

        public void SetEditValue(object valor) => EditValue = valor;

        /// <summary>Muestra la lista de casillas debajo del editor.</summary>
        public override void ShowPopup()
        {
            var items = Elementos();
            var marcados = Marcados();
            var lista = new CheckedListBox { CheckOnClick = true, Width = Math.Max(Width, 150), Height = Math.Min(20 * Math.Max(items.Count, 1) + 4, 20 * Properties.DropDownRows + 4) };
            foreach (var i in items) lista.Items.Add(i, marcados.Contains(Convert.ToString(i.Value)));
            lista.ItemCheck += (s, e) => BeginInvoke(new Action(() => TomarMarcados(lista.CheckedItems.Cast<CheckedListBoxItem>())));
            var menu = new ToolStripDropDown { Padding = Padding.Empty };
            menu.Items.Add(new ToolStripControlHost(lista) { Padding = Padding.Empty });
            menu.Closed += (s, e) => AlCerrar();
            AlAbrir();
            menu.Show(this, new Point(0, Height));
        }
    }

    /// <summary>Selector de color.</summary>
    public partial class ColorEdit : PopupBaseEdit
    {
        public ColorEdit() { MaskBox.ReadOnly = true; MaskBox.Click += (s, e) => ShowPopup(); }

        protected override RepositoryItem CrearPropiedades() => new RepositoryItemColorEdit();
        public new RepositoryItemColorEdit Properties => (RepositoryItemColorEdit)base.Properties;

        public Color Color { get => EditValue is Color c ? c : EditValue is int n ? Color.FromArgb(n) : Color.Empty; set => EditValue = value; }

        protected override void PintarValor() { MaskBox.BackColor = Color.IsEmpty ? SystemColors.Window : Color; MaskBox.Text = Color.IsEmpty ? "" : Color.Name; }

        /// <summary>
        /// This opens the standard Windows color dialog instead of the DevExpress palette popup,
        /// and raises neither Popup nor Closed, both of which DevExpress raises around its popup.
        /// </summary>
        public override void ShowPopup()
        {
            using var d = new ColorDialog { Color = Color };
            if (d.ShowDialog(this) == DialogResult.OK) ValorCapturado(Properties.StoreColorAsInteger ? (object)d.Color.ToArgb() : d.Color);
        }
    }

    /// <summary>Selector de color con paleta.</summary>
    public partial class ColorPickEdit : ColorEdit { }
}
