/*
 * A modal dialog creates or edits one row of dbo.Modificadores. The constructor records an
 * optional id. Load fills the article lookup and then, for an existing id, copies that row into
 * the controls. RefrescarUI enables the price only for the third type, and enables the article and
 * quantity only when the inventory box is checked. Guardar validates, writes zero or null for
 * disabled fields, runs an UPDATE or an INSERT on a fresh connection from
 * ConexionRouter.CadenaActiva(), and sets DialogResult to OK on success.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;
using IxriZo.Helpers;
using IxriZo.Articulos;

namespace IxriZo.Restaurante
{
    internal sealed class FrmEditarModificador : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Null means a new record (INSERT). A value is the IdModificador to UPDATE, and it also
        /// picks the window title.
        /// </summary>
        private readonly int? _id;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblTipo;
        private LabelControl lblPrecio;
        private ComboBoxEdit _cmbTipo;
        private SpinEdit _spnPrecio;
        private CheckEdit _chkAfecta;
        private LabelControl lblInsumo;
        private LookUpEdit _luArticulo;
        private LabelControl lblDelta;
        private SpinEdit _spnDelta;
        private CheckEdit _chkActivo;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        public FrmEditarModificador(int? id)
        {
            InitializeComponent();
            _id = id;
            this.Text = id.HasValue ? "Editar Modificador" : "Nuevo Modificador";
            Diseno.Boton(btnGuardar,  EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
            // Applies the enable rules to the designer defaults (first type, box unchecked) before
            // Load runs. Load applies them again after loading, whether or not change events
            // fired.
            RefrescarUI();
        }

        private void FrmEditarModificador_Load(object sender, EventArgs e)
        {
            try
            {
                // The lookup is filled before Cargar, so the article id that Cargar assigns
                // matches a row in the data source. If either step throws, the message is shown
                // and the form stays open.
                CargarArticulosLookup();
                if (_id.HasValue) Cargar(_id.Value);
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
            RefrescarUI();
        }

        private void _cmbTipo_SelectedIndexChanged(object sender, EventArgs e) => RefrescarUI();
        private void _chkAfecta_CheckedChanged(object sender, EventArgs e) => RefrescarUI();

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void _luArticulo_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the shortcut recognized by SelectorArticulos opens the picker. A null result
            // keeps the current article, and the key is consumed either way.
            if (!SelectorArticulos.EsAtajo(e)) return;
            var r = SelectorArticulos.Mostrar(this, "", SelectorArticulos.Ambito.Todos);
            if (r != null) _luArticulo.EditValue = r.IdArticulo;
            e.Handled = e.SuppressKeyPress = true;
        }

        // ====================================================================
        // Datos
        // ====================================================================
        private void CargarArticulosLookup()
        {
            using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
            {
                cn.Open();
                // Null Clave or Nombre becomes empty and RTRIM drops the trailing space, so Clave
                // 'A1' with a null Nombre shows 'A1'. Articles with a null Activo are listed as
                // active.
                using var cmd = new SqlCommand(@"SELECT IdArticulo, RTRIM(ISNULL(Clave,'') + ' ' + ISNULL(Nombre,'')) AS Nombre FROM dbo.Articulos WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                _luArticulo.Properties.DataSource    = dt;
                _luArticulo.Properties.DisplayMember = "Nombre";
                _luArticulo.Properties.ValueMember   = "IdArticulo";
                _luArticulo.Properties.NullText      = "(ninguno)";
                _luArticulo.Properties.Columns.Clear();
                _luArticulo.Properties.Columns.Add(
                    new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Artículo", 250));
            }
        }

        private void RefrescarUI()
        {
            int tipo = _cmbTipo.SelectedIndex + 1;   // 1=-,2=+,3=+$
            // Example: index 2 gives tipo 3, which enables the price; index 0 or 1 disables it.
            _spnPrecio.Enabled  = tipo == 3;
            _luArticulo.Enabled = _chkAfecta.Checked;
            _spnDelta.Enabled   = _chkAfecta.Checked;
        }

        private void Cargar(int id)
        {
            using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
            {
                cn.Open();
                using var cmd = new SqlCommand(
                    "SELECT Nombre, Tipo, PrecioExtra, AfectaInventario, IdArticuloInsumo, CantidadDelta, Activo FROM dbo.Modificadores WHERE IdModificador=@id", cn);
                cmd.Parameters.AddWithValue("@id", id);
                using var rd = cmd.ExecuteReader();
                // If no row has this id, the controls keep their defaults.
                if (!rd.Read()) return;
                _txtNombre.Text   = rd["Nombre"]?.ToString();
                // Tipo is stored 1-based, and the clamp keeps the index in range: a stored 0
                // selects index 0, and a stored 7 selects index 2. A DBNull here throws, and Load
                // catches it.
                _cmbTipo.SelectedIndex = Math.Clamp(Convert.ToInt32(rd["Tipo"]) - 1, 0, 2);
                _spnPrecio.EditValue = Convert.ToDecimal(rd["PrecioExtra"]);
                _chkAfecta.Checked = Convert.ToBoolean(rd["AfectaInventario"]);
                // A null insumo leaves the lookup showing "(ninguno)".
                if (rd["IdArticuloInsumo"] != DBNull.Value)
                    _luArticulo.EditValue = Convert.ToInt32(rd["IdArticuloInsumo"]);
                _spnDelta.EditValue = Convert.ToDecimal(rd["CantidadDelta"]);
                _chkActivo.Checked  = Convert.ToBoolean(rd["Activo"]);
            }
        }

        private void Guardar()
        {
            string nombre = (_txtNombre.Text ?? "").Trim();
            if (nombre.Length == 0) { XtraMessageBox.Show("Nombre obligatorio."); return; }

            int tipo = _cmbTipo.SelectedIndex + 1;
            bool afecta = _chkAfecta.Checked;
            // Disabled controls may still hold old values, so they are stored as null or 0. For
            // example, type 2 with 15 left in the price saves PrecioExtra 0.
            int? articuloInsumo = afecta && _luArticulo.EditValue != null && _luArticulo.EditValue != DBNull.Value
                ? Convert.ToInt32(_luArticulo.EditValue) : (int?)null;
            decimal delta = afecta ? Convert.ToDecimal(_spnDelta.EditValue ?? 0m) : 0m;
            decimal precio = tipo == 3 ? Convert.ToDecimal(_spnPrecio.EditValue ?? 0m) : 0m;

            // Validación: si afecta inventario, debe haber insumo seleccionado.
            if (afecta && !articuloInsumo.HasValue)
            {
                XtraMessageBox.Show("Seleccione el insumo afectado o desactive 'Afecta inventario'.");
                return;
            }

            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    string sql = _id.HasValue
                        ? @"
                        UPDATE dbo.Modificadores SET
                            Nombre=@n, Tipo=@t, PrecioExtra=@p, AfectaInventario=@af,
                            IdArticuloInsumo=@ins, CantidadDelta=@d, Activo=@act
                        WHERE IdModificador=@id"
                        : @"
                        INSERT INTO dbo.Modificadores
                            (Nombre, Tipo, PrecioExtra, AfectaInventario,
                             IdArticuloInsumo, CantidadDelta, Activo)
                        VALUES (@n, @t, @p, @af, @ins, @d, @act)";
                    using var cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@n",   nombre);
                    // The type is sent as a byte, 1 to 3.
                    cmd.Parameters.AddWithValue("@t",   (byte)tipo);
                    cmd.Parameters.AddWithValue("@p",   precio);
                    cmd.Parameters.AddWithValue("@af",  afecta);
                    // The object cast lets a null insumo become DBNull.Value. A plain null would
                    // leave the parameter without a value.
                    cmd.Parameters.AddWithValue("@ins", (object)articuloInsumo ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@d",   delta);
                    cmd.Parameters.AddWithValue("@act", _chkActivo.Checked);
                    if (_id.HasValue) cmd.Parameters.AddWithValue("@id", _id.Value);
                    cmd.ExecuteNonQuery();
                    // On a modal form, setting OK closes the dialog. After an exception it is
                    // never set, so the dialog stays open.
                    DialogResult = DialogResult.OK;
                }
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Error"); }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases designer components before the base form disposes its controls.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a ten-row, two-column table (62/38 percent), with the price in the right column
        /// beside the type. The BeginInit/EndInit pairs batch editor setup. Defaults are quantity
        /// 1, price 0 with a 99999 cap, and Activo checked. Enter triggers Guardar through
        /// AcceptButton, and Cancel closes with DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos   = new TableLayoutPanel();
            lblNombre   = new LabelControl();
            _txtNombre  = new TextEdit();
            lblTipo     = new LabelControl();
            lblPrecio   = new LabelControl();
            _cmbTipo    = new ComboBoxEdit();
            _spnPrecio  = new SpinEdit();
            _chkAfecta  = new CheckEdit();
            lblInsumo   = new LabelControl();
            _luArticulo = new LookUpEdit();
            lblDelta    = new LabelControl();
            _spnDelta   = new SpinEdit();
            _chkActivo  = new CheckEdit();
            flpBotones  = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar  = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnPrecio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkAfecta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_luArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnDelta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            // tlpCampos
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
            tlpCampos.Controls.Add(lblNombre,   0, 0);
            tlpCampos.Controls.Add(_txtNombre,  0, 1);
            tlpCampos.Controls.Add(lblTipo,     0, 2);
            tlpCampos.Controls.Add(lblPrecio,   1, 2);
            tlpCampos.Controls.Add(_cmbTipo,    0, 3);
            tlpCampos.Controls.Add(_spnPrecio,  1, 3);
            tlpCampos.Controls.Add(_chkAfecta,  0, 4);
            tlpCampos.Controls.Add(lblInsumo,   0, 5);
            tlpCampos.Controls.Add(_luArticulo, 0, 6);
            tlpCampos.Controls.Add(lblDelta,    0, 7);
            tlpCampos.Controls.Add(_spnDelta,   0, 8);
            tlpCampos.Controls.Add(_chkActivo,  0, 9);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.RowCount = 10;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.SetColumnSpan(lblNombre,   2);
            tlpCampos.SetColumnSpan(_txtNombre,  2);
            tlpCampos.SetColumnSpan(_chkAfecta,  2);
            tlpCampos.SetColumnSpan(lblInsumo,   2);
            tlpCampos.SetColumnSpan(_luArticulo, 2);
            tlpCampos.Size = new Size(416, 280);
            tlpCampos.TabIndex = 0;

            // lblNombre
            lblNombre.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblNombre.Name = "lblNombre";
            lblNombre.Text = "Nombre:";

            // _txtNombre
            _txtNombre.Dock = DockStyle.Fill;
            _txtNombre.Name = "_txtNombre";
            _txtNombre.TabIndex = 1;

            // lblTipo
            lblTipo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblTipo.Name = "lblTipo";
            lblTipo.Text = "Tipo:";

            // lblPrecio
            lblPrecio.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblPrecio.Name = "lblPrecio";
            lblPrecio.Text = "Precio extra:";

            // _cmbTipo
            _cmbTipo.Dock = DockStyle.Fill;
            _cmbTipo.Name = "_cmbTipo";
            _cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cmbTipo.Properties.Items.AddRange(new object[] {
                "Quita ingrediente (resta receta)",
                "Agrega ingrediente (gratis)",
                "Agrega ingrediente con costo extra" });
            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbTipo.SelectedIndex = 0;
            _cmbTipo.TabIndex = 2;
            _cmbTipo.SelectedIndexChanged += _cmbTipo_SelectedIndexChanged;

            // _spnPrecio
            _spnPrecio.Dock = DockStyle.Fill;
            _spnPrecio.EditValue = 0m;
            _spnPrecio.Name = "_spnPrecio";
            _spnPrecio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnPrecio.Properties.Mask.EditMask = "c2";
            _spnPrecio.Properties.MaxValue = 99999m;
            _spnPrecio.TabIndex = 3;

            // _chkAfecta
            _chkAfecta.Dock = DockStyle.Fill;
            _chkAfecta.Name = "_chkAfecta";
            _chkAfecta.Properties.Caption = "Afecta inventario (descuenta / agrega insumo)";
            _chkAfecta.TabIndex = 4;
            _chkAfecta.CheckedChanged += _chkAfecta_CheckedChanged;

            // lblInsumo
            lblInsumo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblInsumo.Name = "lblInsumo";
            lblInsumo.Text = "Insumo afectado (artículo del inventario):";

            // _luArticulo
            _luArticulo.Dock = DockStyle.Fill;
            _luArticulo.Name = "_luArticulo";
            _luArticulo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _luArticulo.Properties.NullText = "(ninguno)";
            _luArticulo.TabIndex = 5;
            _luArticulo.KeyDown += _luArticulo_KeyDown;

            // lblDelta
            lblDelta.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblDelta.Name = "lblDelta";
            lblDelta.Text = "Cantidad por porción (resta/suma):";

            // _spnDelta
            _spnDelta.Dock = DockStyle.Fill;
            _spnDelta.EditValue = 1m;
            _spnDelta.Name = "_spnDelta";
            _spnDelta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnDelta.Properties.Mask.EditMask = "n4";
            _spnDelta.TabIndex = 6;

            // _chkActivo
            _chkActivo.Dock = DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activo";
            _chkActivo.TabIndex = 7;

            // flpBotones
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(0, 6, 0, 0);
            flpBotones.Size = new Size(416, 54);
            flpBotones.TabIndex = 9;
            flpBotones.WrapContents = false;

            // btnCancelar
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            // btnGuardar
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;

            // FrmEditarModificador
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new Size(440, 370);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarModificador";
            Padding = new Padding(12);
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Nuevo Modificador";
            Load += FrmEditarModificador_Load;

            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnPrecio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkAfecta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_luArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnDelta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
