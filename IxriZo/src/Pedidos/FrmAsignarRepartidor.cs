/*
 * Shows a modal DevExpress form that collects delivery details and an optional courier for one
 * order, then returns them through read-only properties. The constructor builds the controls and
 * stores the client id, an optional preloaded address and the courier to preselect. The Load
 * handler then fills the courier lookup and the address fields, using the client's stored address
 * only when none was passed in. Both buttons close with DialogResult.OK, but only Aceptar can
 * assign a courier, and it rejects one when the address is blank. The text properties read the
 * editors directly, so callers read them after ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Pedidos;
namespace IxriZo.Pedidos
{
    /// <summary>
    /// Datos de entrega de un pedido -> a dónde va y quién lo lleva.
    ///
    /// Captura quién recibe, teléfono, dirección, referencia, la hora comprometida
    /// y el repartidor asignado. El cobro se define explícito:
    ///
    ///   - "El repartidor cobra al entregar" (por defecto).
    ///   - "Se paga AHORA en esta caja": el repartidor solo entrega.
    ///
    /// "Dejar pendiente" cierra sin repartidor asignado.
    /// </summary>
    public sealed class FrmAsignarRepartidor : DevExpress.XtraEditors.XtraForm
    {
        private readonly int _idCliente;
        /// <summary>
        /// Preloaded delivery data; when null, Load queries the client's stored address by
        /// _idCliente instead.
        /// </summary>
        private readonly PedidosService.DomicilioEntrega? _domicilio;
        /// <summary>
        /// Courier to preselect; 0 or less leaves the lookup empty so it shows "(pendiente de
        /// asignar)".
        /// </summary>
        private readonly int _idRepartidorActual;

        private System.ComponentModel.IContainer? components;
        private TableLayoutPanel tabla;
        private LabelControl lblCobro;
        private RadioGroup _rgCobro;
        private LabelControl lblRepartidor;
        private LookUpEdit _cboRepartidor;
        private LabelControl lblRecibe;
        private TextEdit _txtContacto;
        private LabelControl lblTelefono;
        private TextEdit _txtTelefono;
        private LabelControl lblDireccion;
        private MemoEdit _txtDireccion;
        private LabelControl lblReferencia;
        private TextEdit _txtReferencia;
        private LabelControl lblEntrega;
        private DateEdit _dtPrometida;
        private CheckEdit _chkSinFecha;
        private LabelControl _lblAviso;
        private FlowLayoutPanel barra;
        private SimpleButton btnAceptar;
        private SimpleButton btnOmitir;

        /// <summary>Repartidor escogido (0 = sin asignar).</summary>
        public int IdRepartidor { get; private set; }
        /// <summary>True = el cliente paga antes en caja (no se lleva dinero a destino).</summary>
        public bool CobrarAhora { get; private set; }

        /// <summary>
        /// Read live from the editors and trimmed, so whitespace-only input comes back as "".
        /// </summary>
        public string Contacto  { get { return _txtContacto.Text.Trim(); } }
        public string Telefono  { get { return _txtTelefono.Text.Trim(); } }
        public string Direccion { get { return _txtDireccion.Text.Trim(); } }
        public string Referencia { get { return _txtReferencia.Text.Trim(); } }
        /// <summary>Hora comprometida; null = sin hora comprometida.</summary>
        public DateTime? FechaPrometida
        {
            // While the checkbox is set, any date left in the picker is ignored and null is
            // returned.
            get { return _chkSinFecha.Checked ? (DateTime?)null : _dtPrometida.DateTime; }
        }

        public FrmAsignarRepartidor(string folio, int idCliente,
            PedidosService.DomicilioEntrega? domicilio = null, int idRepartidorActual = 0)
        {
            InitializeComponent();
            _idCliente = idCliente;
            _domicilio = domicilio;
            _idRepartidorActual = idRepartidorActual;
            // A blank or whitespace folio keeps the plain title; folio "A12" gives "Pedido A12 —
            // asignar repartidor".
            Text = string.IsNullOrWhiteSpace(folio) ? "Asignar repartidor" : "Pedido " + folio + " — asignar repartidor";
        }

        private void FrmAsignarRepartidor_Load(object? sender, EventArgs e)
        {
            // A passed-in domicilio wins, even one with empty fields; the service is queried only
            // when it is null.
            var dom = _domicilio ?? PedidosService.ObtenerDomicilioCliente(_idCliente);
            var repartidores = PedidosService.ObtenerRepartidores();

            _cboRepartidor.Properties.DataSource = repartidores;
            _cboRepartidor.Properties.DisplayMember = "Nombre";
            _cboRepartidor.Properties.ValueMember = "IdUsuario";
            _cboRepartidor.Properties.Columns.Clear();
            // Rows show Nombre and Caja, but the stored value is IdUsuario, which BtnAceptar_Click
            // expects to be an int.
            _cboRepartidor.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Repartidor", 180));
            _cboRepartidor.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Caja", "Caja", 110));

            // Set after DataSource so the id can be matched to a row in the list.
            if (_idRepartidorActual > 0) _cboRepartidor.EditValue = _idRepartidorActual;

            // Defaults the promised time to the system clock, replacing the null set in
            // InitializeComponent.
            _dtPrometida.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora();
            _txtContacto.Text = dom.Contacto;
            _txtTelefono.Text = dom.Telefono;
            _txtDireccion.Text = dom.Direccion;
            _txtReferencia.Text = dom.Referencia;

            // The warning appears only when no couriers exist; the order can still be closed as
            // pending.
            _lblAviso.Text = repartidores.Count == 0
                ? "No hay repartidores dados de alta. Marque «Es repartidor» en la ficha del usuario\n" +
                  "(Administración → Usuarios) y vuelva a intentarlo. El pedido queda pendiente de asignar."
                : "";
            _lblAviso.Visible = repartidores.Count == 0;
        }

        private void ChkSinFecha_CheckedChanged(object? sender, EventArgs e)
        {
            // Disabling only stops editing; FechaPrometida already yields null while the box is
            // checked.
            _dtPrometida.Enabled = !_chkSinFecha.Checked;
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            // The pattern fails on null (nothing chosen) or a non-int value, and both cases fall
            // through to IdRepartidor = 0.
            if (_cboRepartidor.EditValue is int id && id > 0)
            {
                // The address is required only when a courier is assigned, and because Direccion
                // is trimmed, whitespace alone counts as missing.
                if (Direccion.Length == 0)
                {
                    XtraMessageBox.Show(this, "Falta la dirección de entrega. El repartidor no tendría a dónde ir.",
                        "Pedido", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    _txtDireccion.Focus();
                    // Returning before DialogResult is set keeps the form open for correction.
                    return;
                }
                IdRepartidor = id;
            }
            else IdRepartidor = 0;

            // The radio items hold false and true; any other value is treated as "repartidor cobra
            // al entregar".
            CobrarAhora = (_rgCobro.EditValue is bool b ? b : false);

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void BtnOmitir_Click(object? sender, EventArgs e)
        {
            // Gives the same OK result as Aceptar, so callers tell the two apart only by
            // IdRepartidor being 0; the payment choice and address fields are still kept.
            IdRepartidor = 0;
            CobrarAhora = (_rgCobro.EditValue is bool b ? b : false);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Dock Fill plus centered vertical alignment keeps each label level with its editor in the
        /// same table row.
        /// </summary>
        private static void PrepararEtiqueta(LabelControl lbl, string nombre, string texto, Point ubicacion, Size tamano, int tabIndex)
        {
            lbl.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lbl.Appearance.Options.UseTextOptions = true;
            lbl.AutoSizeMode = LabelAutoSizeMode.None;
            lbl.Dock = DockStyle.Fill;
            lbl.Location = ubicacion;
            lbl.Name = nombre;
            lbl.Size = tamano;
            lbl.TabIndex = tabIndex;
            lbl.Text = texto;
        }

        /// <summary>
        /// Dock Fill makes the table size the editor, and the 3 px top and bottom margin spaces the
        /// rows.
        /// </summary>
        private static void PrepararEditor(Control editor, string nombre, Point ubicacion, Size tamano, int tabIndex)
        {
            editor.Dock = DockStyle.Fill;
            editor.Location = ubicacion;
            editor.Margin = new Padding(0, 3, 0, 3);
            editor.Name = nombre;
            editor.Size = tamano;
            editor.TabIndex = tabIndex;
        }

        /// <summary>
        /// Builds a two-column table with a fixed 120 px label column and a fill column for
        /// editors, nine auto-height rows, and a right-to-left button bar. It also wires Load and
        /// the button handlers, so data filling happens only after this setup has finished.
        /// </summary>
        private void InitializeComponent()
        {
            tabla = new TableLayoutPanel();
            lblCobro = new LabelControl();
            _rgCobro = new RadioGroup();
            lblRepartidor = new LabelControl();
            _cboRepartidor = new LookUpEdit();
            lblRecibe = new LabelControl();
            _txtContacto = new TextEdit();
            lblTelefono = new LabelControl();
            _txtTelefono = new TextEdit();
            lblDireccion = new LabelControl();
            _txtDireccion = new MemoEdit();
            lblReferencia = new LabelControl();
            _txtReferencia = new TextEdit();
            lblEntrega = new LabelControl();
            _dtPrometida = new DateEdit();
            _chkSinFecha = new CheckEdit();
            _lblAviso = new LabelControl();
            barra = new FlowLayoutPanel();
            btnAceptar = new SimpleButton();
            btnOmitir = new SimpleButton();
            tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_rgCobro.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtContacto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtTelefono.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtDireccion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtReferencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtPrometida.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtPrometida.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinFecha.Properties).BeginInit();
            barra.SuspendLayout();
            SuspendLayout();

            // tabla
            tabla.AutoSize = true;
            tabla.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tabla.ColumnCount = 2;
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tabla.Controls.Add(lblCobro, 0, 0);
            tabla.Controls.Add(_rgCobro, 1, 0);
            tabla.Controls.Add(lblRepartidor, 0, 1);
            tabla.Controls.Add(_cboRepartidor, 1, 1);
            tabla.Controls.Add(lblRecibe, 0, 2);
            tabla.Controls.Add(_txtContacto, 1, 2);
            tabla.Controls.Add(lblTelefono, 0, 3);
            tabla.Controls.Add(_txtTelefono, 1, 3);
            tabla.Controls.Add(lblDireccion, 0, 4);
            tabla.Controls.Add(_txtDireccion, 1, 4);
            tabla.Controls.Add(lblReferencia, 0, 5);
            tabla.Controls.Add(_txtReferencia, 1, 5);
            tabla.Controls.Add(lblEntrega, 0, 6);
            tabla.Controls.Add(_dtPrometida, 1, 6);
            tabla.Controls.Add(_chkSinFecha, 1, 7);
            tabla.Controls.Add(_lblAviso, 1, 8);
            tabla.Dock = DockStyle.Top;
            tabla.Location = new Point(0, 0);
            tabla.Name = "tabla";
            tabla.Padding = new Padding(14);
            tabla.RowCount = 9;
            for (int i = 0; i < 9; i++) tabla.RowStyles.Add(new RowStyle());
            tabla.Size = new Size(560, 424);
            tabla.TabIndex = 0;

            // cobro
            PrepararEtiqueta(lblCobro, "lblCobro", "Cobro:", new Point(17, 17), new Size(114, 58), 0);
            PrepararEditor(_rgCobro, "_rgCobro", new Point(134, 17), new Size(412, 52), 1);
            _rgCobro.Properties.Columns = 1;
            _rgCobro.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(false, "El repartidor cobra al entregar"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(true, "Se paga AHORA en esta caja")
            });
            _rgCobro.SelectedIndex = 0;

            // repartidor
            PrepararEtiqueta(lblRepartidor, "lblRepartidor", "Repartidor:", new Point(17, 75), new Size(114, 26), 2);
            PrepararEditor(_cboRepartidor, "_cboRepartidor", new Point(134, 78), new Size(412, 20), 3);
            _cboRepartidor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cboRepartidor.Properties.NullText = "(pendiente de asignar)";
            _cboRepartidor.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            _cboRepartidor.Properties.ShowFooter = false;

            // recibe
            PrepararEtiqueta(lblRecibe, "lblRecibe", "Recibe:", new Point(17, 101), new Size(114, 26), 4);
            PrepararEditor(_txtContacto, "_txtContacto", new Point(134, 104), new Size(412, 20), 5);

            // teléfono
            PrepararEtiqueta(lblTelefono, "lblTelefono", "Teléfono:", new Point(17, 127), new Size(114, 26), 6);
            PrepararEditor(_txtTelefono, "_txtTelefono", new Point(134, 130), new Size(412, 20), 7);

            // dirección
            PrepararEtiqueta(lblDireccion, "lblDireccion", "Dirección:", new Point(17, 153), new Size(114, 68), 8);
            PrepararEditor(_txtDireccion, "_txtDireccion", new Point(134, 156), new Size(412, 62), 9);
            _txtDireccion.Properties.ScrollBars = ScrollBars.Vertical;

            // referencia
            PrepararEtiqueta(lblReferencia, "lblReferencia", "Referencia:", new Point(17, 221), new Size(114, 26), 10);
            PrepararEditor(_txtReferencia, "_txtReferencia", new Point(134, 224), new Size(412, 20), 11);

            // entrega
            PrepararEtiqueta(lblEntrega, "lblEntrega", "Se entrega:", new Point(17, 247), new Size(114, 26), 12);
            PrepararEditor(_dtPrometida, "_dtPrometida", new Point(134, 250), new Size(412, 20), 13);
            _dtPrometida.EditValue = null;
            _dtPrometida.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtPrometida.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.True;
            _dtPrometida.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dtPrometida.Properties.DisplayFormat.FormatString = "g";
            _dtPrometida.Properties.EditFormat.FormatString = "g";
            _dtPrometida.Properties.Mask.UseMaskAsDisplayFormat = true;

            // sin fecha
            PrepararEditor(_chkSinFecha, "_chkSinFecha", new Point(134, 276), new Size(412, 20), 14);
            _chkSinFecha.Properties.Caption = "Sin hora comprometida";
            _chkSinFecha.CheckedChanged += ChkSinFecha_CheckedChanged;

            // aviso
            _lblAviso.Appearance.ForeColor = Color.FromArgb(176, 96, 0);
            _lblAviso.Appearance.Options.UseForeColor = true;
            _lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            PrepararEditor(_lblAviso, "_lblAviso", new Point(134, 302), new Size(412, 13), 15);
            _lblAviso.Visible = false;

            // barra
            barra.AutoSize = true;
            barra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            barra.Controls.Add(btnAceptar);
            barra.Controls.Add(btnOmitir);
            barra.Dock = DockStyle.Bottom;
            barra.FlowDirection = FlowDirection.RightToLeft;
            barra.Location = new Point(0, 424);
            barra.Name = "barra";
            barra.Padding = new Padding(10, 8, 10, 8);
            barra.Size = new Size(560, 46);
            barra.TabIndex = 1;

            btnAceptar.Location = new Point(437, 11);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(110, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += BtnAceptar_Click;

            btnOmitir.Location = new Point(301, 11);
            btnOmitir.Name = "btnOmitir";
            btnOmitir.Size = new Size(130, 30);
            btnOmitir.TabIndex = 1;
            btnOmitir.Text = "Dejar pendiente";
            btnOmitir.Click += BtnOmitir_Click;

            // formulario
            AcceptButton = btnAceptar;
            AutoScroll = true;
            ClientSize = new Size(560, 470);
            Controls.Add(tabla);
            Controls.Add(barra);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(520, 430);
            Name = "FrmAsignarRepartidor";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Asignar repartidor";
            Load += FrmAsignarRepartidor_Load;

            tabla.ResumeLayout(false);
            tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_rgCobro.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtContacto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtTelefono.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtDireccion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtReferencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtPrometida.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtPrometida.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinFecha.Properties).EndInit();
            barra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
