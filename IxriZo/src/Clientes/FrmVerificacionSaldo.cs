/*
 * Shows every active client's stored balance next to the balance recomputed from the client
 * movement ledger, and offers three corrective actions based on that comparison. CargarDatos runs
 * the query in ObtenerDatosSaldos on a worker thread, binds the resulting table to the grid and
 * marks the query as current; ActualizarStatus and the cell painting then read its Diferencia
 * column with a half-cent tolerance. Recalculation needs a current query, while the movement
 * repair and the invoice-to-another-client regularization each show a modal preview and ask for
 * confirmation before calling their services. Every action that can change data finishes by
 * calling CargarDatos again, so the grid shows the balances as they are after the change.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Core.Cobranza;
using IxriZo.Cobranza;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Clientes
{
    public sealed partial class FrmVerificacionSaldo : XtraForm
    {
        /// <summary>
        /// Also used by the designer as the label's initial text, so the form reads as "querying"
        /// from the moment it is built until the first load finishes.
        /// </summary>
        private const string TextoConsultando = "Consultando los saldos de los clientes…";
        /// <summary>
        /// Shown in place of the summary whenever the last load failed, either in the query or
        /// while binding the result.
        /// </summary>
        private const string TextoSinConsulta = "No se pudieron consultar los saldos de los clientes. Presione «Refrescar» para intentarlo de nuevo.";

        /// <summary>
        /// True only after a load has bound its table and configured the columns;
        /// RecalcularSeleccionados refuses to run while it is false, so corrections are never
        /// computed from stale or missing rows.
        /// </summary>
        private bool _consultaVigente;
        /// <summary>
        /// Re-entry guard for CargarDatos. Because that method is async void, a second call during
        /// a running load would otherwise start a second query racing to bind the grid.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Starts as an empty table and is replaced by a new empty table after any failure, so
        /// ActualizarStatus and the recalculation never count rows from an earlier, superseded
        /// load.
        /// </summary>
        private DataTable _dtResultados = new DataTable();
        /// <summary>
        /// Holds the text ActualizarStatus shows while there is no current query: the "querying"
        /// text during a load, or the failure text after one.
        /// </summary>
        private string _sinMedicion = TextoConsultando;

        public FrmVerificacionSaldo()
        {
            // The designer must build the controls first, because ConfigurarUi styles
            // btnRecalcularTodo and writes to the status label.
            InitializeComponent();
            // The data load does not start here; it waits for the Load event, so the window can
            // appear before the query runs.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Marks recalculate-all as the form's main action through the shared touch theme.
            Ventas.TemaTouch.AccionPrincipal(btnRecalcularTodo);

            // _consultaVigente is still false here, so this shows _sinMedicion, which is the
            // "querying" text until CargarDatos runs.
            ActualizarStatus();
        }

        private void FrmVerificacionSaldo_Load(object sender, EventArgs e)
        {
            // First load. Later loads come from Refrescar and from the end of each corrective
            // action.
            CargarDatos();
        }

        private void btnRecalcularTodo_Click(object sender, EventArgs e)
        {
            // true means every data row in the grid is sent, including rows without a difference.
            RecalcularSeleccionados(true);
        }

        private void btnRecalcularSeleccion_Click(object sender, EventArgs e)
        {
            // false means only selected rows whose difference exceeds the tolerance are sent.
            RecalcularSeleccionados(false);
        }

        private void btnRepararMovimientos_Click(object sender, EventArgs e)
        {
            // Delegates to the detect, preview, confirm and apply flow for movements that never
            // reached the ledger.
            RepararMovimientos();
        }

        private void btnFacturasANombreDeOtro_Click(object sender, EventArgs e)
        {
            // Delegates to the flow for tickets whose charge and payment ended up on two different
            // clients.
            RegularizarFacturasANombreDeOtro();
        }

        private void btnRefrescar_Click(object sender, EventArgs e)
        {
            // Ignored while a load is already running, because of the guard inside CargarDatos;
            // the button is also disabled during a load.
            CargarDatos();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            // Close stays available even while a load runs, since HabilitarAcciones never touches
            // this button.
            Close();
        }

        private async void CargarDatos()
        {
            // Also protects calls that arrive after the form has been closed, such as the reload
            // at the end of an action.
            if (_consultando || IsDisposed) return;

            _consultando = true;
            // The old table is treated as stale from this point on, so a recalculation cannot be
            // started from it while the new query runs.
            _consultaVigente = false;
            _sinMedicion = TextoConsultando;
            // Disabling the actions before the await keeps the user from starting corrections or
            // another refresh against data that is about to be replaced.
            HabilitarAcciones(false);
            ActualizarStatus();
            UseWaitCursor = true;

            DataTable dt = null;
            Exception falla = null;
            try
            {
                // The query runs on a thread-pool thread, so ObtenerDatosSaldos must not touch any
                // control; everything after the await runs back on the UI thread.
                dt = await Task.Run(() => ObtenerDatosSaldos());
            }
            catch (Exception ex)
            {
                // The exception is kept instead of shown here, so the UI can be reset first and
                // the message shown once at the end.
                falla = ex;
            }

            // The user can close the window while the query is still running; in that case nothing
            // is bound or shown, and an error is only logged.
            if (IsDisposed)
            {
                if (falla != null)
                    ErroresUi.Registrar("FrmVerificacionSaldo.CargarDatos", falla, null);
                return;
            }

            if (falla == null && dt != null)
            {
                // Binding and column setup can also throw, and such a failure is handled exactly
                // like a failed query.
                try
                {
                    _dtResultados = dt;
                    // Clearing the data source first forces the grid to rebuild its columns from
                    // the new table instead of keeping the previous layout.
                    grid.DataSource = null;
                    grid.DataSource = _dtResultados;

                    // The grid creates its columns from the DataTable when it is bound, so
                    // captions and formats can only be applied after binding.
                    ConfigurarColumnas();
                    // Set last, so it is true only when both binding and column setup succeeded.
                    _consultaVigente = true;
                }
                catch (Exception ex)
                {
                    falla = ex;
                }
            }

            if (falla != null)
            {
                // Resets everything a failed load may have left half done: no current query, an
                // empty table and an empty grid.
                _consultaVigente = false;
                _dtResultados = new DataTable();
                grid.DataSource = null;
                _sinMedicion = TextoSinConsulta;
            }

            // The flags and controls are restored before the error box is shown, so the form is
            // usable again once the message is dismissed.
            _consultando = false;
            UseWaitCursor = false;
            HabilitarAcciones(true);
            // Shows either the count of clients with a difference or the failure text, depending
            // on the flags set above.
            ActualizarStatus();

            // Shown last, after the UI is back to normal. A failure that happens after the form
            // was closed never reaches this line because of the early return above.
            if (falla != null)
                ErroresUi.Mostrar(this, "FrmVerificacionSaldo.CargarDatos",
                    "No se pudieron consultar los saldos de los clientes.", falla);
        }

        /// <summary>
        /// El saldo calculado sale del libro de movimientos de clientes
        /// (dbo.MovimientosClientes) y se compara con el SaldoActual guardado
        /// en Clientes. También cuenta los renglones cuyo tipo contradice su
        /// concepto y, como referencia, el saldo pendiente de sus ventas.
        /// </summary>
        private static DataTable ObtenerDatosSaldos()
        {
            // Opens its own connection because this method runs on a worker thread; it is disposed
            // when the method returns.
            using var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Detects the layout of the ledger table; when the table does not exist there is
            // nothing to compute a balance from, so the load fails with a message naming the
            // missing table.
            var esquema = LibroClientesSql.Detectar(conn);
            if (!esquema.Existe)
                throw new InvalidOperationException(
                    "Esta base no tiene el libro de movimientos de clientes " +
                    "(dbo.MovimientosClientes), que es de donde sale el saldo.");

            // Si la base tiene Clientes.SaldoInicial, entra como saldo de partida del libro.
            using (var cmdEspejo = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','SaldoInicial') IS NULL THEN 0 ELSE 1 END",
                conn))
            {
                // COL_LENGTH returns NULL for a column that does not exist, so the query yields 1
                // only when Clientes.SaldoInicial is present.
                bool conSaldoInicial = Convert.ToInt32(cmdEspejo.ExecuteScalar()) == 1;

                // Builds the SQL expression for one client's ledger balance, bound to c.IdCliente;
                // the opening balance is passed only when that column exists, and null otherwise.
                string sumaLibro = LibroClientesSql.ExpresionSaldoDelCliente(
                    esquema, "c.IdCliente",
                    conSaldoInicial ? "ISNULL(c.SaldoInicial, 0)" : null,
                    "CAST(0 AS DECIMAL(18,2))");
                // Builds the per-movement expression that is summed per client below. When the
                // ledger has no Concepto column a typed NULL is passed, so the generated SQL still
                // compiles.
                string discordante = Core.Cobranza.CobranzaSaldoCalculo.ExpresionTipoContradiceSql(
                    esquema.Concepto ? "m.Concepto" : "CAST(NULL AS NVARCHAR(50))",
                    "m.TipoMovimiento");

                // CROSS APPLY computes lib.Saldo once per client so that SaldoCalculado,
                // Diferencia and the ORDER BY all use the same value. Diferencia is stored minus
                // calculated: stored 150.00 and calculated 100.00 give 50.00, and the rows with
                // the largest absolute difference come first, ties ordered by name. A missing
                // Activo counts as active. The client-type column is spliced in from
                // TipoClienteReporte, and ConfigurarColumnas looks for it by the name "Tipo de
                // cliente".
                string sql = $@"
SELECT
    c.IdCliente,
    ISNULL(c.Nombre, '')      AS Nombre,
    ISNULL(c.RFC,    '')      AS RFC,
    ISNULL(c.SaldoActual, 0) AS SaldoAlmacenado,
    ISNULL(ven.SaldoVen, 0)  AS SaldoVentas,
    lib.Saldo                AS SaldoCalculado,
    ISNULL(c.SaldoActual, 0) - lib.Saldo AS Diferencia,
    ISNULL(dis.N, 0)         AS RenglonesDiscordantes{TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente")}
FROM dbo.Clientes c
CROSS APPLY (SELECT CAST({sumaLibro} AS DECIMAL(18,2)) AS Saldo) lib
LEFT JOIN (
    SELECT m.IdCliente, SUM({discordante}) AS N
    FROM dbo.MovimientosClientes m
    WHERE ISNULL(m.Activo, 1) = 1
    GROUP BY m.IdCliente
) dis ON dis.IdCliente = c.IdCliente
LEFT JOIN (
    -- Referencia: ventas con saldo pendiente > 0 (sin fallback a Total para
    -- evitar incluir ventas de contado con SaldoPendiente = NULL)
    SELECT
        IdCliente,
        SUM(ISNULL(SaldoPendiente, 0)) AS SaldoVen
    FROM dbo.Ventas
    WHERE ISNULL(Cancelada, 0) = 0
      AND IdCliente IS NOT NULL
      AND ISNULL(SaldoPendiente, 0) > 0
    GROUP BY IdCliente
) ven ON ven.IdCliente = c.IdCliente
WHERE ISNULL(c.Activo, 1) = 1
ORDER BY
    ABS(ISNULL(c.SaldoActual, 0) - lib.Saldo) DESC,
    c.Nombre";

                // The column-check command is still open in the enclosing using block; both
                // commands share the one connection, one after the other.
                using var cmd = new SqlCommand(sql, conn);
                var dt = new DataTable();
                // Fill works on the already open connection and leaves it open; the using on conn
                // closes it afterwards.
                new SqlDataAdapter(cmd).Fill(dt);
                // Runs before the table is returned, so the grid is bound to the client-type
                // values as TipoClienteReporte leaves them.
                TipoClienteReporte.Canonizar(dt);
                return dt;
            }
        }

        private void ConfigurarColumnas()
        {
            // The id stays in the table, because recalculation reads it from each row, but it is
            // hidden from view.
            var idCol = gridView.Columns["IdCliente"];
            if (idCol != null) idCol.Visible = false;

            // Each call is skipped silently when the query returned no column with that name, so a
            // missing column does not break the load.
            ConfigurarColumna(gridView, "Nombre",             "Cliente",                    280);
            ConfigurarColumna(gridView, "RFC",                "RFC",                        120);
            ConfigurarColumna(gridView, "Tipo de cliente",    "Tipo de cliente",            140);
            // "N2" shows two decimals with group separators from the current culture, for example
            // 1234.5 as 1,234.50.
            ConfigurarColumna(gridView, "SaldoAlmacenado",    "Saldo Almacenado",           135, "N2");
            ConfigurarColumna(gridView, "RenglonesDiscordantes",
                              "Renglones con tipo contrario a su concepto", 160);
            ConfigurarColumna(gridView, "SaldoVentas",        "Saldo Ventas",               120, "N2");
            ConfigurarColumna(gridView, "SaldoCalculado",     "Saldo Calculado",            135, "N2");
            ConfigurarColumna(gridView, "Diferencia",         "Diferencia",                 120, "N2");

            // Runs after the captions above are set, so whatever it changes on the client-type
            // column comes last.
            TipoClienteReporte.PrepararGrid(gridView, false);
        }

        /// <summary>
        /// Only sets the numeric format when fmt is not empty, so text and integer columns such as
        /// RenglonesDiscordantes keep their default display.
        /// </summary>
        internal static void ConfigurarColumna(GridView gv, string field, string caption, int width, string fmt = "")
        {
            var col = gv.Columns[field];
            // A column missing from the bound table is ignored rather than treated as an error.
            if (col == null) return;
            
            col.Caption = caption;
            col.Width = width;
            
            if (!string.IsNullOrEmpty(fmt))
            {
                // The format type has to be Numeric for the "N2" format string to be applied to
                // the values.
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        /// <summary>
        /// Produces the summary line shown above the grid from the current table, or the fallback
        /// text when there is no current query.
        /// </summary>
        private void ActualizarStatus()
        {
            // Covers both a load in progress and a failed load; _sinMedicion holds the right text
            // for each case.
            if (!_consultaVigente)
            {
                Estado(_sinMedicion, ColorSemantico.Neutro);
                return;
            }

            // Zero rows means the query ran but found no active clients, which is different from a
            // failure.
            int total = _dtResultados.Rows.Count;
            if (total == 0)
            {
                Estado("No hay clientes activos que revisar.", ColorSemantico.Neutro);
                return;
            }

            int conDif = 0;
            foreach (DataRow r in _dtResultados.Rows)
            {
                // Diferencia always has a value, because both of its operands are wrapped in
                // ISNULL or come from the cast ledger expression.
                decimal dif = Convert.ToDecimal(r["Diferencia"]);
                // Differences of half a cent or less count as equal, so 0.004 is ignored while
                // -0.01 counts. The same threshold is used for painting and for selective
                // recalculation.
                if (Math.Abs(dif) > 0.005m) conDif++;
            }

            if (conDif == 0)
                Estado($"✓ Todos los saldos coinciden ({total} clientes).", ColorSemantico.Bueno);
            else
                Estado($"⚠ {conDif} cliente(s) con diferencia ({total} en total).", ColorSemantico.Alerta);
        }

        /// <summary>
        /// The status label is the only place that shows the outcome of loads and actions; the
        /// color comes from ColorSemantico.
        /// </summary>
        private void Estado(string texto, Color color)
        {
            lblStatus.Text = texto;
            lblStatus.Appearance.ForeColor = color;
            // Without this option the label would ignore the ForeColor set on its appearance.
            lblStatus.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Close is left out on purpose so the window can always be dismissed, even while work is
        /// running.
        /// </summary>
        private void HabilitarAcciones(bool habilitar)
        {
            btnRecalcularTodo.Enabled = habilitar;
            btnRecalcularSeleccion.Enabled = habilitar;
            btnRepararMovimientos.Enabled = habilitar;
            btnFacturasANombreDeOtro.Enabled = habilitar;
            btnRefrescar.Enabled = habilitar;
        }

        // El renglón con diferencia se pinta según el tamaño de la diferencia.
        private void GridView_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Negative handles are not data rows, and they have no Diferencia value.
            if (e.RowHandle < 0) return;
            // Selected rows keep the grid's selection colors so the user can see what is selected.
            if (gridView.IsRowSelected(e.RowHandle)) return;

            // Read by field name from the row, so the color is applied whichever column is being
            // drawn and the whole row is tinted.
            var diferenciaObj = gridView.GetRowCellValue(e.RowHandle, "Diferencia");
            if (diferenciaObj == null || diferenciaObj == DBNull.Value) return;

            decimal diferencia = Convert.ToDecimal(diferenciaObj);
            // Uses the same half-cent tolerance as the status summary, so only rows counted there
            // get colored.
            if (Math.Abs(diferencia) <= 0.005m) return;
            // Any difference above one unit is painted as bad, and anything between 0.005 and 1 as
            // a warning; for example 0.50 gets the warning color and 3.00 the bad color.
            var (fondo, texto) = ColorSemantico.Suave(Math.Abs(diferencia) > 1
                ? ColorSemantico.Malo
                : ColorSemantico.Alerta);

            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        // ============================================================
        // Recálculo
        // ============================================================

        private void RecalcularSeleccionados(bool todos) {

            // Without a current query the row values could come from a failed or superseded load,
            // so nothing is recalculated.
            if (!_consultaVigente)
            {
                XtraMessageBox.Show(this,
                    "No hay una consulta vigente de los saldos, así que no hay con qué comparar.\n\n" +
                    "Presione «Refrescar» y vuelva a intentarlo.",
                    "Recalcular",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int[] filas;
            if (todos)
            {
                // Data row indexes 0 through DataRowCount - 1 are valid row handles for the data
                // rows, so every data row in the grid is taken.
                filas = new int[gridView.DataRowCount];
                for (int i = 0; i < gridView.DataRowCount; i++) filas[i] = i;
            }
            else
            {
                // Selection is by whole row, and more than one row can be selected.
                filas = gridView.GetSelectedRows();
                if (filas.Length == 0)
                {
                    XtraMessageBox.Show(this, "Seleccione al menos un cliente en la lista.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Collects the client id together with the calculated balance of each row that will be
            // sent to the service.
            var aCorregir = new List<(int IdCliente, decimal Objetivo)>();

            foreach (int r in filas)
            {
                // Group row handles are negative and have no client data, so they are skipped.
                if (r < 0) continue;
                int    id   = Convert.ToInt32(gridView.GetRowCellValue(r, "IdCliente"));
                decimal sc  = Convert.ToDecimal(gridView.GetRowCellValue(r, "SaldoCalculado"));
                decimal dif = Convert.ToDecimal(gridView.GetRowCellValue(r, "Diferencia"));

                // En "todos" se repara todo; en "seleccionados" solo las filas con diferencia real
                if (!todos && Math.Abs(dif) <= 0.005m) continue;

                // In the all-clients mode even rows that already match are added, so the count
                // shown in the confirmation can include clients without a difference.
                aCorregir.Add((id, sc));
            }

            // Only reachable in the selection mode, when every selected row is within the
            // tolerance, or when the grid has no rows.
            if (aCorregir.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay diferencias que corregir en los registros seleccionados.", "Sin cambios",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string msg = todos
                ? $"Se actualizará el saldo guardado de {aCorregir.Count} cliente(s) con el saldo calculado de su estado de cuenta.\n\n¿Desea continuar?"
                : $"Se actualizará el saldo guardado de {aCorregir.Count} cliente(s) seleccionado(s) con el saldo calculado de su estado de cuenta.\n\n¿Desea continuar?";

            // No is the default button, so pressing Enter does not change any balances.
            if (XtraMessageBox.Show(this, msg, "Confirmar corrección",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            // The recalculation below runs synchronously on the UI thread; the actions are
            // disabled and the wait cursor is shown until it finishes.
            HabilitarAcciones(false);
            progressBar.Visible = true;
            progressBar.Properties.Stopped = false;
            Estado("Actualizando los saldos…", ColorSemantico.Neutro);
            Cursor = Cursors.WaitCursor;

            int actualizados = 0;
            int errores = 0;
            string folio = null;
            // The outer finally restores the cursor, the progress bar and the buttons even if
            // something outside the per-client handling throws.
            try {
                foreach (var it in aCorregir) {
                    // Each client is handled on its own, so one failure does not stop the rest of
                    // the batch.
                    try {
                        // Only the client id is passed; the service computes and stores the
                        // balance for that client itself.
                        MovimientosClientesService.RecalcularSaldo(it.IdCliente);
                        actualizados++;
                    } catch (Exception ex) {
                        errores++;
                        var f = ErroresUi.Registrar("FrmVerificacionSaldo.Recalcular",
                            ex, $"IdCliente={it.IdCliente}");
                        // Every failure is logged, but only the first incident folio is kept to
                        // show the user.
                        if (folio == null) folio = f;
                    }
                }
            } finally {
                Cursor = Cursors.Default;
                progressBar.Properties.Stopped = true;
                progressBar.Visible = false;
                HabilitarAcciones(true);
            }

            // With errors, the message gives both counts and the folio; for example 10 clients
            // with 2 failures reads as 8 updated and 2 not updated.
            string txtFinal = errores > 0
                ? $"Se actualizaron {actualizados} cliente(s). " +
                  $"No se pudieron actualizar {errores}: conservan su saldo anterior.\n\n" +
                  $"Folio de incidente: {folio}\nSi el problema continúa, comunique ese folio a soporte."
                : $"Se actualizaron {actualizados} cliente(s) correctamente.";

            XtraMessageBox.Show(this, txtFinal, "Completado",
                MessageBoxButtons.OK,
                errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Reloads so the grid shows the new stored balances and any differences that remain.
            CargarDatos();
        }

        // ============================================================
        // Reparación de movimientos sin aplicar (batch)
        // ============================================================

        private void RepararMovimientos() {
            // Detection runs synchronously on the UI thread, so the wait cursor is set before it
            // starts.
            Cursor = Cursors.WaitCursor;
            Estado("Buscando movimientos sin aplicar…", ColorSemantico.Neutro);

            List<ReparacionSaldoService.CasoDetectado> casos;
            try {
                // Only detects cases here; nothing is written until the preview and the
                // confirmation below.
                casos = ReparacionSaldoService.Diagnosticar();
            } catch (Exception ex) {
                ErroresUi.Mostrar(this, "FrmVerificacionSaldo.RepararMovimientos",
                    "No se pudieron revisar los movimientos sin aplicar.", ex);
                return;
            } finally {
                // ActualizarStatus replaces the "searching" text with the summary of the current
                // table, whether or not detection succeeded.
                Cursor = Cursors.Default;
                ActualizarStatus();
            }

            if (casos.Count == 0) {
                XtraMessageBox.Show(this,
                    "No hay devoluciones sin abonar, ventas canceladas que sigan cobrándose " +
                    "ni tickets pagados por complemento que sigan pendientes.\n\n" +
                    "Si aún aparecen diferencias, son de la columna de saldo y se corrigen con «Recalcular».",
                    "Reparar movimientos",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Vista previa con marcas: el cajero elige todo o lo seleccionado.
            var elegidos = MostrarVistaPrevia(casos);
            // null means the preview was cancelled or closed; in either case nothing is applied.
            if (elegidos == null || elegidos.Count == 0) return;

            // The total covers every chosen case and is only shown in the permission prompt; the
            // confirmation breaks it down by kind.
            decimal total = 0;
            foreach (var c in elegidos) total += c.Importe;
            var aplicar = elegidos.FindAll(c => c.Clase == ReparacionCxcPlan.Tipo.ComplementoSinVenta);
            var marcas  = elegidos.FindAll(c => c.Clase == ReparacionCxcPlan.Tipo.PendienteSinDeuda);
            // Any case that is neither ComplementoSinVenta nor PendienteSinDeuda counts as a charge that adds a
            // ledger row. Only charges change a client's balance.
            int cargos  = elegidos.Count - aplicar.Count - marcas.Count;
            // Each case is added to exactly one of the three totals, matching the three counts
            // above; for example cases of 100, 30 and 20 with one of each kind give 100, 30 and
            // 20.
            decimal totCargos = 0, totAplicar = 0, totMarcas = 0;
            foreach (var c in elegidos) {
                if (c.Clase == ReparacionCxcPlan.Tipo.ComplementoSinVenta) totAplicar += c.Importe;
                else if (c.Clase == ReparacionCxcPlan.Tipo.PendienteSinDeuda) totMarcas += c.Importe;
                else totCargos += c.Importe;
            }

            // Only the kinds with at least one chosen case add a paragraph to the confirmation
            // message.
            string detalle = "";
            if (cargos > 0)
                detalle += $"Se van a asentar {cargos} movimiento(s) por {totCargos:C2} en el estado de cuenta " +
                           $"de los clientes indicados. Cada uno queda como un renglón más de su estado de cuenta y su saldo se recalcula.\n\n";
            if (aplicar.Count > 0)
                detalle += $"Se van a ligar {aplicar.Count} abono(s) de complemento de pago a su ticket, que dejará de verse " +
                           $"pendiente ({totAplicar:C2} en total). El saldo del cliente NO cambia: el abono ya estaba en su " +
                           $"estado de cuenta, solo le faltaba decir qué venta pagó. Queda el rastro en la bitácora.\n\n";
            if (marcas.Count > 0)
                detalle += $"A {marcas.Count} ticket(s) se les va a bajar lo que marcan por cobrar ({totMarcas:C2} en total), " +
                           $"porque el estado de cuenta de su cliente ya no lo cobra: lo pagó de más en otro ticket o a su cuenta. " +
                           $"El saldo del cliente NO cambia. Queda el rastro en la bitácora.\n\n";

            // No is the default button, and this confirmation comes before the permission check.
            if (XtraMessageBox.Show(this, detalle + "¿Desea continuar?", "Confirmar reparación",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            // Declining or failing the permission check leaves everything unchanged, because
            // nothing has been applied yet.
            if (!RoleGuard.RequirePermission(this, "FUNC_CXC_DESCUENTO",
                    $"Asentar {elegidos.Count} movimiento(s) de reparación por {total:C2} en el estado de cuenta")) return;

            Cursor = Cursors.WaitCursor;
            progressBar.Visible = true;
            progressBar.Properties.Stopped = false;
            Estado("Aplicando movimientos…", ColorSemantico.Neutro);

            // Unlike the recalculation, the action buttons stay enabled during the repair; the
            // wait cursor and the marquee are what show that it is running.
            ReparacionSaldoService.ResultadoReparacion res;
            try {
                // The service returns counts, the applied total and messages instead of throwing
                // for each failed case.
                res = ReparacionSaldoService.Reparar(elegidos);
            } catch (Exception ex) {
                // An exception here can come after some cases were already applied, so the grid is
                // reloaded to show the real state.
                ErroresUi.Mostrar(this, "FrmVerificacionSaldo.RepararMovimientos",
                    "La reparación se interrumpió. Revise de nuevo antes de volver a intentarlo.", ex);
                CargarDatos();
                return;
            } finally {
                Cursor = Cursors.Default;
                progressBar.Properties.Stopped = true;
                progressBar.Visible = false;
            }

            // Only the first 20 messages are listed; for example 23 messages show 20 bullets
            // followed by a line saying 3 more are in the log.
            string msg = res.Mensajes.Count > 0
                ? "\n\n• " + string.Join("\n• ", res.Mensajes.GetRange(0, Math.Min(20, res.Mensajes.Count))) +
                  (res.Mensajes.Count > 20 ? $"\n… y {res.Mensajes.Count - 20} más (ver bitácora)." : "")
                : "";

            XtraMessageBox.Show(this,
                $"Aplicados: {res.Reparados} por {res.TotalAplicado:C2}." +
                (res.Fallidos > 0 ? $"\nCon error: {res.Fallidos} (quedaron SIN aplicar)." : "") + msg,
                "Reparación de movimientos",
                MessageBoxButtons.OK,
                res.Fallidos > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // Reloads so that repaired clients show their new calculated balances.
            CargarDatos();
        }

        // ============================================================
        // Facturas a nombre de otro cliente: el saldo queda repartido entre
        // dos. El cliente que compró trae el cargo del ticket y el de la
        // factura trae el abono de su complemento.
        // ============================================================

        private void RegularizarFacturasANombreDeOtro()
        {
            // Detects tickets whose charge sits with the buyer while the payment of its complement
            // sits with the client the invoice went to.
            List<CesionFacturaReparador.Caso> casos;
            try
            {
                // The cursor is set inside the try so the finally always restores it, even when
                // detection throws.
                Cursor = Cursors.WaitCursor;
                casos  = CesionFacturaReparador.Detectar(500);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmVerificacionSaldo.RevisarCesiones",
                    "No se pudieron revisar las facturas a nombre de otro.", ex);
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // An empty result means no ticket invoiced to another client left a balance split
            // between two clients.
            if (casos.Count == 0) {
                XtraMessageBox.Show(this,
                    "No hay documentos repartidos entre dos clientes.\n\n" +
                    "Se busca el ticket cuyo cargo quedó en quien compró mientras el abono " +
                    "de su complemento de pago quedó en quien recibió la factura. Vacío " +
                    "aquí significa que ningún ticket facturado a nombre de otro dejó saldo " +
                    "en el cliente equivocado.",
                    "Facturas a nombre de otro",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Los renglones y de quién es la cuenta se eligen juntos en la vista previa.
            var (todos, destino) = MostrarVistaPreviaCesiones(casos);
            if (todos.Count == 0 || destino == null) return;
            // Every chosen case gets the same debtor, so one run of this action assigns all its
            // documents to a single side.
            foreach (var t in todos) t.Propuesta = destino.Value;

            // Only two debtors are offered in the preview, so any value other than the buyer means
            // the client who received the invoice.
            string dondeQueda = destino == CesionDeudaPlan.Deudor.ClienteDeLaVenta
                ? "al cliente que compró"
                : "al cliente que recibió la factura";
            // No is the default button, so Enter alone does not move any balance.
            if (XtraMessageBox.Show(this,
                $"Se van a asentar {todos.Count} documento(s) {dondeQueda}.\n\n" +
                "Los movimientos quedan en el estado de cuenta de los dos clientes, con su " +
                "renglón explicando el traslado. No se borra ni se edita ningún movimiento anterior.\n\n" +
                "¿Desea continuar?",
                "Regularizar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // The id of the current user is passed along with the cases; it is null when no
                // user is logged in.
                var (hechos, fallados, mensajes) = CesionFacturaReparador.Aplicar(
                    todos, Program.UsuarioActual?.IdUsuario);

                // At most 25 messages are listed; for example 30 messages show 25 lines and then a
                // line saying 5 more are in the log.
                string txt = $"Regularizados: {hechos}\nCon problema: {fallados}\n\n" +
                             string.Join("\n", mensajes.GetRange(0, Math.Min(mensajes.Count, 25)));
                if (mensajes.Count > 25) txt += $"\n… y {mensajes.Count - 25} más (ver bitácora).";
                XtraMessageBox.Show(this, txt, "Regularizar",
                    MessageBoxButtons.OK,
                    fallados > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmVerificacionSaldo.RegularizarCesiones",
                    "No se pudo regularizar la cesión de deuda.", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
                // Reloads in every case, success or failure, because some documents may already
                // have been moved when an error occurred.
                CargarDatos();
            }
        }

        /// <summary>
        /// Used by both previews so they fit the screen the form is on.
        /// </summary>
        private Size TamanoVistaPrevia()
        {
            var area = Screen.FromControl(this).WorkingArea;
            // Each side is the smaller of a fixed maximum and the working area minus a 40 pixel
            // margin; for example a 1366 by 728 area gives 1150 by 620.
            return new Size(Math.Min(1150, area.Width - 40), Math.Min(620, area.Height - 40));
        }

        /// <summary>
        /// Vista previa de los documentos repartidos: no aplica nada. El cajero
        /// elige si la deuda es de quien compró o de quien recibió la factura,
        /// o rechaza con Cancelar.
        ///
        /// Devuelve los renglones elegidos y el deudor al que quedan.
        /// </summary>
        private (List<CesionFacturaReparador.Caso> Elegidos,
                 CesionDeudaPlan.Deudor? Destino) MostrarVistaPreviaCesiones(
            List<CesionFacturaReparador.Caso> casos)
        {
            // The rows are added in the same order as casos, so a data-source row index doubles as
            // an index into casos.
            var dt = new DataTable();
            dt.Columns.Add("Factura",        typeof(string));
            dt.Columns.Add("Ticket",         typeof(string));
            dt.Columns.Add("Comprador",      typeof(string));
            dt.Columns.Add("DebeComprador",  typeof(decimal));
            dt.Columns.Add("Receptor",       typeof(string));
            dt.Columns.Add("DebeReceptor",   typeof(decimal));
            dt.Columns.Add("TotalDocumento", typeof(decimal));
            foreach (var c in casos)
                dt.Rows.Add(c.Documento, c.FolioTicket, c.Comprador, c.NetoComprador,
                    c.Receptor, c.NetoReceptor, c.NetoDocumento);

            // The dialog is disposed when the method returns, after its result has been read.
            using var dlg = new DevExpress.XtraEditors.XtraForm
            {
                Text            = "Tickets facturados a nombre de otro",
                Size            = TamanoVistaPrevia(),
                StartPosition   = FormStartPosition.CenterParent,
                MinimizeBox     = false,
                MaximizeBox     = true
            };

            var lbl = new DevExpress.XtraEditors.LabelControl
            {
                Dock     = DockStyle.Top,
                Padding  = new Padding(10, 8, 10, 8),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
                Text     = $"{casos.Count} documento(s) con el saldo repartido entre DOS clientes: uno tiene el " +
                           $"cargo del ticket y el otro el abono de su complemento de pago.\r\n" +
                           $"Elija de quién es la cuenta. Lo que la tienda tiene por cobrar NO cambia: " +
                           $"solo cambia a nombre de quién está."
            };
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lbl.Appearance.Options.UseTextOptions = true;

            var grid = new DevExpress.XtraGrid.GridControl
            {
                Dock       = DockStyle.Fill,
                DataSource = dt
            };
            var gv = new DevExpress.XtraGrid.Views.Grid.GridView();
            grid.MainView = gv;
            grid.ViewCollection.Add(gv);
            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            // El cajero elige renglones para acotar la aplicación.
            gv.OptionsSelection.MultiSelect = true;
            gv.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.RowSelect;
            // Columns are generated from the DataTable, so the caption changes below only apply
            // when a column with that name exists.
            gv.PopulateColumns();
            GridViewHelper.AplicarFormatoPorNaturaleza(gv);
            if (gv.Columns["DebeComprador"]  != null) gv.Columns["DebeComprador"].Caption  = "Debe el comprador";
            if (gv.Columns["DebeReceptor"]   != null) gv.Columns["DebeReceptor"].Caption   = "Debe el de la factura";
            if (gv.Columns["TotalDocumento"] != null) gv.Columns["TotalDocumento"].Caption = "Debe el documento";
            // Column widths are fitted to the contents once, before the dialog is shown.
            gv.BestFitColumns();

            var pnlBotones = new FlowLayoutPanel
            {
                Dock            = DockStyle.Bottom,
                AutoSize        = true,
                AutoSizeMode    = AutoSizeMode.GrowAndShrink,
                WrapContents    = true,
                Padding         = new Padding(6)
            };
            var btnComprador = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "La deuda es de quien compró", Size = new Size(230, 32)
            };
            // Choosing the buyer moves the complement payment to the buyer; choosing the receiver
            // moves the ticket charge to the receiver.
            btnComprador.ToolTip = "La factura solo salió a nombre de alguien más. El abono del complemento se pasa a quien compró.";
            var btnReceptor = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "La deuda es de quien recibió la factura", Size = new Size(270, 32)
            };
            btnReceptor.ToolTip = "Factoraje o financiera: el cargo del ticket se pasa a quien recibió la factura.";
            var btnCancel = new DevExpress.XtraEditors.SimpleButton
                { Text = "Cancelar", Size = new Size(110, 32) };
            pnlBotones.Controls.AddRange(new Control[] { btnComprador, btnReceptor, btnCancel });

            // Starts empty with no debtor, which is also what a Cancel or a window close leaves
            // behind.
            List<CesionFacturaReparador.Caso> elegidos = new List<CesionFacturaReparador.Caso>();
            CesionDeudaPlan.Deudor?           destino  = null;

            // Sin renglones seleccionados se toman todos.
            List<CesionFacturaReparador.Caso> sel() {
                var x = new List<CesionFacturaReparador.Caso>();
                foreach (int h in gv.GetSelectedRows()) {
                    // Converts the visible row handle to the row's position in the table, which
                    // still matches casos if the user sorted the grid.
                    int i = gv.GetDataSourceRowIndex(h);
                    // The bounds check drops any handle that does not map to a case, such as a
                    // group row.
                    if (i >= 0 && i < casos.Count) x.Add(casos[i]);
                }
                return x.Count > 0 ? x : casos;
            }

            // The selection is read when the button is clicked, before the dialog closes, and the
            // debtor is set together with it.
            btnComprador.Click += (_, _) => { elegidos = sel(); destino = CesionDeudaPlan.Deudor.ClienteDeLaVenta;
                dlg.DialogResult = DialogResult.OK; };
            btnReceptor.Click  += (_, _) => { elegidos = sel(); destino = CesionDeudaPlan.Deudor.ReceptorDeLaFactura;
                dlg.DialogResult = DialogResult.OK; };
            btnCancel.Click    += (_, _) =>
                { dlg.DialogResult = DialogResult.Cancel; };
            // The grid starts with no rows selected, so only rows the cashier picks count.
            dlg.Shown          += (_, _) => gv.ClearSelection();

            // The Fill grid is added first so that the bottom button panel and the top label take
            // their space and the grid fills the rest.
            dlg.Controls.Add(grid);
            dlg.Controls.Add(pnlBotones);
            dlg.Controls.Add(lbl);
            // Escape triggers the Cancel button, which returns the empty result.
            dlg.CancelButton = btnCancel;

            // Any result other than OK, including closing the window, returns an empty list and no
            // debtor.
            return dlg.ShowDialog(this) == DialogResult.OK
                ? (elegidos, destino)
                : (new List<CesionFacturaReparador.Caso>(), null);
        }

        /// <summary>
        /// Vista previa con marcas en la rejilla: nada se modifica hasta que
        /// el cajero confirma.
        /// Devuelve los renglones elegidos: o todos o solo los seleccionados.
        /// </summary>
        private List<ReparacionSaldoService.CasoDetectado> MostrarVistaPrevia(
            List<ReparacionSaldoService.CasoDetectado> casos) {

            // Rows follow the order of casos, so a row index maps back to the matching case.
            var dt = new DataTable();
            dt.Columns.Add("Tipo",       typeof(string));
            dt.Columns.Add("Folio",      typeof(string));
            dt.Columns.Add("Fecha",      typeof(DateTime));
            dt.Columns.Add("Cliente",    typeof(string));
            dt.Columns.Add("Importe",    typeof(decimal));
            dt.Columns.Add("SaldoHoy",   typeof(decimal));
            dt.Columns.Add("SaldoNuevo", typeof(decimal));
            dt.Columns.Add("Motivo",     typeof(string));
            foreach (var c in casos)
                dt.Rows.Add(c.Descripcion, c.Folio, c.Fecha ?? (object)DBNull.Value, c.Cliente,
                            c.Importe, c.SaldoHoy, c.SaldoTrasReparar, c.Motivo);

            // The total of all detected cases is shown in the label, whatever the user later
            // chooses.
            decimal total = 0;
            foreach (var c in casos) total += c.Importe;

            // The dialog is disposed when the method returns, after the chosen list has been read.
            using var dlg = new DevExpress.XtraEditors.XtraForm
            {
                Text          = "Movimientos sin aplicar al estado de cuenta",
                Size          = TamanoVistaPrevia(),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox   = false,
                MaximizeBox   = true
            };

            var lbl = new DevExpress.XtraEditors.LabelControl {
                Dock = DockStyle.Top, Padding = new Padding(10, 8, 10, 8),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
                Text = $"{casos.Count} caso(s) por {total:C2}: movimientos que nunca llegaron al estado de cuenta " +
                       $"y tickets pagados por complemento que siguen pendientes (éstos no cambian el saldo).  " +
                       $"Seleccione renglones para aplicar solo esos, o aplique todo."
            };
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lbl.Appearance.Options.UseTextOptions = true;

            var grid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill, DataSource = dt };
            var gv   = new DevExpress.XtraGrid.Views.Grid.GridView();
            grid.MainView = gv;
            grid.ViewCollection.Add(gv);
            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsSelection.MultiSelect = true;
            gv.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.RowSelect;
            // Columns are created from the table, so the captions below are applied only to
            // columns that exist.
            gv.PopulateColumns();
            GridViewHelper.AplicarFormatoPorNaturaleza(gv);
            if (gv.Columns["SaldoNuevo"] != null) gv.Columns["SaldoNuevo"].Caption = "Saldo tras reparar";
            if (gv.Columns["SaldoHoy"]   != null) gv.Columns["SaldoHoy"].Caption   = "Saldo hoy";
            gv.BestFitColumns();

            var pnlBotones = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = new Padding(6)
            };
            var btnTodo   = new DevExpress.XtraEditors.SimpleButton { Text = "Aplicar TODO",            Size = new Size(150, 32) };
            var btnMarcar = new DevExpress.XtraEditors.SimpleButton { Text = "Aplicar seleccionados", Size = new Size(180, 32) };
            var btnCancel = new DevExpress.XtraEditors.SimpleButton { Text = "Cancelar",              Size = new Size(110, 32) };
            pnlBotones.Controls.AddRange(new Control[] { btnTodo, btnMarcar, btnCancel });

            // Stays null unless one of the two apply buttons finishes, and the caller treats null
            // as cancelled.
            List<ReparacionSaldoService.CasoDetectado> elegidos = null;

            // «Aplicar seleccionados» acota la reparación a los renglones elegidos.
            btnTodo.Click   += (_, _) => { elegidos = casos; dlg.DialogResult = DialogResult.OK; };
            // Unlike the invoice preview, an empty selection here does not fall back to all cases;
            // it shows a message and leaves the dialog open.
            btnMarcar.Click += (_, _) => {
                var sel = new List<ReparacionSaldoService.CasoDetectado>();
                foreach (int h in gv.GetSelectedRows()) {
                    // Maps the visible handle to the table row, which also works after sorting or
                    // filtering in the grid.
                    int i = gv.GetDataSourceRowIndex(h);
                    if (i >= 0 && i < casos.Count) sel.Add(casos[i]);
                }
                if (sel.Count == 0) {
                    XtraMessageBox.Show(dlg, "Seleccione al menos un renglón.", "Reparar movimientos",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Returning without setting DialogResult keeps the dialog open so the user can
                    // select rows.
                    return;
                }
                elegidos = sel;
                dlg.DialogResult = DialogResult.OK;
            };
            // Cancel returns null from the method through the ShowDialog check below.
            btnCancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; };

            // The Fill grid goes in first, so the button panel docks at the bottom and the label
            // at the top around it.
            dlg.Controls.Add(grid);
            dlg.Controls.Add(pnlBotones);
            dlg.Controls.Add(lbl);
            dlg.CancelButton = btnCancel;

            // Closing the window or pressing Escape also counts as not OK, and both return null.
            return dlg.ShowDialog(this) == DialogResult.OK ? elegidos : null;
        }
    }
}
