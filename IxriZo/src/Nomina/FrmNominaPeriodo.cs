using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Nomina;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Ventana de períodos y recibos de nómina.
    ///   · Arriba: los períodos. «Crear período» usa las fechas y la periodicidad capturadas, y «Generar
    ///     próximo período» continúa el último período según su periodicidad, con confirmación. «Cerrar
    ///     período» y «Reabrir período…» piden el permiso de cierre con autorizante.
    ///   · En medio: los recibos del período seleccionado arriba, y abajo el detalle del recibo elegido con
    ///     sus conceptos — «Agregar línea» valida que el concepto no esté repetido y «Guardar detalle»
    ///     reemplaza el detalle del recibo. Un período cerrado solo permite consultar, imprimir y timbrar.
    ///     Sueldo, ISR e IMSS los llena el cálculo, no quien captura.
    ///   · Abajo: «Tablas fiscales...» y cerrar la ventana.
    /// </summary>
    public class FrmNominaPeriodo : XtraForm
    {
        private const string Titulo = "Nóminas";
        private const string TituloPeriodos = "Períodos";
        private const string TituloRecibos = "Recibos del período";
        private const string TituloDetalle = "Detalle del recibo seleccionado";

        private int _idPeriodoSel;
        private int _idReciboSel;
        private bool _enlazando;

        /// <summary>
        /// Verdadero solo cuando el recibo seleccionado se pudo leer de la base. «Agregar línea» y
        /// «Guardar detalle» lo revisan antes de escribir: guardar BORRA toda la tabla de detalle del
        /// recibo antes de reescribirla desde el grid, así que si la lectura falló y el grid quedó vacío
        /// por eso — no porque el recibo lo esté —, guardar habría borrado todo sin avisar.
        /// </summary>
        private bool _detalleLeido;

        // — Timbrado: una operación a la vez, y el período cerrado impide tocar su contenido —
        private bool _timbrando;
        private bool _periodoCerrado;

        public FrmNominaPeriodo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The three dates start at today's date taken from the system clock helper, with the
            // time removed.
            var hoy = Configuracion.HorarioSistema.Ahora().Date;
            dtInicio.DateTime = hoy;
            dtFin.DateTime = hoy;
            dtPago.DateTime = hoy;

            // These are the money columns. The "$#,##0.00" format shows, for example, 1234.5 as
            // $1,234.50 with comma grouping.
            foreach (var col in new[] { colRecPercepciones, colRecDeducciones, colRecNeto, colDetGravado, colDetExento, colDetImporte })
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = "$#,##0.00";
            }

            UiReflujo.ScrollCuandoNoCabe(this, 560);
        }

        private void FrmNominaPeriodo_Load(object sender, EventArgs e)
        {
            CargarListas();
            CargarPeriodos();
        }

        private void CargarListas()
        {
            try
            {
                luPeriodicidad.Properties.DataSource = EmpleadosService.ListarPeriodicidadPago();
                // Inactive employees and concepts are loaded too, so that existing receipts and
                // detail lines that refer to them can still be displayed.
                luEmpleado.Properties.DataSource = EmpleadosService.Listar(soloActivos: false);
                luConcepto.Properties.DataSource = NominaConceptosService.Listar(soloActivos: false);
            }
            catch (Exception ex)
            {
                // On failure, each lookup shows the error in place of its empty text, so an empty
                // list is not mistaken for an empty catalogue.
                luPeriodicidad.Properties.NullText = "(no se pudo consultar)";
                luEmpleado.Properties.NullText = "(no se pudo consultar)";
                luConcepto.Properties.NullText = "(no se pudo consultar)";
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.CargarListas",
                    "No se pudieron consultar las periodicidades de pago, los empleados y los conceptos de nómina.",
                    ex, contexto: null);
            }
        }

        // ==================== Períodos ====================

        private void viewPeriodos_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            if (_enlazando) return;
            SeleccionarPeriodo(forzar: false);
        }

        private void CargarPeriodos(int? enfocar = null)
        {
            // Without an explicit target, the period already selected is refocused, so a reload
            // after closing or reopening stays on the same row.
            var idEnfocar = enfocar ?? (_idPeriodoSel > 0 ? (int?)_idPeriodoSel : null);

            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Inicio", typeof(DateTime));
            tabla.Columns.Add("Fin", typeof(DateTime));
            tabla.Columns.Add("Pago", typeof(DateTime));
            tabla.Columns.Add("Estado", typeof(string));

            try
            {
                foreach (var p in NominaPeriodoService.ListarPeriodos())
                    tabla.Rows.Add(p.IdPeriodo, p.FechaInicio, p.FechaFin, p.FechaPago, p.Estado);

                grpPeriodos.Text = TituloPeriodos;
            }
            catch (Exception ex)
            {
                // Si no se pudieron leer, la tabla queda vacía y el título del grupo lo indica con el folio.
                tabla.Rows.Clear();
                var folio = ErroresUi.Mostrar(this, "FrmNominaPeriodo.CargarPeriodos",
                    "No se pudieron consultar los períodos de nómina.", ex, contexto: null);
                grpPeriodos.Text = TituloPeriodos + " — no se pudieron consultar (folio " + folio + ")";
            }

            // The flag mutes FocusedRowChanged while the grid is rebound and refocused. Otherwise
            // every intermediate focus change would reload the receipts and the detail. A single
            // forced selection follows instead.
            _enlazando = true;
            try
            {
                gridPeriodos.DataSource = tabla;
                if (idEnfocar.HasValue)
                    Enfocar(viewPeriodos, idEnfocar.Value);
            }
            finally
            {
                _enlazando = false;
            }

            // This is forced because the focused id may equal _idPeriodoSel while its state (open
            // or closed) or its receipts have changed in the database.
            SeleccionarPeriodo(forzar: true);
        }

        /// <summary>
        /// Reads the focused period row and updates _idPeriodoSel and _periodoCerrado. It then
        /// refreshes the buttons and the receipts. With forzar false, refocusing the same id does
        /// nothing. With no focused row the id is 0, and the period counts as not closed.
        /// </summary>
        private void SeleccionarPeriodo(bool forzar)
        {
            var fila = viewPeriodos.GetFocusedDataRow();
            var id = fila == null ? 0 : Convert.ToInt32(fila["Id"]);

            if (!forzar && id == _idPeriodoSel)
                return;

            _idPeriodoSel = id;
            // The state text is interpreted only by PeriodoNominaCandado.EsCerrado, so whatever
            // counts as closed there also drives which buttons are enabled here.
            _periodoCerrado = fila != null && PeriodoNominaCandado.EsCerrado(fila["Estado"]?.ToString());

            AplicarEstadoPeriodo();
            CargarRecibos();
        }

        /// <summary>
        /// Un período cerrado deja de admitir cambios desde esta ventana — los recibos no se capturan,
        /// recalculan ni borran — y «Cerrar período» se deshabilita (ya está cerrado).
        /// «Reabrir período…» queda activo SOLO cuando el período está cerrado.
        /// </summary>
        private void AplicarEstadoPeriodo()
        {
            // Stamping and printing are deliberately left out of this list. They stay enabled on a
            // closed period, as the group title announces.
            var sinPeriodoCerradoPuedeEditar = !_periodoCerrado;

            foreach (var boton in new[] { btnAgregarRecibo, btnCalcular, btnIncidencias, btnPrestamos, btnHorasExtra, btnAgregarLinea, btnGuardarDetalle })
                boton.Enabled = sinPeriodoCerradoPuedeEditar;
            // The detail grid is also made read-only, not just the save button disabled, so a
            // closed period cannot even be edited locally.
            viewDetalle.OptionsBehavior.Editable = sinPeriodoCerradoPuedeEditar;

            // Both buttons need a selected period (id > 0). Exactly one of them is enabled,
            // depending on the state.
            btnCerrarPeriodo.Enabled = _idPeriodoSel > 0 && !_periodoCerrado;
            btnReabrirPeriodo.Enabled = _idPeriodoSel > 0 && _periodoCerrado;

            grpRecibos.Text = TituloGrupoRecibos;
        }

        /// <summary>
        /// This is recomputed on each use because CargarRecibos resets the title before a possible
        /// error overwrites it with the folio.
        /// </summary>
        private string TituloGrupoRecibos => _periodoCerrado
            ? TituloRecibos + " — período CERRADO: solo consulta, impresión y timbrado"
            : TituloRecibos;

        private void btnCrearPeriodo_Click(object sender, EventArgs e)
        {
            CrearPeriodo();
        }

        private void btnGenerarSiguiente_Click(object sender, EventArgs e)
        {
            GenerarSiguientePeriodo();
        }

        private void btnCerrarPeriodo_Click(object sender, EventArgs e)
        {
            if (_idPeriodoSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija el período que quiere cerrar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_periodoCerrado)
            {
                XtraMessageBox.Show(this, "El período elegido ya está cerrado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Close and reopen ask for the same permission. The returned authoriser id is passed
            // to the service so the action is recorded with whoever authorised it.
            var (permitido, idAutoriza) = RoleGuard.RequirePermissionConAutorizante(this, "FUNC_NOM_CERRAR_PERIODO", "Cerrar el período de nómina");
            if (!permitido)
                return;

            CerrarPeriodo(idAutoriza);
        }

        private void btnReabrirPeriodo_Click(object sender, EventArgs e)
        {
            if (_idPeriodoSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija el período que quiere reabrir.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!_periodoCerrado)
            {
                XtraMessageBox.Show(this, "El período elegido no está cerrado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var (permitido, idAutoriza) = RoleGuard.RequirePermissionConAutorizante(this, "FUNC_NOM_CERRAR_PERIODO", "Reabrir el período de nómina");
            if (!permitido)
                return;

            var motivo = XtraInputBox.Show(this,
                "Motivo para reabrir el período (qué recibo se va a corregir y por qué):",
                "Reabrir período",
                "");
            // A null result means the dialog was cancelled and the action stops silently. A blank
            // or whitespace-only reason is rejected with a message.
            if (motivo == null) return;
            if (string.IsNullOrWhiteSpace(motivo))
            {
                XtraMessageBox.Show(this, "El motivo es obligatorio. El período sigue cerrado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The reason is trimmed before it is sent. A non-null return is an informational
                // notice to show; it is not an error.
                var avisoCandado = NominaPeriodoService.ReabrirPeriodo(_idPeriodoSel, idAutoriza, motivo.Trim());
                if (avisoCandado != null)
                    XtraMessageBox.Show(this, avisoCandado, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarPeriodos();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.ReabrirPeriodo", "No se pudo reabrir el período. Sigue cerrado.", ex, contexto: "IdPeriodo=" + _idPeriodoSel);
            }
        }

        private void btnTablasFiscales_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_NOM_CONCEPTO_CONFIGURAR", "Modificar las tablas fiscales de nómina"))
                return;

            using (var frm = new FrmNominaTablasFiscales())
                frm.ShowDialog(this);
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void CrearPeriodo()
        {
            try
            {
                var id = NominaPeriodoService.CrearPeriodo(
                    dtInicio.DateTime,
                    dtFin.DateTime,
                    dtPago.DateTime,
                    luPeriodicidad.EditValue?.ToString());

                // Enfocar el período nuevo.
                CargarPeriodos(enfocar: id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.CrearPeriodo", "No se pudo crear el período.", ex);
            }
        }

        private void GenerarSiguientePeriodo()
        {
            (DateTime Inicio, DateTime Fin, DateTime Pago, string Periodicidad)? sig;
            try
            {
                // A null result, not an exception, means there is no previous period or its
                // periodicity has no fixed calendar. The two cases get different messages.
                sig = NominaPeriodoService.CalcularSiguientePeriodo();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.GenerarSiguientePeriodo", "No se pudo calcular el próximo período.", ex);
                return;
            }

            if (sig == null)
            {
                XtraMessageBox.Show(this,
                    "No se pudo calcular el siguiente período automáticamente. Puede ser que no haya ningún " +
                    "período previo (cree el primero a mano, arriba) o que la periodicidad del último " +
                    "período (Unidad de obra / Comisión / Precio alzado / Otra) no tenga un calendario fijo " +
                    "que generar solo.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The proposed dates are shown for confirmation before anything is written. Declining
            // creates nothing.
            var s = sig.Value;
            if (XtraMessageBox.Show(this,
                    $"¿Crear el siguiente período?\n\n" +
                    $"Inicio: {Fecha(s.Inicio)}\n" +
                    $"Fin: {Fecha(s.Fin)}\n" +
                    $"Pago: {Fecha(s.Pago)}",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // The periodicity comes from the calculation, not from luPeriodicidad. The date
                // and periodicity inputs at the top are ignored here.
                var id = NominaPeriodoService.CrearPeriodo(s.Inicio, s.Fin, s.Pago, s.Periodicidad);
                CargarPeriodos(enfocar: id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.GenerarSiguientePeriodo", "No se pudo crear el período.", ex);
            }
        }

        private void CerrarPeriodo(int? idAutoriza)
        {
            if (_idPeriodoSel <= 0) return;

            // MessageBoxDefaultButton.Button2 makes "No" the default, so pressing Enter does not
            // close the period.
            if (XtraMessageBox.Show(this,
                    "¿Cerrar el período seleccionado?\n\nSus recibos ya no se podrán capturar, recalcular ni borrar; " +
                    "se podrán consultar, imprimir y timbrar. Para corregir algo después habrá que reabrirlo, " +
                    "con el mismo permiso y un motivo.",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            try
            {
                var avisoCandado = NominaPeriodoService.CerrarPeriodo(_idPeriodoSel, idAutoriza);
                if (avisoCandado != null)
                    XtraMessageBox.Show(this, avisoCandado, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarPeriodos();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.CerrarPeriodo", "No se pudo cerrar el período.", ex, contexto: "IdPeriodo=" + _idPeriodoSel);
            }
        }

        // ==================== Recibos ====================

        private void viewRecibos_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            if (_enlazando) return;
            SeleccionarRecibo(forzar: false);
        }

        private void CargarRecibos(int? enfocar = null)
        {
            // As with periods, the current receipt is refocused after a reload unless another one
            // is requested. If it is no longer in the list, Enfocar falls back to the first row.
            var idEnfocar = enfocar ?? (_idReciboSel > 0 ? (int?)_idReciboSel : null);

            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Empleado", typeof(string));
            tabla.Columns.Add("Estado", typeof(string));
            tabla.Columns.Add("Percepciones", typeof(decimal));
            tabla.Columns.Add("Deducciones", typeof(decimal));
            tabla.Columns.Add("Neto", typeof(decimal));

            // The title is reset on every load so that an earlier error folio does not stay
            // visible after a successful read.
            grpRecibos.Text = TituloGrupoRecibos;

            // With no period selected the grid is bound to an empty table. This also clears the
            // receipt and detail selection through SeleccionarRecibo.
            if (_idPeriodoSel > 0)
            {
                try
                {
                    foreach (var r in NominaPeriodoService.ListarRecibos(_idPeriodoSel))
                        tabla.Rows.Add(r.IdRecibo, r.EmpleadoNombre, r.Estado, r.TotalPercepciones, r.TotalDeducciones, r.Neto);
                }
                catch (Exception ex)
                {
                    tabla.Rows.Clear();
                    var folio = ErroresUi.Mostrar(this, "FrmNominaPeriodo.CargarRecibos",
                        "No se pudieron consultar los recibos del período.", ex, contexto: "IdPeriodo=" + _idPeriodoSel);
                    grpRecibos.Text = TituloRecibos + " — no se pudieron consultar (folio " + folio + ")";
                }
            }

            _enlazando = true;
            try
            {
                gridRecibos.DataSource = tabla;
                if (idEnfocar.HasValue)
                    Enfocar(viewRecibos, idEnfocar.Value);
            }
            finally
            {
                _enlazando = false;
            }

            // This is forced so the detail and _detalleLeido are read again even when the same
            // receipt stays focused.
            SeleccionarRecibo(forzar: true);
        }

        private void SeleccionarRecibo(bool forzar)
        {
            var fila = viewRecibos.GetFocusedDataRow();
            var id = fila == null ? 0 : Convert.ToInt32(fila["Id"]);

            if (!forzar && id == _idReciboSel)
                return;

            _idReciboSel = id;
            CargarDetalle();
        }

        /// <summary>
        /// Returns the employee name only when the focused row is still the receipt held in
        /// _idReciboSel. Otherwise it returns an empty string, so a name from another row is never
        /// shown. Callers treat an empty string as "the selected receipt".
        /// </summary>
        private string EmpleadoDelRecibo()
        {
            var fila = viewRecibos.GetFocusedDataRow();
            return fila == null || _idReciboSel <= 0 || Convert.ToInt32(fila["Id"]) != _idReciboSel
                ? ""
                : fila["Empleado"]?.ToString() ?? "";
        }

        private void btnAgregarRecibo_Click(object sender, EventArgs e)
        {
            AgregarRecibo();
        }

        private void btnCalcular_Click(object sender, EventArgs e)
        {
            CalcularRecibo();
        }

        private async void btnTimbrar_Click(object sender, EventArgs e)
        {
            // Re-entrancy guard: a second click while a stamping is awaited returns immediately.
            // The button is also disabled, but the flag covers clicks that arrive before that.
            if (_timbrando)
                return;

            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!RoleGuard.RequirePermission(this, "FUNC_NOM_TIMBRAR", "Timbrar el recibo de nómina"))
                return;

            await TimbrarReciboAsync();
        }

        private void btnImprimir_Click(object sender, EventArgs e)
        {
            ImprimirRecibo();
        }

        private void btnIncidencias_Click(object sender, EventArgs e)
        {
            AbrirIncidencias();
        }

        private void btnPrestamos_Click(object sender, EventArgs e)
        {
            AplicarPrestamos();
        }

        private void btnHorasExtra_Click(object sender, EventArgs e)
        {
            AbrirHorasExtra();
        }

        private void AgregarRecibo()
        {
            if (_idPeriodoSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un período primero.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (luEmpleado.EditValue == null || luEmpleado.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija un empleado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // If the employee already has a receipt in the period, the service returns that
                // receipt, so adding twice does not duplicate it.
                var id = NominaPeriodoService.ObtenerOCrearRecibo(_idPeriodoSel, Convert.ToInt32(luEmpleado.EditValue));
                // Enfocar el recibo recién creado o el que ya existía para ese empleado.
                CargarRecibos(enfocar: id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.AgregarRecibo", "No se pudo agregar el recibo.", ex, contexto: "IdPeriodo=" + _idPeriodoSel + ", IdEmpleado=" + luEmpleado.EditValue);
            }
        }

        private void CalcularRecibo()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The totals come from the service result. The grid is reloaded only to show the
                // persisted values.
                var calc = NominaPeriodoService.Calcular(_idReciboSel);
                CargarRecibos();
                XtraMessageBox.Show(this,
                    "Sueldo base: recalculado automáticamente (días del período por salario diario; vea el detalle).\n" +
                    "Percepciones: " + Pesos(calc.TotalPercepciones) + "\n" +
                    "ISR retenido: " + Pesos(calc.IsrRetenido) + "\n" +
                    "IMSS cuota obrera: " + Pesos(calc.ImssCuotaObrera) + "\n" +
                    "Total deducciones: " + Pesos(calc.TotalDeducciones) + "\n" +
                    "NETO: " + Pesos(calc.Neto) + "\n\n" +
                    "Si el ISR o el IMSS salieron en $0, revise las Tablas fiscales: probablemente falta " +
                    "capturar la tarifa ISR o la UMA de esta vigencia y periodicidad.",
                    "Cálculo de recibo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.CalcularRecibo", "No se pudo calcular el recibo.", ex, contexto: "IdRecibo=" + _idReciboSel);
            }
        }

        private async Task TimbrarReciboAsync()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The id is copied before any await. The focused receipt can change while the call is
            // pending, and the stamping and its error context must refer to the receipt that was
            // confirmed.
            var idRecibo = _idReciboSel;
            var empleado = EmpleadoDelRecibo();
            var frase = empleado.Length > 0 ? "el recibo de " + empleado : "el recibo seleccionado";

            if (XtraMessageBox.Show(this,
                    "¿Timbrar " + frase + " ante el SAT? Esta acción no se puede deshacer (solo cancelación y sustitución).",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _timbrando = true;
            btnTimbrar.Enabled = false;
            UseWaitCursor = true;

            try
            {
                // Stamping cannot be undone, which is why it asks for confirmation and allows only
                // one operation at a time.
                var resultado = await NominaCfdiService.TimbrarReciboAsync(idRecibo);
                // The form may have been closed during the await. Touching controls after that
                // would fail, so the method returns without showing anything.
                if (IsDisposed) return;

                CargarRecibos();

                // There are three outcomes. Success may still carry a warning text in Error.
                // EnDuda means it is unknown whether the stamp was applied. Anything else is a
                // confirmed failure.
                if (resultado.Exitoso)
                {
                    XtraMessageBox.Show(this, "Timbrado correctamente.\nUUID: " + resultado.UUID +
                        (string.IsNullOrWhiteSpace(resultado.Error) ? "" : "\n\n" + resultado.Error),
                        Titulo, MessageBoxButtons.OK,
                        string.IsNullOrWhiteSpace(resultado.Error) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                else if (resultado.EnDuda)
                {
                    XtraMessageBox.Show(this, resultado.Error, "Timbrado sin confirmar",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    XtraMessageBox.Show(this, "No se pudo timbrar: " + resultado.Error,
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // Aquí no se sabe si el PAC llegó a timbrar antes de fallar — por lo que el mensaje
                // advierte revisar antes de reintentar, en vez de dar por hecho que "no se hizo nada".
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.TimbrarRecibo",
                    "No se pudo confirmar el timbrado del recibo. Antes de volver a timbrarlo, revise con su proveedor " +
                    "de timbrado (PAC) o en el portal del SAT si el recibo ya quedó timbrado.", ex, contexto: "IdRecibo=" + idRecibo);
                // The receipts are reloaded even after an exception, because the state stored in
                // the database may have changed before the failure.
                CargarRecibos();
            }
            finally
            {
                // The flag is released even if the form was closed. The controls are restored only
                // while the form still exists.
                _timbrando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnTimbrar.Enabled = true;
                }
            }
        }

        private void AbrirIncidencias()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmNominaIncidencias(_idReciboSel, EmpleadoDelRecibo()))
                frm.ShowDialog(this);

            // Se recarga por si el formulario cambió el recibo.
            CargarRecibos();
        }

        private void AplicarPrestamos()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // The return value is the number of loans applied. Zero is a normal result,
                // covering "none pending" or "already applied", and is not an error.
                var cuantos = NominaPrestamosService.AplicarPendientes(_idReciboSel);
                CargarRecibos();
                XtraMessageBox.Show(this,
                    cuantos > 0
                        ? $"Se aplicaron {cuantos} préstamo(s) al detalle del recibo."
                        : "No hay préstamos activos con parcialidad pendiente de aplicar a este recibo (o ya se aplicaron antes).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.AplicarPrestamos", "No se pudieron aplicar los préstamos.", ex, contexto: "IdRecibo=" + _idReciboSel);
            }
        }

        private void AbrirHorasExtra()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmNominaHorasExtra(_idReciboSel, EmpleadoDelRecibo()))
                frm.ShowDialog(this);

            // This is reloaded after the dialog closes because the overtime form may have changed
            // the receipt's totals.
            CargarRecibos();
        }

        private void ImprimirRecibo()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                new Impresion.NominaReciboPrintService().ImprimirRecibo(_idReciboSel);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.ImprimirRecibo", "No se pudo generar el recibo en PDF.", ex, contexto: "IdRecibo=" + _idReciboSel);
            }
        }

        // ==================== Detalle ====================

        private void CargarDetalle()
        {
            var tabla = new DataTable();
            tabla.Columns.Add("IdConcepto", typeof(int));
            tabla.Columns.Add("Concepto", typeof(string));
            tabla.Columns.Add("EsPercepcion", typeof(bool));
            tabla.Columns.Add("Gravado", typeof(decimal));
            tabla.Columns.Add("Exento", typeof(decimal));
            tabla.Columns.Add("Importe", typeof(decimal));

            // Se reinicia antes de leer y se marca verdadero solo después de una lectura completa — la que
            // falle se queda así, y «Agregar línea» y «Guardar detalle» revisan esto antes de escribir,
            // porque guardar vacía y reescribe toda la tabla de detalle del recibo.
            _detalleLeido = false;
            grpDetalle.Text = TituloDetalle;

            if (_idReciboSel > 0)
            {
                try
                {
                    foreach (var l in NominaPeriodoService.ListarDetalle(_idReciboSel))
                        tabla.Rows.Add(l.IdConcepto, l.ConceptoNombre, l.EsPercepcion, l.ImporteGravado, l.ImporteExento, l.Importe);
                    _detalleLeido = true;
                }
                catch (Exception ex)
                {
                    tabla.Rows.Clear();
                    var folio = ErroresUi.Mostrar(this, "FrmNominaPeriodo.CargarDetalle",
                        "No se pudo consultar el detalle del recibo.", ex, contexto: "IdRecibo=" + _idReciboSel);
                    grpDetalle.Text = TituloDetalle + " — no se pudo consultar (folio " + folio + ")";
                }
            }

            // An empty table is bound even on failure. Because _detalleLeido stays false, that
            // empty grid can never be saved over the real detail.
            gridDetalle.DataSource = tabla;
        }

        private void btnAgregarLinea_Click(object sender, EventArgs e)
        {
            AgregarLineaDetalle();
        }

        private void btnGuardarDetalle_Click(object sender, EventArgs e)
        {
            GuardarDetalle();
        }

        /// <summary>
        /// Agrega el concepto elegido como fila del grid local. Se niega a hacerlo sin un recibo elegido y un
        /// concepto elegido, y a repetir un concepto que el recibo ya tiene.
        /// </summary>
        private void AgregarLineaDetalle()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo antes de agregar conceptos.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The grid must hold a DataTable from a complete read; otherwise a line would be added
            // on top of a detail that was never loaded.
            if (!_detalleLeido || !(gridDetalle.DataSource is DataTable tabla))
            {
                XtraMessageBox.Show(this, "El detalle de este recibo no se pudo consultar. Vuelva a elegir el recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (luConcepto.EditValue == null || luConcepto.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Elija un concepto.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var idConcepto = Convert.ToInt32(luConcepto.EditValue);
            // Deleted rows are skipped because reading a field of a Deleted DataRow throws. A
            // concept removed and then added again is therefore accepted.
            var repetido = tabla.AsEnumerable().Any(r =>
                r.RowState != DataRowState.Deleted && r["IdConcepto"] != DBNull.Value && Convert.ToInt32(r["IdConcepto"]) == idConcepto);
            if (repetido)
            {
                XtraMessageBox.Show(this, "Ese concepto ya está en el detalle. Corrija el importe directamente en la tabla.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Busca el nombre — si el concepto no se pudo consultar, el catch avisa y no agrega nada.
            try
            {
                // The catalogue is queried again, including inactive concepts, so the name and the
                // perception flag come from the current data and not from the lookup's cached
                // list.
                var concepto = NominaConceptosService.Listar(soloActivos: false).Find(c => c.IdConcepto == idConcepto);
                // If the concept no longer exists, nothing is added and no message is shown.
                if (concepto == null) return;

                // New lines start at zero. The amounts are entered in the grid, and nothing is
                // persisted until «Guardar detalle».
                tabla.Rows.Add(concepto.IdConcepto, concepto.Nombre, concepto.EsPercepcion, 0m, 0m, 0m);
                // The lookup is cleared so the same concept cannot be added twice by clicking
                // again.
                luConcepto.EditValue = null;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.AgregarLineaDetalle", "No se pudo consultar el concepto que se quiere agregar.", ex, contexto: "IdConcepto=" + idConcepto);
            }
        }

        /// <summary>
        /// Reemplaza todo el detalle del recibo con lo que hay en el grid. La validación regla por regla
        /// (percepción/deducción, gravado+exento contra el importe) vive en <see cref="NominaPeriodoService.GuardarDetalle"/>;
        /// aquí el tipo percepción/deducción se toma del catálogo de conceptos, no de la columna del grid.
        /// </summary>
        private void GuardarDetalle()
        {
            if (_idReciboSel <= 0)
            {
                XtraMessageBox.Show(this, "Elija un recibo.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!_detalleLeido || !(gridDetalle.DataSource is DataTable tabla))
            {
                XtraMessageBox.Show(this,
                    "El detalle de este recibo no se pudo consultar, así que no se guarda nada encima: guardar " +
                    "reemplaza todo el detalle del recibo. Vuelva a elegir el recibo cuando el servidor responda.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // These commit any cell still being edited into the DataTable. Without them, the last
            // value typed would be left out of the saved lines.
            viewDetalle.CloseEditor();
            viewDetalle.UpdateCurrentRow();

            try
            {
                // Se consulta aparte por si el campo EsPercepcion que trae el grid está vacío o desfasado.
                var conceptos = NominaConceptosService.Listar(soloActivos: false)
                    .ToDictionary(c => c.IdConcepto, c => c.EsPercepcion);

                // Deleted rows and rows without a concept are left out. Since saving replaces the
                // whole detail, a deleted row is removed from the receipt.
                var lineas = tabla.AsEnumerable()
                    .Where(r => r.RowState != DataRowState.Deleted && r["IdConcepto"] != DBNull.Value)
                    .Select(r =>
                    {
                        var id = Convert.ToInt32(r["IdConcepto"]);
                        return new NominaPeriodoService.LineaDetalle
                        {
                            IdConcepto = id,
                            EsPercepcion = conceptos.TryGetValue(id, out var esP) && esP,
                            ImporteGravado = r["Gravado"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Gravado"]),
                            ImporteExento = r["Exento"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Exento"]),
                            Importe = r["Importe"] == DBNull.Value ? 0 : Convert.ToDecimal(r["Importe"])
                        };
                    })
                    .ToList();

                NominaPeriodoService.GuardarDetalle(_idReciboSel, lineas);
                // The totals in the receipt grid depend on the detail, so the receipts are
                // reloaded. This also reloads the detail through the forced selection.
                CargarRecibos();
                XtraMessageBox.Show(this, "Detalle guardado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmNominaPeriodo.GuardarDetalle", "No se pudo guardar el detalle del recibo.", ex, contexto: "IdRecibo=" + _idReciboSel);
            }
        }

        // ==================== Helpers ====================

        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// The invariant culture keeps "/" as the separator whatever the system's regional settings
        /// are.
        /// </summary>
        private static string Fecha(DateTime f) => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        /// <summary>Selecciona (y enfoca) la fila de la vista cuya columna «Id» coincide.</summary>
        private static void Enfocar(DevExpress.XtraGrid.Views.Grid.GridView vista, int id)
        {
            // Rows are searched through the view's data row handles in order. The first row whose
            // "Id" equals the requested id is focused.
            for (var i = 0; i < vista.DataRowCount; i++)
            {
                var fila = vista.GetDataRow(i);
                if (fila != null && fila["Id"] != DBNull.Value && Convert.ToInt32(fila["Id"]) == id)
                {
                    vista.FocusedRowHandle = i;
                    return;
                }
            }

            // If the id is absent, focus goes to the first row only when nothing is focused, so an
            // existing focus is kept.
            if (vista.DataRowCount > 0 && vista.FocusedRowHandle == DevExpress.XtraGrid.GridControl.InvalidRowHandle)
                vista.FocusedRowHandle = 0;
        }

        // ==================== Diseño ====================

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraEditors.GroupControl grpPeriodos;
        private DevExpress.XtraGrid.GridControl gridPeriodos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewPeriodos;
        private DevExpress.XtraGrid.Columns.GridColumn colPerInicio;
        private DevExpress.XtraGrid.Columns.GridColumn colPerFin;
        private DevExpress.XtraGrid.Columns.GridColumn colPerPago;
        private DevExpress.XtraGrid.Columns.GridColumn colPerEstado;
        private System.Windows.Forms.FlowLayoutPanel flpPeriodos;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaInicio;
        private DevExpress.XtraEditors.LabelControl lblInicio;
        private DevExpress.XtraEditors.DateEdit dtInicio;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaFin;
        private DevExpress.XtraEditors.LabelControl lblFin;
        private DevExpress.XtraEditors.DateEdit dtFin;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaPago;
        private DevExpress.XtraEditors.LabelControl lblPago;
        private DevExpress.XtraEditors.DateEdit dtPago;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaPeriodicidad;
        private DevExpress.XtraEditors.LabelControl lblPeriodicidad;
        private DevExpress.XtraEditors.LookUpEdit luPeriodicidad;
        private DevExpress.XtraEditors.SimpleButton btnCrearPeriodo;
        private DevExpress.XtraEditors.SimpleButton btnGenerarSiguiente;
        private DevExpress.XtraEditors.SimpleButton btnCerrarPeriodo;
        private DevExpress.XtraEditors.SimpleButton btnReabrirPeriodo;
        private DevExpress.XtraEditors.GroupControl grpRecibos;
        private DevExpress.XtraGrid.GridControl gridRecibos;
        private DevExpress.XtraGrid.Views.Grid.GridView viewRecibos;
        private DevExpress.XtraGrid.Columns.GridColumn colRecEmpleado;
        private DevExpress.XtraGrid.Columns.GridColumn colRecEstado;
        private DevExpress.XtraGrid.Columns.GridColumn colRecPercepciones;
        private DevExpress.XtraGrid.Columns.GridColumn colRecDeducciones;
        private DevExpress.XtraGrid.Columns.GridColumn colRecNeto;
        private System.Windows.Forms.FlowLayoutPanel flpRecibos;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaEmpleado;
        private DevExpress.XtraEditors.LabelControl lblEmpleado;
        private DevExpress.XtraEditors.LookUpEdit luEmpleado;
        private DevExpress.XtraEditors.SimpleButton btnAgregarRecibo;
        private DevExpress.XtraEditors.SimpleButton btnCalcular;
        private DevExpress.XtraEditors.SimpleButton btnTimbrar;
        private DevExpress.XtraEditors.SimpleButton btnImprimir;
        private DevExpress.XtraEditors.SimpleButton btnIncidencias;
        private DevExpress.XtraEditors.SimpleButton btnPrestamos;
        private DevExpress.XtraEditors.SimpleButton btnHorasExtra;
        private DevExpress.XtraEditors.GroupControl grpDetalle;
        private DevExpress.XtraGrid.GridControl gridDetalle;
        private DevExpress.XtraGrid.Views.Grid.GridView viewDetalle;
        private DevExpress.XtraGrid.Columns.GridColumn colDetConcepto;
        private DevExpress.XtraGrid.Columns.GridColumn colDetEsPercepcion;
        private DevExpress.XtraGrid.Columns.GridColumn colDetGravado;
        private DevExpress.XtraGrid.Columns.GridColumn colDetExento;
        private DevExpress.XtraGrid.Columns.GridColumn colDetImporte;
        private DevExpress.XtraEditors.LabelControl lblAyudaDetalle;
        private System.Windows.Forms.FlowLayoutPanel flpDetalle;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaConcepto;
        private DevExpress.XtraEditors.LabelControl lblConcepto;
        private DevExpress.XtraEditors.LookUpEdit luConcepto;
        private DevExpress.XtraEditors.SimpleButton btnAgregarLinea;
        private DevExpress.XtraEditors.SimpleButton btnGuardarDetalle;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        private DevExpress.XtraEditors.SimpleButton btnTablasFiscales;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            grpPeriodos = new DevExpress.XtraEditors.GroupControl();
            gridPeriodos = new DevExpress.XtraGrid.GridControl();
            viewPeriodos = new DevExpress.XtraGrid.Views.Grid.GridView();
            colPerInicio = new DevExpress.XtraGrid.Columns.GridColumn();
            colPerFin = new DevExpress.XtraGrid.Columns.GridColumn();
            colPerPago = new DevExpress.XtraGrid.Columns.GridColumn();
            colPerEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            flpPeriodos = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaInicio = new System.Windows.Forms.TableLayoutPanel();
            lblInicio = new DevExpress.XtraEditors.LabelControl();
            dtInicio = new DevExpress.XtraEditors.DateEdit();
            tlpCeldaFin = new System.Windows.Forms.TableLayoutPanel();
            lblFin = new DevExpress.XtraEditors.LabelControl();
            dtFin = new DevExpress.XtraEditors.DateEdit();
            tlpCeldaPago = new System.Windows.Forms.TableLayoutPanel();
            lblPago = new DevExpress.XtraEditors.LabelControl();
            dtPago = new DevExpress.XtraEditors.DateEdit();
            tlpCeldaPeriodicidad = new System.Windows.Forms.TableLayoutPanel();
            lblPeriodicidad = new DevExpress.XtraEditors.LabelControl();
            luPeriodicidad = new DevExpress.XtraEditors.LookUpEdit();
            btnCrearPeriodo = new DevExpress.XtraEditors.SimpleButton();
            btnGenerarSiguiente = new DevExpress.XtraEditors.SimpleButton();
            btnCerrarPeriodo = new DevExpress.XtraEditors.SimpleButton();
            btnReabrirPeriodo = new DevExpress.XtraEditors.SimpleButton();
            grpRecibos = new DevExpress.XtraEditors.GroupControl();
            gridRecibos = new DevExpress.XtraGrid.GridControl();
            viewRecibos = new DevExpress.XtraGrid.Views.Grid.GridView();
            colRecEmpleado = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecEstado = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecPercepciones = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecDeducciones = new DevExpress.XtraGrid.Columns.GridColumn();
            colRecNeto = new DevExpress.XtraGrid.Columns.GridColumn();
            flpRecibos = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaEmpleado = new System.Windows.Forms.TableLayoutPanel();
            lblEmpleado = new DevExpress.XtraEditors.LabelControl();
            luEmpleado = new DevExpress.XtraEditors.LookUpEdit();
            btnAgregarRecibo = new DevExpress.XtraEditors.SimpleButton();
            btnCalcular = new DevExpress.XtraEditors.SimpleButton();
            btnTimbrar = new DevExpress.XtraEditors.SimpleButton();
            btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            btnIncidencias = new DevExpress.XtraEditors.SimpleButton();
            btnPrestamos = new DevExpress.XtraEditors.SimpleButton();
            btnHorasExtra = new DevExpress.XtraEditors.SimpleButton();
            grpDetalle = new DevExpress.XtraEditors.GroupControl();
            gridDetalle = new DevExpress.XtraGrid.GridControl();
            viewDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            colDetConcepto = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetEsPercepcion = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetGravado = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetExento = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetImporte = new DevExpress.XtraGrid.Columns.GridColumn();
            lblAyudaDetalle = new DevExpress.XtraEditors.LabelControl();
            flpDetalle = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaConcepto = new System.Windows.Forms.TableLayoutPanel();
            lblConcepto = new DevExpress.XtraEditors.LabelControl();
            luConcepto = new DevExpress.XtraEditors.LookUpEdit();
            btnAgregarLinea = new DevExpress.XtraEditors.SimpleButton();
            btnGuardarDetalle = new DevExpress.XtraEditors.SimpleButton();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnTablasFiscales = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpPeriodos).BeginInit();
            grpPeriodos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridPeriodos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewPeriodos).BeginInit();
            flpPeriodos.SuspendLayout();
            tlpCeldaInicio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties).BeginInit();
            tlpCeldaFin.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties).BeginInit();
            tlpCeldaPago.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dtPago.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtPago.Properties).BeginInit();
            tlpCeldaPeriodicidad.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)luPeriodicidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpRecibos).BeginInit();
            grpRecibos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridRecibos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewRecibos).BeginInit();
            flpRecibos.SuspendLayout();
            tlpCeldaEmpleado.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)luEmpleado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).BeginInit();
            grpDetalle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
            flpDetalle.SuspendLayout();
            tlpCeldaConcepto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)luConcepto.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            //
            // tlpCuerpo
            //
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(grpPeriodos, 0, 0);
            tlpCuerpo.Controls.Add(grpRecibos, 0, 1);
            tlpCuerpo.Controls.Add(grpDetalle, 0, 2);
            tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new System.Windows.Forms.Padding(3, 3, 3, 0);
            tlpCuerpo.RowCount = 3;
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 36F));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 32F));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 32F));
            tlpCuerpo.TabIndex = 0;
            //
            // grpPeriodos
            //
            grpPeriodos.Controls.Add(gridPeriodos);
            grpPeriodos.Controls.Add(flpPeriodos);
            grpPeriodos.Dock = System.Windows.Forms.DockStyle.Fill;
            grpPeriodos.Name = "grpPeriodos";
            grpPeriodos.TabIndex = 0;
            grpPeriodos.Text = TituloPeriodos;
            //
            // gridPeriodos
            //
            gridPeriodos.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPeriodos.MainView = viewPeriodos;
            gridPeriodos.Name = "gridPeriodos";
            gridPeriodos.TabIndex = 1;
            gridPeriodos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewPeriodos });
            //
            // viewPeriodos
            //
            viewPeriodos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colPerInicio, colPerFin, colPerPago, colPerEstado });
            viewPeriodos.GridControl = gridPeriodos;
            viewPeriodos.Name = "viewPeriodos";
            viewPeriodos.OptionsBehavior.Editable = false;
            viewPeriodos.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewPeriodos.OptionsView.ShowGroupPanel = false;
            viewPeriodos.FocusedRowChanged += viewPeriodos_FocusedRowChanged;
            //
            // colPerInicio
            //
            colPerInicio.Caption = "Inicio";
            colPerInicio.DisplayFormat.FormatString = "dd/MM/yyyy";
            colPerInicio.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colPerInicio.FieldName = "Inicio";
            colPerInicio.Name = "colPerInicio";
            colPerInicio.Visible = true;
            colPerInicio.VisibleIndex = 0;
            colPerInicio.Width = 110;
            //
            // colPerFin
            //
            colPerFin.Caption = "Fin";
            colPerFin.DisplayFormat.FormatString = "dd/MM/yyyy";
            colPerFin.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colPerFin.FieldName = "Fin";
            colPerFin.Name = "colPerFin";
            colPerFin.Visible = true;
            colPerFin.VisibleIndex = 1;
            colPerFin.Width = 110;
            //
            // colPerPago
            //
            colPerPago.Caption = "Pago";
            colPerPago.DisplayFormat.FormatString = "dd/MM/yyyy";
            colPerPago.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colPerPago.FieldName = "Pago";
            colPerPago.Name = "colPerPago";
            colPerPago.Visible = true;
            colPerPago.VisibleIndex = 2;
            colPerPago.Width = 110;
            //
            // colPerEstado
            //
            colPerEstado.Caption = "Estado";
            colPerEstado.FieldName = "Estado";
            colPerEstado.Name = "colPerEstado";
            colPerEstado.Visible = true;
            colPerEstado.VisibleIndex = 3;
            colPerEstado.Width = 110;
            //
            // flpPeriodos
            //
            flpPeriodos.AutoSize = true;
            flpPeriodos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPeriodos.Controls.Add(tlpCeldaInicio);
            flpPeriodos.Controls.Add(tlpCeldaFin);
            flpPeriodos.Controls.Add(tlpCeldaPago);
            flpPeriodos.Controls.Add(tlpCeldaPeriodicidad);
            flpPeriodos.Controls.Add(btnCrearPeriodo);
            flpPeriodos.Controls.Add(btnGenerarSiguiente);
            flpPeriodos.Controls.Add(btnCerrarPeriodo);
            flpPeriodos.Controls.Add(btnReabrirPeriodo);
            flpPeriodos.Dock = System.Windows.Forms.DockStyle.Top;
            flpPeriodos.Name = "flpPeriodos";
            flpPeriodos.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            flpPeriodos.TabIndex = 0;
            //
            // tlpCeldaInicio
            //
            tlpCeldaInicio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaInicio.AutoSize = true;
            tlpCeldaInicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaInicio.ColumnCount = 2;
            tlpCeldaInicio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaInicio.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaInicio.Controls.Add(lblInicio, 0, 0);
            tlpCeldaInicio.Controls.Add(dtInicio, 1, 0);
            tlpCeldaInicio.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaInicio.Name = "tlpCeldaInicio";
            tlpCeldaInicio.RowCount = 1;
            tlpCeldaInicio.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaInicio.TabIndex = 0;
            //
            // lblInicio
            //
            lblInicio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblInicio.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblInicio.Name = "lblInicio";
            lblInicio.TabIndex = 0;
            lblInicio.Text = "Nuevo período — Inicio:";
            //
            // dtInicio
            //
            dtInicio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            dtInicio.EditValue = null;
            dtInicio.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            dtInicio.Name = "dtInicio";
            dtInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtInicio.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtInicio.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtInicio.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtInicio.Size = new System.Drawing.Size(105, 20);
            dtInicio.TabIndex = 1;
            //
            // tlpCeldaFin
            //
            tlpCeldaFin.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaFin.AutoSize = true;
            tlpCeldaFin.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaFin.ColumnCount = 2;
            tlpCeldaFin.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFin.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFin.Controls.Add(lblFin, 0, 0);
            tlpCeldaFin.Controls.Add(dtFin, 1, 0);
            tlpCeldaFin.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaFin.Name = "tlpCeldaFin";
            tlpCeldaFin.RowCount = 1;
            tlpCeldaFin.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaFin.TabIndex = 1;
            //
            // lblFin
            //
            lblFin.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblFin.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblFin.Name = "lblFin";
            lblFin.TabIndex = 0;
            lblFin.Text = "Fin:";
            //
            // dtFin
            //
            dtFin.Anchor = System.Windows.Forms.AnchorStyles.Left;
            dtFin.EditValue = null;
            dtFin.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            dtFin.Name = "dtFin";
            dtFin.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtFin.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtFin.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtFin.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtFin.Size = new System.Drawing.Size(105, 20);
            dtFin.TabIndex = 1;
            //
            // tlpCeldaPago
            //
            tlpCeldaPago.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaPago.AutoSize = true;
            tlpCeldaPago.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaPago.ColumnCount = 2;
            tlpCeldaPago.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPago.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPago.Controls.Add(lblPago, 0, 0);
            tlpCeldaPago.Controls.Add(dtPago, 1, 0);
            tlpCeldaPago.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaPago.Name = "tlpCeldaPago";
            tlpCeldaPago.RowCount = 1;
            tlpCeldaPago.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPago.TabIndex = 2;
            //
            // lblPago
            //
            lblPago.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPago.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblPago.Name = "lblPago";
            lblPago.TabIndex = 0;
            lblPago.Text = "Pago:";
            //
            // dtPago
            //
            dtPago.Anchor = System.Windows.Forms.AnchorStyles.Left;
            dtPago.EditValue = null;
            dtPago.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            dtPago.Name = "dtPago";
            dtPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dtPago.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            dtPago.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtPago.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtPago.Size = new System.Drawing.Size(105, 20);
            dtPago.TabIndex = 1;
            //
            // tlpCeldaPeriodicidad
            //
            tlpCeldaPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaPeriodicidad.AutoSize = true;
            tlpCeldaPeriodicidad.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaPeriodicidad.ColumnCount = 2;
            tlpCeldaPeriodicidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodicidad.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodicidad.Controls.Add(lblPeriodicidad, 0, 0);
            tlpCeldaPeriodicidad.Controls.Add(luPeriodicidad, 1, 0);
            tlpCeldaPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaPeriodicidad.Name = "tlpCeldaPeriodicidad";
            tlpCeldaPeriodicidad.RowCount = 1;
            tlpCeldaPeriodicidad.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaPeriodicidad.TabIndex = 3;
            //
            // lblPeriodicidad
            //
            lblPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblPeriodicidad.Name = "lblPeriodicidad";
            lblPeriodicidad.TabIndex = 0;
            lblPeriodicidad.Text = "Periodicidad:";
            //
            // luPeriodicidad
            //
            luPeriodicidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            luPeriodicidad.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            luPeriodicidad.Name = "luPeriodicidad";
            luPeriodicidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            luPeriodicidad.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 40),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Descripción")
            });
            luPeriodicidad.Properties.DisplayMember = "Descripcion";
            luPeriodicidad.Properties.NullText = "(periodicidad)";
            luPeriodicidad.Properties.ValueMember = "Clave";
            luPeriodicidad.Size = new System.Drawing.Size(170, 20);
            luPeriodicidad.TabIndex = 1;
            //
            // btnCrearPeriodo
            //
            btnCrearPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnCrearPeriodo.Name = "btnCrearPeriodo";
            btnCrearPeriodo.Size = new System.Drawing.Size(110, 28);
            btnCrearPeriodo.TabIndex = 4;
            btnCrearPeriodo.Text = "Crear período";
            btnCrearPeriodo.Click += btnCrearPeriodo_Click;
            //
            // btnGenerarSiguiente
            //
            btnGenerarSiguiente.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnGenerarSiguiente.Name = "btnGenerarSiguiente";
            btnGenerarSiguiente.Size = new System.Drawing.Size(170, 28);
            btnGenerarSiguiente.TabIndex = 5;
            btnGenerarSiguiente.Text = "Generar próximo período";
            btnGenerarSiguiente.Click += btnGenerarSiguiente_Click;
            //
            // btnCerrarPeriodo
            //
            btnCerrarPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnCerrarPeriodo.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnCerrarPeriodo.Name = "btnCerrarPeriodo";
            btnCerrarPeriodo.Size = new System.Drawing.Size(200, 28);
            btnCerrarPeriodo.TabIndex = 6;
            btnCerrarPeriodo.Text = "Cerrar período seleccionado";
            btnCerrarPeriodo.Click += btnCerrarPeriodo_Click;
            //
            // btnReabrirPeriodo
            //
            btnReabrirPeriodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnReabrirPeriodo.Enabled = false;
            btnReabrirPeriodo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            btnReabrirPeriodo.Name = "btnReabrirPeriodo";
            btnReabrirPeriodo.Size = new System.Drawing.Size(150, 28);
            btnReabrirPeriodo.TabIndex = 7;
            btnReabrirPeriodo.Text = "Reabrir período…";
            btnReabrirPeriodo.Click += btnReabrirPeriodo_Click;
            //
            // grpRecibos
            //
            grpRecibos.Controls.Add(gridRecibos);
            grpRecibos.Controls.Add(flpRecibos);
            grpRecibos.Dock = System.Windows.Forms.DockStyle.Fill;
            grpRecibos.Name = "grpRecibos";
            grpRecibos.TabIndex = 1;
            grpRecibos.Text = TituloRecibos;
            //
            // gridRecibos
            //
            gridRecibos.Dock = System.Windows.Forms.DockStyle.Fill;
            gridRecibos.MainView = viewRecibos;
            gridRecibos.Name = "gridRecibos";
            gridRecibos.TabIndex = 1;
            gridRecibos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewRecibos });
            //
            // viewRecibos
            //
            viewRecibos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colRecEmpleado, colRecEstado, colRecPercepciones, colRecDeducciones, colRecNeto });
            viewRecibos.GridControl = gridRecibos;
            viewRecibos.Name = "viewRecibos";
            viewRecibos.OptionsBehavior.Editable = false;
            viewRecibos.OptionsSelection.EnableAppearanceFocusedCell = false;
            viewRecibos.OptionsView.ShowGroupPanel = false;
            viewRecibos.FocusedRowChanged += viewRecibos_FocusedRowChanged;
            //
            // colRecEmpleado
            //
            colRecEmpleado.Caption = "Empleado";
            colRecEmpleado.FieldName = "Empleado";
            colRecEmpleado.Name = "colRecEmpleado";
            colRecEmpleado.Visible = true;
            colRecEmpleado.VisibleIndex = 0;
            colRecEmpleado.Width = 220;
            //
            // colRecEstado
            //
            colRecEstado.Caption = "Estado";
            colRecEstado.FieldName = "Estado";
            colRecEstado.Name = "colRecEstado";
            colRecEstado.Visible = true;
            colRecEstado.VisibleIndex = 1;
            colRecEstado.Width = 100;
            //
            // colRecPercepciones
            //
            colRecPercepciones.Caption = "Percepciones";
            colRecPercepciones.FieldName = "Percepciones";
            colRecPercepciones.Name = "colRecPercepciones";
            colRecPercepciones.Visible = true;
            colRecPercepciones.VisibleIndex = 2;
            colRecPercepciones.Width = 110;
            //
            // colRecDeducciones
            //
            colRecDeducciones.Caption = "Deducciones";
            colRecDeducciones.FieldName = "Deducciones";
            colRecDeducciones.Name = "colRecDeducciones";
            colRecDeducciones.Visible = true;
            colRecDeducciones.VisibleIndex = 3;
            colRecDeducciones.Width = 110;
            //
            // colRecNeto
            //
            colRecNeto.Caption = "Neto";
            colRecNeto.FieldName = "Neto";
            colRecNeto.Name = "colRecNeto";
            colRecNeto.Visible = true;
            colRecNeto.VisibleIndex = 4;
            colRecNeto.Width = 110;
            //
            // flpRecibos
            //
            flpRecibos.AutoSize = true;
            flpRecibos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpRecibos.Controls.Add(tlpCeldaEmpleado);
            flpRecibos.Controls.Add(btnAgregarRecibo);
            flpRecibos.Controls.Add(btnCalcular);
            flpRecibos.Controls.Add(btnTimbrar);
            flpRecibos.Controls.Add(btnImprimir);
            flpRecibos.Controls.Add(btnIncidencias);
            flpRecibos.Controls.Add(btnPrestamos);
            flpRecibos.Controls.Add(btnHorasExtra);
            flpRecibos.Dock = System.Windows.Forms.DockStyle.Top;
            flpRecibos.Name = "flpRecibos";
            flpRecibos.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            flpRecibos.TabIndex = 0;
            //
            // tlpCeldaEmpleado
            //
            tlpCeldaEmpleado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaEmpleado.AutoSize = true;
            tlpCeldaEmpleado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaEmpleado.ColumnCount = 2;
            tlpCeldaEmpleado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaEmpleado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaEmpleado.Controls.Add(lblEmpleado, 0, 0);
            tlpCeldaEmpleado.Controls.Add(luEmpleado, 1, 0);
            tlpCeldaEmpleado.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaEmpleado.Name = "tlpCeldaEmpleado";
            tlpCeldaEmpleado.RowCount = 1;
            tlpCeldaEmpleado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaEmpleado.TabIndex = 0;
            //
            // lblEmpleado
            //
            lblEmpleado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEmpleado.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblEmpleado.Name = "lblEmpleado";
            lblEmpleado.TabIndex = 0;
            lblEmpleado.Text = "Empleado:";
            //
            // luEmpleado
            //
            luEmpleado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            luEmpleado.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            luEmpleado.Name = "luEmpleado";
            luEmpleado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            luEmpleado.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre"),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Apellidos", "Apellidos")
            });
            luEmpleado.Properties.DisplayMember = "Nombre";
            luEmpleado.Properties.NullText = "(empleado)";
            luEmpleado.Properties.ValueMember = "IdEmpleado";
            luEmpleado.Size = new System.Drawing.Size(230, 20);
            luEmpleado.TabIndex = 1;
            //
            // btnAgregarRecibo
            //
            btnAgregarRecibo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnAgregarRecibo.Name = "btnAgregarRecibo";
            btnAgregarRecibo.Size = new System.Drawing.Size(115, 28);
            btnAgregarRecibo.TabIndex = 1;
            btnAgregarRecibo.Text = "Agregar recibo";
            btnAgregarRecibo.Click += btnAgregarRecibo_Click;
            //
            // btnCalcular
            //
            btnCalcular.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnCalcular.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnCalcular.Name = "btnCalcular";
            btnCalcular.Size = new System.Drawing.Size(190, 28);
            btnCalcular.TabIndex = 2;
            btnCalcular.Text = "Calcular recibo seleccionado";
            btnCalcular.Click += btnCalcular_Click;
            //
            // btnTimbrar
            //
            btnTimbrar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnTimbrar.Name = "btnTimbrar";
            btnTimbrar.Size = new System.Drawing.Size(115, 28);
            btnTimbrar.TabIndex = 3;
            btnTimbrar.Text = "Timbrar recibo";
            btnTimbrar.Click += btnTimbrar_Click;
            //
            // btnImprimir
            //
            btnImprimir.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnImprimir.Name = "btnImprimir";
            btnImprimir.Size = new System.Drawing.Size(150, 28);
            btnImprimir.TabIndex = 4;
            btnImprimir.Text = "Imprimir recibo (PDF)";
            btnImprimir.Click += btnImprimir_Click;
            //
            // btnIncidencias
            //
            btnIncidencias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnIncidencias.Name = "btnIncidencias";
            btnIncidencias.Size = new System.Drawing.Size(110, 28);
            btnIncidencias.TabIndex = 5;
            btnIncidencias.Text = "Incidencias...";
            btnIncidencias.Click += btnIncidencias_Click;
            //
            // btnPrestamos
            //
            btnPrestamos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnPrestamos.Name = "btnPrestamos";
            btnPrestamos.Size = new System.Drawing.Size(130, 28);
            btnPrestamos.TabIndex = 6;
            btnPrestamos.Text = "Aplicar préstamos";
            btnPrestamos.Click += btnPrestamos_Click;
            //
            // btnHorasExtra
            //
            btnHorasExtra.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnHorasExtra.Name = "btnHorasExtra";
            btnHorasExtra.Size = new System.Drawing.Size(110, 28);
            btnHorasExtra.TabIndex = 7;
            btnHorasExtra.Text = "Horas extra...";
            btnHorasExtra.Click += btnHorasExtra_Click;
            //
            // grpDetalle
            //
            grpDetalle.Controls.Add(gridDetalle);
            grpDetalle.Controls.Add(lblAyudaDetalle);
            grpDetalle.Controls.Add(flpDetalle);
            grpDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            grpDetalle.Name = "grpDetalle";
            grpDetalle.TabIndex = 2;
            grpDetalle.Text = TituloDetalle;
            //
            // gridDetalle
            //
            gridDetalle.Dock = System.Windows.Forms.DockStyle.Fill;
            gridDetalle.MainView = viewDetalle;
            gridDetalle.Name = "gridDetalle";
            gridDetalle.TabIndex = 2;
            gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewDetalle });
            //
            // viewDetalle
            //
            viewDetalle.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colDetConcepto, colDetEsPercepcion, colDetGravado, colDetExento, colDetImporte });
            viewDetalle.GridControl = gridDetalle;
            viewDetalle.Name = "viewDetalle";
            viewDetalle.OptionsView.ShowGroupPanel = false;
            //
            // colDetConcepto
            //
            colDetConcepto.Caption = "Concepto";
            colDetConcepto.FieldName = "Concepto";
            colDetConcepto.Name = "colDetConcepto";
            colDetConcepto.OptionsColumn.AllowEdit = false;
            colDetConcepto.Visible = true;
            colDetConcepto.VisibleIndex = 0;
            colDetConcepto.Width = 220;
            //
            // colDetEsPercepcion
            //
            colDetEsPercepcion.Caption = "Percepción";
            colDetEsPercepcion.FieldName = "EsPercepcion";
            colDetEsPercepcion.Name = "colDetEsPercepcion";
            colDetEsPercepcion.OptionsColumn.AllowEdit = false;
            colDetEsPercepcion.Visible = true;
            colDetEsPercepcion.VisibleIndex = 1;
            colDetEsPercepcion.Width = 80;
            //
            // colDetGravado
            //
            colDetGravado.Caption = "Gravado";
            colDetGravado.FieldName = "Gravado";
            colDetGravado.Name = "colDetGravado";
            colDetGravado.Visible = true;
            colDetGravado.VisibleIndex = 2;
            colDetGravado.Width = 110;
            //
            // colDetExento
            //
            colDetExento.Caption = "Exento";
            colDetExento.FieldName = "Exento";
            colDetExento.Name = "colDetExento";
            colDetExento.Visible = true;
            colDetExento.VisibleIndex = 3;
            colDetExento.Width = 110;
            //
            // colDetImporte
            //
            colDetImporte.Caption = "Importe (deducción)";
            colDetImporte.FieldName = "Importe";
            colDetImporte.Name = "colDetImporte";
            colDetImporte.Visible = true;
            colDetImporte.VisibleIndex = 4;
            colDetImporte.Width = 120;
            //
            // lblAyudaDetalle
            //
            lblAyudaDetalle.Appearance.Options.UseTextOptions = true;
            lblAyudaDetalle.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyudaDetalle.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyudaDetalle.Dock = System.Windows.Forms.DockStyle.Top;
            lblAyudaDetalle.Name = "lblAyudaDetalle";
            lblAyudaDetalle.Padding = new System.Windows.Forms.Padding(6, 0, 6, 4);
            lblAyudaDetalle.TabIndex = 1;
            lblAyudaDetalle.Text = "«Sueldo», ISR e IMSS se calculan solos al presionar «Calcular recibo seleccionado»: no los capture a mano.";
            //
            // flpDetalle
            //
            flpDetalle.AutoSize = true;
            flpDetalle.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpDetalle.Controls.Add(tlpCeldaConcepto);
            flpDetalle.Controls.Add(btnAgregarLinea);
            flpDetalle.Controls.Add(btnGuardarDetalle);
            flpDetalle.Dock = System.Windows.Forms.DockStyle.Top;
            flpDetalle.Name = "flpDetalle";
            flpDetalle.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            flpDetalle.TabIndex = 0;
            //
            // tlpCeldaConcepto
            //
            tlpCeldaConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaConcepto.AutoSize = true;
            tlpCeldaConcepto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaConcepto.ColumnCount = 2;
            tlpCeldaConcepto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaConcepto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaConcepto.Controls.Add(lblConcepto, 0, 0);
            tlpCeldaConcepto.Controls.Add(luConcepto, 1, 0);
            tlpCeldaConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaConcepto.Name = "tlpCeldaConcepto";
            tlpCeldaConcepto.RowCount = 1;
            tlpCeldaConcepto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaConcepto.TabIndex = 0;
            //
            // lblConcepto
            //
            lblConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblConcepto.Name = "lblConcepto";
            lblConcepto.TabIndex = 0;
            lblConcepto.Text = "Concepto a agregar:";
            //
            // luConcepto
            //
            luConcepto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            luConcepto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            luConcepto.Name = "luConcepto";
            luConcepto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            luConcepto.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre")
            });
            luConcepto.Properties.DisplayMember = "Nombre";
            luConcepto.Properties.NullText = "(concepto)";
            luConcepto.Properties.ValueMember = "IdConcepto";
            luConcepto.Size = new System.Drawing.Size(250, 20);
            luConcepto.TabIndex = 1;
            //
            // btnAgregarLinea
            //
            btnAgregarLinea.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnAgregarLinea.Name = "btnAgregarLinea";
            btnAgregarLinea.Size = new System.Drawing.Size(110, 28);
            btnAgregarLinea.TabIndex = 1;
            btnAgregarLinea.Text = "Agregar línea";
            btnAgregarLinea.Click += btnAgregarLinea_Click;
            //
            // btnGuardarDetalle
            //
            btnGuardarDetalle.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnGuardarDetalle.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnGuardarDetalle.Name = "btnGuardarDetalle";
            btnGuardarDetalle.Size = new System.Drawing.Size(120, 28);
            btnGuardarDetalle.TabIndex = 2;
            btnGuardarDetalle.Text = "Guardar detalle";
            btnGuardarDetalle.Click += btnGuardarDetalle_Click;
            //
            // flpPie
            //
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnTablasFiscales);
            flpPie.Controls.Add(btnCerrar);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.Name = "flpPie";
            flpPie.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
            flpPie.TabIndex = 1;
            //
            // btnTablasFiscales
            //
            btnTablasFiscales.Name = "btnTablasFiscales";
            btnTablasFiscales.Size = new System.Drawing.Size(130, 30);
            btnTablasFiscales.TabIndex = 0;
            btnTablasFiscales.Text = "Tablas fiscales...";
            btnTablasFiscales.Click += btnTablasFiscales_Click;
            //
            // btnCerrar
            //
            btnCerrar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 30);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar ventana";
            btnCerrar.Click += btnCerrar_Click;
            //
            // FrmNominaPeriodo
            //
            ClientSize = new System.Drawing.Size(1000, 720);
            Controls.Add(tlpCuerpo);
            Controls.Add(flpPie);
            Name = "FrmNominaPeriodo";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Periodos y recibos";
            Load += FrmNominaPeriodo_Load;
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grpPeriodos).EndInit();
            grpPeriodos.ResumeLayout(false);
            grpPeriodos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridPeriodos).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewPeriodos).EndInit();
            flpPeriodos.ResumeLayout(false);
            flpPeriodos.PerformLayout();
            tlpCeldaInicio.ResumeLayout(false);
            tlpCeldaInicio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtInicio.Properties).EndInit();
            tlpCeldaFin.ResumeLayout(false);
            tlpCeldaFin.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFin.Properties).EndInit();
            tlpCeldaPago.ResumeLayout(false);
            tlpCeldaPago.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dtPago.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtPago.Properties).EndInit();
            tlpCeldaPeriodicidad.ResumeLayout(false);
            tlpCeldaPeriodicidad.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)luPeriodicidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpRecibos).EndInit();
            grpRecibos.ResumeLayout(false);
            grpRecibos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridRecibos).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewRecibos).EndInit();
            flpRecibos.ResumeLayout(false);
            flpRecibos.PerformLayout();
            tlpCeldaEmpleado.ResumeLayout(false);
            tlpCeldaEmpleado.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)luEmpleado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).EndInit();
            grpDetalle.ResumeLayout(false);
            grpDetalle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
            flpDetalle.ResumeLayout(false);
            flpDetalle.PerformLayout();
            tlpCeldaConcepto.ResumeLayout(false);
            tlpCeldaConcepto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)luConcepto.Properties).EndInit();
            flpPie.ResumeLayout(false);
            flpPie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
