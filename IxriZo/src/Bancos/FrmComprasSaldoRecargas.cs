using DevExpress.XtraEditors;
using IxriZo.Core.Bancos;
using IxriZo.Core.Recargas;
using IxriZo.Diagnostico;
using IxriZo.Recargas;
using IxriZo.Recargas.Models;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Compras de saldo de recargas: el depósito con que se le compra el
    /// crédito al proveedor (Emida). Lista las compras, permite capturarlas,
    /// cancelarlas y avisar el depósito al proveedor.
    /// </summary>
    public partial class FrmComprasSaldoRecargas : XtraForm
    {
        /// <summary>Documento que capturan y listan en compras de recargas.</summary>
        private const DocumentoTesoreria Documento = DocumentoTesoreria.CompraSaldoRecargas;

        /// <summary>
        /// Servicio del proveedor para avisar los depósitos y consultar su
        /// estado. <c>null</c> cuando no hay credenciales de Emida completas
        /// —la compra se captura igual, sin aviso.
        /// </summary>
        private DepositoEmidaService? _depositos;

        /// <summary>
        /// Evita consultar varias veces al mismo tiempo (el botón y el
        /// temporizador que revisa "En revisión"): las consultas se hacen en
        /// serie.
        /// </summary>
        private bool _consultandoEstado;

        /// <summary>Rechazos ya ofrecidos para cancelar: se pregunta una sola vez.</summary>
        private readonly HashSet<int> _rechazosOfrecidos = new();

        public FrmComprasSaldoRecargas()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>Formato de pantalla de la lista (en español).</summary>
        private void ConfigurarUi() => TesoreriaUi.ConfigurarLista(_vista, _lkpCuenta);

        private async void FrmComprasSaldoRecargas_Load(object? sender, EventArgs e)
        {
            // The access check and the schema check go first. If either one closes the form,
            // nothing is loaded and no service or timer is started.
            if (BancosAcceso.CerrarSiNoProcede(this)) return;
            if (TesoreriaUi.CerrarSinEsquema(this)) return;
            TesoreriaUi.CargarLista(_dtDesde, _dtHasta, _lkpCuenta);

            // Credenciales de Emida: sin ellas la compra se captura igual, pero
            // no hay adónde avisar. Leer la configuración o crear el servicio
            // no debe abortar la pantalla: se registra y la compra sigue.
            try
            {
                var opciones = RecargaService.BuildDefaultOptionsFromConfig();
                if (opciones.CredencialesCompletas)
                {
                    var depositos = DepositoEmidaService.ConBitacora(opciones);
                    // The service is kept only when its table is available. Otherwise _depositos
                    // stays null, and the provider buttons, the column and the timer remain off.
                    if (depositos.TablaDisponible()) _depositos = depositos;
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmComprasSaldoRecargas.Load", ex,
                    "no se pudo leer la configuración de recargas; sin avisos a Emida");
            }
            // Both provider buttons depend on a working service. Visible is set here while Enabled
            // is handled by ActualizarBotones, so Avisar also needs a current row.
            _btnAvisarEmida.Visible = _btnEstadoEmida.Visible = _depositos != null;
            ActualizarBotones();

            // Al abrir se revisa de una vez si el proveedor ya autorizó o
            // rechazó los depósitos en revisión, y se sigue revisando mientras
            // la pantalla esté abierta.
            if (_depositos != null)
            {
                // The first check runs before the timer is started, so the first tick comes ten
                // minutes after load and never overlaps it. It runs quietly (false), just like the
                // ticks.
                await ConsultarEstadoEmidaAsync(avisarSiNoHayCambios: false).ConfigureAwait(true);
                _timerEstadoEmida.Enabled = true;
            }
        }

        private void BtnConsultar_Click(object? sender, EventArgs e) => Consultar();

        private void Consultar()
        {
            TesoreriaUi.Consultar(this, Documento, _dtDesde, _dtHasta, _lkpCuenta,
                                  _grid, _vista, _lblEstado);
            PintarProveedor();
            ActualizarBotones();
        }

        /// <summary>
        /// Muestra en la columna "Proveedor" el estado del aviso a Emida de
        /// cada compra visible, según lo que devuelve <c>AvisosDe</c> para el
        /// "Id" de cada renglón. Solo actúa cuando hay servicio del proveedor
        /// (<c>_depositos != null</c>).
        /// </summary>
        private void PintarProveedor()
        {
            // Nothing is painted until there is a DataTable with an "Id" column, which is the key
            // used to look up each row's notice.
            if (_depositos == null || _grid.DataSource is not DataTable tabla || !tabla.Columns.Contains("Id"))
                return;
            try
            {
                if (!tabla.Columns.Contains("Proveedor"))
                    tabla.Columns.Add("Proveedor", typeof(string));
                // One lookup covers every visible Id. Rows without a notice get an empty string
                // rather than DBNull.
                var avisos = _depositos.AvisosDe(tabla.AsEnumerable().Select(r => Convert.ToInt32(r["Id"])));
                foreach (DataRow r in tabla.Rows)
                    r["Proveedor"] = avisos.TryGetValue(Convert.ToInt32(r["Id"]), out var a) ? TextoAviso(a) : string.Empty;
                // The grid column is added only once. Later queries reuse it, because Consultar
                // may rebuild the table but keeps the view's columns.
                if (_vista.Columns["Proveedor"] == null)
                    _vista.Columns.AddVisible("Proveedor", "Proveedor");
                _vista.BestFitColumns();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmComprasSaldoRecargas.PintarProveedor", ex,
                    "no se pudo leer el estado de los avisos");
            }
        }

        /// <summary>
        /// Texto en lenguaje de negocio del estado que el proveedor reporta
        /// para un aviso.
        /// </summary>
        internal static string TextoAviso(DepositoEmidaService.Aviso a)
        {
            string estatus = a.Estatus.ToUpperInvariant();
            // The request id is appended only when it is non-empty. For example, "SUBMITTED" with
            // id "123" becomes "En revisión (solicitud 123)".
            string solicitud = a.PaymentRequestId.Length > 0
                ? " (solicitud " + a.PaymentRequestId + ")" : string.Empty;
            if (estatus == "SUBMITTED") return "En revisión" + solicitud;
            if (DepositoEmida.EsAplicado(estatus)) return "Aplicado" + solicitud;
            if (DepositoEmida.EsRechazo(estatus))
                return "Rechazado" + solicitud + (a.Motivo.Length > 0 ? ": " + a.Motivo : string.Empty);
            // "NO ACEPTADO" and "YA AVISADO" never show a request id. Any status not recognised
            // here is shown as is, in its original case, followed by the request id.
            if (estatus == "NO ACEPTADO")
                return "No aceptado" + (a.Motivo.Length > 0 ? ": " + a.Motivo : string.Empty);
            if (estatus == "YA AVISADO") return "Ya avisado";
            return a.Estatus + solicitud;
        }

        private void BtnNuevo_Click(object? sender, EventArgs e)
        {
            using var f = new FrmCapturaTesoreria(Documento);
            if (f.ShowDialog(this) == DialogResult.OK) Consultar();
        }

        private void BtnCancelar_Click(object? sender, EventArgs e)
        {
            if (TesoreriaUi.Cancelar(this, Documento, _vista, _grid)) Consultar();
        }

        private void BtnAvisarEmida_Click(object? sender, EventArgs e)
        {
            // The checks are repeated on click, because the button state may be stale by the time
            // it is pressed.
            if (_depositos == null || !TesoreriaUi.FilaVigente(_vista, _grid)) return;
            if (!RoleGuard.RequirePermission(this, TesoreriaUi.Permiso(Documento),
                "Avisar un depósito al proveedor de recargas")) return;
            // The row values are read before the dialog opens, so the notice uses the purchase
            // that was focused when the button was clicked.
            int idCompraSaldo = Convert.ToInt32(_vista.GetFocusedRowCellValue("Id"));
            string folio = Convert.ToString(_vista.GetFocusedRowCellValue("Folio")) ?? string.Empty;
            decimal importe = Convert.ToDecimal(_vista.GetFocusedRowCellValue("Importe"));
            DateTime fecha = Convert.ToDateTime(_vista.GetFocusedRowCellValue("Fecha"));

            using var dlg = new FrmAvisoDepositoEmida(idCompraSaldo, folio, importe, fecha);
            if (dlg.ShowDialog(this) == DialogResult.OK) Consultar();
        }

        private async void BtnEstadoEmida_Click(object? sender, EventArgs e)
            => await ConsultarEstadoEmidaAsync(avisarSiNoHayCambios: true).ConfigureAwait(true);

        private async void TimerEstadoEmida_Tick(object? sender, EventArgs e)
            => await ConsultarEstadoEmidaAsync(avisarSiNoHayCambios: false).ConfigureAwait(true);

        /// <summary>
        /// Consulta al proveedor la autorización/rechazo de los depósitos
        /// avisados y vuelve a pintar la columna. El temporizador usa el mismo
        /// método sin mensajes cuando no hay cambios.
        /// </summary>
        private async Task ConsultarEstadoEmidaAsync(bool avisarSiNoHayCambios)
        {
            // The timer fires every 600000 ms (10 minutes). If a query from the button or an
            // earlier tick is still running, the call returns at once instead of overlapping it.
            // The flag is set only after this check and cleared in finally, so a failed query does
            // not block the next one.
            if (_depositos == null || _consultandoEstado) return;
            // Only the manual button skips the provider call when nothing is "En revisión".
            // Rejections already known are still offered, so pressing the button always gives a
            // chance to cancel them.
            if (avisarSiNoHayCambios && !_depositos.HayEnRevision())
            {
                XtraMessageBox.Show(this, "No hay depósitos en revisión: no hace falta preguntarle al proveedor.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                OfrecerCancelarRechazados();
                return;
            }
            _consultandoEstado = true;
            try
            {
                var cambios = await _depositos.ActualizarEstadosAsync().ConfigureAwait(true);
                // After the await the form may already be closed. Touching the grid or showing a
                // message box here would then work on a disposed control.
                if (IsDisposed) return; // la pantalla se cerró mientras consultábamos
                // With no DataSource the list has not been consulted yet, so there is no column to
                // repaint.
                if (_grid.DataSource != null) PintarProveedor();
                if (cambios.Count == 0 && avisarSiNoHayCambios)
                    XtraMessageBox.Show(this, "El proveedor no reporta cambios en los depósitos avisados.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                OfrecerCancelarRechazados();
            }
            catch (Exception ex)
            {
                // Errors from the manual button are shown to the user. Errors from the automatic
                // checks are only logged, so a provider outage does not pop up a dialog every ten
                // minutes.
                if (avisarSiNoHayCambios)
                    ErroresUi.Mostrar(this, "FrmComprasSaldoRecargas.EstadoEmida",
                        "No se pudo consultar el estado de los depósitos en el proveedor.", ex);
                else
                    ErroresUi.Registrar("FrmComprasSaldoRecargas.EstadoEmida", ex,
                        "consulta automática del estado de los depósitos");
            }
            finally { _consultandoEstado = false; }
        }

        /// <summary>
        /// Ofrece la cancelación, una por vez, de las compras cuyo depósito el
        /// proveedor rechazó y siguen vigentes: el crédito no se acreditó, así
        /// que la compra no debe quedar aplicada. El motivo sugerido lo puede
        /// cambiar el usuario.
        /// </summary>
        private void OfrecerCancelarRechazados()
        {
            if (_depositos == null) return;
            // Add returns false for an id already in the set, so each rejected purchase is offered
            // for cancellation at most once while the screen is open, even if the user answered
            // No. Closing and reopening the screen offers it again.
            foreach (var r in _depositos.RechazadosVigentes().Where(x => _rechazosOfrecidos.Add(x.IdCompraSaldo)))
            {
                var pregunta = XtraMessageBox.Show(this,
                    "El proveedor RECHAZÓ el depósito de la compra de saldo " + r.Folio +
                    (r.PaymentRequestId.Length > 0 ? " (solicitud " + r.PaymentRequestId + ")" : string.Empty) +
                    (r.Motivo.Length > 0 ? ": " + r.Motivo + "." : ".") +
                    "\n\nEse saldo no se le acreditó. ¿Cancelar la compra de saldo? " +
                    "(Pide el motivo y anula su póliza.) Si el depósito sí se hizo, " +
                    "corrija la referencia y vuelva a avisarlo.",
                    "Depósito rechazado por el proveedor", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // The list is refreshed only after a cancellation that succeeded, and only if it
                // has already been consulted. Answering No leaves the purchase unchanged.
                if (pregunta == DialogResult.Yes && CancelarCompra(r.IdCompraSaldo, r.Folio) && _grid.DataSource != null)
                    Consultar();
            }
        }

        /// <summary>
        /// Cancela la compra de saldo por rechazo del proveedor (motivo
        /// capturado). Mismo flujo/pre-chequeo que <see cref="TesoreriaUi.Cancelar"/>.
        /// </summary>
        private bool CancelarCompra(int idCompraSaldo, string folio)
        {
            string nombre = TesoreriaReglas.Nombre(Documento);
            if (!RoleGuard.RequirePermission(this, TesoreriaUi.Permiso(Documento), $"Cancelar un {nombre}"))
                return false;
            string? motivo = XtraInputBox.Show(this, $"Motivo de la cancelación del {nombre} {folio}:", Text,
                "El proveedor de recargas rechazó el depósito");
            // A null from the input box means the user backed out. That counts as not cancelled,
            // and the purchase stays current.
            if (motivo == null) return false;
            // yaTimbrado is always false for this path, so the validation runs as for an unstamped
            // document.
            string? error = TesoreriaReglas.ValidarCancelacion(Documento, yaCancelado: false, motivo);
            if (error is not null)
            {
                XtraMessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            try
            {
                TesoreriaService.Cancelar(Documento, idCompraSaldo, motivo);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmComprasSaldoRecargas.CancelarRechazada",
                    $"No se pudo cancelar la compra {folio}; no cambió nada.", ex);
                return false;
            }
        }

        private void Vista_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
            => ActualizarBotones();

        private void ActualizarBotones()
        {
            // A purchase can be cancelled or notified only when the focused row is current.
            // Notifying also requires the provider service.
            bool ok = TesoreriaUi.FilaVigente(_vista, _grid);
            _btnCancelar.Enabled = ok;
            _btnAvisarEmida.Enabled = ok && _depositos != null;
        }
    }
}
