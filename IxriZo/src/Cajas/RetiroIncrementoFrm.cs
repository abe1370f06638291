/*
 * A dialog that records a cash withdrawal (Retiro) or a cash addition (Incremento) against the
 * open cash register. On load it checks that a register is open, builds a payment-method lookup at
 * runtime filled from dbo.FormasPago, shows the server time and applies any values passed to the
 * second constructor. Pressing Guardar runs, in order, field checks, the payment-method policy, a
 * permission check, a session-user check and a final confirmation, and only then calls
 * CajaService.RegistrarMovimientoCaja. Errors from that call are reported as nothing recorded.
 * Errors after it (audit, receipt, scheduled-withdrawal marking) are reported as saved, so the
 * user does not enter the movement twice.
 */
using DevExpress.XtraEditors;

namespace IxriZo.Cajas
{
    public class RetiroIncrementoFrm : XtraForm
    {
        /// <summary>
        /// Null means no amount was passed in. It is copied into txtMonto only during Load, not in
        /// the constructor.
        /// </summary>
        private decimal? _montoPrellenado;
        /// <summary>
        /// Copied into the concept box during Load only when it is not blank or whitespace.
        /// </summary>
        private string _conceptoPrellenado;
        /// <summary>
        /// Not created by InitializeComponent. ConfigurarSelectorFormaPago creates it and sets it
        /// back to null if building the selector throws, so every method below guards against null
        /// before touching it.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit lueFormaPago;
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.GroupControl groupControl1;
        private System.Windows.Forms.RadioButton radioRetiro;
        private System.Windows.Forms.RadioButton radioIncremento;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.TextEdit txtMonto;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.MemoEdit txtConcepto;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.TextEdit txtFecha;
        private DevExpress.XtraEditors.SimpleButton btnAceptar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        /// <summary>
        /// Defaults to true, so the parameterless constructor opens with Retiro selected. Load
        /// writes both radio buttons from this field, overriding the designer default.
        /// </summary>
        private bool _esRetiroPrellenado = true;

        public RetiroIncrementoFrm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() so the designer controls exist, but it only stores the values. Controls
        /// are filled in Load, after the open-register check has passed.
        /// </summary>
        public RetiroIncrementoFrm(decimal monto, string concepto, bool esRetiro = true)
            : this()
        {
            _montoPrellenado = monto;
            _conceptoPrellenado = concepto;
            _esRetiroPrellenado = esRetiro;
        }

        private void RetiroIncrementoFrm_Load(object sender, System.EventArgs e)
        {
            ConexionCentral.AsegurarConexion();

            // Sin caja abierta no hay dónde registrar el movimiento.
            if (!IxriZo.Cajas.CajaService.RequiereCajaAbierta(this))
            {
                // Close is posted through BeginInvoke so it runs after the Load handler returns,
                // instead of closing the form from inside its own Load.
                BeginInvoke(new System.Action(() => Close()));
                return;
            }

            ConfigurarSelectorFormaPago();

            // The date box is read-only and only for display. The date saved and printed comes
            // from resultado.Fecha after registration, not from this text.
            if (IxriZo.Configuracion.HorarioSistema.TryAhoraServidor(out var ahora))
            {
                txtFecha.Text = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(ahora);
            }
            else
            {
                txtFecha.Text = "Sin hora del servidor";
            }

            if (_montoPrellenado.HasValue)
            {
                // Formats with two decimals under the current culture, for example 150 becomes
                // "150.00".
                txtMonto.Text = _montoPrellenado.Value.ToString("0.00");
            }

            if (!string.IsNullOrWhiteSpace(_conceptoPrellenado))
            {
                txtConcepto.Text = _conceptoPrellenado;
            }

            // Both radios are set explicitly so the state does not depend on the designer default.
            radioRetiro.Checked = _esRetiroPrellenado;
            radioIncremento.Checked = !_esRetiroPrellenado;

            txtMonto.Focus();
        }

        /// <summary>
        /// Arma el recuadro "Forma de pago" que ofrece SOLO las formas marcadas
        /// con AplicaRetirosIncrementos.
        /// Si todavía no se marcó ninguna forma, muestra todas (no se queda
        /// vacío). Se arma a mano sobre el formulario existente y se corre
        /// todo lo de abajo en 44 px para que no choque.
        /// </summary>
        private void ConfigurarSelectorFormaPago()
        {
            try
            {
                // txtMonto sits at y=82 with height 28, so its Bottom is 110. The label goes at
                // 123 and the lookup at 120, with height 24 ending at 144.
                var lbl = new DevExpress.XtraEditors.LabelControl
                {
                    Text = "Forma de pago:",
                    Location = new System.Drawing.Point(labelControl1.Left, txtMonto.Bottom + 13)
                };
                lbl.Appearance.Font = labelControl1.Appearance.Font;
                lbl.Appearance.Options.UseFont = true;

                lueFormaPago = new DevExpress.XtraEditors.LookUpEdit
                {
                    Name = "lueFormaPago",
                    Location = new System.Drawing.Point(txtMonto.Left, txtMonto.Bottom + 10),
                    Size = new System.Drawing.Size(txtMonto.Width, 24),
                    TabIndex = txtMonto.TabIndex + 1
                };
                lueFormaPago.Properties.NullText = "(Seleccione)";
                lueFormaPago.Properties.ShowHeader = false;
                // The user can only pick an item from the list, not type free text.
                lueFormaPago.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                lueFormaPago.Properties.Appearance.Font = txtFecha.Properties.Appearance.Font;
                lueFormaPago.Properties.Appearance.Options.UseFont = true;

                // Every control below the amount moves down 44 px. labelControl2 goes from 125 to
                // 169 and the buttons from 252 to 296, leaving room for the new row. A control
                // added under the amount must also be added to this array.
                foreach (System.Windows.Forms.Control ctrl in new System.Windows.Forms.Control[]
                         { labelControl2, txtConcepto, labelControl3, txtFecha, btnAceptar, btnCancelar })
                {
                    ctrl.Top += 44;
                }
                // The client area grows by the same 44 px (299 to 343) so the shifted buttons stay
                // visible.
                ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height + 44);

                Controls.Add(lbl);
                Controls.Add(lueFormaPago);

                // Filled only after the lookup has been added to the form.
                CargarFormasRetiroIncremento();
            }
            catch (System.Exception ex)
            {
                // On any failure here the field is nulled. The form keeps working without a
                // payment method and passes a null idFormaPago onward.
                Helpers.AppLogger.Debug("[RetiroIncrementoFrm] selector forma de pago: " + ex.Message);
                lueFormaPago = null;
            }
        }

        private void CargarFormasRetiroIncremento()
        {
            // Nothing to fill when the selector could not be built.
            if (lueFormaPago == null) return;

            var dt = new System.Data.DataTable();
            try
            {
                using (var cn = Helpers.SqlConnectionFactory.OpenNew("CargarFormasRetiroIncremento"))
                {
                    // A NULL AplicaRetirosIncrementos counts as not applicable, while a NULL
                    // Activo counts as active. A null or blank Nombre is shown as "Forma " plus
                    // the id, for example "Forma 7".
                    const string sqlConAplica = @"
SELECT IdFormaPago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(AplicaRetirosIncrementos, 0) = 1 AND ISNULL(Activo, 1) = 1
ORDER BY Nombre";
                    const string sqlTodas = @"
SELECT IdFormaPago,
       LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(Nombre)), ''), CONCAT('Forma ', IdFormaPago)))) AS Nombre
FROM dbo.FormasPago
WHERE ISNULL(Activo, 1) = 1
ORDER BY Nombre";
                    using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(sqlConAplica, cn))
                        da.Fill(dt);
                    // If no active method is flagged for withdrawals/increments, it falls back to
                    // every active method so the list is not left empty.
                    if (dt.Rows.Count == 0)
                    {
                        dt = new System.Data.DataTable();
                        using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(sqlTodas, cn))
                            da.Fill(dt);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On a query error the table, possibly empty, is still bound below.
                // HayFormasQueOfrecer then reports false and the policy sees that no options
                // exist.
                Helpers.AppLogger.Debug("[RetiroIncrementoFrm] cargar formas: " + ex.Message);
            }

            lueFormaPago.Properties.DataSource = dt;
            lueFormaPago.Properties.DisplayMember = "Nombre";
            lueFormaPago.Properties.ValueMember = "IdFormaPago";
            lueFormaPago.Properties.Columns.Clear();
            lueFormaPago.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Forma de pago"));
            // The selection is cleared on every load, so reloading discards any earlier choice.
            lueFormaPago.EditValue = null;
        }

        private bool HayFormasQueOfrecer()
        {
            // True only when the selector exists and is bound to a DataTable with at least one
            // row. A null selector or an empty or failed load gives false.
            return lueFormaPago?.Properties.DataSource is System.Data.DataTable dt && dt.Rows.Count > 0;
        }

        /// <summary>Lee la forma elegida (única) y aplica la política sobre ella.</summary>
        private bool ResolverFormaYPolitica(string tipo, decimal monto, int idTienda, int? idCaja, out int? idFormaPago)
        {
            idFormaPago = null;
            // Only an EditValue that parses to a positive int counts as a chosen method. Null,
            // DBNull, non-numeric or zero/negative values leave idFormaPago null.
            if (lueFormaPago?.EditValue != null && lueFormaPago.EditValue != System.DBNull.Value
                && int.TryParse(lueFormaPago.EditValue.ToString(), out int id) && id > 0)
                idFormaPago = id;

            // Si no hay forma elegida y la lista está vacía, se vuelve a cargar
            // antes de evaluar la política.
            if (idFormaPago == null && !HayFormasQueOfrecer() && lueFormaPago != null)
            {
                // Reloading makes the HayFormasQueOfrecer call below reflect a fresh query instead
                // of the possibly failed earlier load.
                CargarFormasRetiroIncremento();
                if (lueFormaPago.EditValue != null && lueFormaPago.EditValue != System.DBNull.Value
                    && int.TryParse(lueFormaPago.EditValue.ToString(), out int idRell) && idRell > 0)
                    idFormaPago = idRell;
            }

            // Any type other than "Incremento" (case-insensitive) is treated as a withdrawal.
            bool esRetiro = !string.Equals(tipo, "Incremento", System.StringComparison.OrdinalIgnoreCase);
            // The policy receives the amount, the chosen id or null, and whether the list had any
            // options. It returns a verdict whose EsBloqueado, RequiereConfirmar and Motivo are
            // used below.
            var v = RetiroPolitica.Evaluar(monto, idFormaPago, HayFormasQueOfrecer(), esRetiro, idTienda, idCaja);

            // A block is checked first and ends the process, so a blocked verdict never reaches
            // the confirmation prompt.
            if (v.EsBloqueado)
            {
                XtraMessageBox.Show(v.Motivo, esRetiro ? "Retiro no permitido" : "Movimiento no permitido",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // Llevar el cursor a donde se corrige: si no hay forma elegida,
                // a la lista, no al concepto.
                if (idFormaPago == null)
                    (lueFormaPago as System.Windows.Forms.Control)?.Focus();
                return false;
            }

            // Anything other than Yes stops the save, and nothing is written.
            if (v.RequiereConfirmar)
            {
                if (XtraMessageBox.Show(v.Motivo, "Confirmar movimiento",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
                    != System.Windows.Forms.DialogResult.Yes)
                    return false;
            }

            return true;
        }

        private void btnAceptar_Click(object sender, System.EventArgs e)
        {
            // Guard anti double-click: un click doble al botón "Guardar"
            // mientras el SP todavía está registrando podía hacer que
            // RegistrarMovimientoCaja se llamara 2 veces y duplicar el
            // movimiento. El guard rechaza el segundo click.
            string guardKey = $"RetiroIncrementoFrm.Aceptar_{GetHashCode()}";
            // The key includes this instance's hash code, so two open dialogs do not block each
            // other. A click refused by the guard is only logged.
            if (!Helpers.AntiDoubleClickGuard.TryEnter(guardKey, System.TimeSpan.FromSeconds(3)))
            {
                Helpers.AppLogger.Warn("RetiroIncrementoFrm.Aceptar: doble-click bloqueado");
                return;
            }
            try
            {
                BtnAceptarCore();
            }
            finally
            {
                // Released in finally, so an exception thrown from BtnAceptarCore does not leave
                // the key held.
                Helpers.AntiDoubleClickGuard.Exit(guardKey);
            }
        }

        private void BtnAceptarCore()
        {
            // The checks run in order (empty amount, unparsable or non-positive amount, empty
            // concept), and each one focuses the field to fix.
            if (string.IsNullOrWhiteSpace(txtMonto.Text))
            {
                XtraMessageBox.Show("Ingrese un monto", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                txtMonto.Focus();
                return;
            }

            // decimal.TryParse uses the current culture with number styles that accept group
            // separators, so masked text such as "1,234.50" parses as 1234.50 where those are the
            // separators. "0" and negative values are rejected.
            if (!decimal.TryParse(txtMonto.Text, out decimal monto) || monto <= 0)
            {
                XtraMessageBox.Show("Ingrese un monto válido mayor a cero", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                txtMonto.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtConcepto.Text))
            {
                XtraMessageBox.Show("Ingrese un concepto", "Aviso", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                txtConcepto.Focus();
                return;
            }

            // These exact strings drive the policy, the permission code, the service call, the
            // audit log and the receipt.
            string tipo = radioRetiro.Checked ? "Retiro" : "Incremento";
            int idTienda = CajaService.TiendaActual;
            // May be null. It is passed through unchanged to the policy and the service.
            int? idCaja = Program.IdCaja;

            // Forma de pago + confirmación según lo configurado en
            // Retiros e incrementos.
            if (!ResolverFormaYPolitica(tipo, monto, idTienda, idCaja, out int? idFormaSeleccionada))
                return;

            // Retiro y movimiento manual son permisos independientes.
            bool esRetiro = tipo == "Retiro";
            // Withdrawals and additions check different permission codes, so a user may be allowed
            // one and not the other.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                    esRetiro ? "FUNC_RETIRO_CAJA" : "FUNC_MOV_CAJA",
                    esRetiro ? "Retirar efectivo de la caja" : "Meter dinero a la caja"))
                return;

            IxriZo.Cajas.CajaService.MovimientoCajaResultado resultado;
            int? idUsuario = Program.UsuarioActual?.IdUsuario;
            // Checked after the permission prompt and before the final confirmation.
            if (idUsuario == null)
            {
                XtraMessageBox.Show(this,
                    "No hay un usuario en sesión a quién atribuirle el movimiento. Vuelva a entrar al sistema.",
                    "Movimiento no registrado", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // ── Confirmación antes de pegar contra la base ──
            // El usuario ve tipo, monto, forma y motivo completos antes de confirmar,
            // y el comprobante sale solo al terminar (ver ImprimirComprobante más abajo).
            string motivo = txtConcepto.Text.Trim();
            // The Forma line is left out of the confirmation when this text is empty.
            string formaTxt = (lueFormaPago?.Text ?? string.Empty).Trim();
            // For withdrawals the default button is No (Button2), so pressing Enter does not
            // confirm by accident. For additions it is Yes.
            if (XtraMessageBox.Show(this,
                    $"¿Registrar este {tipo.ToLowerInvariant()}?\n\n" +
                    $"Monto:  ${monto:N2}\n" +
                    (formaTxt.Length > 0 ? $"Forma:  {formaTxt}\n" : "") +
                    $"Motivo: {motivo}",
                    "Confirmar movimiento", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question,
                    esRetiro ? System.Windows.Forms.MessageBoxDefaultButton.Button2
                             : System.Windows.Forms.MessageBoxDefaultButton.Button1)
                != System.Windows.Forms.DialogResult.Yes)
                return;

            try
            {
                // This is the only database write. Everything before it can be abandoned without
                // side effects.
                resultado = IxriZo.Cajas.CajaService.RegistrarMovimientoCaja(
                    tipoMovimiento: tipo,
                    monto: monto,
                    motivo: motivo,
                    idTienda: idTienda,
                    idCaja: idCaja,
                    idFormaPago: idFormaSeleccionada);
                    // Retiro/incremento manual no requiere aprobación.
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException
                                              && !(ex.Source?.Contains("SqlClient", System.StringComparison.OrdinalIgnoreCase) ?? false))
            {
                // Validación de negocio del servicio (límite de retiro, amarre de "venta a cobrar"…):
                // reporte HONESTO — NO se registró nada y NO salió (ni entró) dinero.
                Diagnostico.ErroresUi.Registrar("RetiroIncrementoFrm.Registrar", ex);
                // Reached only for InvalidOperationException or ArgumentException whose Source
                // does not mention SqlClient. The service's message is shown as-is and nothing was
                // recorded.
                XtraMessageBox.Show(this, ex.Message, "Movimiento no registrado",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // The caller sees Cancel, since no movement exists.
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                return;
            }
            catch (System.Exception ex)
            {
                // Falló la BASE DE DATOS — no el comprobante.
                // Reporte honesto: NO hay movimiento, no entró ni salió un centavo.
                Diagnostico.ErroresUi.Mostrar(this, "RetiroIncrementoFrm.Registrar",
                    "No se registró el movimiento de caja: no salió ni entró dinero en el sistema.", ex);
                // Covers every other exception, including SqlClient errors. It also sets Cancel
                // because nothing was written.
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                return;
            }

            // ── A partir de aquí la BASE YA SÍ quedó registrada ──────────────────
            // Lo que se valida abajo (comprobante, programación del retiro) es
            // presentación y NO debe mentirle al usuario diciéndole que no se guardó:
            // eso lo induce a repetir el movimiento y termina con el dinero duplicado.
            try
            {
                // The server-side movement date is used for the receipt and for marking the
                // scheduled withdrawal.
                System.DateTime fecha = resultado.Fecha;
                // The audit detail formats the amount with the culture's currency format (C),
                // while the messages use "$" with N2.
                IxriZo.Helpers.AuditLogService.Log(
                    "Caja",
                    tipo,
                    $"{tipo} {monto:C} — {txtConcepto.Text.Trim()}",
                    "MovimientoCaja",
                    null, "Info", "RetiroIncrementoFrm");

                // The folio is derived from the new movement id and reused in every later message.
                string folio = FrmMovimientoCaja.FolioComprobante(resultado.IdMovimiento);
                XtraMessageBox.Show(this,
                    $"{tipo} {folio} registrado.\n\nMonto: ${monto:N2}",
                    "Movimiento registrado",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);

                // El comprobante se imprime SIEMPRE — no se le pregunta al usuario.
                // Si hace falta, se reimprime desde Retiros e incrementos.
                ImprimirComprobante(resultado.IdMovimiento, tipo, monto, txtConcepto.Text.Trim(), idFormaSeleccionada, fecha);

                // Only withdrawals mark the scheduled withdrawal as done for that date. Additions
                // do not touch the schedule.
                if (tipo == "Retiro")
                {
                    // Se marca el retiro como hecho con la fecha del retiro, para que
                    // no aparezca también como pendiente ese mismo día.
                    CajaRetiroProgramadoService.MarcarRetiroHechoHoy(fecha);
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures from the audit log, the success message or the schedule
                // marking. Receipt errors are already caught inside ImprimirComprobante, so they
                // do not reach here.
                Diagnostico.ErroresUi.Mostrar(this, "RetiroIncrementoFrm.Despues",
                    $"El {tipo.ToLowerInvariant()} {FrmMovimientoCaja.FolioComprobante(resultado.IdMovimiento)} " +
                    "SÍ quedó registrado; lo que falló fue lo de después. No lo repita: el comprobante se " +
                    "saca con «Reimprimir…» en Retiros e incrementos.", ex);
            }

            // OK is returned even after a post-save failure, because the movement does exist.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Imprime el ticket del movimiento usando el MISMO servicio que usa Retiros e
        /// incrementos para reimprimir.
        /// El saldo consultado ya incluye el movimiento registrado; el saldo anterior
        /// se reconstruye sumando o restando el monto.
        /// </summary>
        private void ImprimirComprobante(int idMovimiento, string tipo, decimal monto, string motivo, int? idFormaPago, System.DateTime fecha)
        {
            // Si la impresora falla, NO se le dice al usuario que "no se guardó" — se guardó.
            // Reporte honesto: aquí ya solo falta el papel.
            try
            {
                // Without a payment method no balance is queried. Totals then print as 0 and the
                // concept gets no method prefix.
                CajaService.SaldoCajaForma saldoForma = idFormaPago.HasValue
                    ? CajaService.ObtenerSaldoBrutoPorForma(idFormaPago.Value)
                    : null;
                // The queried balance already includes this movement.
                decimal saldoEsperado = saldoForma?.Esperado ?? 0m;
                string nombreForma = saldoForma?.Nombre ?? string.Empty;

                // The previous balance is rebuilt from the current one. With an expected 500 after
                // a 200 withdrawal the prior balance prints as 700, and after a 200 addition it
                // prints as 300. A non-empty method name prefixes the concept, as in "[Efectivo]
                // motivo".
                new IxriZo.Impresion.MovimientoCajaPrintService().Imprimir(
                    idMovimiento,
                    tipo,
                    monto,
                    string.IsNullOrWhiteSpace(nombreForma) ? motivo : $"[{nombreForma}] {motivo}",
                    saldoForma?.Retiros ?? 0m,
                    saldoForma?.Incrementos ?? 0m,
                    saldoEsperado,
                    Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty,
                    Program.UsuarioActual?.NombreTienda ?? "Tienda",
                    string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja)
                        ? (Program.IdCaja.HasValue ? $"Caja {Program.IdCaja.Value}" : "Caja")
                        : Program.UsuarioActual.NombreCaja,
                    fecha,
                    tipo == "Retiro" ? (saldoEsperado + monto) : (saldoEsperado - monto),
                    saldoEsperado,
                    string.Empty,
                    string.Empty);
            }
            catch (System.Exception ex)
            {
                // The movement is already saved at this point, so the message tells the user to
                // reprint rather than retry.
                Diagnostico.ErroresUi.Mostrar(this, "RetiroIncrementoFrm.Imprimir",
                    $"El movimiento {FrmMovimientoCaja.FolioComprobante(idMovimiento)} SÍ quedó registrado, pero su comprobante no salió. " +
                    "Sáquelo con «Reimprimir…» en Retiros e incrementos.", ex);
            }
        }

        private void btnCancelar_Click(object sender, System.EventArgs e)
        {
            // Cancel is set explicitly as well as through the designer's DialogResult on the
            // button.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases designer components only on an explicit dispose, not from the finalizer
            // path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. These positions are the base that ConfigurarSelectorFormaPago later
        /// shifts down 44 px at runtime. AcceptButton maps Enter to Guardar, which goes through the
        /// double-click guard, and CancelButton maps Esc to Cancelar.
        /// </summary>
        private void InitializeComponent()
        {
            groupControl1 = new GroupControl();
            radioRetiro = new System.Windows.Forms.RadioButton();
            radioIncremento = new System.Windows.Forms.RadioButton();
            labelControl1 = new LabelControl();
            txtMonto = new TextEdit();
            labelControl2 = new LabelControl();
            txtConcepto = new MemoEdit();
            labelControl3 = new LabelControl();
            txtFecha = new TextEdit();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)groupControl1).BeginInit();
            groupControl1.SuspendLayout();
            txtMonto.Properties.BeginInit();
            txtConcepto.Properties.BeginInit();
            txtFecha.Properties.BeginInit();
            SuspendLayout();
            // 
            // groupControl1
            // 
            groupControl1.Controls.Add(radioIncremento);
            groupControl1.Controls.Add(radioRetiro);
            groupControl1.Location = new System.Drawing.Point(12, 12);
            groupControl1.Name = "groupControl1";
            groupControl1.Size = new System.Drawing.Size(460, 60);
            groupControl1.TabIndex = 0;
            groupControl1.Text = "Tipo de Movimiento";
            // 
            // radioRetiro
            // 
            radioRetiro.AutoSize = true;
            radioRetiro.Checked = true;
            radioRetiro.Font = new System.Drawing.Font("Segoe UI", 10F);
            radioRetiro.Location = new System.Drawing.Point(20, 30);
            radioRetiro.Name = "radioRetiro";
            radioRetiro.Size = new System.Drawing.Size(124, 23);
            radioRetiro.TabIndex = 0;
            radioRetiro.TabStop = true;
            radioRetiro.Text = "Retiro";
            radioRetiro.UseVisualStyleBackColor = true;
            // 
            // radioIncremento
            // 
            radioIncremento.AutoSize = true;
            radioIncremento.Font = new System.Drawing.Font("Segoe UI", 10F);
            radioIncremento.Location = new System.Drawing.Point(240, 30);
            radioIncremento.Name = "radioIncremento";
            radioIncremento.Size = new System.Drawing.Size(174, 23);
            radioIncremento.TabIndex = 1;
            radioIncremento.Text = "Incremento";
            radioIncremento.UseVisualStyleBackColor = true;
            // 
            // labelControl1
            // 
            labelControl1.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            labelControl1.Appearance.Options.UseFont = true;
            labelControl1.Location = new System.Drawing.Point(12, 85);
            labelControl1.Name = "labelControl1";
            labelControl1.Size = new System.Drawing.Size(49, 17);
            labelControl1.TabIndex = 1;
            labelControl1.Text = "Monto: $";
            // 
            // txtMonto
            // 
            txtMonto.Location = new System.Drawing.Point(120, 82);
            txtMonto.Name = "txtMonto";
            txtMonto.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 12F);
            txtMonto.Properties.Appearance.Options.UseFont = true;
            txtMonto.Properties.DisplayFormat.FormatString = "N2";
            txtMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            txtMonto.Properties.Mask.EditMask = "n2";
            txtMonto.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            txtMonto.Size = new System.Drawing.Size(352, 28);
            txtMonto.TabIndex = 2;
            // 
            // labelControl2
            // 
            labelControl2.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            labelControl2.Appearance.Options.UseFont = true;
            labelControl2.Location = new System.Drawing.Point(12, 125);
            labelControl2.Name = "labelControl2";
            labelControl2.Size = new System.Drawing.Size(60, 17);
            labelControl2.TabIndex = 3;
            labelControl2.Text = "Motivo:";
            // 
            // txtConcepto
            // 
            txtConcepto.Location = new System.Drawing.Point(120, 122);
            txtConcepto.Name = "txtConcepto";
            txtConcepto.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            txtConcepto.Properties.Appearance.Options.UseFont = true;
            txtConcepto.Size = new System.Drawing.Size(352, 80);
            txtConcepto.TabIndex = 4;
            // 
            // labelControl3
            // 
            labelControl3.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            labelControl3.Appearance.Options.UseFont = true;
            labelControl3.Location = new System.Drawing.Point(12, 215);
            labelControl3.Name = "labelControl3";
            labelControl3.Size = new System.Drawing.Size(38, 17);
            labelControl3.TabIndex = 5;
            labelControl3.Text = "Fecha:";
            // 
            // txtFecha
            // 
            txtFecha.Location = new System.Drawing.Point(120, 212);
            txtFecha.Name = "txtFecha";
            txtFecha.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            txtFecha.Properties.Appearance.Options.UseFont = true;
            txtFecha.Properties.ReadOnly = true;
            txtFecha.Size = new System.Drawing.Size(352, 24);
            txtFecha.TabIndex = 6;
            // 
            // btnAceptar
            // 
            btnAceptar.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnAceptar.Appearance.Options.UseFont = true;
            btnAceptar.Location = new System.Drawing.Point(256, 252);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(100, 35);
            btnAceptar.TabIndex = 7;
            btnAceptar.Text = "Guardar";
            btnAceptar.Click += btnAceptar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.Appearance.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnCancelar.Appearance.Options.UseFont = true;
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Location = new System.Drawing.Point(372, 252);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(100, 35);
            btnCancelar.TabIndex = 8;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            // 
            // RetiroIncrementoFrm
            // 
            AcceptButton = btnAceptar;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(484, 299);
            Controls.Add(btnCancelar);
            Controls.Add(btnAceptar);
            Controls.Add(txtFecha);
            Controls.Add(labelControl3);
            Controls.Add(txtConcepto);
            Controls.Add(labelControl2);
            Controls.Add(txtMonto);
            Controls.Add(labelControl1);
            Controls.Add(groupControl1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RetiroIncrementoFrm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Retiro programado de caja";
            Load += RetiroIncrementoFrm_Load;
            ((System.ComponentModel.ISupportInitialize)groupControl1).EndInit();
            groupControl1.ResumeLayout(false);
            groupControl1.PerformLayout();
            txtMonto.Properties.EndInit();
            txtConcepto.Properties.EndInit();
            txtFecha.Properties.EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
