/*
 * A modal dialog that records how a fixed asset leaves the books: either sold, with price, VAT
 * rate and payment form, or written off. It takes a reason and a date in both cases. The Load
 * handler fills the choice combos and a filtered payment-form lookup, then shows or hides the
 * sale-only fields. The accept handler validates the input, copies it into the read-only public
 * properties, returns OK and closes. Callers should read the properties only after an OK result;
 * on Cancel they keep their initial values.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Da de baja un activo fijo: o se VENDIÓ (con su precio, su IVA y la forma con que se cobró)
    /// o se dio de BAJA (robo, siniestro, desecho). Desde el mes de la fecha capturada el bien
    /// deja de depreciar.
    /// </summary>
    public class FrmBajaActivo : XtraForm
    {
        /// <summary>
        /// The three constructor values are used only for the window title, the notice text and the
        /// date check. Nothing here modifies them.
        /// </summary>
        private readonly string _descripcion;
        private readonly DateTime _fechaAdquisicion;
        private readonly decimal _valorNeto;

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel _tabla;
        private LabelControl _lblQue;
        private ComboBoxEdit _cmbQue;
        private LabelControl _lblFecha;
        private DateEdit _dtFecha;
        private LabelControl _lblPrecio;
        private SpinEdit _spnPrecio;
        private LabelControl _lblIva;
        private ComboBoxEdit _cmbIva;
        private LabelControl _lblForma;
        private LookUpEdit _lkpForma;
        private LabelControl _lblMotivo;
        private MemoEdit _txtMotivo;
        private LabelControl _lblAviso;
        private FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnAceptar;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;

        /// <summary>Cuándo se hizo la baja (el mes de este día no se deprecia).</summary>
        public DateTime Fecha { get; private set; }

        /// <summary>Si el bien se vendió o se dio de baja.</summary>
        public EstadoActivo Estado { get; private set; } = EstadoActivo.DeBaja;

        /// <summary>Precio de venta, sin IVA. Cero si la baja no fue una venta.</summary>
        public decimal Precio { get; private set; }

        /// <summary>La tasa de IVA en que se grava la venta (0,16 / 0,08 / 0,00).</summary>
        public decimal TasaIva { get; private set; }

        /// <summary>La forma de pago bajo la que se cobró — de ella depende la cuenta de cobro.</summary>
        public int? IdFormaPago { get; private set; }

        /// <summary>El texto de la baja. Es lo que la justifica.</summary>
        public string Motivo { get; private set; } = "";

        public FrmBajaActivo(string descripcion, DateTime fechaAdquisicion, decimal valorNeto)
        {
            _descripcion = descripcion ?? "";
            _fechaAdquisicion = fechaAdquisicion;
            _valorNeto = valorNeto;
            InitializeComponent();
        }

        private void FrmBajaActivo_Load(object sender, EventArgs e)
        {
            _cmbQue.Properties.Items.Clear();
            _cmbQue.Properties.Items.Add("Se VENDIÓ");
            _cmbQue.Properties.Items.Add("Se dio de BAJA (robo, siniestro, desecho)");
            // Index 0 means a sale. Both MostrarVenta and BtnAceptar_Click test SelectedIndex ==
            // 0, so the order of these two items defines what each choice means.
            _cmbQue.SelectedIndex = 0;

            _cmbIva.Properties.Items.Clear();
            _cmbIva.Properties.Items.Add("16 %");
            _cmbIva.Properties.Items.Add("8 % (región fronteriza)");
            _cmbIva.Properties.Items.Add("0 % (tasa cero)");
            // This order must stay parallel to _tasas. For example, index 1 ("8 %") maps to 0.08.
            _cmbIva.SelectedIndex = 0;

            // Only active payment forms whose flags pass PolizaBajaActivoPlan.FormaAdmitida are
            // offered. Projecting to Id/Nombre with ValueMember "Id" makes EditValue an int after
            // a selection, which BtnAceptar_Click checks.
            _lkpForma.Properties.DataSource =
                FormasPagoFlags.Catalogo()
                    .Where(f => f.Activo && PolizaBajaActivoPlan.FormaAdmitida(FormasPagoFlags.Casillas(f)))
                    .OrderBy(f => f.Nombre)
                    .Select(f => new { f.Id, f.Nombre })
                    .ToList();
            _lkpForma.Properties.ValueMember = "Id";
            _lkpForma.Properties.DisplayMember = "Nombre";
            _lkpForma.Properties.ShowHeader = false;
            // Columns are generated from the projection, then the Id column is hidden so the list
            // shows only the name.
            _lkpForma.Properties.PopulateColumns();
            var colId = _lkpForma.Properties.Columns["Id"];
            if (colId != null) colId.Visible = false;

            // Makes the visibility of the sale fields match the default "sold" selection.
            MostrarVenta();

            // Defaults to today, with the time of day dropped.
            _dtFecha.DateTime = HorarioSistema.Ahora().Date;

            Text = "Dar de baja: " + _descripcion;
            _lblAviso.Text =
                $"Adquirido el {_fechaAdquisicion:dd/MM/yyyy}. Valor en libros hoy: {_valorNeto:C2}.\r\n" +
                "Desde el mes de esta fecha el bien DEJA de depreciar, y se registra su póliza: se " +
                "cancelan su MOI y su depreciación acumulada —contra lo cobrado, con su utilidad o " +
                "pérdida, si se vendió—.";
        }

        private void CmbQue_SelectedIndexChanged(object sender, EventArgs e) => MostrarVenta();

        /// <summary>La venta es la única que captura precio, IVA y forma de pago.</summary>
        private void MostrarVenta()
        {
            // The fields are hidden, not cleared. This is harmless because BtnAceptar_Click forces
            // price, rate and payment form to zero or null when the asset was not sold.
            bool venta = (_cmbQue.SelectedIndex == 0);
            _lblPrecio.Visible = _spnPrecio.Visible = venta;
            _lblIva.Visible = _cmbIva.Visible = venta;
            _lblForma.Visible = _lkpForma.Visible = venta;
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // The trimmed reason needs at least 5 characters, and null text counts as empty. For
            // example, "robo" (4 characters) is rejected.
            if ((_txtMotivo.Text ?? "").Trim().Length < 5)
            {
                XtraMessageBox.Show(
                    "Falta el motivo de la baja. Es lo que explica, dentro de un año, por qué un " +
                    "bien dejó de depreciar a mitad de su vida útil.", "Falta el motivo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtMotivo.Focus();
                return;
            }
            // Only the dates are compared, so a write-off on the acquisition day itself is
            // accepted.
            if (_dtFecha.DateTime.Date < _fechaAdquisicion.Date)
            {
                XtraMessageBox.Show(
                    $"La fecha de la baja ({_dtFecha.DateTime:dd/MM/yyyy}) es anterior a la de " +
                    $"adquisición ({_fechaAdquisicion:dd/MM/yyyy}): el bien no pudo salir antes de " +
                    "entrar. Si la fecha de adquisición está mal, corríjala en la ficha del bien.",
                    "La fecha no cuadra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _dtFecha.Focus();
                return;
            }

            bool venta = (_cmbQue.SelectedIndex == 0);
            if (venta)
            {
                // A null value counts as 0, so both an empty and a zero price are rejected.
                if (Convert.ToDecimal(_spnPrecio.EditValue ?? 0m) <= 0m)
                {
                    XtraMessageBox.Show(
                        "Capture el precio de la venta sin IVA. Si el bien no se cobró, regístrelo " +
                        "como BAJA.", "Falta el precio",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _spnPrecio.Focus();
                    return;
                }
                // EditValue is an int only after a row is chosen; while it is null the type test
                // fails.
                if (!(_lkpForma.EditValue is int))
                {
                    XtraMessageBox.Show(
                        "Elija la forma con que se cobró la venta: de ella depende a qué cuenta " +
                        "entra el dinero.", "Falta la forma de pago",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lkpForma.Focus();
                    return;
                }
            }
            // These properties are assigned only after every check passes, so a rejected click
            // leaves them unchanged.
            Estado = venta ? EstadoActivo.Vendido : EstadoActivo.DeBaja;
            Precio = venta ? Convert.ToDecimal(_spnPrecio.EditValue ?? 0m) : 0m;
            // El índice del combo sigue el orden en que se llena (16, 8, cero)
            TasaIva = venta && _cmbIva.SelectedIndex >= 0 ? _tasas[_cmbIva.SelectedIndex] : 0m;
            IdFormaPago = venta ? _lkpForma.EditValue as int? : null;
            // Stored without the time, matching the date-only comparison above.
            Fecha = _dtFecha.DateTime.Date;
            Motivo = _txtMotivo.Text.Trim();

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Indexed by _cmbIva.SelectedIndex: 0 gives 0.16, 1 gives 0.08 and 2 gives 0.
        /// </summary>
        private static readonly decimal[] _tasas = { 0.16m, 0.08m, 0m };

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a seven-row, two-column table: labels auto-size and editors fill the rest, with
        /// the reason row taking the spare height. The footer flows right to left, so Cancel sits
        /// at the far right and "Registrar la baja" to its left. Cancel returns DialogResult.Cancel
        /// without running any validation.
        /// </summary>
        private void InitializeComponent()
        {
            _tabla         = new TableLayoutPanel();
            _lblQue        = new LabelControl();
            _cmbQue        = new ComboBoxEdit();
            _lblFecha      = new LabelControl();
            _dtFecha       = new DateEdit();
            _lblPrecio     = new LabelControl();
            _spnPrecio     = new SpinEdit();
            _lblIva        = new LabelControl();
            _cmbIva        = new ComboBoxEdit();
            _lblForma      = new LabelControl();
            _lkpForma      = new LookUpEdit();
            _lblMotivo     = new LabelControl();
            _txtMotivo     = new MemoEdit();
            _lblAviso      = new LabelControl();
            _pie           = new FlowLayoutPanel();
            _btnAceptar    = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar   = new DevExpress.XtraEditors.SimpleButton();
            _tabla.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();

            _tabla.ColumnCount = 2;
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f));
            _tabla.Dock = DockStyle.Fill;
            _tabla.Name = "_tabla";
            _tabla.Padding = new Padding(10, 10, 10, 6);
            _tabla.RowCount = 7;
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
            _tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tabla.TabIndex = 0;
            _tabla.Controls.Add(_lblQue, 0, 0);
            _tabla.Controls.Add(_cmbQue, 1, 0);
            _tabla.Controls.Add(_lblFecha, 0, 1);
            _tabla.Controls.Add(_dtFecha, 1, 1);
            _tabla.Controls.Add(_lblPrecio, 0, 2);
            _tabla.Controls.Add(_spnPrecio, 1, 2);
            _tabla.Controls.Add(_lblIva, 0, 3);
            _tabla.Controls.Add(_cmbIva, 1, 3);
            _tabla.Controls.Add(_lblForma, 0, 4);
            _tabla.Controls.Add(_lkpForma, 1, 4);
            _tabla.Controls.Add(_lblMotivo, 0, 5);
            _tabla.Controls.Add(_txtMotivo, 1, 5);
            _tabla.Controls.Add(_lblAviso, 1, 6);

            _lblQue.Margin = new Padding(0, 7, 8, 6);
            _lblQue.Name = "_lblQue";
            _lblQue.Text = "¿Qué pasó con el bien?";
            _cmbQue.Margin = new Padding(0, 3, 0, 6);
            _cmbQue.Name = "_cmbQue";
            _cmbQue.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbQue.Size = new System.Drawing.Size(260, 20);
            _cmbQue.TabIndex = 0;
            _cmbQue.SelectedIndexChanged += CmbQue_SelectedIndexChanged;

            _lblFecha.Margin = new Padding(0, 7, 8, 6);
            _lblFecha.Name = "_lblFecha";
            _lblFecha.Text = "Fecha:";
            _dtFecha.Margin = new Padding(0, 3, 0, 6);
            _dtFecha.Name = "_dtFecha";
            _dtFecha.Size = new System.Drawing.Size(120, 20);
            _dtFecha.TabIndex = 1;

            _lblPrecio.Margin = new Padding(0, 7, 8, 6);
            _lblPrecio.Name = "_lblPrecio";
            _lblPrecio.Text = "Precio de venta (sin IVA):";
            _spnPrecio.Margin = new Padding(0, 3, 0, 6);
            _spnPrecio.Name = "_spnPrecio";
            _spnPrecio.Properties.EditMask = "n2";
            _spnPrecio.Properties.IsFloatValue = true;
            _spnPrecio.Properties.MaxValue = new decimal(new int[] { 99999999, 0, 0, 0 });
            _spnPrecio.Size = new System.Drawing.Size(140, 20);
            _spnPrecio.TabIndex = 2;

            _lblIva.Margin = new Padding(0, 7, 8, 6);
            _lblIva.Name = "_lblIva";
            _lblIva.Text = "IVA trasladado:";
            _cmbIva.Margin = new Padding(0, 3, 0, 6);
            _cmbIva.Name = "_cmbIva";
            _cmbIva.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbIva.Size = new System.Drawing.Size(140, 20);
            _cmbIva.TabIndex = 3;

            _lblForma.Margin = new Padding(0, 7, 8, 6);
            _lblForma.Name = "_lblForma";
            _lblForma.Text = "Se cobró con:";
            _lkpForma.Margin = new Padding(0, 3, 0, 6);
            _lkpForma.Name = "_lkpForma";
            _lkpForma.Properties.NullText = "Elija la forma de pago";
            _lkpForma.Size = new System.Drawing.Size(260, 20);
            _lkpForma.TabIndex = 4;

            _lblMotivo.Margin = new Padding(0, 7, 8, 6);
            _lblMotivo.Name = "_lblMotivo";
            _lblMotivo.Text = "Motivo:";
            _txtMotivo.Dock = DockStyle.Fill;
            _txtMotivo.Margin = new Padding(0, 3, 0, 6);
            _txtMotivo.Name = "_txtMotivo";
            _txtMotivo.Size = new System.Drawing.Size(360, 60);
            _txtMotivo.TabIndex = 5;

            _lblAviso.Dock = DockStyle.Fill;
            _lblAviso.Name = "_lblAviso";
            _lblAviso.Text = "";

            _pie.AutoSize = true;
            _pie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _pie.Dock = DockStyle.Bottom;
            _pie.FlowDirection = FlowDirection.RightToLeft;
            _pie.Name = "_pie";
            _pie.Padding = new Padding(10, 4, 10, 8);
            _pie.TabIndex = 1;
            _pie.WrapContents = false;
            _pie.Controls.Add(_btnCancelar);
            _pie.Controls.Add(_btnAceptar);
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 28);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.Size = new System.Drawing.Size(130, 28);
            _btnAceptar.TabIndex = 0;
            _btnAceptar.Text = "Registrar la baja";
            _btnAceptar.Click += BtnAceptar_Click;

            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(560, 380);
            Controls.Add(_tabla);
            Controls.Add(_pie);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(460, 360);
            Name = "FrmBajaActivo";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Dar de baja un activo fijo";
            Load += FrmBajaActivo_Load;

            _tabla.ResumeLayout(false);
            _pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
