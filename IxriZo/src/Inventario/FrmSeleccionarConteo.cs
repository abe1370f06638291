/*
 * Shows a dialog that lists inventory counts filtered by date range, warehouse and status, with
 * per-count line totals, and hands the chosen count back to the caller. Load sets the filter
 * defaults, fills the warehouse lookup and runs a first search, then wires the keyboard helper and
 * an instant folio filter over the bound DataTable. Choosing a row by Enter, the load button or a
 * double-click sets IdConteoSeleccionado and EstadoSeleccionado and closes with OK, while the
 * cancel paths close with Cancel and leave those properties untouched. Deleting checks a
 * permission, asks for confirmation, removes capture, detail and header rows in one transaction
 * and then searches again. Every query opens its own connection from SqlConnectionFactory and
 * disposes it before returning.
 */
using System;
using System.Data;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Historial de conteos de inventario para consulta y reapertura.
    /// El operador selecciona un folio para cargar sus datos.
    /// </summary>
    public class FrmSeleccionarConteo : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Created at the end of the Load handler, so it is null until the form has loaded.
        /// </summary>
        private IxriZo.Helpers.BuscadorKeyboardHelper _keyboardHelper;

        // ── Controles ─────────────────────────────────────────────────────────
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.PanelControl pnlFiltros;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dtpDesde;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dtpHasta;
        private DevExpress.XtraEditors.LabelControl lblAlmacen;
        private DevExpress.XtraEditors.LookUpEdit lueAlmacen;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEstado;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.LabelControl lblBuscarFolio;
        private DevExpress.XtraEditors.TextEdit txtBuscarFolio;
        private DevExpress.XtraGrid.GridControl gridHistorial;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewHist;
        private DevExpress.XtraEditors.PanelControl pnlBotones;
        private DevExpress.XtraEditors.SimpleButton btnCargar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnBorrar;

        // ── Resultado ─────────────────────────────────────────────────────────
        /// <summary>ID del conteo seleccionado (0 si se canceló).</summary>
        public int    IdConteoSeleccionado { get; private set; }
        /// <summary>Estado del conteo seleccionado ("Abierto", "Aplicado", etc.).</summary>
        public string EstadoSeleccionado   { get; private set; } = "";

        /// <summary>
        /// Only builds the controls; the filters, the warehouse list and the first search wait for
        /// the Load event wired inside InitializeComponent.
        /// </summary>
        public FrmSeleccionarConteo()
        {
            InitializeComponent();
        }

        // ── Carga ─────────────────────────────────────────────────────────────

        private void FrmSeleccionarConteo_Load(object sender, EventArgs e)
        {
            // Rango por defecto: primer día del año anterior → hoy
            dtpDesde.EditValue = new DateTime(IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddYears(-1).Year, 1, 1);
            // Together with the line above, if today falls in year N, Desde becomes 1 January of
            // N-1 and Hasta becomes today at midnight.
            dtpHasta.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date;

            // Estado
            cmbEstado.Properties.Items.Clear();
            // The first item must match the literal that BuscarConteos maps to an empty status;
            // otherwise that text would be sent as an Estado filter.
            cmbEstado.Properties.Items.AddRange(new[] { "-- Todos --", "Abierto", "Aplicado", "Cerrado" });
            cmbEstado.EditValue = "-- Todos --";

            // Warehouses are loaded before the search so that the lookup exists, with no value
            // selected, when BuscarConteos reads it.
            CargarAlmacenes();
            BuscarConteos();

            // Atajos de teclado (Enter cargar, Esc cerrar) + foco en el buscador
            _keyboardHelper = new BuscadorKeyboardHelper(
                txtBuscarFolio,
                gridViewHist,
                CargarSeleccionado,
                () => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); });

            // Filtro instantáneo por folio al escribir.
            txtBuscarFolio.EditValueChanged += (_, _) =>
            {
                // The filter is set on the DefaultView of whichever table is bound right now; each
                // new search binds a fresh table, so the filter lives only on that table.
                if (gridHistorial.DataSource is DataTable dt)
                    dt.DefaultView.RowFilter = IxriZo.Core.Datos.TextoBusqueda.FiltroRowFilterContiene(txtBuscarFolio.Text.Trim(), "Folio");
            };

            gridViewHist.FocusedRowChanged += (_, _) =>
            {
                // A negative handle means no data row has focus, so the Enter hint is shown only
                // when Enter would actually load something.
                bool hay = gridViewHist.FocusedRowHandle >= 0;
                btnCargar.Text = hay ? "Cargar  [Enter]" : "Cargar";
            };

            // Runs last so that focus lands in the folio box after the grid is filled and every
            // handler is in place.
            _keyboardHelper.PonerFocoEnBusqueda();
        }

        // ── Almacenes ─────────────────────────────────────────────────────────

        private void CargarAlmacenes()
        {
            // Any error is swallowed, which leaves the lookup empty; searches then run without a
            // warehouse filter.
            try
            {
                var dt = new DataTable();
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
                SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre
                FROM Almacenes
                WHERE ISNULL(Activo,1) = 1
                ORDER BY Nombre", cn))
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(dt);

                // A null Activo counts as active in the query above, and the rows come back
                // ordered by name.
                lueAlmacen.Properties.DataSource    = dt;
                lueAlmacen.Properties.ValueMember   = "IdAlmacen";
                lueAlmacen.Properties.DisplayMember = "Nombre";
                lueAlmacen.Properties.ShowHeader    = false;
                // Sin valor inicial — significa "todos los almacenes"
                lueAlmacen.EditValue = null;
            }
            catch (Exception) { }
        }

        // ── Búsqueda ──────────────────────────────────────────────────────────

        private void BuscarConteos()
        {
            // With either date empty there is no search at all and the grid keeps its previous
            // contents.
            if (dtpDesde.EditValue == null || dtpHasta.EditValue == null) return;

            var desde   = Convert.ToDateTime(dtpDesde.EditValue);
            var hasta   = Convert.ToDateTime(dtpHasta.EditValue);
            // Only a boxed int counts as a warehouse; null or any other value gives 0, which means
            // no warehouse filter.
            int idAlmacen  = lueAlmacen.EditValue is int ia ? ia : 0;
            string estado  = cmbEstado.EditValue?.ToString() ?? "";
            if (estado == "-- Todos --") estado = "";

            // Comparing against the day after Hasta takes in the whole Hasta day: counts started
            // at any time up to the end of that day are included, whatever time part Hasta
            // carries.
            string where = "WHERE c.FechaInicio >= @Desde AND c.FechaInicio < DATEADD(day,1,@Hasta)";
            if (idAlmacen > 0) where += " AND c.IdAlmacen = @IdAlmacen";
            if (!string.IsNullOrEmpty(estado)) where += " AND c.Estado = @Estado";

            // The LEFT JOIN keeps counts that have no detail lines, and for them
            // COUNT(d.IdDetalle) yields 0. For three lines where one is uncounted, one matches the
            // system stock and one differs, the row shows Total Art. 3, Contados 2 and Diferencias
            // 1. The INNER JOIN drops counts whose warehouse row is missing, and the newest counts
            // come first.
            var sql = $@"
                SELECT c.IdConteo,
                       c.Folio,
                       a.Nombre                              AS Almacen,
                       c.Estado,
                       FORMAT(c.FechaInicio,'dd/MM/yyyy HH:mm') AS Inicio,
                       FORMAT(c.FechaCierre,'dd/MM/yyyy HH:mm') AS Cierre,
                       COUNT(d.IdDetalle)                    AS [Total Art.],
                       SUM(CASE WHEN d.CantidadContada IS NOT NULL THEN 1 ELSE 0 END)            AS Contados,
                       SUM(CASE WHEN d.CantidadContada IS NOT NULL
                                 AND d.CantidadContada <> d.ExistenciaSistema THEN 1 ELSE 0 END) AS Diferencias
                FROM ConteosInventario c
                INNER JOIN Almacenes a ON c.IdAlmacen = a.IdAlmacen
                LEFT  JOIN ConteoInventarioDetalle d ON c.IdConteo = d.IdConteo
                {where}
                GROUP BY c.IdConteo, c.Folio, a.Nombre, c.Estado, c.FechaInicio, c.FechaCierre
                ORDER BY c.FechaInicio DESC";

            // The optional parameters are added under the same conditions that added their
            // clauses, so the SQL and the parameter list always agree.
            try
            {
                var dt = new DataTable();
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@Desde", desde);
                    cmd.Parameters.AddWithValue("@Hasta", hasta);
                    if (idAlmacen > 0)                       cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                    if (!string.IsNullOrEmpty(estado))       cmd.Parameters.AddWithValue("@Estado",    estado);
                    using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
                }

                // Columns are rebuilt before binding, so IdConteo stays in the DataTable for
                // selection and deletion but gets no visible column.
                ConfigurarGrid();
                gridHistorial.DataSource = dt;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al buscar conteos: " + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Clears and re-adds the fixed columns on every search; the order of the calls below is
        /// the order shown on screen.
        /// </summary>
        private void ConfigurarGrid()
        {
            gridViewHist.Columns.Clear();

            // Once Visible is true the new column is already counted, so
            // VisibleVisibleColumns.Count - 1 places it after the columns added before it.
            void col(string field, string caption, int w) { var c = gridViewHist.Columns.AddField(field); c.Caption = caption; c.Width = w; c.Visible = true; c.VisibleIndex = gridViewHist.VisibleColumns.Count - 1; c.OptionsColumn.ReadOnly = true; }

            col("Folio",        "Folio",        140);
            col("Almacen",      "Almacén",      180);
            col("Estado",       "Estado",        90);
            col("Inicio",       "Inicio",        140);
            col("Cierre",       "Cierre",        140);
            col("Total Art.",   "Total Art.",     80);
            col("Contados",     "Contados",       80);
            col("Diferencias",  "Diferencias",    90);
        }

        // ── Cargar selección ──────────────────────────────────────────────────

        private void CargarSeleccionado()
        {
            // Group rows and the no-row state give a negative handle, so nothing is returned in
            // those cases.
            int row = gridViewHist.FocusedRowHandle;
            if (row < 0) return;

            var dr = gridViewHist.GetDataRow(row);
            if (dr == null) return;

            // Both results are set before the OK result, so a caller reading them after ShowDialog
            // sees the chosen row.
            IdConteoSeleccionado = Convert.ToInt32(dr["IdConteo"]);
            EstadoSeleccionado   = dr["Estado"]?.ToString() ?? "";
            DialogResult         = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        // ── Botones ───────────────────────────────────────────────────────────

        private void btnBuscar_Click(object sender, EventArgs e) => BuscarConteos();

        private void btnCargar_Click(object sender, EventArgs e) => CargarSeleccionado();

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        // ── Borrar conteo ─────────────────────────────────────────────────────

        private void btnBorrar_Click(object sender, EventArgs e)
        {
            // The same negative-handle check as when loading, except that here the user is told to
            // pick a row.
            int row = gridViewHist.FocusedRowHandle;
            if (row < 0)
            {
                XtraMessageBox.Show("Seleccione un conteo de la lista para borrarlo.", "Aviso",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var dr = gridViewHist.GetDataRow(row);
            if (dr == null) return;

            // Gate de seguridad: borrar un conteo exige el permiso FUNC_INV_CONTEO_ELIMINAR.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_CONTEO_ELIMINAR", null)) return;

            // Row values are read only after the permission check passes, so a user without the
            // permission is never asked to confirm.
            int idConteo  = Convert.ToInt32(dr["IdConteo"]);
            string folio  = dr["Folio"]?.ToString() ?? "";
            string estado = dr["Estado"]?.ToString() ?? "";

            string mensaje = $"¿Borrar definitivamente el conteo {folio}?\n\n"
                           + "Se eliminarán el conteo y todas sus líneas capturadas. Esta acción no se puede deshacer.";
            // The comparison ignores case, and the extra text warns that only the count document
            // goes while the adjustment movements it created stay.
            if (string.Equals(estado, "Aplicado", StringComparison.OrdinalIgnoreCase))
                mensaje += "\n\nATENCIÓN: este conteo ya fue APLICADO. Los movimientos de ajuste de inventario "
                         + "que generó NO se revertirán; únicamente se elimina el documento del conteo.";

            // Only active captures are counted for the message, while BorrarConteo deletes every
            // capture row of the count; any failure here yields 0 and the note is simply left out.
            int capturas = ContarCapturas(idConteo);
            if (capturas > 0) mensaje += $"\n\nEste conteo tiene {capturas} escaneo(s) capturados; se borran también.";

            // Anything other than Yes returns with nothing deleted.
            if (XtraMessageBox.Show(mensaje, "Confirmar borrado",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return;

            try
            {
                BorrarConteo(idConteo);
                // Clears a result that would otherwise point at a count that no longer exists.
                if (IdConteoSeleccionado == idConteo) { IdConteoSeleccionado = 0; EstadoSeleccionado = ""; }
                XtraMessageBox.Show($"Conteo {folio} borrado correctamente.", "Borrado",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                // Searching again refreshes the grid with the same filters, so the deleted row
                // disappears.
                BuscarConteos();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible borrar el conteo: " + ex.Message,
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the number of active capture rows for the count, or 0 when the capture table
        /// does not exist, the value is null or the query fails.
        /// </summary>
        private static int ContarCapturas(int idConteo)
        {
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // The batch checks whether the capture table exists and runs the count through
                // sp_executesql only in that case; the outer @Id is passed through as the inner
                // INT parameter.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
    EXEC sp_executesql N'SELECT COUNT(*) FROM dbo.ConteoInventarioCaptura WHERE IdConteo = @Id AND Activo = 1',
                       N'@Id INT', @Id = @Id;
ELSE SELECT 0;", cn);
                cmd.Parameters.AddWithValue("@Id", idConteo);
                object v = cmd.ExecuteScalar();
                // Without a row or with DBNull the result is treated as 0.
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmSeleccionarConteo.ContarCapturas] " + ex.Message, null);
                return 0;
            }
        }

        /// <summary>
        /// Deletes the count and everything under it inside one transaction on its own connection;
        /// an error is rethrown so that btnBorrar_Click can report it.
        /// </summary>
        private static void BorrarConteo(int idConteo)
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // All three commands are enlisted in this transaction, so either every row is removed
            // or none is.
            using var tx = cn.BeginTransaction();
            try
            {
                // The capture table is touched only when it exists, mirroring ContarCapturas, and
                // unlike the count it removes rows whatever their Activo value.
                using (var c = new SqlCommand(@"
IF OBJECT_ID('dbo.ConteoInventarioCaptura','U') IS NOT NULL
    EXEC sp_executesql N'DELETE FROM dbo.ConteoInventarioCaptura WHERE IdConteo = @Id',
                       N'@Id INT', @Id = @Id;", cn, tx))
                { c.Parameters.AddWithValue("@Id", idConteo); c.ExecuteNonQuery(); }

                // Children are removed before the header so that no detail or capture row is left
                // pointing at a deleted count.
                using (var c = new SqlCommand("DELETE FROM ConteoInventarioDetalle WHERE IdConteo = @Id", cn, tx))
                { c.Parameters.AddWithValue("@Id", idConteo); c.ExecuteNonQuery(); }

                using (var c = new SqlCommand("DELETE FROM ConteosInventario WHERE IdConteo = @Id", cn, tx))
                { c.Parameters.AddWithValue("@Id", idConteo); c.ExecuteNonQuery(); }

                // Commit happens only after all three deletes succeed; the catch rolls back and
                // rethrows the original exception.
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        // ── Cerrar con Escape si el grid no tiene el foco ─────────────────────

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // When the grid holds focus, Escape is not handled here and goes on to the base
            // handling instead.
            if (keyData == System.Windows.Forms.Keys.Escape && !gridViewHist.GridControl.ContainsFocus)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
                // Returning true marks the key as handled so it is not processed further.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void gridHistorial_DoubleClick(object sender, EventArgs e)
        {
            // A double-click away from any data row does nothing.
            if (gridViewHist.FocusedRowHandle >= 0) CargarSeleccionado();
        }

        // ── Diseño ────────────────────────────────────────────────────────────

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control at fixed pixel positions inside begin-init and suspend-layout
        /// brackets and wires the Click, DoubleClick and Load handlers; the grid is read-only and
        /// has no group panel.
        /// </summary>
        private void InitializeComponent()
        {
            pnlFiltros     = new DevExpress.XtraEditors.PanelControl();
            lblDesde       = new DevExpress.XtraEditors.LabelControl();
            dtpDesde       = new DevExpress.XtraEditors.DateEdit();
            lblHasta       = new DevExpress.XtraEditors.LabelControl();
            dtpHasta       = new DevExpress.XtraEditors.DateEdit();
            lblAlmacen     = new DevExpress.XtraEditors.LabelControl();
            lueAlmacen     = new DevExpress.XtraEditors.LookUpEdit();
            lblEstado      = new DevExpress.XtraEditors.LabelControl();
            cmbEstado      = new DevExpress.XtraEditors.ComboBoxEdit();
            btnBuscar      = new DevExpress.XtraEditors.SimpleButton();
            lblBuscarFolio = new DevExpress.XtraEditors.LabelControl();
            txtBuscarFolio = new DevExpress.XtraEditors.TextEdit();
            gridHistorial  = new DevExpress.XtraGrid.GridControl();
            gridViewHist   = new DevExpress.XtraGrid.Views.Grid.GridView();
            pnlBotones     = new DevExpress.XtraEditors.PanelControl();
            btnCargar      = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar    = new DevExpress.XtraEditors.SimpleButton();
            btnBorrar      = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)pnlFiltros).BeginInit();
            pnlFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtpDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtpHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbEstado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscarFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridHistorial).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewHist).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlBotones).BeginInit();
            pnlBotones.SuspendLayout();
            SuspendLayout();

            // pnlFiltros
            pnlFiltros.Location    = new System.Drawing.Point(8, 8);
            pnlFiltros.Size        = new System.Drawing.Size(868, 76);
            pnlFiltros.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlFiltros.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                lblDesde, dtpDesde, lblHasta, dtpHasta, lblAlmacen, lueAlmacen,
                lblEstado, cmbEstado, btnBuscar, lblBuscarFolio, txtBuscarFolio
            });

            // lblDesde
            lblDesde.Location = new System.Drawing.Point(4, 16);
            lblDesde.Text     = "Desde:";
            lblDesde.TabIndex = 0;

            // dtpDesde
            dtpDesde.Location = new System.Drawing.Point(52, 12);
            dtpDesde.Size     = new System.Drawing.Size(120, 20);
            dtpDesde.TabIndex = 1;
            dtpDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpDesde.Properties.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.DateTime;
            dtpDesde.Properties.EditFormat.FormatString    = "dd/MM/yyyy";
            dtpDesde.Properties.EditFormat.FormatType      = DevExpress.Utils.FormatType.DateTime;
            dtpDesde.Properties.Mask.MaskType              = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpDesde.Properties.Mask.EditMask              = "dd/MM/yyyy";
            dtpDesde.Properties.CalendarTimeEditing        = DevExpress.Utils.DefaultBoolean.False;
            dtpDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });

            // lblHasta
            lblHasta.Location = new System.Drawing.Point(182, 16);
            lblHasta.Text     = "Hasta:";
            lblHasta.TabIndex = 2;

            // dtpHasta
            dtpHasta.Location = new System.Drawing.Point(220, 12);
            dtpHasta.Size     = new System.Drawing.Size(120, 20);
            dtpHasta.TabIndex = 3;
            dtpHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpHasta.Properties.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.DateTime;
            dtpHasta.Properties.EditFormat.FormatString    = "dd/MM/yyyy";
            dtpHasta.Properties.EditFormat.FormatType      = DevExpress.Utils.FormatType.DateTime;
            dtpHasta.Properties.Mask.MaskType              = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpHasta.Properties.Mask.EditMask              = "dd/MM/yyyy";
            dtpHasta.Properties.CalendarTimeEditing        = DevExpress.Utils.DefaultBoolean.False;
            dtpHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });

            // lblAlmacen
            lblAlmacen.Location = new System.Drawing.Point(352, 16);
            lblAlmacen.Text     = "Almacén:";
            lblAlmacen.TabIndex = 4;

            // lueAlmacen
            lueAlmacen.Location = new System.Drawing.Point(408, 12);
            lueAlmacen.Size     = new System.Drawing.Size(190, 20);
            lueAlmacen.TabIndex = 5;
            lueAlmacen.Properties.NullText   = "-- Todos --";
            lueAlmacen.Properties.ShowHeader = false;
            lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });

            // lblEstado
            lblEstado.Location = new System.Drawing.Point(608, 16);
            lblEstado.Text     = "Estado:";
            lblEstado.TabIndex = 6;

            // cmbEstado
            cmbEstado.Location = new System.Drawing.Point(651, 12);
            cmbEstado.Size     = new System.Drawing.Size(110, 20);
            cmbEstado.TabIndex = 7;
            cmbEstado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });

            // btnBuscar
            btnBuscar.Location = new System.Drawing.Point(771, 10);
            btnBuscar.Size     = new System.Drawing.Size(90, 28);
            btnBuscar.Text     = "Buscar";
            btnBuscar.TabIndex = 8;
            btnBuscar.Click   += btnBuscar_Click;

            // lblBuscarFolio
            lblBuscarFolio.Location = new System.Drawing.Point(4, 50);
            lblBuscarFolio.Text     = "Folio:";
            lblBuscarFolio.TabIndex = 9;

            // txtBuscarFolio
            txtBuscarFolio.Location = new System.Drawing.Point(52, 46);
            txtBuscarFolio.Size     = new System.Drawing.Size(200, 20);
            txtBuscarFolio.TabIndex = 10;
            txtBuscarFolio.Properties.NullValuePrompt                  = "Filtrar por folio...";
            txtBuscarFolio.Properties.NullValuePromptShowForEmptyValue = true;

            // gridHistorial
            gridHistorial.Location = new System.Drawing.Point(8, 92);
            gridHistorial.Size     = new System.Drawing.Size(868, 356);
            gridHistorial.TabIndex = 1;
            gridHistorial.MainView = gridViewHist;
            gridHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewHist });
            gridHistorial.DoubleClick += gridHistorial_DoubleClick;

            // gridViewHist
            gridViewHist.GridControl                = gridHistorial;
            gridViewHist.Name                       = "gridViewHist";
            gridViewHist.OptionsView.ShowGroupPanel = false;
            gridViewHist.OptionsBehavior.Editable   = false;

            // pnlBotones
            pnlBotones.Location    = new System.Drawing.Point(8, 455);
            pnlBotones.Size        = new System.Drawing.Size(868, 44);
            pnlBotones.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            pnlBotones.Controls.AddRange(new System.Windows.Forms.Control[] { btnBorrar, btnCargar, btnCancelar });

            // btnCargar
            btnCargar.Location = new System.Drawing.Point(656, 8);
            btnCargar.Size     = new System.Drawing.Size(100, 28);
            btnCargar.Text     = "Cargar";
            btnCargar.TabIndex = 0;
            btnCargar.Appearance.BackColor            = System.Drawing.Color.FromArgb(0, 122, 204);
            btnCargar.Appearance.ForeColor            = System.Drawing.Color.White;
            btnCargar.Appearance.Options.UseBackColor = true;
            btnCargar.Appearance.Options.UseForeColor = true;
            btnCargar.Click += btnCargar_Click;

            // btnCancelar
            btnCancelar.Location = new System.Drawing.Point(763, 8);
            btnCancelar.Size     = new System.Drawing.Size(100, 28);
            btnCancelar.Text     = "Cancelar";
            btnCancelar.TabIndex = 1;
            btnCancelar.Click   += btnCancelar_Click;

            // btnBorrar
            btnBorrar.Location = new System.Drawing.Point(8, 8);
            btnBorrar.Size     = new System.Drawing.Size(130, 28);
            btnBorrar.Text     = "Borrar Conteo";
            btnBorrar.TabIndex = 2;
            btnBorrar.Appearance.BackColor            = System.Drawing.Color.FromArgb(200, 55, 55);
            btnBorrar.Appearance.ForeColor            = System.Drawing.Color.White;
            btnBorrar.Appearance.Options.UseBackColor = true;
            btnBorrar.Appearance.Options.UseForeColor = true;
            btnBorrar.Click += btnBorrar_Click;

            // Formulario
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize          = new System.Drawing.Size(884, 508);
            Controls.AddRange(new System.Windows.Forms.Control[] { pnlFiltros, gridHistorial, pnlBotones });
            Name          = "FrmSeleccionarConteo";
            Text          = "Consultar Conteos de Inventario";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Load         += FrmSeleccionarConteo_Load;

            ((System.ComponentModel.ISupportInitialize)dtpDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbEstado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscarFolio.Properties).EndInit();
            pnlFiltros.ResumeLayout(false);
            pnlFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlFiltros).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewHist).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridHistorial).EndInit();
            pnlBotones.ResumeLayout(false);
            pnlBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pnlBotones).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
