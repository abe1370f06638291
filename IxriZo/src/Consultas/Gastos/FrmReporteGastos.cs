/*
 * Lists the expenses of a chosen period, sums them in the label above the grid, and lets the user
 * cancel an expense, record a credit note on it, or attach its fiscal folio (UUID) and XML. The
 * filter bar raises Consultar. That method checks the dates, builds a WHERE fragment, and runs
 * Leer on a worker thread. Leer probes which optional columns exist, builds the SELECT with
 * SqlGastos, and fills a DataTable. Pintar then binds the table, and MostrarTotales sums it. The
 * _consultando flag blocks a second query while one runs and, through ActualizarBotonCancelar,
 * keeps the action buttons disabled; every action that changes data ends by calling Consultar
 * again to refresh the grid.
 */
using System.Data;
using System.IO;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Compras.CfdiXml;
using IxriZo.Core.Compras;
using IxriZo.Core.Gastos;
using IxriZo.Diagnostico;
using IxriZo.Gastos;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Gastos
{
    /// <summary>
    /// Reporte de gastos: lo gastado por periodo, tienda, caja,
    /// categoría, cajero y forma de pago — con el total de utilidad y el que
    /// solo sale de bóveda.
    /// </summary>
    public partial class FrmReporteGastos : XtraForm
    {
        /// <summary>
        /// The designer also assigns this text to lblResumen, and Limpiar restores it, so the label
        /// reads the same before the first query and after clearing.
        /// </summary>
        private const string TextoInicial = "Elija el periodo y presione Consultar.";
        /// <summary>
        /// Restores the button caption after a query; PonerConsultando swaps it for "Consultando…"
        /// while the query runs.
        /// </summary>
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Created in ConfigurarUi; its Consultar and Limpiado events are the only paths into the
        /// query and the reset.
        /// </summary>
        private FiltroMovimientosBar _filtros;
        /// <summary>Mientras la consulta corre no se acepta una segunda.</summary>
        private bool _consultando;

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi mounts the filter bar on the
        /// already built form and reorders the grid among its controls.
        /// </summary>
        public FrmReporteGastos()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Bringing the fill-docked grid to the front makes WinForms dock it last, so it takes
            // only the space the bar and the other docked controls leave.
            _filtros = FiltroMovimientosBar.Montar(this);
            grid.BringToFront();
            // The three filters shown match the three non-date columns mapped in Consultar
            // (g.IdTienda, g.IdCaja, g.IdUsuario).
            _filtros.MostrarFiltros(tienda: true, almacen: false, caja: true, cajero: true, vendedor: false);
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Limpiar;
        }

        private void FrmReporteGastos_Load(object sender, EventArgs e)
        {
            // If loading the filter lists fails, the error is shown but the form stays open.
            try { _filtros.Cargar(); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteGastos.Load",
                    "No se pudieron cargar las tiendas, las cajas y los usuarios del filtro.", ex);
            }
        }

        // ──────────────────────────────────────────────────────────────
        //  Consulta y rejilla
        // ──────────────────────────────────────────────────────────────

        private void Limpiar()
        {
            // Clearing the grid leaves no focused row, so the ActualizarBotonCancelar call below
            // disables all three action buttons.
            VaciarRejilla();
            lblResumen.Text = TextoInicial;
            ActualizarBotonCancelar();
        }

        private void VaciarRejilla()
        {
            // EndUpdate sits in finally so the view is never left locked if clearing throws. The
            // columns are removed so the next query's table brings its own.
            view.BeginUpdate();
            try
            {
                view.Columns.Clear();
                grid.DataSource = null;
            }
            finally { view.EndUpdate(); }
        }

        private void PonerConsultando(bool consultando)
        {
            // ActualizarBotonCancelar reads _consultando, so callers set that flag before calling
            // here, as Consultar does.
            UseWaitCursor = consultando;
            _filtros.BtnConsultar.Enabled = !consultando;
            _filtros.BtnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
            _filtros.BtnLimpiar.Enabled = !consultando;
            ActualizarBotonCancelar();
        }

        /// <summary>
        /// Los gastos cancelados se ven tachados y atenuados: siguen en la consulta,
        /// que se requiere para probar que el reverso cuadró y para reimprimir su comprobante.
        /// </summary>
        private void View_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are group or special rows that have no data row to inspect.
            if (e.RowHandle < 0) return;
            object estado = view.GetRowCellValue(e.RowHandle, "Estado");
            // The uppercase "CANCELADO" must match exactly the text the CASE in SqlGastos produces
            // for inactive rows.
            if (estado != null && string.Equals(estado.ToString(), "CANCELADO", StringComparison.Ordinal))
            {
                e.Appearance.ForeColor = TemaTouch.TextoTenue;
                e.Appearance.Options.UseForeColor = true;
                e.Appearance.FontStyleDelta = FontStyle.Strikeout;
                e.Appearance.Options.UseFont = true;
            }
        }

        private void View_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            ActualizarBotonCancelar();
        }

        private void ActualizarBotonCancelar()
        {
            // All three buttons depend on the focused row and on no query running.
            DataRow row = view.FocusedRowHandle >= 0
                ? view.GetDataRow(view.FocusedRowHandle)
                : null;
            // Cancel is enabled only for rows whose Estado is exactly "Vigente"; the column check
            // covers a bound table that lacks Estado.
            btnCancelarGasto.Enabled = !_consultando && row != null
                && row.Table.Columns.Contains("Estado")
                && string.Equals(row["Estado"]?.ToString(), "Vigente", StringComparison.Ordinal);
            // El folio fiscal y la nota de crédito aplican a cualquier gasto enfocado.
            btnFolioFiscal.Enabled = !_consultando && row != null;
            // Credit notes and the fiscal folio need only a focused data row, so cancelled
            // expenses also enable them.
            btnNotaCredito.Enabled = !_consultando && row != null;
        }

        private void btnCancelarGasto_Click(object sender, EventArgs e)
        {
            CancelarGastoEnfocado();
        }

        private void btnNotaCredito_Click(object sender, EventArgs e)
        {
            // The pattern test against int silently ignores a row whose IdGasto is DBNull or not a
            // boxed Int32.
            DataRow row = view.FocusedRowHandle >= 0
                ? view.GetDataRow(view.FocusedRowHandle)
                : null;
            if (row == null || !(row["IdGasto"] is int idGasto)) return;
            // Registering a credit note requires the same FUNC_GASTO_CANCELAR permission as
            // cancelling.
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_CANCELAR",
                "Registrar o cancelar la nota de crédito de un gasto")) return;

            using FrmNotaCreditoGasto dlg = new FrmNotaCreditoGasto { IdGasto = idGasto };
            // The dialog is modal. The query reruns only when it reports changes, which refreshes
            // the NotasCredito sums.
            dlg.ShowDialog(this);
            if (dlg.HuboCambios) Consultar();
        }

        /// <summary>
        /// This is async void because it runs as an event callback, so every exception is caught
        /// inside and none escapes to the caller.
        /// </summary>
        private async void Consultar()
        {
            // While Leer is awaited the UI stays responsive, so a second trigger could arrive;
            // this flag turns it away.
            if (_consultando) return;
            // Both date editors must hold a value before FechaDesde and FechaHasta are read.
            if ((_filtros.Desde.EditValue as DateTime?) == null ||
                (_filtros.Hasta.EditValue as DateTime?) == null)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DateTime desde = _filtros.FechaDesde;
            DateTime hasta = _filtros.FechaHasta;
            // Equal dates are allowed; only a reversed period is rejected.
            if (hasta < desde)
            {
                XtraMessageBox.Show(this,
                    "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Fecha, tienda, caja y cajero se filtran sobre las columnas del propio gasto.
            var columnas = new FiltroMovimientosColumnas
            {
                ColFecha   = "g.Fecha",
                ColTienda  = "g.IdTienda",
                ColCaja    = "g.IdCaja",
                ColCajero  = "g.IdUsuario"
            };
            // The fragment is appended right after "WHERE 1=1". Leer binds @desde and @hasta as
            // parameters for it.
            string where = _filtros.ConstruirWhere(columnas);

            // Set before PonerConsultando so ActualizarBotonCancelar already sees a query in
            // progress and disables the action buttons.
            _consultando = true;
            PonerConsultando(true);
            lblResumen.Text = "Consultando…";
            try
            {
                // Leer is static and touches no control, which is why where, desde and hasta were
                // all captured on the UI thread beforehand.
                DataTable dt = await Task.Run(() => Leer(where, desde, hasta));
                // La consulta toma varios segundos sobre red: si se cerró la pantalla
                // mientras tanto, no se toca la rejilla ya liberada.
                if (IsDisposed) return;
                // Runs on the UI thread, because the await resumes on the form's synchronization
                // context.
                Pintar(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // Clears the previous result so old rows are not shown next to the error.
                VaciarRejilla();
                string folio = ErroresUi.Mostrar(this, "FrmReporteGastos.Consultar",
                    "No se pudieron consultar los gastos del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). " +
                    "Vuelva a presionar Consultar.";
            }
            finally
            {
                // The flag is reset even when the form was disposed, but the controls are touched
                // only if it still exists.
                _consultando = false;
                if (!IsDisposed) PonerConsultando(false);
            }
        }

        /// <summary>
        /// Columnas de los retenidos y del UUID, que son opcionales y dependen de
        /// que ya se haya corrido «Verificar/Reparar tablas»: sin ellas el reporte las
        /// muestra en cero o vacías.
        /// </summary>
        /// <param name="notas">Columna «Notas de crédito»: False si la tabla no existe.</param>
        private static string SqlGastos(string where, bool retencion, bool uuid, bool isr, bool local,
            bool notas = false)
        {
            // Each optional column is replaced by a typed constant, so the result always has the
            // same columns. NULL Activo counts as active. Total drops to 0 for cancelled rows
            // while ImporteCapturado keeps the captured amount. Pagado is g.Total minus the
            // retentions that exist, without regard to Activo. For example, 1160.00 with 106.67 of
            // IVA and 100.00 of ISR retained gives 953.33. FormaPago shows "Crédito" only when
            // there is no payment form and EsCredito is 1.
            return $@"
SELECT g.IdGasto                                    AS IdGasto,
       ISNULL(g.Folio,'')                           AS Folio,
       g.Fecha                                      AS Fecha,
       ISNULL(c.Nombre,'(sin categoría)')           AS Categoria,
       ISNULL(g.Concepto,'')                        AS Concepto,
       ISNULL(p.Nombre,'')                          AS Proveedor,
       ISNULL(fp.Nombre, CASE WHEN g.EsCredito = 1 THEN 'Crédito' ELSE '' END) AS FormaPago,
       g.Subtotal                                   AS Subtotal,
       g.Iva                                        AS Iva,
       CASE WHEN ISNULL(g.Activo,1) = 1 THEN g.Total ELSE 0 END AS Total,
       g.Total                                      AS ImporteCapturado,
       {(retencion ? "ISNULL(g.IvaRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS IvaRetenido,
       {(isr ? "ISNULL(g.IsrRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS IsrRetenido,
       {(local ? "ISNULL(g.LocalRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS LocalRetenido,
       g.Total - {(retencion ? "ISNULL(g.IvaRetenido, 0)" : "0")} - {(isr ? "ISNULL(g.IsrRetenido, 0)" : "0")} - {(local ? "ISNULL(g.LocalRetenido, 0)" : "0")} AS Pagado,
       {(notas ? "ISNULL((SELECT SUM(n.Total) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1), 0)" : "CAST(0 AS DECIMAL(18,2))")} AS NotasCredito,
       ISNULL(g.Referencia,'')                      AS Referencia,
       {(uuid ? "NULLIF(LTRIM(RTRIM(g.Uuid)), N'')" : "CAST(NULL AS NVARCHAR(50))")} AS FolioFiscal,
       CASE WHEN g.IdMovimientoCaja IS NOT NULL THEN 'Sí' ELSE 'No' END AS SalioDeCaja,
       CASE WHEN ISNULL(c.AfectaUtilidad,1) = 1 THEN 'Sí' ELSE 'No' END AS RestaUtilidad,
       CASE WHEN ISNULL(g.Activo,1) = 1 THEN 'Vigente' ELSE 'CANCELADO' END AS Estado,
       ISNULL(u.Nombre, '')                         AS Usuario
FROM dbo.Gastos g
LEFT JOIN dbo.CategoriasGastos c ON c.IdCategoriaGasto = g.IdCategoriaGasto
LEFT JOIN dbo.Proveedores      p ON p.IdProveedor      = g.IdProveedor
LEFT JOIN dbo.FormasPago      fp ON fp.IdFormaPago     = g.IdFormaPago
LEFT JOIN dbo.Usuarios         u ON u.IdUsuario        = g.IdUsuario
WHERE 1=1{where}
ORDER BY g.Fecha DESC, g.IdGasto DESC";
        }

        /// <summary>
        /// Runs on a worker thread with its own connection. It first probes the schema and then
        /// runs the main SELECT on the same connection.
        /// </summary>
        private static DataTable Leer(string where, DateTime desde, DateTime hasta)
        {
            using SqlConnection cn = SqlConnectionFactory.OpenNew();

            // El SELECT depende de si las columnas existen, así que se consulta primero.
            bool retencionDisponible;
            bool uuidDisponible;
            bool isrDisponible;
            bool localDisponible;
            bool notasDisponibles;
            // COL_LENGTH returns NULL for a missing column and OBJECT_ID with type 'U' returns
            // NULL for a missing table, so each flag is 0 or 1.
            const string sqlColumnas = @"SELECT CASE WHEN COL_LENGTH('dbo.Gastos', 'IvaRetenido') IS NULL THEN 0 ELSE 1 END,
                                                   CASE WHEN COL_LENGTH('dbo.Gastos', 'Uuid') IS NULL THEN 0 ELSE 1 END,
                                                   CASE WHEN COL_LENGTH('dbo.Gastos', 'IsrRetenido') IS NULL THEN 0 ELSE 1 END,
                                                   CASE WHEN COL_LENGTH('dbo.Gastos', 'LocalRetenido') IS NULL THEN 0 ELSE 1 END,
                                                   CASE WHEN OBJECT_ID(N'dbo.GastosNotasCredito', N'U') IS NULL THEN 0 ELSE 1 END";
            using (SqlCommand cmd = new SqlCommand(sqlColumnas, cn))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                // A SELECT without FROM always yields exactly one row, so the result of Read is
                // not checked.
                r.Read();
                retencionDisponible = r.GetInt32(0) == 1;
                uuidDisponible      = r.GetInt32(1) == 1;
                isrDisponible       = r.GetInt32(2) == 1;
                localDisponible     = r.GetInt32(3) == 1;
                notasDisponibles    = r.GetInt32(4) == 1;
            }

            using SqlCommand cmdDt = new SqlCommand(
                SqlGastos(where, retencionDisponible, uuidDisponible, isrDisponible,
                    localDisponible, notasDisponibles), cn);
            cmdDt.Parameters.AddWithValue("@desde", desde);
            cmdDt.Parameters.AddWithValue("@hasta", hasta);
            return ConsultaSqlDiag.Llenar(cmdDt, "FrmReporteGastos");
        }

        private void Pintar(DataTable dt)
        {
            grid.DataSource = dt;

            // IdGasto viaja para saber qué gasto se cancela; no es información para el usuario.
            DevExpress.XtraGrid.Columns.GridColumn colId = view.Columns["IdGasto"];
            // Each lookup can return null, and every column is adjusted only when it exists.
            if (colId != null) colId.Visible = false;
            // FolioFiscal lleva el nombre técnico de la columna; en pantalla dice qué es.
            DevExpress.XtraGrid.Columns.GridColumn colUuid = view.Columns["FolioFiscal"];
            if (colUuid != null) colUuid.Caption = "Folio fiscal (UUID)";
            DevExpress.XtraGrid.Columns.GridColumn colIvaRet = view.Columns["IvaRetenido"];
            if (colIvaRet != null) colIvaRet.Caption = "IVA retenido";
            DevExpress.XtraGrid.Columns.GridColumn colIsrRet = view.Columns["IsrRetenido"];
            if (colIsrRet != null) colIsrRet.Caption = "ISR retenido";
            DevExpress.XtraGrid.Columns.GridColumn colLocRet = view.Columns["LocalRetenido"];
            if (colLocRet != null) colLocRet.Caption = "Impuestos locales retenidos";
            DevExpress.XtraGrid.Columns.GridColumn colNotas = view.Columns["NotasCredito"];
            if (colNotas != null) colNotas.Caption = "Notas de crédito";

            GridViewHelper.AplicarTodasMejoras(view);
            // Totals and button states are recomputed for the newly bound rows.
            MostrarTotales(dt);
            ActualizarBotonCancelar();
        }

        /// <summary>
        /// El total de utilidad es el de las categorías con <c>AfectaUtilidad = 1</c>;
        /// los gastos de bóveda/mercancía no le restan.
        /// </summary>
        private void MostrarTotales(DataTable dt)
        {
            // With no rows, only the message is shown and all the sums are skipped.
            if (dt.Rows.Count == 0)
            {
                lblResumen.Text = "No hay gastos en el periodo y con los filtros elegidos.";
                return;
            }
            decimal gastadoUtilidad = 0m, gastadoReal = 0m, cancelado = 0m, salioDeCaja = 0m;
            foreach (DataRow r in dt.Rows)
            {
                // ImporteCapturado is used instead of Total because Total is zeroed for cancelled
                // rows, and the cancelled sum needs their captured amount.
                decimal imp = r["ImporteCapturado"] == DBNull.Value
                    ? decimal.Zero
                    : Convert.ToDecimal(r["ImporteCapturado"]);
                // A NULL Pagado falls back to the captured amount.
                decimal pagado = r["Pagado"] == DBNull.Value
                    ? imp
                    : Convert.ToDecimal(r["Pagado"]);
                bool vigente = string.Equals(r["Estado"]?.ToString(), "Vigente", StringComparison.Ordinal);
                bool resta = string.Equals(r["RestaUtilidad"]?.ToString(), "Sí", StringComparison.Ordinal);
                // Cancelled rows add only to the cancelled sum. For example, 500 active out of
                // cash with Pagado 500 plus 300 cancelled gives "2 gasto(s)", Resta 500, No resta
                // 0, Salió de caja 500 and Cancelado 300.
                if (!vigente) { cancelado += imp; continue; }
                if (resta) gastadoUtilidad += imp; else gastadoReal += imp;
                // The cash figure adds Pagado, which is net of retentions, and not the captured
                // amount.
                if (string.Equals(r["SalioDeCaja"]?.ToString(), "Sí", StringComparison.Ordinal))
                    salioDeCaja += pagado;
            }
            // The count includes cancelled rows. The Cancelado segment appears only when that sum
            // is above zero.
            lblResumen.Text = $"{dt.Rows.Count:n0} gasto(s)" +
                              $"   ·   Resta en utilidad: {Pesos(gastadoUtilidad)}" +
                              $"   ·   No resta (bóveda / mercancía): {Pesos(gastadoReal)}" +
                              $"   ·   Salió de caja: {Pesos(salioDeCaja)}" +
                              (cancelado > decimal.Zero ? "   ·   Cancelado: " + Pesos(cancelado) : "");
        }

        /// <summary>
        /// "$" is a literal, while the group and decimal separators follow the current culture.
        /// With comma grouping, 1234.5 becomes "$1,234.50".
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        // ──────────────────────────────────────────────────────────────
        //  UUID del CFDI del proveedor
        // ──────────────────────────────────────────────────────────────

        private const string TituloFolio = "Folio fiscal del gasto";

        /// <summary>
        /// Checks the row, asks for confirmation before the permission check, calls the service
        /// synchronously, and then requeries.
        /// </summary>
        private void CancelarGastoEnfocado()
        {
            if (_consultando) return;
            if (view.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show(this, "Seleccione el gasto que desea cancelar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DataRow row = view.GetDataRow(view.FocusedRowHandle);
            if (row == null) return;
            // Checked again here even though the button is normally disabled for rows that are not
            // Vigente.
            if (!string.Equals(row["Estado"]?.ToString(), "Vigente", StringComparison.Ordinal))
            {
                XtraMessageBox.Show(this, "Ese gasto ya está cancelado.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int idGasto = Convert.ToInt32(row["IdGasto"]);
            // The confirmation shows the captured amount, which stays filled in even where Total
            // would be zero.
            decimal importe = Convert.ToDecimal(row["ImporteCapturado"]);
            bool salioDeCaja = string.Equals(row["SalioDeCaja"]?.ToString(), "Sí",
                StringComparison.Ordinal);
            string mensaje = $"¿Cancelar el gasto {row["Folio"]} por {Pesos(importe)}?\n\n" +
                (salioDeCaja
                    ? "El efectivo REGRESA a la caja como incremento (debe haber caja abierta)."
                    : "No hubo salida de efectivo, así que el cajón no se mueve.") +
                "\n\nEl renglón no se borra: queda marcado como cancelado.";
            if (XtraMessageBox.Show(this, mensaje, "Cancelar gasto",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Permission is asked only after the user confirms.
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_CANCELAR")) return;

            try
            {
                // The cursor is restored on both the error path and the success path.
                Cursor = Cursors.WaitCursor;
                GastosService.Cancelar(idGasto, "Cancelado desde el reporte de gastos");
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                // The user is told to requery, because the grid may still show the row as active.
                ErroresUi.Mostrar(this, "FrmReporteGastos.Cancelar",
                    $"No se canceló el gasto {row["Folio"]}. Vuelva a consultar para confirmar que sigue vigente antes de " +
                    "intentarlo otra vez.", ex, $"IdGasto={idGasto}");
                return;
            }
            Cursor = Cursors.Default;
            XtraMessageBox.Show(this, "Gasto cancelado.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Refreshes the grid so the row appears struck out and the totals move it into the
            // cancelled sum.
            Consultar();
        }

        /// <summary>
        /// "Folio fiscal y XML…": abre el menú del folio fiscal y del XML del gasto.
        /// </summary>
        private void btnFolioFiscal_Click(object sender, EventArgs e) => MenuFolioFiscal();

        /// <summary>Lee el UUID del gasto seleccionado hoy, sin confiar en la rejilla.</summary>
        private CfdiRecibidosService.EstadoUuidGasto GastoSeleccionadoUuid()
        {
            // Rereads the expense from the database by IdGasto rather than using the grid's copy.
            // Every failure returns null after a message, so the caller only needs to stop.
            DataRow row = view.FocusedRowHandle >= 0 ? view.GetDataRow(view.FocusedRowHandle) : null;
            if (row == null || !row.Table.Columns.Contains("IdGasto") || row["IdGasto"] == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Seleccione un gasto de la lista.", TituloFolio,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            int idGasto = Convert.ToInt32(row["IdGasto"]);
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                CfdiRecibidosService.EstadoUuidGasto gasto = CfdiRecibidosService.LeerGasto(cn, null, idGasto, bloquear: false);
                // A null result from LeerGasto is reported as a database that does not yet store
                // the fiscal folio.
                if (gasto == null)
                    XtraMessageBox.Show(this, "Esta base todavía no guarda el folio fiscal del gasto: corra " +
                        "«Verificar/Reparar tablas».", TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return gasto;
            }
            catch (Exception ex)
            {
                // Registrar logs the error and returns the folio that the message quotes.
                string folio = ErroresUi.Registrar("FrmReporteGastos.FolioFiscal", ex);
                XtraMessageBox.Show(this, "No se pudo leer el gasto (folio " + folio + "). Vuelva a intentarlo.",
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// El menú del botón: cada opción hace UNA cosa y le dice al usuario cuál hace.
        /// </summary>
        private void MenuFolioFiscal()
        {
            // With no focused row, the menu still opens and offers only the SAT option. With a row
            // whose read failed, nothing opens, because a message was already shown.
            bool hayGasto = view.FocusedRowHandle >= 0 && view.GetDataRow(view.FocusedRowHandle) != null;
            CfdiRecibidosService.EstadoUuidGasto gasto = hayGasto ? GastoSeleccionadoUuid() : null;
            if (hayGasto && gasto == null) return;

            DevExpress.Utils.Menu.DXPopupMenu menu = new DevExpress.Utils.Menu.DXPopupMenu();
            if (gasto != null)
            {
                menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem("Cargar el XML de su factura…",
                    (_, __) => CargarXml(gasto)));
                menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem("Teclear el folio fiscal (UUID)…",
                    (_, __) => TeclearUuid(gasto)));
                // Saving is disabled when the expense has no stored XML.
                menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem("Guardar su XML…",
                    (_, __) => GuardarXml(gasto)) { Enabled = gasto.TieneXml, BeginGroup = true });
            }
            // The separator is added only when the expense items appear above it.
            menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem(
                "Relacionar gastos sin folio con la descarga del SAT…", (_, __) => RelacionarConSat())
            { BeginGroup = gasto != null });
            // Opens the menu just below the button's bottom-left corner.
            DevExpress.Utils.Menu.MenuManagerHelper.ShowMenu(menu, LookAndFeel, null, btnFolioFiscal,
                new System.Drawing.Point(0, btnFolioFiscal.Height));
        }

        private void RelacionarConSat()
        {
            // Linking folios requires the register permission, not the cancel one.
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_REGISTRAR",
                "Relacionar los gastos sin folio fiscal con la descarga del SAT")) return;
            using FrmRelacionarCfdiGastos f = new FrmRelacionarCfdiGastos();
            // The dialog gets the period only when both dates are set.
            if (_filtros.Desde.EditValue is DateTime && _filtros.Hasta.EditValue is DateTime)
                f.UsarPeriodo(_filtros.FechaDesde, _filtros.FechaHasta);
            f.ShowDialog(this);
            // Requeries only if a query has already filled the grid.
            if (grid.DataSource != null) Consultar();
        }

        /// <summary>
        /// Picks a file and parses it without blocking the UI. InvalidOperationException carries a
        /// message the user can read, while any other error is logged.
        /// </summary>
        private async void CargarXml(CfdiRecibidosService.EstadoUuidGasto gasto)
        {
            using OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "El XML de la factura del gasto " + gasto.Folio,
                Filter = "Factura electrónica (*.xml)|*.xml"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            CfdiComprobante doc;
            try
            {
                doc = await new CfdiXmlService().ParsearXmlAsync(dlg.FileName);
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, "No se pudo leer el XML: " + ex.Message, TituloFolio,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteGastos.CargarXml",
                    "El archivo no se pudo leer como factura electrónica (XML). Revise que sea el XML de la factura.",
                    ex);
                return;
            }
            // When the parsed document carries no received-CFDI data, the method returns with no
            // message.
            if (doc.Recibido == null) return;
            ImportesGasto calculo = GastoCfdi.Calcular(GastosService.ComprobanteDelGasto(doc));
            // A failed amount calculation blocks the assignment only when the voucher type is not
            // "I" (case-insensitive).
            if (!calculo.Procede && !string.Equals(doc.TipoComprobante, "I", StringComparison.OrdinalIgnoreCase))
            {
                XtraMessageBox.Show(this, calculo.Motivo, TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Asignar(gasto, doc.Recibido.Uuid, doc.Recibido);
        }

        private void TeclearUuid(CfdiRecibidosService.EstadoUuidGasto gasto)
        {
            // Prefilled with the current UUID. A null result means the user cancelled.
            string capturado = XtraInputBox.Show(this,
                "Folio fiscal (UUID) de la factura del gasto " + gasto.Folio +
                ": 36 caracteres en grupos de 8-4-4-4-12, como viene en la factura impresa o en su XML.",
                TituloFolio, gasto.Uuid ?? "");
            if (capturado == null) return;
            UuidCfdi.Revision revision = UuidCfdi.RevisarCapturado(capturado);
            // Two outcomes stop here: a rejected entry shows its reason, and an accepted one with
            // no UUID means a blank entry.
            if (!revision.Procede || revision.Uuid == null)
            {
                XtraMessageBox.Show(this, revision.Procede ? "No se tecleó ningún folio fiscal." : revision.Motivo,
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Asignar(gasto, revision.Uuid, null);
        }

        /// <summary>
        /// Checks the permission, asks the service to review the assignment, and confirms warnings
        /// with No as the default. It demands a reason when an existing UUID is replaced, then
        /// saves and requeries.
        /// </summary>
        private void Asignar(CfdiRecibidosService.EstadoUuidGasto gasto, string uuid, CfdiRecibido datos)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_REGISTRAR",
                "Asignar el folio fiscal del gasto " + gasto.Folio)) return;
            UuidCfdi.RevisionAsignacion revision = CfdiRecibidosService.RevisarGasto(gasto, uuid, datos);
            if (!revision.Procede)
            {
                XtraMessageBox.Show(this, revision.Motivo, TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Any non-empty warning needs an explicit Yes.
            if (revision.Advertencia.Length > 0)
            {
                DialogResult conf = XtraMessageBox.Show(this, revision.Advertencia + "\n\n¿Asignar de todos modos?",
                    TituloFolio, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (conf != DialogResult.Yes) return;
            }
            string motivo = null;
            // Replacing an existing UUID needs a reason. An empty or blank answer, or a cancelled
            // prompt, stops the change.
            if (revision.EsCambio)
            {
                motivo = XtraInputBox.Show(this,
                    $"El gasto {gasto.Folio} ya tiene el folio fiscal {gasto.Uuid}. ¿Por qué se cambia? (queda en la bitácora)",
                    TituloFolio, "");
                if (string.IsNullOrWhiteSpace(motivo)) return;
            }
            try
            {
                // The user id falls back to 1 when there is no current user.
                UuidCfdi.RevisionAsignacion r = CfdiRecibidosService.AsignarAGasto(
                    gasto.IdGasto, uuid, datos, motivo, Program.UsuarioActual?.IdUsuario ?? 1);
                // Si el UUID ya estaba y solo faltaba el XML, decir eso y no que se "asignó".
                XtraMessageBox.Show(this, r.SoloCompleta
                        ? "Se guardó el XML de la factura del gasto " + gasto.Folio + "."
                        : "El gasto " + gasto.Folio + " quedó con el folio fiscal " +
                          UuidCfdi.Normalizar(uuid) + (datos != null ? " y su XML." : "."),
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Refreshes the grid only if a query has already filled it.
                if (grid.DataSource != null) Consultar();
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages from the service are shown as warnings; other
                // exceptions are logged with a folio.
                XtraMessageBox.Show(this, ex.Message, TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar("FrmReporteGastos.AsignarFolioFiscal", ex);
                XtraMessageBox.Show(this, "No se pudo asignar el folio fiscal (folio " + folio + "). No se guardó nada.",
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// An expense without a UUID returns silently. A null Xml from LeerXml means none is
        /// stored, and the default file name is the UUID.
        /// </summary>
        private void GuardarXml(CfdiRecibidosService.EstadoUuidGasto gasto)
        {
            if (gasto.Uuid == null) return;
            string xml;
            try { xml = CfdiRecibidosService.LeerXml(gasto.Uuid).Xml; }
            catch (Exception ex)
            {
                string folio = ErroresUi.Registrar("FrmReporteGastos.GuardarXml", ex);
                XtraMessageBox.Show(this, "No se pudo leer el XML (folio " + folio + "). Vuelva a intentarlo.",
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (xml == null)
            {
                XtraMessageBox.Show(this, "Este gasto no tiene guardado el XML de su factura.",
                    TituloFolio, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Guardar el XML de la factura del gasto " + gasto.Folio,
                Filter = "Factura electrónica (*.xml)|*.xml",
                FileName = gasto.Uuid + ".xml"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo guardar el archivo: " + ex.Message, TituloFolio,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
