/*
 * A modal supplier picker. On load it reads the active rows of the Proveedores table into a
 * DataTable; when there is search text, the server query is narrowed with a LIKE parameter. As the
 * user types, a local DataView RowFilter narrows the rows further. Every way of choosing a row
 * (Enter, double-click, the Elegir button, or a quick-add of a new supplier) ends in Terminar,
 * which stores the id and name and closes with OK. The static Elegir opens the form and reads
 * those values back. Consultar fills _datos and AplicarFiltro reads it, so filtering does nothing
 * until a load has succeeded.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Selector de proveedores para formularios que aún capturan el texto a mano
    /// (Prueba de compra, Factura por XML). Devuelve el Id y el nombre para que
    /// el llamador deje el campo enlazado al Id. Modal; el resultado se lee con
    /// <see cref="Elegir"/>.
    /// </summary>
    public class FrmBuscarProveedor : XtraForm
    {
        /// <summary>
        /// The table loaded by the last successful Consultar. It stays null until then, and a
        /// failed query leaves the previous table in place.
        /// </summary>
        private DataTable? _datos;

        private IContainer? components = null;
        private TableLayoutPanel tlpRaiz;
        private FlowLayoutPanel flowBusqueda;
        private LabelControl lblBuscar;
        private TextEdit txtBuscar;
        private SimpleButton btnBuscar;
        private SimpleButton btnNuevo;
        private GridControl gridProveedores;
        private GridView viewProveedores;
        private GridColumn colClave;
        private GridColumn colNombre;
        private GridColumn colRfc;
        private GridColumn colTelefono;
        private GridColumn colEmail;
        private FlowLayoutPanel flowPie;
        private SimpleButton btnCancelar;
        private SimpleButton btnElegir;
        private LabelControl lblAyuda;

        // ---------------------------------------------------------------
        //  Resultado
        // ---------------------------------------------------------------

        /// <summary>Id del proveedor elegido, o 0 si se canceló.</summary>
        public int ProveedorId { get; private set; }

        /// <summary>Nombre del proveedor elegido (para refrescar el campo de texto).</summary>
        public string NombreProveedor { get; private set; } = string.Empty;

        public FrmBuscarProveedor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Abre el selector. Devuelve true si se eligió un proveedor y deja su
        /// id y nombre en los parámetros de salida; false si se canceló.
        /// </summary>
        public static bool Elegir(IWin32Window owner, out int idProveedor, out string nombre)
        {
            using var frm = new FrmBuscarProveedor();
            // A chosen row only counts when the dialog returned OK and ProveedorId is positive;
            // any other close is treated like a cancel, so both out values are reset. The using
            // block disposes the form only after its properties have been read.
            bool ok = frm.ShowDialog(owner) == DialogResult.OK && frm.ProveedorId > 0;
            idProveedor = ok ? frm.ProveedorId : 0;
            nombre = ok ? frm.NombreProveedor : string.Empty;
            return ok;
        }

        // ---------------------------------------------------------------
        //  Eventos del formulario
        // ---------------------------------------------------------------

        private void FrmBuscarProveedor_Load(object? sender, EventArgs e)
        {
            Consultar();
        }

        /// <summary>
        /// Runs after Load has already filled the grid, so the user can type over any previous text
        /// straight away.
        /// </summary>
        private void FrmBuscarProveedor_Shown(object? sender, EventArgs e)
        {
            txtBuscar.Focus();
            txtBuscar.SelectAll();
        }

        // ---------------------------------------------------------------
        //  Consulta y filtro
        // ---------------------------------------------------------------

        private void Consultar()
        {
            // With empty text no LIKE clause is added, so every active supplier is loaded.
            string q = (txtBuscar.Text ?? string.Empty).Trim();

            // ISNULL(Activo, 1) counts a NULL Activo as active, so only rows explicitly marked 0
            // are left out.
            const string sqlBase = @"SELECT IdProveedor, Clave, Nombre, RFC, Email, Telefono
FROM Proveedores
WHERE ISNULL(Activo, 1) = 1";

            string sql = sqlBase;
            if (q.Length > 0)
            {
                // Insensible a acentos: trae por fragmento y el filtro local
                // del RowFilter termina de afinar. Sin tope, la Prueba de
                // compra puede surtir de cualquier proveedor.
                sql += " AND (Nombre LIKE @q OR RFC LIKE @q OR Clave LIKE @q)";
            }
            sql += " ORDER BY Nombre";

            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                // The parameter is added only under the same condition that adds the LIKE clause,
                // so the SQL and its parameters always match.
                if (q.Length > 0)
                    cmd.Parameters.Add("@q", SqlDbType.NVarChar, 200).Value
                        = IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(q);

                var dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);

                // _datos is replaced before AplicarFiltro runs, so the filter acts on the newly
                // loaded rows and not the old ones.
                _datos = dt;
                gridProveedores.DataSource = dt;
                AplicarFiltro();
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before, and the error is reported
                // through ErroresUi.
                ErroresUi.Mostrar(this, "FrmBuscarProveedor.Consultar",
                    "No se pudo leer la lista de proveedores.", ex);
            }
        }

        private void AplicarFiltro()
        {
            if (_datos == null) return;

            // The same text that narrowed the server query is applied again as a local filter over
            // Nombre, RFC and Clave.
            string q = (txtBuscar.Text ?? string.Empty).Trim();
            try
            {
                // Insensible a acentos y mayúsculas.
                _datos.DefaultView.RowFilter =
                    IxriZo.Core.Datos.TextoBusqueda.FiltroRowFilterContiene(
                        q, "Nombre", "RFC", "Clave");
            }
            catch (Exception rfEx)
            {
                // A filter expression that cannot be applied is only logged; the user sees no
                // message.
                AppLogger.Debug($"[FrmBuscarProveedor.Filtro] {rfEx.Message}");
            }

            // Focuses the first visible row when none is focused, so Enter from the text box can
            // pick a row right away.
            if (viewProveedores.RowCount > 0 && viewProveedores.FocusedRowHandle < 0)
                viewProveedores.FocusedRowHandle = 0;
        }

        // ---------------------------------------------------------------
        //  Búsqueda y selección
        // ---------------------------------------------------------------

        private void txtBuscar_EditValueChanged(object? sender, EventArgs e)
        {
            AplicarFiltro();
        }

        private void txtBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // RowCount counts the locally filtered rows. If any remain, the focused row is
                // chosen. If none remain, the server is queried again: exactly one result is
                // chosen at once, several results move focus to the grid, and zero results leave
                // focus in the box.
                case Keys.Enter:
                    if (viewProveedores.RowCount > 0)
                        ElegirResaltado();
                    else
                    {
                        Consultar();
                        if (viewProveedores.RowCount == 1) ElegirResaltado();
                        else if (viewProveedores.RowCount > 1) gridProveedores.Focus();
                    }
                    // Marks the key as handled so it does not also go on to the default key
                    // handling of the text box or the form.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;

                case Keys.Down:
                    // Down only moves to the grid when it has rows, starting at the first row if
                    // none is focused; the key is consumed even when the list is empty.
                    if (viewProveedores.RowCount > 0)
                    {
                        gridProveedores.Focus();
                        if (viewProveedores.FocusedRowHandle < 0)
                            viewProveedores.FocusedRowHandle = 0;
                    }
                    e.Handled = true;
                    break;
            }
        }

        private void gridProveedores_KeyDown(object? sender, KeyEventArgs e)
        {
            // Any key other than Enter keeps its normal grid behaviour, such as arrow navigation.
            if (e.KeyCode != Keys.Enter) return;
            ElegirResaltado();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void viewProveedores_DoubleClick(object? sender, EventArgs e)
        {
            ElegirResaltado();
        }

        private void btnElegir_Click(object? sender, EventArgs e)
        {
            ElegirResaltado();
        }

        private void btnBuscar_Click(object? sender, EventArgs e)
        {
            Consultar();
        }

        /// <summary>
        /// Alta rápida in-place: reusa el mismo AltaRapidaProveedorFrm del mantenimiento.
        /// Si el proveedor se graba (DialogResult.OK), lo devuelve siendo el retorno de esta forma.
        /// </summary>
        private void btnNuevo_Click(object? sender, EventArgs e)
        {
            // The quick-add form reports the new supplier's id. Its name is then read back from
            // the database, and this form closes with that supplier as the choice.
            using var frm = new AltaRapidaProveedorFrm();
            if (frm.ShowDialog(this) == DialogResult.OK && frm.ProveedorId > 0)
            {
                int idNuevo = frm.ProveedorId;
                // NombreDe returns an empty string on failure, so the new supplier can be returned
                // with a valid id but an empty name.
                string nombre = NombreDe(idNuevo);
                Terminar(idNuevo, nombre);
            }
            else
            {
                // Canceló o no se pudo grabar: refrescar la lista.
                Consultar();
            }
        }

        private void ElegirResaltado()
        {
            int row = viewProveedores.FocusedRowHandle;
            // A negative handle means no data row is focused, so nothing is chosen and the dialog
            // stays open.
            if (row < 0) return;

            object? idVal = viewProveedores.GetRowCellValue(row, "IdProveedor");
            // A row without an IdProveedor value is ignored instead of being converted to an id.
            if (idVal == null || idVal == DBNull.Value) return;

            Terminar(Convert.ToInt32(idVal), viewProveedores.GetRowCellValue(row, "Nombre")?.ToString() ?? string.Empty);
        }

        private void Terminar(int id, string nombre)
        {
            ProveedorId = id;
            // The name is trimmed here because it is written back into the caller's text field.
            NombreProveedor = (nombre ?? string.Empty).Trim();
            // Setting DialogResult is what makes ShowDialog return OK, which Elegir checks.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Nombre de un proveedor por su Id, para reflejarlo en los campos de
        /// texto de los formularios que siguen capturando el nombre a mano.
        /// </summary>
        public static string NombreDe(int idProveedor)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Nombre, '') FROM Proveedores WHERE IdProveedor = @id", cn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idProveedor;
                // ExecuteScalar returns null when no row matches, so an unknown id gives an empty
                // string; ISNULL in the SQL turns a NULL name into an empty string too.
                return cmd.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Errors are only logged and an empty name is returned, so callers never get an
                // exception from this method.
                AppLogger.Debug($"[FrmBuscarProveedor.NombreDe] {ex.Message}");
                return string.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out three rows: an autosized search bar, a grid that fills the remaining height,
        /// and a right-to-left footer. The grid columns are declared by hand with
        /// AutoPopulateColumns off, so IdProveedor is never shown but can still be read with
        /// GetRowCellValue. Because CancelButton is btnCancelar, Esc closes the form with Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            flowBusqueda = new FlowLayoutPanel();
            lblBuscar = new LabelControl();
            txtBuscar = new TextEdit();
            btnBuscar = new SimpleButton();
            btnNuevo = new SimpleButton();
            gridProveedores = new GridControl();
            viewProveedores = new GridView();
            colClave = new GridColumn();
            colNombre = new GridColumn();
            colRfc = new GridColumn();
            colTelefono = new GridColumn();
            colEmail = new GridColumn();
            flowPie = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnElegir = new SimpleButton();
            lblAyuda = new LabelControl();
            tlpRaiz.SuspendLayout();
            flowBusqueda.SuspendLayout();
            ((ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((ISupportInitialize)gridProveedores).BeginInit();
            ((ISupportInitialize)viewProveedores).BeginInit();
            flowPie.SuspendLayout();
            SuspendLayout();
            //
            // tlpRaiz
            //
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(flowBusqueda, 0, 0);
            tlpRaiz.Controls.Add(gridProveedores, 0, 1);
            tlpRaiz.Controls.Add(flowPie, 0, 2);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Location = new Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new Padding(8);
            tlpRaiz.RowCount = 3;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.Size = new Size(760, 440);
            tlpRaiz.TabIndex = 0;
            //
            // flowBusqueda
            //
            flowBusqueda.AutoSize = true;
            flowBusqueda.Controls.Add(lblBuscar);
            flowBusqueda.Controls.Add(txtBuscar);
            flowBusqueda.Controls.Add(btnBuscar);
            flowBusqueda.Controls.Add(btnNuevo);
            flowBusqueda.Dock = DockStyle.Fill;
            flowBusqueda.Location = new Point(11, 11);
            flowBusqueda.Name = "flowBusqueda";
            flowBusqueda.Size = new Size(738, 32);
            flowBusqueda.TabIndex = 0;
            //
            // lblBuscar
            //
            lblBuscar.Location = new Point(3, 9);
            lblBuscar.Margin = new Padding(3, 9, 3, 3);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.Size = new Size(155, 13);
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Nombre, RFC o clave:";
            //
            // txtBuscar
            //
            txtBuscar.Location = new Point(164, 5);
            txtBuscar.Margin = new Padding(3, 5, 3, 3);
            txtBuscar.Name = "txtBuscar";
            txtBuscar.Properties.NullValuePrompt = "Escriba para filtrar; Enter elige";
            txtBuscar.Size = new Size(300, 20);
            txtBuscar.TabIndex = 1;
            txtBuscar.EditValueChanged += txtBuscar_EditValueChanged;
            txtBuscar.KeyDown += txtBuscar_KeyDown;
            //
            // btnBuscar
            //
            btnBuscar.Location = new Point(470, 3);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new Size(90, 26);
            btnBuscar.TabIndex = 2;
            btnBuscar.Text = "Buscar";
            btnBuscar.ToolTip = "Vuelve a consultar la lista de proveedores con lo escrito.";
            btnBuscar.Click += btnBuscar_Click;
            //
            // btnNuevo
            //
            btnNuevo.Location = new Point(566, 3);
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(150, 26);
            btnNuevo.TabIndex = 3;
            btnNuevo.Text = "+ Nuevo proveedor";
            btnNuevo.ToolTip = "Da de alta un proveedor y lo elige.";
            btnNuevo.Click += btnNuevo_Click;
            //
            // gridProveedores
            //
            gridProveedores.Dock = DockStyle.Fill;
            gridProveedores.Location = new Point(11, 49);
            gridProveedores.MainView = viewProveedores;
            gridProveedores.Name = "gridProveedores";
            gridProveedores.Size = new Size(738, 342);
            gridProveedores.TabIndex = 1;
            gridProveedores.ViewCollection.AddRange(new BaseView[] { viewProveedores });
            gridProveedores.KeyDown += gridProveedores_KeyDown;
            //
            // viewProveedores
            //
            viewProveedores.Columns.AddRange(new GridColumn[] { colClave, colNombre, colRfc, colTelefono, colEmail });
            viewProveedores.GridControl = gridProveedores;
            viewProveedores.Name = "viewProveedores";
            viewProveedores.OptionsBehavior.AutoPopulateColumns = false;
            viewProveedores.OptionsBehavior.Editable = false;
            viewProveedores.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewProveedores.OptionsView.ShowGroupPanel = false;
            viewProveedores.OptionsView.ShowIndicator = false;
            viewProveedores.DoubleClick += viewProveedores_DoubleClick;
            //
            // colClave
            //
            colClave.Caption = "Clave";
            colClave.FieldName = "Clave";
            colClave.Name = "colClave";
            colClave.Visible = true;
            colClave.VisibleIndex = 0;
            colClave.Width = 80;
            //
            // colNombre
            //
            colNombre.Caption = "Nombre";
            colNombre.FieldName = "Nombre";
            colNombre.Name = "colNombre";
            colNombre.Visible = true;
            colNombre.VisibleIndex = 1;
            colNombre.Width = 260;
            //
            // colRfc
            //
            colRfc.Caption = "RFC";
            colRfc.FieldName = "RFC";
            colRfc.Name = "colRfc";
            colRfc.Visible = true;
            colRfc.VisibleIndex = 2;
            colRfc.Width = 120;
            //
            // colTelefono
            //
            colTelefono.Caption = "Teléfono";
            colTelefono.FieldName = "Telefono";
            colTelefono.Name = "colTelefono";
            colTelefono.Visible = true;
            colTelefono.VisibleIndex = 3;
            colTelefono.Width = 110;
            //
            // colEmail
            //
            colEmail.Caption = "Correo";
            colEmail.FieldName = "Email";
            colEmail.Name = "colEmail";
            colEmail.Visible = true;
            colEmail.VisibleIndex = 4;
            colEmail.Width = 160;
            //
            // flowPie
            //
            flowPie.AutoSize = true;
            flowPie.Controls.Add(btnCancelar);
            flowPie.Controls.Add(btnElegir);
            flowPie.Controls.Add(lblAyuda);
            flowPie.Dock = DockStyle.Fill;
            flowPie.FlowDirection = FlowDirection.RightToLeft;
            flowPie.Location = new Point(11, 397);
            flowPie.Name = "flowPie";
            flowPie.Size = new Size(738, 32);
            flowPie.TabIndex = 2;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(645, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(90, 26);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnElegir
            //
            btnElegir.Location = new Point(549, 3);
            btnElegir.Name = "btnElegir";
            btnElegir.Size = new Size(90, 26);
            btnElegir.TabIndex = 0;
            btnElegir.Text = "Elegir";
            btnElegir.Click += btnElegir_Click;
            //
            // lblAyuda
            //
            lblAyuda.Location = new Point(247, 9);
            lblAyuda.Margin = new Padding(3, 9, 12, 3);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(287, 13);
            lblAyuda.TabIndex = 2;
            lblAyuda.Text = "Enter elige · flecha abajo baja a la lista · Esc cierra";
            //
            // FrmBuscarProveedor
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new Size(760, 440);
            Controls.Add(tlpRaiz);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(560, 320);
            Name = "FrmBuscarProveedor";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Buscar proveedor";
            Load += FrmBuscarProveedor_Load;
            Shown += FrmBuscarProveedor_Shown;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            flowBusqueda.ResumeLayout(false);
            flowBusqueda.PerformLayout();
            ((ISupportInitialize)txtBuscar.Properties).EndInit();
            ((ISupportInitialize)gridProveedores).EndInit();
            ((ISupportInitialize)viewProveedores).EndInit();
            flowPie.ResumeLayout(false);
            flowPie.PerformLayout();
            ResumeLayout(false);
        }
    }
}
