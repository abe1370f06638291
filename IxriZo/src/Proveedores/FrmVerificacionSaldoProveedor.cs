using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid;
using IxriZo.Core.Compras;
using IxriZo.Consultas;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.CuentasPorPagar;
using IxriZo.Diagnostico;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Compara el <c>SaldoActual</c> que cada proveedor tiene guardado contra
    /// el <c>SaldoCalculado</c> real (suma de sus movimientos), y permite
    /// ajustar el guardado para que ambos coincidan.
    ///
    /// <para>La consulta se hace en un hilo aparte con
    /// <see cref="SqlConnectionFactory.OpenNew(string, string)"/>: abre su
    /// propia conexión y la descarta al terminar.</para>
    ///
    /// <para>El "Recalcular" delega en
    /// <c>MovimientosProveedoresService.RecalcularSaldo</c>, que es la misma
    /// rutina que usa el código de negocio: aquí no se duplica ninguna fórmula.</para>
    /// </summary>
    public sealed class FrmVerificacionSaldoProveedor : XtraForm
    {
        #region Campos

        private const string TextoConsultando = "Consultando los saldos de los proveedores…";
        private const string TextoSinConsulta = "No se pudieron consultar los saldos de los proveedores. "
            + "Presione «Refrescar» para intentarlo de nuevo.";

        private DataTable _dtResultados = new DataTable();

        /// <summary>
        /// <c>true</c> solo cuando <see cref="_dtResultados"/> proviene de una
        /// consulta completada con éxito. Mientras sea <c>false</c>, el grid
        /// está vacío y las acciones que dependen de la consulta quedan
        /// deshabilitadas.
        /// </summary>
        private bool _consultaVigente;

        /// <summary>
        /// <c>true</c> mientras la consulta está en curso, para impedir que un
        /// segundo clic de «Refrescar» lance una segunda consulta encima.
        /// </summary>
        private bool _consultando;

        /// <summary>
        /// Mensaje que queda en la barra de estado cuando no hay consulta
        /// vigente. Empieza en "Consultando…" y, si la consulta falla, pasa a
        /// <see cref="TextoSinConsulta"/>.
        /// </summary>
        private string _sinMedicion = TextoConsultando;

        #endregion

        #region Controles

        private IContainer components;
        private FlowLayoutPanel bandaAccionesConsulta;
        private SimpleButton btnRecalcularTodo;
        private SimpleButton btnRecalcularSeleccion;
        private SimpleButton btnRefrescar;
        private MarqueeProgressBarControl progressBar;
        private SimpleButton btnCerrar;
        private LabelControl lblStatus;
        private GridControl grid;
        private GridView gridView;

        #endregion

        public FrmVerificacionSaldoProveedor()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnRecalcularTodo);
            ActualizarStatus();
        }


        #region Carga

        private void FrmVerificacionSaldoProveedor_Load(object sender, EventArgs e)
        {
            if (!VerificacionSaldoSoloMatriz.Permitida(this))
            {
                // Se cierra desde el inicio, sin mostrar al cajero que esta en
                // otra tienda, el mensaje de "No se pudo verificar". EndInit,
                // donde vive OnLoad, sigue en curso: se cierra cuando arranque.
                _sinMedicion = "La verificación de saldo de proveedores revisa el saldo guardado de cada proveedor, "
                    + "que es uno solo para toda la cadena, y «Recalcular» lo reescribe. Por eso la realiza la matriz.\n\n"
                    + "El saldo de sus tiendas con cada proveedor se consulta en Cuentas por pagar y en Movimientos de Proveedores.";
                HabilitarAcciones(false);
                ActualizarStatus();
                BeginInvoke(new Action(Close));
                return;
            }

            CargarDatos();
        }

        #endregion

        #region Eventos

        private void btnRecalcularTodo_Click(object sender, EventArgs e)
        {
            RecalcularSeleccionados(true);
        }

        private void btnRecalcularSeleccion_Click(object sender, EventArgs e)
        {
            RecalcularSeleccionados(false);
        }

        private void btnRefrescar_Click(object sender, EventArgs e)
        {
            CargarDatos();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        #region Carga y estado de la consulta

        /// <summary>
        /// Runs from Load, from «Refrescar» and after a recalculation. Every failure, in the query
        /// or in binding, is caught, so nothing escapes this async void. It always ends with the
        /// buttons enabled. On success _consultaVigente is true; on failure the grid is empty and
        /// the bar shows TextoSinConsulta.
        /// </summary>
        private async void CargarDatos()
        {
            // El botón queda deshabilitado mientras corre, pero igual hay que
            // descartar un doble clic que ya estuviera en la cola.
            if (_consultando || IsDisposed)
            {
                return;
            }

            // Returns before touching any state, so the status bar and buttons keep what they had.
            if (ReporteFiltros.HayCandadoDeFranquicia())
            {
                return;
            }

            _consultando = true;
            // Cleared before the await, so RecalcularSeleccionados refuses to act on rows from the
            // previous query while this one runs.
            _consultaVigente = false;
            _sinMedicion = TextoConsultando;

            HabilitarAcciones(false);
            ActualizarStatus();
            UseWaitCursor = true;

            DataTable dt = null;
            Exception falla = null;

            try
            {
                // The query runs on a pool thread. The await resumes on the UI thread, so the grid
                // below is touched from the thread that owns it.
                dt = await Task.Run(ObtenerDatosSaldos);
            }
            catch (Exception ex)
            {
                falla = ex;
            }

            // El formulario pudo cerrarse mientras la consulta corría en otro
            // hilo: el resultado no se aplica a un grid ya desechado, pero la
            // falla, si la hubo, se registra.
            if (IsDisposed)
            {
                if (falla != null)
                {
                    ErroresUi.Registrar("FrmVerificacionSaldoProveedor.CargarDatos", falla);
                }
                return;
            }

            // Binding and column setup can throw too. That failure goes to falla and gets the same
            // cleanup and message as a query failure.
            if (falla == null && dt != null)
            {
                try
                {
                    // El DataTable anterior se descarta sin Dispose explícito: el
                    // grid suelta sus referencias en el siguiente data binding.
                    _dtResultados = dt;
                    grid.DataSource = null;
                    grid.DataSource = _dtResultados;
                    ConfigurarColumnas();
                    // Set only after the new table is bound and its columns configured.
                    _consultaVigente = true;
                }
                catch (Exception exAplicacion)
                {
                    falla = exAplicacion;
                }
            }

            if (falla != null)
            {
                _consultaVigente = false;
                _dtResultados = new DataTable();
                grid.DataSource = null;
                _sinMedicion = TextoSinConsulta;
            }

            // Reached after success and failure alike, so «Refrescar» is available again to retry.
            _consultando = false;
            UseWaitCursor = false;
            HabilitarAcciones(true);
            ActualizarStatus();

            if (falla != null)
            {
                // Shown after the status update, so the bar already reads TextoSinConsulta behind
                // the dialog.
                ErroresUi.Mostrar(this, "FrmVerificacionSaldoProveedor.CargarDatos",
                    "No se pudieron consultar los saldos de los proveedores.",
                    falla);
            }
        }

        /// <summary>
        /// Consulta el saldo almacenado, el calculado y la diferencia de cada
        /// proveedor activo. Corre fuera del hilo de la interfaz y abre su
        /// propia conexión, que descarta al terminar.
        /// </summary>
        private static DataTable ObtenerDatosSaldos()
        {
            // The connection belongs to this call and is disposed when it returns, on the pool
            // thread that opened it.
            using var conn = SqlConnectionFactory.OpenNew("ObtenerDatosSaldos");
            // Compatibilidad: una base sin la columna Concepto calcula el saldo
            // solo con el tipo de movimiento (Cargo suma, Abono resta) y no
            // cuenta renglones discordantes.
            bool tieneConcepto;
            using (var cmdCol = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL THEN 0 ELSE 1 END",
                conn))
            {
                // COL_LENGTH yields NULL when the column is missing, and the CASE turns that into
                // 0.
                tieneConcepto = Convert.ToInt32(cmdCol.ExecuteScalar()) == 1;
            }

            // Fallback rules: a NULL amount counts as 0, and any type other than Cargo or Abono
            // adds nothing. Example: Cargo 100, Abono 30 and a third type 5 give 70.
            string expSaldo = tieneConcepto
                ? CuentasPagarSaldoCalculo.ExpresionSaldoSql("m.Concepto", "m.TipoMovimiento", "m.Monto")
                : "CASE WHEN m.TipoMovimiento = 'Cargo' THEN ISNULL(m.Monto, 0) WHEN m.TipoMovimiento = 'Abono' THEN -ISNULL(m.Monto, 0) ELSE 0 END";
            string expDiscordante = tieneConcepto
                ? CuentasPagarSaldoCalculo.ExpresionTipoContradiceSql("m.Concepto", "m.TipoMovimiento")
                : "0";
            // Diferencia is stored minus computed: stored 1,250.00 against movements summing to
            // 1,200.00 gives 50.00. A supplier with no active movements gets SaldoCalculado 0, so
            // its Diferencia equals its stored balance. SaldoCompras is only a reference column
            // and takes no part in Diferencia. A NULL Activo counts as active for both suppliers
            // and movements. Rows come sorted by absolute difference, largest first.
            using var cmd = new SqlCommand(
                $@"
SELECT
    p.IdProveedor,
    ISNULL(p.Nombre,  '')     AS Nombre,
    ISNULL(p.RFC,     '')     AS RFC,
    ISNULL(p.SaldoActual, 0) AS SaldoAlmacenado,
    ISNULL(com.SaldoCom, 0)  AS SaldoCompras,
    ISNULL(mov.SaldoMov, 0)                             AS SaldoCalculado,
    ISNULL(p.SaldoActual, 0) - ISNULL(mov.SaldoMov, 0) AS Diferencia,
    ISNULL(mov.Discordantes, 0)                         AS RenglonesDiscordantes
FROM dbo.Proveedores p
LEFT JOIN (
    SELECT m.IdProveedor,
           CAST(SUM({expSaldo}) AS DECIMAL(18,2)) AS SaldoMov,
           SUM({expDiscordante})                    AS Discordantes
    FROM dbo.MovimientosProveedores m
    WHERE ISNULL(m.Activo, 1) = 1
    GROUP BY m.IdProveedor
) mov ON mov.IdProveedor = p.IdProveedor
LEFT JOIN (
    -- Referencia: compras con saldo pendiente > 0 no canceladas
    -- (sin fallback a Total para evitar incluir compras de contado con SaldoPendiente = NULL)
    SELECT
        IdProveedor,
        SUM(ISNULL(SaldoPendiente, 0)) AS SaldoCom
    FROM dbo.Compras
    WHERE ISNULL(Cancelada, 0) = 0
      AND IdProveedor IS NOT NULL
      AND ISNULL(SaldoPendiente, 0) > 0
    GROUP BY IdProveedor
) com ON com.IdProveedor = p.IdProveedor
WHERE ISNULL(p.Activo, 1) = 1
ORDER BY
    ABS(ISNULL(p.SaldoActual, 0) - ISNULL(mov.SaldoMov, 0)) DESC,
    p.Nombre",
                conn);

            var dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// Fija encabezado, ancho, formato y visibilidad de cada columna leída
        /// por su nombre de campo.
        /// </summary>
        private void ConfigurarColumnas()
        {
            // El id del proveedor es la clave para poder recalcularlo.
            var id = gridView.Columns["IdProveedor"];
            // Column lookups return null when the field is absent from the result, so each one is
            // guarded.
            if (id != null)
            {
                id.Visible = false;
            }

            ConfigureColumn(gridView, "Nombre", "Proveedor", 280);
            ConfigureColumn(gridView, "RFC", "RFC", 120);
            ConfigureColumn(gridView, "SaldoAlmacenado", "Saldo Almacenado", 135, "N2");
            ConfigureColumn(gridView, "RenglonesDiscordantes", "Renglones con tipo contrario a su concepto", 160);
            ConfigureColumn(gridView, "SaldoCompras", "Saldo Compras", 120, "N2");
            ConfigureColumn(gridView, "SaldoCalculado", "Saldo Calculado", 135, "N2");
            ConfigureColumn(gridView, "Diferencia", "Diferencia", 120, "N2");
        }

        private void ActualizarStatus()
        {
            if (!_consultaVigente)
            {
                // La barra debe saber en qué quedó: mientras no sea así, no
                // se presenta como resultado nada -ni correcto ni incorrecto-
                // porque el grid está vacío a propósito.
                Estado(_sinMedicion, ColorSemantico.Neutro);
                return;
            }

            int total = _dtResultados.Rows.Count;
            if (total == 0)
            {
                Estado("No hay proveedores activos que revisar.", ColorSemantico.Neutro);
                return;
            }

            int descuadrados = 0;
            foreach (DataRow row in _dtResultados.Rows)
            {
                // The 0.005 tolerance is half a cent: 0.004 counts as matching, 0.01 as off. The
                // cell colouring and «Recalcular Seleccionados» use the same threshold and must
                // stay in step. The query wraps both terms in ISNULL, so Diferencia is never
                // DBNull here.
                if (Math.Abs(Convert.ToDecimal(row["Diferencia"])) > 0.005m)
                {
                    descuadrados++;
                }
            }

            if (descuadrados == 0)
            {
                Estado($"✓ Todos los saldos coinciden ({total} proveedores).",
                    ColorSemantico.Bueno);
                return;
            }

            Estado(
                $"⚠ {descuadrados} proveedor(es) con diferencia ({total} en total).",
                ColorSemantico.Alerta);
        }

        private void Estado(string texto, Color color)
        {
            lblStatus.Text = texto;
            lblStatus.Appearance.ForeColor = color;
            lblStatus.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Habilita o deshabilita los botones de acción, incluido «Refrescar»,
        /// mientras hay una consulta o un ajuste en curso.
        /// </summary>
        private void HabilitarAcciones(bool habilitar)
        {
            btnRecalcularTodo.Enabled = habilitar;
            btnRecalcularSeleccion.Enabled = habilitar;
            btnRefrescar.Enabled = habilitar;
        }

        private void GridView_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            // Negative handles are not data rows.
            if (e.RowHandle < 0)
            {
                return;
            }

            // Las filas seleccionadas se dibujan con los colores del selector;
            // las demás se colorean cuando están descuadradas.
            if (gridView.IsRowSelected(e.RowHandle))
            {
                return;
            }

            object diferenciaObj = gridView.GetRowCellValue(e.RowHandle, "Diferencia");
            if (diferenciaObj == null || diferenciaObj == DBNull.Value)
            {
                return;
            }

            decimal diferencia = Convert.ToDecimal(diferenciaObj);
            if (Math.Abs(diferencia) <= 0.005m)
            {
                return;
            }

            // Up to 1.00 the cell gets Alerta, above it Malo: 0.50 is Alerta, 3.00 is Malo.
            var (fondo, texto) = ColorSemantico.Suave(
                Math.Abs(diferencia) > 1.00m ? ColorSemantico.Malo : ColorSemantico.Alerta);

            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        #endregion

        #region Ajuste de saldo

        /// <summary>
        /// Confirma y vuelve guardado el saldo calculado de los proveedores
        /// elegidos, con la misma rutina <c>RecalcularSaldo</c> del código de
        /// negocio: el cálculo del saldo no se copia aquí.
        /// </summary>
        private void RecalcularSeleccionados(bool todos)
        {
            // Permission is checked again at click time, not only on Load.
            if (!VerificacionSaldoSoloMatriz.Permitida(this))
            {
                return;
            }

            if (!_consultaVigente)
            {
                XtraMessageBox.Show(this,
                    "No hay una consulta vigente de los saldos, así que no hay con qué comparar.\n\n"
                    + "Presione «Refrescar» y vuelva a intentarlo.",
                    "Recalcular", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Con «Recalcular todo» se toman todas las filas de datos del grid,
            // sin importar la selección.
            int[] filas;

            if (todos)
            {
                // Data row handles run from 0 to DataRowCount − 1, so this takes every data row
                // the view currently shows. Rows hidden by a filter are left out.
                filas = new int[gridView.DataRowCount];
                for (int i = 0; i < gridView.DataRowCount; i++)
                {
                    filas[i] = i;
                }
            }
            else
            {
                // Selected handles may include negative ones for non-data rows; the loop below
                // skips them.
                filas = gridView.GetSelectedRows();
                if (filas.Length == 0)
                {
                    XtraMessageBox.Show(this, "Seleccione al menos un proveedor en la lista.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Se recogen primero los valores de la consulta para poder
            // contarlos y mostrarlos en el diálogo de confirmación. Cada fila
            // se lee una sola vez.
            var pendientes = new System.Collections.Generic.List<(int IdProveedor, decimal SaldoCalculado)>();
            foreach (int indiceFila in filas)
            {
                if (indiceFila < 0)
                {
                    continue;
                }

                // These values come from the last completed query, not a fresh read.
                // RecalcularSaldo does its own computation.
                int idProveedor = Convert.ToInt32(gridView.GetRowCellValue(indiceFila, "IdProveedor"));
                decimal saldoCalculado = Convert.ToDecimal(gridView.GetRowCellValue(indiceFila, "SaldoCalculado"));
                decimal diferencia = Convert.ToDecimal(gridView.GetRowCellValue(indiceFila, "Diferencia"));

                // «Recalcular Seleccionados» solo toca lo descuadrado;
                // «Recalcular todo» toma todas las filas.
                if (!todos && Math.Abs(diferencia) <= 0.005m)
                {
                    continue;
                }

                pendientes.Add((idProveedor, saldoCalculado));
            }

            if (pendientes.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay diferencias que corregir en los registros seleccionados.",
                    "Sin cambios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string mensaje = todos
                ? $"Se actualizará el saldo guardado de {pendientes.Count} proveedor(es) con el saldo calculado de sus movimientos.\n\n¿Desea continuar?"
                : $"Se actualizará el saldo guardado de {pendientes.Count} proveedor(es) seleccionado(s) con el saldo calculado de sus movimientos.\n\n¿Desea continuar?";

            // No is the default button, so pressing Enter alone changes nothing.
            if (XtraMessageBox.Show(this, mensaje, "Confirmar corrección",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                return;
            }

            // Se bloquean las acciones igual que en «Refrescar» y se muestra el
            // avance: el ciclo corre sobre el hilo de la interfaz.
            HabilitarAcciones(false);
            progressBar.Visible = true;
            progressBar.Properties.Stopped = false;
            Estado("Actualizando los saldos…", ColorSemantico.Neutro);
            Cursor = Cursors.WaitCursor;

            int corregidos = 0;
            int fallidos = 0;
            string folioFallos = null;

            try
            {
                foreach (var p in pendientes)
                {
                    int idProveedor = p.IdProveedor;
                    try
                    {
                        // Each supplier is updated on its own, so those done before a failure keep
                        // their new balance.
                        MovimientosProveedoresService.RecalcularSaldo(idProveedor);
                        corregidos++;
                    }
                    catch (Exception exFila)
                    {
                        // Una falla no aborta el resto: se sigue con los demás
                        // proveedores y el que no pudo se cuenta y se registra
                        // con su folio, para poder recuperarlo.
                        fallidos++;
                        string folio = ErroresUi.Registrar(
                            "FrmVerificacionSaldoProveedor.Recalcular", exFila,
                            "IdProveedor=" + idProveedor);
                        // Only the first folio goes in the summary, while every failure is logged
                        // with its own.
                        if (folioFallos == null)
                        {
                            folioFallos = folio;
                        }
                    }
                }
            }
            finally
            {
                // Runs even if an exception leaves the loop, so the cursor, progress bar and
                // buttons always come back.
                Cursor = Cursors.Default;
                progressBar.Properties.Stopped = true;
                progressBar.Visible = false;
                HabilitarAcciones(true);
            }

            // Un solo mensaje al final, con el folio de la primera falla si
            // la hubo.
            string resumen = fallidos > 0
                ? $"Se actualizaron {corregidos} proveedor(es). No se pudieron actualizar {fallidos}: " +
                  "conservan su saldo anterior.\n\n" +
                  $"Folio de incidente: {folioFallos}\nSi el problema continúa, comunique ese folio a soporte."
                : $"Se actualizaron {corregidos} proveedor(es) correctamente.";

            XtraMessageBox.Show(this, resumen,
                "Completado", MessageBoxButtons.OK,
                fallidos > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

            // Reloads so the grid shows the new stored balances. Recalcular stays refused until
            // that query completes.
            CargarDatos();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Fija encabezado, ancho y, si se indica, formato numérico de la
        /// columna del campo dado. Si la columna no existe no hace nada.
        /// </summary>
        internal static void ConfigureColumn(GridView gv, string field, string caption, int width, string fmt = "")
        {
            // The indexer returns null for an unknown field name.
            var col = gv.Columns[field];
            if (col == null)
            {
                return;
            }

            col.Caption = caption;
            col.Width = width;

            // An empty format keeps the grid's default display, used here for the text and count
            // columns.
            if (!string.IsNullOrEmpty(fmt))
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        #endregion

        #region Diseñador

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            bandaAccionesConsulta = new FlowLayoutPanel();
            btnRecalcularTodo = new SimpleButton();
            btnRecalcularSeleccion = new SimpleButton();
            btnRefrescar = new SimpleButton();
            progressBar = new MarqueeProgressBarControl();
            btnCerrar = new SimpleButton();
            lblStatus = new LabelControl();
            grid = new GridControl();
            gridView = new GridView();
            bandaAccionesConsulta.SuspendLayout();
            ((ISupportInitialize)progressBar.Properties).BeginInit();
            ((ISupportInitialize)grid).BeginInit();
            ((ISupportInitialize)gridView).BeginInit();
            SuspendLayout();

            // bandaAccionesConsulta
            bandaAccionesConsulta.AutoSize = true;
            bandaAccionesConsulta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bandaAccionesConsulta.Controls.Add(btnRecalcularTodo);
            bandaAccionesConsulta.Controls.Add(btnRecalcularSeleccion);
            bandaAccionesConsulta.Controls.Add(btnRefrescar);
            bandaAccionesConsulta.Controls.Add(progressBar);
            bandaAccionesConsulta.Controls.Add(btnCerrar);
            bandaAccionesConsulta.Dock = DockStyle.Top;
            bandaAccionesConsulta.Name = "bandaAccionesConsulta";
            bandaAccionesConsulta.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
            bandaAccionesConsulta.TabIndex = 1;
            bandaAccionesConsulta.WrapContents = true;

            // btnRecalcularTodo
            btnRecalcularTodo.Name = "btnRecalcularTodo";
            btnRecalcularTodo.Size = new Size(150, 32);
            btnRecalcularTodo.TabIndex = 0;
            btnRecalcularTodo.Text = "Recalcular Todo";
            btnRecalcularTodo.ToolTip = "Iguala el saldo guardado de cada proveedor de la lista con el «Saldo calculado» de sus movimientos.";
            btnRecalcularTodo.Click += btnRecalcularTodo_Click;

            // btnRecalcularSeleccion
            btnRecalcularSeleccion.Name = "btnRecalcularSeleccion";
            btnRecalcularSeleccion.Size = new Size(190, 32);
            btnRecalcularSeleccion.TabIndex = 1;
            btnRecalcularSeleccion.Text = "Recalcular Seleccionados";
            btnRecalcularSeleccion.ToolTip = "Lo mismo que «Recalcular Todo», solo para los proveedores seleccionados que tienen diferencia.";
            btnRecalcularSeleccion.Click += btnRecalcularSeleccion_Click;

            // btnRefrescar
            btnRefrescar.Name = "btnRefrescar";
            btnRefrescar.Size = new Size(115, 32);
            btnRefrescar.TabIndex = 2;
            btnRefrescar.Text = "↺ Refrescar";
            btnRefrescar.Click += btnRefrescar_Click;

            // progressBar
            progressBar.Margin = new System.Windows.Forms.Padding(6, 10, 6, 3);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(180, 18);
            progressBar.TabIndex = 3;
            progressBar.Visible = false;

            // btnCerrar
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 32);
            btnCerrar.TabIndex = 4;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;

            // lblStatus
            lblStatus.Appearance.FontStyleDelta = FontStyle.Bold;
            lblStatus.Appearance.Options.UseFont = true;
            lblStatus.Appearance.Options.UseTextOptions = true;
            lblStatus.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblStatus.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Name = "lblStatus";
            lblStatus.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            lblStatus.TabIndex = 2;
            lblStatus.Text = TextoConsultando;

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = gridView;
            grid.Name = "grid";
            grid.TabIndex = 0;
            grid.ViewCollection.AddRange(new BaseView[] { gridView });

            // gridView
            gridView.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView.GridControl = grid;
            gridView.Name = "gridView";
            gridView.OptionsBehavior.Editable = false;
            gridView.OptionsBehavior.ReadOnly = true;
            gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView.OptionsSelection.MultiSelect = true;
            gridView.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            gridView.OptionsView.ShowGroupPanel = false;
            gridView.OptionsView.ShowIndicator = false;
            gridView.CustomDrawCell += GridView_CustomDrawCell;

            // FrmVerificacionSaldoProveedor
            ClientSize = new Size(1000, 600);
            Controls.Add(grid);
            Controls.Add(lblStatus);
            Controls.Add(bandaAccionesConsulta);
            Name = "FrmVerificacionSaldoProveedor";
            Text = "Verificación de saldos de proveedores";
            WindowState = FormWindowState.Maximized;
            Load += FrmVerificacionSaldoProveedor_Load;

            bandaAccionesConsulta.ResumeLayout(false);
            bandaAccionesConsulta.PerformLayout();
            ((ISupportInitialize)progressBar.Properties).EndInit();
            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)gridView).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
