/*
 * Compares each article's recorded stock against stock rebuilt from its movements, for one
 * warehouse or for all, and drives three corrective service calls from the same screen. Nothing is
 * queried until Verificar runs: it sets _consultando, runs
 * VerificacionArticulosService.ObtenerReporte off the UI thread, binds the result and counts rows
 * whose regular or auxiliary difference exceeds 0.0001. The fields _almacenesCargados,
 * _consultando and _hayDiferencias are the shared state that HabilitarAcciones turns into enabled
 * controls, so the paths that change them call it afterwards. Each action button asks for
 * confirmation, calls the service synchronously with the selected warehouse, reports counts and,
 * on success, starts Verificar again. Changing the warehouse drops the current report, so Aplicar
 * recálculo needs a fresh verification.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Verificación de artículos: compara la existencia registrada contra la
    /// reconstruida recorriendo los movimientos, y permite aplicar el recálculo
    /// solo a los artículos con diferencia.
    /// </summary>
    public partial class VerificacionArticulosFrm : XtraForm
    {
        private const string Titulo = "Verificación de artículos";
        private const string TextoVerificar = "Verificar";

        /// <summary>Mensaje inicial: la pantalla no consulta nada hasta que el
        /// usuario presione Verificar, porque la verificación recorre todos los
        /// movimientos de los artículos y eso puede tardar en una base grande.</summary>
        private const string TextoInstruccion =
            "Elija el almacén y presione Verificar.";

        /// <summary>
        /// Verdadero solo si la lista de almacenes se leyó del servidor en <c>Load</c>.
        /// </summary>
        private bool _almacenesCargados;

        /// <summary>Verdadero mientras corre la verificación. Se usa para no dar
        /// un segundo tiro y para no borrar el resultado al cambiar el almacén.</summary>
        private bool _consultando;

        /// <summary>Verdadero solo si la última consulta dejó filas con diferencia; controla si se
        /// habilita «Aplicar recálculo».</summary>
        private bool _hayDiferencias;

        /// <summary>
        /// Computed once for the class and used by View_RowStyle for any row whose regular or
        /// auxiliary difference passes the tolerance.
        /// </summary>
        private static readonly (Color Fondo, Color Texto) ColorDiferencia =
            ColorSemantico.Suave(ColorSemantico.Alerta);

        public VerificacionArticulosFrm()
        {
            InitializeComponent();
        }

        private void VerificacionArticulosFrm_Load(object sender, EventArgs e)
        {
            try
            {
                DataTable almacenes = VerificacionArticulosService.ObtenerAlmacenes();

                // A table without the IdAlmacen column, which the lookup uses as its ValueMember,
                // counts as an unread list; the flag then stays false and the finally block leaves
                // every action and Verificar disabled.
                _almacenesCargados = almacenes.Columns.Contains("IdAlmacen");
                if (!_almacenesCargados)
                {
                    // Sin la lista, el campo «Almacén» se queda vacío y la
                    // consulta/recálculo se van a «Todos los almacenes» aunque
                    // el usuario no vea en qué alcance está trabajando.
                    lblResumen.Text =
                        "No se pudo consultar la lista de almacenes. Revise la conexión con el servidor y vuelva a abrir esta pantalla.";
                    XtraMessageBox.Show(this,
                        "No se pudo consultar la lista de almacenes. Revise la conexión con el servidor y vuelva a abrir esta pantalla.\n\n"
                        + "Mientras la lista no se pueda leer, no se puede verificar ni aplicar el recálculo.",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The finally block still runs after this return, so the buttons are disabled
                    // even on this path.
                    return;
                }

                // The data source is assigned before EditValue so the default id has rows to match
                // against.
                luAlmacen.Properties.DataSource = almacenes;

                // Como default se toma el almacén configurado, pero se le
                // puede cambiar.
                int idAlmacenDefault = AppConfig.IdAlmacenDefault ?? 0;
                // A missing configured id becomes 0 and leaves EditValue unset, so the lookup
                // shows its NullText and AlmacenSeleccionado returns null. Setting a positive id
                // raises EditValueChanged, which resets the grid and writes the instruction text.
                if (idAlmacenDefault > 0)
                    luAlmacen.EditValue = idAlmacenDefault;
            }
            catch (Exception ex)
            {
                // Clearing the flag here makes the finally block disable all actions after a
                // failed load.
                _almacenesCargados = false;
                ErroresUi.Mostrar(this, "VerificacionArticulosFrm.Load",
                    "No se pudo cargar la lista de almacenes.", ex,
                    null);
                lblResumen.Text = "No se pudo consultar la lista de almacenes. Vuelva a abrir esta pantalla.";
            }
            finally
            {
                // Runs on every path out of Load, including the early return and the catch.
                HabilitarAcciones();
            }
        }

        private void luAlmacen_EditValueChanged(object sender, EventArgs e)
        {
            // While a verification runs the lookup is disabled, and this guard keeps a value
            // change from wiping the grid and the summary the running query is about to fill.
            if (_consultando)
                return;

            // Dropping the report and the differences flag means Aplicar recálculo is only enabled
            // after a verification of the warehouse now selected.
            grid.DataSource = null;
            _hayDiferencias = false;
            // When the list was not loaded the label keeps its error text instead of the
            // instruction.
            if (_almacenesCargados)
                lblResumen.Text = TextoInstruccion;
            HabilitarAcciones();
        }

        private void chkSoloDif_CheckedChanged(object sender, EventArgs e)
        {
            // Only re-filters the rows already bound; no new query is made.
            AplicarFiltroVista();
        }

        private void BtnVerificar_Click(object sender, EventArgs e)
        {
            // The task is discarded; Verificar catches failures of the query itself and reports
            // them through ErroresUi.
            _ = Verificar();
        }

        private void View_RowStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            // Negative handles are group and special rows of the grid, which carry no data row to
            // read.
            if (e.RowHandle < 0) return;

            object dif = view.GetRowCellValue(e.RowHandle, "Diferencia");
            object difAux = view.GetRowCellValue(e.RowHandle, "DiferenciaAux");
            // A null or DBNull cell counts as 0, so a row with no value is not highlighted.
            decimal difP = dif == null || dif == DBNull.Value ? 0m : Convert.ToDecimal(dif);
            decimal difA = difAux == null || difAux == DBNull.Value ? 0m : Convert.ToDecimal(difAux);

            // The 0.0001 tolerance is the same one used by the count in Verificar and by
            // AplicarFiltroVista, so highlight, count and filter agree: a difference of 0.00005 is
            // neither highlighted, counted nor kept by the filter, while 0.0002 is all three.
            if (Math.Abs(difP) > 0.0001m || Math.Abs(difA) > 0.0001m)
            {
                e.Appearance.BackColor = ColorDiferencia.Fondo;
                e.Appearance.ForeColor = ColorDiferencia.Texto;
                e.Appearance.Options.UseBackColor = true;
                e.Appearance.Options.UseForeColor = true;
            }
        }

        private void HabilitarAcciones()
        {
            // True means the screen is free to act: the warehouse list was loaded and no
            // verification is running.
            bool ocupado = _almacenesCargados && !_consultando;
            btnVerificar.Enabled = ocupado;

            // Aplicar sin antes verificar es un riesgo real: primero se mira qué
            // artículos no cuadran, y solo después se aplica y se vuelve a
            // Verificar para comprobar que la diferencia desapareció.
            btnAplicar.Enabled = ocupado && _hayDiferencias;
            // Setting the initial balance and correcting its date do not need a prior
            // verification, only a loaded list and an idle screen.
            btnSaldoIni.Enabled = ocupado;
            btnReFechar.Enabled = ocupado;

            // Cambiar el almacén con la consulta en curso puede dejar un resumen que ya no
            // correspondería a lo que se ve; por eso se bloquea mientras corre.
            luAlmacen.Enabled = !_consultando;
        }

        /// <summary>
        /// Id del almacén elegido, o <c>null</c> si se consultan todos.
        /// </summary>
        private int? AlmacenSeleccionado()
        {
            // Any EditValue that is not a boxed int, such as null when nothing is chosen, becomes
            // 0; any id of 0 or less means all warehouses, so null → 0 → null.
            int id = luAlmacen.EditValue is int value ? value : 0;
            return id > 0 ? id : (int?)null;
        }

        private string Alcance()
        {
            // Uses the displayed Nombre of the chosen row, for the confirmation and result
            // messages.
            return AlmacenSeleccionado() == null
                ? "todos los almacenes"
                : "el almacén «" + luAlmacen.Text + "»";
        }

        /// <summary>
        /// Called from the Verificar button and again after each successful action; the await
        /// resumes on the UI thread, so the code after it can touch controls.
        /// </summary>
        private async Task Verificar()
        {
            // Prevents a second concurrent query and any query before the warehouse list exists.
            if (_consultando || !_almacenesCargados) return;

            // The scope is read once, before the await, so the query and the error context both
            // use the warehouse chosen at the start.
            int? idAlmacen = AlmacenSeleccionado();
            _consultando = true;
            _hayDiferencias = false;
            btnVerificar.Text = "Consultando…";
            lblResumen.Text = "Consultando…";
            UseWaitCursor = true;
            // With _consultando already true, this disables all buttons and the warehouse lookup.
            HabilitarAcciones();

            try
            {
                // Fuera del hilo de la interfaz: la consulta recorre todos los
                // movimientos de los artículos con existencia y puede durar
                // segundos en una base grande.
                var reporte = await Task.Run(() =>
                    VerificacionArticulosService.ObtenerReporte(idAlmacen));

                // The form may have been closed while the query ran; a disposed form's controls
                // must not be updated.
                if (IsDisposed) return;

                grid.DataSource = reporte;
                // Re-applies the checkbox filter to the newly bound rows.
                AplicarFiltroVista();

                // A row counts if either difference passes the tolerance; for example Diferencia 0
                // and DiferenciaAux -2 counts once.
                int conDiferencia = reporte.AsEnumerable().Count(r =>
                        Math.Abs(r.Field<decimal>("Diferencia")) > 0.0001m
                        || Math.Abs(r.Field<decimal>("DiferenciaAux")) > 0.0001m);
                // Becomes visible as an enabled Aplicar recálculo only when the finally block
                // calls HabilitarAcciones.
                _hayDiferencias = conDiferencia > 0;

                // For example 150 rows with 3 differing give "150 artículos · 3 con diferencia.";
                // an empty report gets its own message instead of "0 artículos".
                lblResumen.Text = reporte.Rows.Count == 0
                    ? "No hay artículos con existencia registrada en el alcance elegido."
                    : $"{reporte.Rows.Count} artículos · {conDiferencia} con diferencia.";
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;

                // Clears the previous report so stale rows are not shown under the error message.
                grid.DataSource = null;
                _hayDiferencias = false;
                string folio = ErroresUi.Mostrar(this, "VerificacionArticulosFrm.Verificar",
                    "No se pudo verificar la existencia de los artículos.", ex,
                    "almacén " + (idAlmacen == null ? "todos" : idAlmacen.ToString()));
                // The folio returned by ErroresUi.Mostrar is repeated in the label so the user can
                // quote it after closing the dialog.
                lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Verificar.";
            }
            finally
            {
                // Cleared before HabilitarAcciones, which reads it, and even when the form is
                // disposed.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnVerificar.Text = TextoVerificar;
                    HabilitarAcciones();
                }
            }
        }

        private void AplicarFiltroVista()
        {
            // A DevExpress criteria string with the same 0.0001 tolerance; the empty string
            // removes the filter.
            view.ActiveFilterString = chkSoloDif.Checked
                ? "Abs([Diferencia]) > 0.0001 Or Abs([DiferenciaAux]) > 0.0001"
                : string.Empty;
        }

        private void BtnAplicar_Click(object sender, EventArgs e)
        {
            // No action runs while a verification is in progress.
            if (_consultando) return;

            var confirma = XtraMessageBox.Show(this,
                "Se recalculará la existencia (regular y auxiliar) de los artículos CON movimientos de " + Alcance()
                + ", reemplazando el valor actual por el reconstruido desde el historial.\n\n"
                + "Los artículos SIN movimientos NO se tocan. "
                + "¿Continuar?",
                "Aplicar recálculo", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirma != DialogResult.Yes) return;

            // Read after the confirmation, so it is the scope named by Alcance in the message the
            // user accepted.
            int? idAlmacen = AlmacenSeleccionado();

            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs on the UI thread, so the form does not respond until the service returns;
                // the out values carry the untouched and protected counts shown next.
                int ajustados = VerificacionArticulosService.AplicarRecalculo(
                    idAlmacen,
                    out int sinHistorial,
                    out int protegidos);
                // Reset before the dialog so it is shown with the normal cursor; the catch and
                // finally reset it again for the failure path.
                Cursor = Cursors.Default;

                // The warning text is only added when the service protected at least one article.
                string aviso = protegidos > 0
                    ? $"\n\n⚠ {protegidos} artículo(s) con diferencia se PROTEGIERON porque su primer\n"
                      + "movimiento es una salida (falta saldo inicial). Use «Establecer saldo inicial» para\n"
                      + "anclarlos y vuelva a aplicar el recálculo; recalcularlos ahora pondría una\n"
                      + "existencia falsa (negativa)."
                    : string.Empty;

                XtraMessageBox.Show(this,
                    $"Recálculo aplicado.\n\nExistencias ajustadas: {ajustados}\n"
                    + $"Artículos sin historial (no tocados): {sinHistorial}"
                    + aviso,
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Re-verifying refreshes the grid so the user can see whether the differences
                // disappeared.
                _ = Verificar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                ErroresUi.Mostrar(this, "VerificacionArticulosFrm.AplicarRecalculo",
                    "No se pudo aplicar el recálculo de existencias.", ex,
                    "almacén " + (idAlmacen == null ? "todos" : idAlmacen.ToString()));
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void BtnSaldoInicial_Click(object sender, EventArgs e)
        {
            if (_consultando) return;

            var confirma = XtraMessageBox.Show(this,
                "Se registrará el SALDO INICIAL de " + Alcance() + " para anclar el Kardex:\n"
                + "• Artículos con existencia y SIN movimientos (carga directa): 'I' = existencia actual.\n"
                + "• Artículos cuyo primer movimiento es una SALIDA (sin saldo de apertura): 'I' retroactivo = existencia − Σmovimientos, fechado antes del primero.\n\n"
                + "No cambia la existencia; solo deja el historial reconciliado para poder recalcular. ¿Continuar?",
                "Saldo inicial", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirma != DialogResult.Yes) return;

            int? idAlmacen = AlmacenSeleccionado();

            try
            {
                Cursor = Cursors.WaitCursor;
                // The returned count of anchored articles is the only figure reported to the user.
                int estableta = VerificacionArticulosService.EstablecerSaldosInicialesFaltantes(idAlmacen);
                Cursor = Cursors.Default;

                XtraMessageBox.Show(this,
                    $"Saldos iniciales establecidos: {estableta} artículo(s).",
                    "Saldo inicial", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Refreshes the report so newly anchored articles can be checked before applying
                // the recalculation.
                _ = Verificar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                ErroresUi.Mostrar(this, "VerificacionArticulosFrm.SaldoInicial",
                    "No se pudo establecer el saldo inicial.", ex,
                    "almacén " + (idAlmacen == null ? "todos" : idAlmacen.ToString()));
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void BtnReFecharSaldoInicial_Click(object sender, EventArgs e)
        {
            if (_consultando) return;

            int? idAlmacen = AlmacenSeleccionado();

            try
            {
                Cursor = Cursors.WaitCursor;
                // Only a preview: nothing changes until the user accepts the next dialog.
                DataTable mal = VerificacionArticulosService.PreviewReFechadoSaldosIniciales(idAlmacen);
                Cursor = Cursors.Default;

                // An empty preview ends the action with an explanation and no change and no
                // re-verification.
                if (mal.Rows.Count == 0)
                {
                    XtraMessageBox.Show(this,
                        $"No hay saldos iniciales mal fechados en {Alcance()}.\n\n"
                        + "Si «Inventario a una fecha» sigue dando el MISMO número para cualquier fecha, "
                        + "entonces no es el anclaje: es que no hay movimientos registrados con los que reconstruir "
                        + "el histórico.",
                        "Corregir fecha del saldo inicial",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var lista = new System.Text.StringBuilder();
                // At most 12 rows are listed; with 20 rows the dialog shows 12 entries followed by
                // "… y 8 más.".
                int mostrar = Math.Min(12, mal.Rows.Count);
                for (int i = 0; i < mostrar; i++)
                {
                    DataRow r = mal.Rows[i];
                    lista.AppendLine($"  {r["Descripcion"]}  ({r["Almacen"]})");
                    // Each preview row must supply Descripcion, Almacen, FechaActual,
                    // FechaPropuesta and DiasAtras for these lines.
                    lista.AppendLine($"      {Convert.ToDateTime(r["FechaActual"]):dd/MM/yyyy}  →  "
                                   + $"{Convert.ToDateTime(r["FechaPropuesta"]):dd/MM/yyyy}   "
                                   + $"({r["DiasAtras"]} días atrás)");
                }
                if (mal.Rows.Count > mostrar)
                    lista.AppendLine($"  … y {mal.Rows.Count - mostrar} más.");

                var confirmar = XtraMessageBox.Show(this,
                    $"Se moverá la FECHA de {mal.Rows.Count} saldo(s) inicial(es) de {Alcance()}.\n\n"
                    + "Solo cambia la fecha del asiento: no se borra nada, no se toca la existencia y no "
                    + "se altera ninguna cantidad. Las anclas solo se mueven HACIA ATRÁS, y nunca quedan después "
                    + "de otro movimiento del mismo artículo.\n\n"
                    + lista
                    + "\n¿Aplicar?",
                    "Corregir fecha del saldo inicial",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirmar != DialogResult.Yes) return;

                Cursor = Cursors.WaitCursor;
                // The service is called again with the same idAlmacen; the preview table itself is
                // not passed to it.
                int movidos = VerificacionArticulosService.ReFecharSaldosIniciales(idAlmacen);
                Cursor = Cursors.Default;

                XtraMessageBox.Show(this,
                    $"Saldos iniciales re-fechados: {movidos}.\n\n"
                    + "Vuelva a consultar «Inventario a una fecha»: ya debe reconstruir el histórico.",
                    "Corregir fecha del saldo inicial",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Refreshes the report after the dates were moved.
                _ = Verificar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                ErroresUi.Mostrar(this, "VerificacionArticulosFrm.ReFechar",
                    "No se pudo corregir la fecha de los saldos iniciales.", ex,
                    "almacén " + (idAlmacen == null ? "todos" : idAlmacen.ToString()));
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
