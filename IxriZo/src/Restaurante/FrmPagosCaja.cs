/*
 * Lists the current store's restaurant orders that are pending payment and lets the cashier charge
 * one, charge several at once with a single payment method, or reopen a requested or closed-unpaid
 * order. Every button, the double click and the Load event run their action through Ejecutar,
 * which turns any exception into an error box. Cargar rebuilds the grid from the service and
 * derives a text Estado column from Status. Charging first requires an open cash register and
 * reads the VAT rate from LeerTasaIva. The multi-account path gets its payment method from a
 * dialog that ElegirFormaPago builds in code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cajas;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Pagos de restaurante: lista de cuentas pendientes de todas las mesas, cobrables desde caja
    /// sin tener que caminar al plano. Cada cuenta lleva su mesa, su mesero y su total.
    /// </summary>
    public sealed partial class FrmPagosCaja : XtraForm
    {
        /// <summary>
        /// One service instance is shared by every action. CobrarMasivo reads its AvisoExistencia
        /// after each CerrarComanda, so that value reflects the last call made through this
        /// instance.
        /// </summary>
        private readonly ComandaService _service = new ComandaService();

        public FrmPagosCaja()
        {
            InitializeComponent();
            // Styling runs after InitializeComponent because the buttons must already exist.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            IxriZo.Helpers.Diseno.Boton(btnCobrar, IxriZo.Helpers.EstiloBoton.Relleno, IxriZo.Helpers.Diseno.Paleta.Verde);
            IxriZo.Helpers.Diseno.Boton(btnCobrarMarcadas, IxriZo.Helpers.EstiloBoton.Tinte, IxriZo.Helpers.Diseno.Paleta.Azul);
            IxriZo.Helpers.Diseno.Boton(btnReabrir, IxriZo.Helpers.EstiloBoton.Tinte, IxriZo.Helpers.Diseno.Paleta.Naranja);
            IxriZo.Helpers.Diseno.Boton(btnRefrescar);
        }

        private void FrmPagosCaja_Load(object sender, EventArgs e)
        {
            // Loading goes through Ejecutar, so a failed query shows a message box instead of
            // propagating out of the Load handler.
            Ejecutar(Cargar);
        }

        private void btnCobrar_Click(object? sender, EventArgs e) => Ejecutar(CobrarSeleccionada);

        private void btnCobrarMarcadas_Click(object? sender, EventArgs e) => Ejecutar(CobrarMasivo);

        private void btnReabrir_Click(object? sender, EventArgs e) => Ejecutar(ReabrirSeleccionada);

        private void btnRefrescar_Click(object? sender, EventArgs e) => Ejecutar(Cargar);

        /// <summary>
        /// A double click charges the focused row, the same as the Cobrar button.
        /// </summary>
        private void _view_DoubleClick(object? sender, EventArgs e) => Ejecutar(CobrarSeleccionada);

        /// <summary>
        /// This is the single error boundary for all UI actions. The exception is shown and
        /// swallowed, so the form stays usable. An action that throws midway skips its remaining
        /// steps, including any Cargar at its end.
        /// </summary>
        private void Ejecutar(Action accion)
        {
            try
            {
                accion();
            }
            catch (Exception ex)
            {
                // el mensaje vuelve tal cual del servicio
                XtraMessageBox.Show(ex.Message, "Pagos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lista las cuentas pendientes de cobro con su estado: cuenta pedida (Status 4),
        /// cerrada sin cobrar (5) o abierta.
        /// </summary>
        private void Cargar()
        {
            // The grid's columns are generated from this table, so the field names used below must
            // match what the query returns.
            DataTable tabla = _service.ObtenerComandasPendientesPago(Program.IdTienda);
            // The column is added only when absent. A table that already has Estado keeps it, and
            // its values are overwritten.
            if (!tabla.Columns.Contains("Estado"))
            {
                tabla.Columns.Add("Estado", typeof(string));
            }
            foreach (DataRow fila in tabla.Rows)
            {
                // Status 4 = pedida, Status 5 = CERRADA sin cobrar (reabrible por Caja).
                int estado = Convert.ToInt32(fila["Status"]);
                // Any status other than 4 or 5 shows as "Abierta"; for example, Status 1 gives
                // Abierta. Convert.ToInt32 needs a non-DBNull Status in every row.
                fila["Estado"] = estado == 5 ? "CERRADA sin cobrar"
                    : estado == 4 ? "Cuenta pedida"
                    : "Abierta";
            }
            // Binding first lets the view create its columns. Ocultar and Col then adjust them by
            // field name and skip names that are not present.
            _grid.DataSource = tabla;
            Ocultar("IdComanda");
            Ocultar("IdMesa");
            Ocultar("TipoServicio");
            Ocultar("Status");
            Col("Folio", "Folio", 90);
            Col("Lugar", "Lugar", 130);
            Col("Mesero", "Mesero", 170);
            // "C2" shows currency with two decimals in the current culture. The "g" on the next
            // line shows short date plus short time.
            Col("Total", "Total", 100, "C2");
            Col("FechaApertura", "Apertura", 120, "g");
            Col("Estado", "Estado", 110);
        }

        /// <summary>Cobra la cuenta enfocada con el flujo completo de cobro de comanda.</summary>
        private void CobrarSeleccionada()
        {
            // A negative handle means no data row is focused, so nothing is charged.
            int fila = _view.FocusedRowHandle;
            if (fila < 0)
            {
                XtraMessageBox.Show("Seleccione una cuenta para cobrar.");
                return;
            }
            // A null Status reads as 0. Status 5 is refused here because a closed-unpaid account
            // must be reopened before it can be charged.
            if (Convert.ToInt32(_view.GetRowCellValue(fila, "Status") ?? 0) == 5)
            {
                XtraMessageBox.Show("Esta cuenta está CERRADA sin cobrar. Use 🔓 Reabrir cuenta: vuelve a quedar abierta " +
                    "y entonces se puede seguir capturando o cobrarla.", "Cuenta cerrada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When no register is open the method stops here, without reloading the grid.
            if (!CajaService.RequiereCajaAbierta(this))
            {
                return;
            }
            int idComanda = Convert.ToInt32(_view.GetRowCellValue(fila, "IdComanda"));
            string mesero = _view.GetRowCellValue(fila, "Mesero")?.ToString() ?? "";
            // When Cobrar returns true, PostCierre runs and the sale number returned in idVenta is
            // shown.
            if (FlujoCobroComanda.Cobrar(this, _service, idComanda, LeerTasaIva(), 0, mesero, out int idVenta))
            {
                FlujoCobroComanda.PostCierre(_service, idComanda);
                XtraMessageBox.Show($"Venta #{idVenta} generada.", "Cobro exitoso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // The reload runs whether or not the charge went through, so a cancelled or failed
            // flow still refreshes the list.
            Cargar();
        }

        /// <summary>Cobra de un jalón SOLO las cuentas marcadas (selección múltiple): una forma de
        /// pago, cada cuenta por su total exacto; si una falla, las demás siguen y el detalle de
        /// cada error vuelve tal cual.</summary>
        private void CobrarMasivo()
        {
            // Negative handles are dropped so that only data rows are counted.
            var filas = _view.GetSelectedRows().Where(h => h >= 0).ToList();
            // At least two rows are required; a single account is charged through
            // CobrarSeleccionada instead.
            if (filas.Count < 2)
            {
                XtraMessageBox.Show("Marque DOS o más cuentas para el cobro masivo (una sola se cobra con doble clic).",
                    "Cobro masivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!CajaService.RequiereCajaAbierta(this))
            {
                return;
            }
            // una cuenta CERRADA sin cobrar no es "por cobrar": sale del masivo
            var vigentes = new List<(int IdComanda, string Folio, decimal Total)>();
            // Counts marked rows with Status 5; these are excluded from the batch and reported to
            // the user.
            int omitidas = 0;
            foreach (int fila in filas)
            {
                if (Convert.ToInt32(_view.GetRowCellValue(fila, "Status") ?? 0) == 5)
                {
                    omitidas++;
                    continue;
                }
                // Each kept account carries its id, its folio for error messages and its total; a
                // null total reads as 0.
                vigentes.Add((
                    Convert.ToInt32(_view.GetRowCellValue(fila, "IdComanda")),
                    _view.GetRowCellValue(fila, "Folio")?.ToString() ?? "",
                    Convert.ToDecimal(_view.GetRowCellValue(fila, "Total") ?? 0m)));
            }
            if (omitidas > 0)
            {
                XtraMessageBox.Show($"{omitidas} cuenta(s) CERRADA(S) sin cobrar quedan fuera del cobro masivo: " +
                    "reábralas primero con 🔓 Reabrir cuenta.", "Cobro masivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Stops only when exclusions leave fewer than two accounts. For example, 3 marked with
            // 2 closed leaves 1, so nothing is charged; if all are closed, 0 are left.
            if (vigentes.Count < 2 && omitidas > 0)
            {
                // Quedó una sola → el cobro de una cuenta se hace con doble clic, no con el masivo.
                return;
            }
            // The grand total is only displayed in the dialog; CerrarComanda receives no amount.
            decimal granTotal = vigentes.Sum(c => c.Total);
            int? idForma = ElegirFormaPago(granTotal, vigentes.Count);
            // A null or non-positive id from the dialog means the user cancelled or no method
            // could be offered.
            if (idForma is null or <= 0)
            {
                return;
            }
            // The rate is read once, so every account in the batch uses the same VAT.
            decimal tasaIva = LeerTasaIva();
            int cobradas = 0;
            var avisos = new List<string>();
            var fallos = new List<string>();
            // Each account closes inside its own try. A failure is recorded with its folio and the
            // loop continues, so accounts already charged stay charged.
            foreach (var c in vigentes)
            {
                try
                {
                    // The user id falls back to 1 when there is no current user. Store, register
                    // and warehouse come from ContextoCaja, and the customer comes from
                    // ClienteMostrador.IdPredeterminado.
                    _service.CerrarComanda(c.IdComanda, idForma.Value,
                        Clientes.ClienteMostrador.IdPredeterminado(),
                        Program.UsuarioActual?.IdUsuario ?? 1,
                        Configuracion.ContextoCaja.IdTiendaRequerida,
                        Configuracion.ContextoCaja.IdCajaRequerida,
                        Configuracion.ContextoCaja.IdAlmacenRequerido, tasaIva);
                    cobradas++;
                    // Stock warnings are collected after each successful close and shown together
                    // after the summary.
                    if (!string.IsNullOrEmpty(_service.AvisoExistencia))
                    {
                        avisos.Add(_service.AvisoExistencia!);
                    }
                }
                catch (Exception ex)
                {
                    fallos.Add($"{c.Folio}: {ex.Message}");
                }
            }
            // For example, 4 accounts with one failure produce "Cuentas cobradas: 3 de 4.",
            // followed by the failed folio and its message.
            string mensaje = $"Cuentas cobradas: {cobradas} de {vigentes.Count}.";
            if (fallos.Count > 0)
            {
                mensaje += "\n\nNO se pudieron cobrar (siguen en la lista):\n• " + string.Join("\n• ", fallos);
            }
            XtraMessageBox.Show(mensaje, "Cobro masivo", MessageBoxButtons.OK,
                fallos.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            if (avisos.Count > 0)
            {
                XtraMessageBox.Show(string.Join(Environment.NewLine + Environment.NewLine, avisos),
                    "Existencia en negativo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Reloading removes the charged accounts from the list; failed ones remain.
            Cargar();
        }

        /// <summary>Reabre una cuenta ya pedida o cerrada sin cobrar: vuelve a quedar abierta para
        /// seguir capturando o cobrarla. Sin el permiso, pide autorización de un supervisor.</summary>
        private void ReabrirSeleccionada()
        {
            int fila = _view.FocusedRowHandle;
            if (fila < 0)
            {
                XtraMessageBox.Show("Seleccione la cuenta a reabrir.");
                return;
            }
            int idComanda = Convert.ToInt32(_view.GetRowCellValue(fila, "IdComanda"));
            string folio = _view.GetRowCellValue(fila, "Folio")?.ToString() ?? "";
            int status = Convert.ToInt32(_view.GetRowCellValue(fila, "Status") ?? 0);
            // Only statuses 4 and 5 can be reopened; any other status is treated as already open.
            if (status != 4 && status != 5)
            {
                XtraMessageBox.Show($"La cuenta {folio} ya está abierta: tóquela en el plano o cóbrela aquí.",
                    "Reabrir cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int? idAutorizo = null;
            // Users without the permission need a supervisor's approval. The returned id goes to
            // the service as the authorizer; it stays null when the current user holds the
            // permission.
            if (!RoleGuard.HasPermission("FUNC_REST_REABRIR_COMANDA"))
            {
                var res = SupervisorAuthDialog.AutorizarConUsuario(this, "FUNC_REST_REABRIR_COMANDA",
                    $"Reabrir la cuenta {folio}");
                // A null or non-positive result means the authorization did not succeed, so
                // nothing is reopened.
                if (res is null or <= 0)
                {
                    return;
                }
                idAutorizo = res;
            }
            try
            {
                // The user id falls back to 0 when no user is logged in. Errors are caught here
                // and shown as a warning, so Ejecutar's error box is not reached. Cargar runs only
                // on success.
                _service.ReabrirComanda(idComanda, Program.UsuarioActual?.IdUsuario ?? 0, idAutorizo);
                XtraMessageBox.Show($"La cuenta {folio} quedó ABIERTA otra vez: ya se puede seguir capturando " +
                    "(tóquela en el plano) o cobrarla desde aquí.", "Cuenta reabierta", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Cargar();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Reabrir cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Loads the active, non-credit payment methods and then shows a modal picker. Returns the
        /// chosen IdFormaPago, or null when loading fails, no methods remain, or the user cancels.
        /// </summary>
        private int? ElegirFormaPago(decimal granTotal, int cuantas)
        {
            var tabla = new DataTable();
            try
            {
                // El cobro masivo no ofrece formas de pago a crédito.
                using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
                cn.Open();
                bool fpTieneCredito;
                // Asks the database whether FormasPago has a CreditoClientes column. The credit
                // filter is appended only if it does, so the query also runs on schemas without
                // that column.
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.FormasPago','CreditoClientes') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    fpTieneCredito = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
                // ISNULL treats a missing credit flag as non-credit, and the query treats a
                // missing Activo as active.
                string filtroCredito = fpTieneCredito ? " AND ISNULL(CreditoClientes,0) = 0" : "";
                using var da = new SqlDataAdapter(
                    "SELECT IdFormaPago, Nombre FROM dbo.FormasPago WHERE ISNULL(Activo,1) = 1" + filtroCredito +
                    " ORDER BY Nombre", cn);
                da.Fill(tabla);
                // Acotar trims the table further by IdFormaPago before the methods are offered, so
                // it can leave the table empty.
                FormasPagoOfrecidas.Acotar(tabla, "IdFormaPago");
            }
            catch (Exception ex)
            {
                // Any database error is shown and returns null, which CobrarMasivo treats like a
                // cancel.
                XtraMessageBox.Show(ex.Message, "Cobro masivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            if (tabla.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay formas de pago activas para el cobro masivo.",
                    "Cobro masivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            using XtraForm dlg = new XtraForm
            {
                Text = "Cobro masivo",
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new System.Drawing.Size(400, 168),
            };
            var lbl = new LabelControl
            {
                Text = $"Se cobrarán {cuantas} cuentas por un total de {granTotal:C2}.\n" +
                       "Todas con la misma forma de pago, por su total exacto:",
                Location = new System.Drawing.Point(14, 12),
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Width = 372,
            };
            var lkp = new LookUpEdit
            {
                Location = new System.Drawing.Point(14, 62),
                Size = new System.Drawing.Size(372, 28),
            };
            lkp.Properties.DataSource = tabla;
            lkp.Properties.ValueMember = "IdFormaPago";
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.NullText = "(elija la forma de pago…)";
            var btnOk = new SimpleButton
            {
                Text = "Cobrar todas",
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Location = new System.Drawing.Point(158, 112),
                Size = new System.Drawing.Size(120, 36),
            };
            var btnCancel = new SimpleButton
            {
                Text = "Cancelar",
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Location = new System.Drawing.Point(286, 112),
                Size = new System.Drawing.Size(100, 36),
            };
            // Pressing OK with no method chosen resets DialogResult to None, which keeps the
            // dialog open.
            btnOk.Click += (_, __) =>
            {
                if (lkp.EditValue == null)
                {
                    dlg.DialogResult = System.Windows.Forms.DialogResult.None;
                }
            };
            dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, lkp, btnOk, btnCancel });
            dlg.AcceptButton = btnOk;
            dlg.CancelButton = btnCancel;
            // EditValue is checked again, so an empty lookup never yields a payment method even if
            // the dialog closed with OK.
            if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || lkp.EditValue == null)
            {
                return null;
            }
            // EditValue holds the ValueMember, which is IdFormaPago.
            return Convert.ToInt32(lkp.EditValue);
        }

        /// <summary>
        /// Reads REST_TASA_IVA as a percentage using the invariant culture: "16" gives 0.16 and
        /// "8.5" gives 0.085. An empty, unparseable, zero or negative value, or any exception,
        /// gives 0.16.
        /// </summary>
        private static decimal LeerTasaIva()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                string p = (cfg.Get("REST_TASA_IVA") ?? "").Trim();
                return decimal.TryParse(p, System.Globalization.NumberStyles.Any,
                           System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
                    ? v / 100m
                    : 0.16m;
            }
            catch { return 0.16m; }
        }

        private void Ocultar(string c)
        {
            // Hides the column only when the bound table produced it.
            if (_view.Columns[c] != null)
            {
                _view.Columns[c].Visible = false;
            }
        }

        /// <summary>
        /// Sets the caption and width of an existing column and ignores missing names. A display
        /// format string is applied only when fmt is not empty.
        /// </summary>
        private void Col(string c, string cap, int w, string fmt = "")
        {
            if (_view.Columns[c] == null) return;
            _view.Columns[c].Caption = cap;
            _view.Columns[c].Width = w;
            if (fmt != "")
            {
                _view.Columns[c].DisplayFormat.FormatString = fmt;
            }
        }
    }
}
