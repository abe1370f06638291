/*
 * Records a manual cash count for one open register. On load it stops unless a register session is
 * open, binds the count to one register (the terminal's own, the only open one, or one the user
 * picks), and loads the opening float for that register. Calcular fetches the session totals into
 * fields and shows the expected cash. The counted cash comes only from the denomination dialog,
 * and each change to it recomputes and recolors the difference. Guardar needs a prior calculation
 * and a captured breakdown, may ask for confirmation when the difference exceeds a configured
 * percentage, then writes the count and its denominations in one transaction and queues an alert
 * when the difference is not zero.
 */
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Cajas
{
    public class ArqueoCajaFrm : XtraForm
    {
        /// <summary>
        /// Totals cached by CalcularArqueoCaja. GuardarArqueo writes these cached values, so the
        /// saved row reflects the last calculation, not a fresh query at save time.
        /// </summary>
        private decimal _ventasEfectivo;
        private decimal _retiros;
        private decimal _incrementos;
        private decimal _egresosEfectivo;
        /// <summary>
        /// Stays 0 until the first calculation, so any difference shown before Calcular simply
        /// equals the counted amount.
        /// </summary>
        private decimal _efectivoEsperado;
        /// <summary>
        /// Save gate: set true only after the totals load without error; cleared whenever the
        /// opening float value changes.
        /// </summary>
        private bool _calculado;
        // Caja del arqueo resuelta al cargar (en una tienda de 3 cajas el arqueo manual debe
        // amarrarse a la suya: arqueos_caja.IdCaja lleva FK a cajas) y su descripcion para titulo.
        private int? _idCajaArqueo;
        /// <summary>
        /// Filled only when the user picks a register from the list; the window title is extended
        /// only when this is non-empty.
        /// </summary>
        private string _etiquetaCajaArqueo = "";
        // Persistencia del arqueo manual: desglose capturado (V477 requiere el desglose) y conteo
        // (0 = sin captura). El total no se escribe a mano: nace de sumar estas denominaciones.
        private List<DenominacionEfectivo> _denominacionesArqueo = new();

        public ArqueoCajaFrm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters: open-session check, then register binding, then opening float,
        /// because the float is queried for the register resolved in the second step.
        /// </summary>
        private void ArqueoCajaFrm_Load(object sender, EventArgs e)
        {
            // No arquear una caja cerrada: la pantalla entera depende del corte abierto
            // (efectivo esperado, fondo inicial, totales). Se difiere el Close a BeginInvoke
            // para que la carga actual termine antes de cerrar el formulario.
            if (!CajaService.RequiereCajaAbierta(this))
            {
                BeginInvoke(new Action(Close));
                return;
            }

            // Amarrar el arqueo a la caja del cajero. Sin esto arqueos_caja.IdCaja iba NULL
            // (sin FK), y en una tienda con VARIAS cajas abiertas el cierre del corte no podia
            // distinguir el arqueo de un cajero de los demas.
            if (!ResolverCajaDelArqueo())
            {
                BeginInvoke(new Action(Close));
                return;
            }

            if (!string.IsNullOrEmpty(_etiquetaCajaArqueo))
                Text = $"{Text} – {_etiquetaCajaArqueo}";

            // Display only; the INSERT in GuardarArqueo does not send this timestamp.
            txtFechaHora.Text = FormatoFechaDocumento.FechaHora(HorarioSistema.AhoraDelServidorOLocal());

            // El efectivo contado NO se escribe a mano: nace del desglose por denominaciones.
            txtEfectivoContado.Properties.ReadOnly = true;
            txtEfectivoContado.ToolTip = "Doble clic para capturar desglose";
            // With the editor read-only, this double-click is the only way to set the counted
            // cash.
            txtEfectivoContado.DoubleClick += (_, _) => CapturarDesgloseArqueo();
            // Any change to the counted value, including the one made by the desglose dialog,
            // recomputes the difference against the current expected figure.
            txtEfectivoContado.EditValueChanged += (s, ev) => CalcularDiferencia();

            // Fondo inicial: mismo valor que el Corte Z firma, para que el esperado que ve el
            // cajero aqui sea el mismo numero que se va a cuadrar en el corte.
            txtFondoInicial.EditValueChanged += (s, ev) =>
            {
                // A changed float invalidates the expected figure, so saving is disabled until
                // Calcular runs again; the assignment of the loaded float below also fires this
                // handler.
                _calculado = false;
                btnGuardar.Enabled = false;
            };
            try
            {
                // The float is read for the resolved register; _idCajaArqueo may still be null
                // when no register was open.
                txtFondoInicial.EditValue = CajaService.ObtenerFondoInicialEfectivo(CajaService.TiendaActual, _idCajaArqueo);
                // Informativo: el fondo esta amarrado al cierre del corte de caja, no se captura aqui.
                txtFondoInicial.Properties.ReadOnly = true;
                txtFondoInicial.ToolTip = "Informativo: el efectivo esperado sale del mismo cálculo que firma el Corte Z.";
            }
            catch (Exception ex)
            {
                // No capturar el fondo por default silenciosamente: el esperado/diferencia
                // dependerian de un dato inventado y el faltante mostrado no existiria.
                IxriZo.Helpers.AppLogger.Error("[ArqueoCajaFrm] no se pudo leer el fondo inicial", ex);
                XtraMessageBox.Show("No se pudo leer el fondo inicial de la caja, así que el arqueo no se puede calcular.\n\n" +
                                    "Revise la conexión y vuelva a abrir esta pantalla.",
                    "Arqueo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                BeginInvoke(new Action(Close));
                return;
            }

            // Leaves the form requiring Calcular before Guardar, whatever the handlers did during
            // load.
            _calculado = false;
        }

        /// <summary>
        /// Resuelve y amarra la caja propia del arqueo. Sin caja fija del terminal y con varias
        /// cajas abiertas en la tienda no se puede adivinar a cual arquearle (el monto es por caja
        /// y el registro seria de otro cajero) → el usuario elige cual, como en el retiro.
        /// Devuelve false si no hubo caja resuelta (el form se cierra).
        /// </summary>
        private bool ResolverCajaDelArqueo()
        {
            // El terminal ya trae su caja (modo fija): amarrar el arqueo a esa caja.
            if (CajaService.CajaActual is > 0)
            {
                // With a fixed terminal register, the open-session lookup decides the id and the
                // list of open registers is not consulted.
                _idCajaArqueo = CajaService.ResolverCajaCorteAbierto(CajaService.TiendaActual, CajaService.CajaActual);
                return true;
            }

            List<CajaService.CajaAbiertaInfo> abiertas;
            try
            {
                abiertas = CajaService.ObtenerCajasAbiertas(CajaService.TiendaActual);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[ArqueoCajaFrm] no se pudieron leer las cajas abiertas", ex);
                XtraMessageBox.Show("No se pudo consultar qué cajas están abiertas, así que no es seguro elegir cuál arquear.\n\n" +
                                    "Revise la conexión y vuelva a abrir esta pantalla.",
                    "Arqueo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning false makes the Load handler close the form.
                return false;
            }

            // With zero open registers the id stays null and the form still opens; with exactly
            // one it takes that session's IdCaja, which may itself be null. Neither case shows a
            // prompt.
            if (abiertas.Count <= 1)
            {
                _idCajaArqueo = abiertas.Count == 1 ? abiertas[0].IdCaja : null;
                return true;
            }

            // Varias cajas abiertas y este terminal sin caja fija: el cajero elige cual.
            var elegida = ElegirCajaAbierta(abiertas);
            // Null covers both a cancelled dialog and confirming without choosing an entry.
            if (elegida == null)
            {
                XtraMessageBox.Show(
                    "Hay varias cajas abiertas en la tienda y este terminal no tiene caja asignada.\n\n" +
                    "Sin elegir una, el arqueo registraría la diferencia de otro cajero: no se abrió el arqueo.",
                    "Arqueo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // A session with no register id is rejected here, because with several sessions open a
            // null IdCaja could not tell them apart in arqueos_caja.
            if (!elegida.IdCaja.HasValue)
            {
                XtraMessageBox.Show(
                    "Ese corte no tiene caja registrada (apertura antigua), así que no se puede arquear\n" +
                    "desde aquí sin mezclarlo con las demás cajas abiertas.\n\n" +
                    "Cierre primero las demás cajas, o haga el arqueo desde el terminal de esa caja.",
                    "Arqueo de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            _idCajaArqueo = elegida.IdCaja;
            _etiquetaCajaArqueo = elegida.Caja;
            return true;
        }

        /// <summary>Dialogo para elegir entre varias cajas abiertas. null = cancelo.</summary>
        private static CajaService.CajaAbiertaInfo ElegirCajaAbierta(List<CajaService.CajaAbiertaInfo> abiertas)
        {
            // The editor shows Descripcion but its value is IdCorteCaja, so the choice is mapped
            // back to its session by corte id, not by register id.
            var combo = new LookUpEdit();
            combo.Properties.DataSource = abiertas;
            combo.Properties.DisplayMember = nameof(CajaService.CajaAbiertaInfo.Descripcion);
            combo.Properties.ValueMember = nameof(CajaService.CajaAbiertaInfo.IdCorteCaja);
            // Columns are generated and then replaced by a single Descripcion column, so the
            // dropdown shows only the description.
            combo.Properties.PopulateColumns();
            combo.Properties.Columns.Clear();
            combo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(
                nameof(CajaService.CajaAbiertaInfo.Descripcion), "Caja abierta"));
            // Nothing is preselected, so confirming without a selection returns null.
            combo.EditValue = null;

            var args = new XtraInputBoxArgs(null, null, null);
            args.Caption = "¿Cuál caja va a arquear?";
            args.Prompt = "Este terminal no tiene caja asignada y hay VARIAS cajas abiertas.\n" +
                          "Elija la caja del arqueo (su diferencia se registra a ESE cajero):";
            args.Editor = combo;
            args.DefaultResponse = null;

            var valor = XtraInputBox.Show(args);
            if (valor == null || valor == DBNull.Value) return null;

            int idCorteSeleccionado = Convert.ToInt32(valor);
            // If several entries share a corte id, the first one wins; an id not in the list
            // yields null, which the caller treats as a cancel.
            return abiertas.FirstOrDefault(a => a.IdCorteCaja == idCorteSeleccionado);
        }

        /// <summary>
        /// Captura efectivo contado con papel/moneda visible. El total de la
        /// pantalla sale de las denominaciones, no de teclearlo.
        /// </summary>
        private void CapturarDesgloseArqueo()
        {
            using var dlg = new FrmDesgloseEfectivo("Desglose de efectivo - Arqueo");
            // Cancelling the dialog keeps the previous breakdown and total untouched.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // The list is replaced as a whole, so the saved breakdown is exactly the last
            // confirmed capture, never a merge of captures.
            _denominacionesArqueo = dlg.Resultado.ToList();
            // Setting EditValue already fires the change handler; the explicit call below
            // recomputes again with the same values.
            txtEfectivoContado.EditValue = dlg.Total;
            CalcularDiferencia();
        }

        private void btnCalcular_Click(object sender, EventArgs e)
        {
            CalcularArqueoCaja();
        }

        public void CalcularArqueoCaja()
        {
            try
            {
                ToDecimal(txtFondoInicial.EditValue);

                // - Efectivo de ventas reales (VentasEfectivo ya viene neto de las devoluciones
                //   emitidas en la caja, misma base que el Corte Z y el guardado de abajo).
                // - Retiros y entradas del día captados en la caja actual
                // - Compras pagadas en efectivo también restan del efectivo en caja.
                var totales = CajaService.ObtenerTotalesCaja(CajaService.TiendaActual, _idCajaArqueo);
                _ventasEfectivo = totales.VentasEfectivo;
                _retiros = totales.Retiros;
                _incrementos = totales.Incrementos;
                _egresosEfectivo = totales.EgresosComprasEfectivo;

                // El esperado es el mismo numero que firmara el Corte Z (CajaService).
                _efectivoEsperado = totales.EfectivoEnCaja;

                txtVentasEfectivo.Text = "$" + _ventasEfectivo.ToString("N2");
                txtRetiros.Text = "$" + _retiros.ToString("N2");
                txtIncrementos.Text = "$" + _incrementos.ToString("N2");
                txtEfectivoEsperado.Text = "$" + _efectivoEsperado.ToString("N2");

                // These flags are set only after every value above is assigned; if anything
                // throws, they keep their previous state.
                _calculado = true;
                btnGuardar.Enabled = true;
                CalcularDiferencia();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("ArqueoCajaFrm.CalcularArqueoCaja", ex);
                XtraMessageBox.Show("Error al calcular arqueo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Example: expected 1,500.00 and counted 1,480.00 give -20.00 in red; counted 1,520.00
        /// gives 20.00 in blue; an exact match shows green. The "$" is a literal prefix before the
        /// N2 number.
        /// </summary>
        private void CalcularDiferencia()
        {
            decimal efectivoContado = ToDecimal(txtEfectivoContado.EditValue);
            decimal diferencia = efectivoContado - _efectivoEsperado;

            txtDiferencia.Text = "$" + diferencia.ToString("N2");

            if (diferencia < 0)
            {
                txtDiferencia.Appearance.ForeColor = Color.Red;
            }
            else if (diferencia > 0)
            {
                txtDiferencia.Appearance.ForeColor = Color.Blue;
            }
            else
            {
                txtDiferencia.Appearance.ForeColor = Color.Green;
            }
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Guardar is normally disabled until the calculation runs, but the flag is checked
            // again here.
            if (!_calculado)
            {
                XtraMessageBox.Show("Primero debe calcular el arqueo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // El arqueo manual ES el desglose que el supervisor firma en papel: sin
            // captura no hay denominaciones que sumar. Sin captura no se registra.
            if (_denominacionesArqueo.Count == 0)
            {
                XtraMessageBox.Show("Debe capturar el desglose de efectivo contado.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Read again from the editor, so it matches the last total set by the desglose dialog.
            var efectivoContado = ToDecimal(txtEfectivoContado.EditValue);

            // Diferencia fuera de rango → pedir confirmación antes de registrar el arqueo fuera de umbral.
            if (AlertaDiferenciaHabilitada())
            {
                // Example: expected 2,000.00 and counted 1,900.00 give 100.00, or 5%; with a 3%
                // threshold the user is asked, with 0 never. If the expected cash is 0 or
                // negative, any nonzero difference counts as 100%.
                decimal diferenciaAbs = Math.Abs(efectivoContado - _efectivoEsperado);
                decimal umbral = UmbralDiferenciaPct();
                decimal diferenciaPct = _efectivoEsperado > 0
                    ? diferenciaAbs / _efectivoEsperado * 100m
                    : (diferenciaAbs > 0 ? 100m : 0m);
                if (umbral > 0 && diferenciaPct > umbral)
                {
                    var r = XtraMessageBox.Show(
                        $"La diferencia de efectivo es ${diferenciaAbs:N2} ({diferenciaPct:N2}%) y supera el umbral configurado ({umbral:N2}%).\n\n¿Registrar el arqueo de todos modos?",
                        "Diferencia fuera de rango", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Any answer other than Yes returns without saving, and the form stays open.
                    if (r != DialogResult.Yes) return;
                }
            }

            GuardarArqueo(efectivoContado);
        }

        /// <summary>Alerta de diferencia encendida (CAJA_ALERTA_DIFERENCIA_HABILITADA).</summary>
        private static bool AlertaDiferenciaHabilitada()
        {
            // Read from configuration on each call. A missing value becomes "" and disables the
            // alert; only TRUE or SI (case-insensitive) or 1 enable it.
            var v = (new ConfigService().Get("CAJA_ALERTA_DIFERENCIA_HABILITADA") ?? "").Trim();
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v == "1"
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Umbral de diferencia (%) de CAJA_UMBRAL_DIFERENCIA_PCT; 0 = sin umbral efectivo.</summary>
        private static decimal UmbralDiferenciaPct()
        {
            // Parsed with the invariant culture, so the decimal point is "."; a negative or
            // unparseable value returns 0, which turns the prompt off.
            if (decimal.TryParse((new ConfigService().Get("CAJA_UMBRAL_DIFERENCIA_PCT") ?? "").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) && v >= 0)
                return v;
            return 0m;
        }

        private void GuardarArqueo(decimal efectivoContado)
        {
            try
            {
                var efectivoInicial = ToDecimal(txtFondoInicial.EditValue);
                var idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                var diferencia = efectivoContado - _efectivoEsperado;

                // Arqueo + su desglose (V478): una transaccion. Si la captura del desglose
                // falla a medio camino, no queda el total sin sus denominaciones.
                using var dbConn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("GuardarArqueo");
                // The using declaration disposes the transaction when the try block ends.
                // Disposing an uncommitted SqlTransaction rolls it back, so a throw before Commit
                // leaves neither the header nor any detail rows.
                using var dbTx = dbConn.BeginTransaction();

                // SCOPE_IDENTITY returns the identity generated by this INSERT in the same scope;
                // the CAST to INT suits Convert.ToInt32.
                const string sqlArqueo = @"
INSERT INTO dbo.arqueos_caja
    (IdTienda, IdCaja, IdCajero, FondoInicial, VentasEfectivo, EgresosEfectivo,
     Retiros, Incrementos, EfectivoEsperado, EfectivoContado, Diferencia, Observaciones)
VALUES
    (@IdTienda, @IdCaja, @IdCajero, @FondoInicial, @VentasEfectivo, @EgresosEfectivo,
     @Retiros, @Incrementos, @EfectivoEsperado, @EfectivoContado, @Diferencia, @Observaciones);
SELECT CAST(SCOPE_IDENTITY() AS INT);";

                int idArqueo;
                using (var cmd = new SqlCommand(sqlArqueo, dbConn, dbTx))
                {
                    cmd.Parameters.AddWithValue("@IdTienda", CajaService.TiendaActual);
                    // Misma caja que el corte del arqueo: arqueos_caja.IdCaja lleva FK a cajas.
                    // Fallback: la caja fija del terminal (si la trajera).
                    cmd.Parameters.AddWithValue("@IdCaja", (object?)(_idCajaArqueo ?? Program.UsuarioActual?.IdCaja) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@IdCajero", idUsuario);
                    cmd.Parameters.AddWithValue("@FondoInicial", efectivoInicial);
                    cmd.Parameters.AddWithValue("@VentasEfectivo", _ventasEfectivo);
                    cmd.Parameters.AddWithValue("@EgresosEfectivo", _egresosEfectivo);
                    cmd.Parameters.AddWithValue("@Retiros", _retiros);
                    cmd.Parameters.AddWithValue("@Incrementos", _incrementos);
                    cmd.Parameters.AddWithValue("@EfectivoEsperado", _efectivoEsperado);
                    cmd.Parameters.AddWithValue("@EfectivoContado", efectivoContado);
                    cmd.Parameters.AddWithValue("@Diferencia", diferencia);
                    cmd.Parameters.AddWithValue("@Observaciones", txtObservaciones.Text.Trim());

                    // The new id keys every denomination row inserted below.
                    idArqueo = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Detalle por denominacion (V477/V478): sin esto el arqueo solo tenia el total
                // y el cierre del corte revalidaba el conteo a ciegas.
                const string existsDen = "SELECT CASE WHEN OBJECT_ID(N'dbo.arqueos_caja_denominaciones', N'U') IS NULL THEN 0 ELSE 1 END";
                using (var cmdExists = new SqlCommand(existsDen, dbConn, dbTx))
                {
                    bool tieneTablaDen = Convert.ToInt32(cmdExists.ExecuteScalar()) == 1;
                    if (tieneTablaDen)
                    {
                        foreach (var den in _denominacionesArqueo)
                        {
                            // Zero-quantity denominations are skipped, so only denominations
                            // actually counted get a row.
                            if (den.Cantidad == 0) continue;

                            const string sqlDen = @"
INSERT INTO dbo.arqueos_caja_denominaciones (arqueo_id, denominacion, cantidad, importe)
VALUES (@Arqueo, @Den, @Cant, @Imp);";
                            // One command per row, each enlisted in the same transaction as the
                            // header.
                            using var cmdDen = new SqlCommand(sqlDen, dbConn, dbTx);
                            cmdDen.Parameters.AddWithValue("@Arqueo", idArqueo);
                            cmdDen.Parameters.AddWithValue("@Den", den.Denominacion);
                            cmdDen.Parameters.AddWithValue("@Cant", den.Cantidad);
                            cmdDen.Parameters.AddWithValue("@Imp", den.Importe);
                            cmdDen.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Esquema V477 no aplicado: se guarda el total pero sin detalle.
                        IxriZo.Helpers.AppLogger.Warn(
                            "[ArqueoCajaFrm] la base no tiene arqueos_caja_denominaciones (V477): " +
                            "el desglose capturado no se persistió, solo el total.");
                    }
                }

                // Commit happens after header and detail; the alert below runs afterwards, so its
                // failure cannot undo the saved count.
                dbTx.Commit();

                // Arqueo cerrado CON diferencia (FALTANTE o sobrante): a la campana.
                try
                {
                    // Only a nonzero difference is queued. Example: -35.50 yields the FALTANTE
                    // wording with the absolute amount 35.50 in currency format.
                    if (diferencia != 0)
                    {
                        var titulo = "ARQUEO_DIFERENCIA";
                        var mensaje = $"Arqueo con {(diferencia < 0 ? "FALTANTE" : "sobrante")} de {Math.Abs(diferencia):C2}";
                        var detalle = $"Cajero: {Program.UsuarioActual?.Usuario}\n" +
                                      $"Esperado: {_efectivoEsperado:C2} · contado: {efectivoContado:C2}\n" +
                                      $"Ventas efectivo: {_ventasEfectivo:C2} · retiros: {_retiros:C2} · entradas: {_incrementos:C2}" +
                                      (string.IsNullOrWhiteSpace(txtObservaciones.Text) ? "" : "\nObservaciones: " + txtObservaciones.Text.Trim());
                        // The absolute difference is passed as the amount, so faltante and
                        // sobrante arrive with the same sign.
                        IxriZo.Notificaciones.AlertasService.Encolar(titulo, mensaje, detalle,
                            Math.Abs(diferencia), CajaService.TiendaActual, 0);
                    }
                }
                catch { }

                XtraMessageBox.Show("Arqueo registrado correctamente.", "éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DialogResult is set before Close so the caller sees OK.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the form stays open with the counted breakdown intact, so the user
                // can retry; the transaction has already been rolled back by its disposal.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "ArqueoCajaFrm.GuardarArqueo",
                    "No se pudo guardar el arqueo. NO cierre la pantalla sin volver a intentarlo.", ex);
            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Closes without writing anything; the caller sees Cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Returns 0 for null or DBNull. Other values are parsed from ToString with the current
        /// culture, and text that does not parse also gives 0 instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object? value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            return decimal.TryParse(value.ToString(), out var result) ? result : 0m;
        }

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraEditors.LabelControl lblFechaHora;
        private DevExpress.XtraEditors.TextEdit txtFechaHora;
        private DevExpress.XtraEditors.GroupControl grpDetalle;
        private DevExpress.XtraEditors.LabelControl lblFondoInicial;
        private DevExpress.XtraEditors.SpinEdit txtFondoInicial;
        private DevExpress.XtraEditors.LabelControl lblVentasEfectivo;
        private DevExpress.XtraEditors.LabelControl txtVentasEfectivo;
        private DevExpress.XtraEditors.LabelControl lblRetiros;
        private DevExpress.XtraEditors.LabelControl txtRetiros;
        private DevExpress.XtraEditors.LabelControl lblIncrementos;
        private DevExpress.XtraEditors.LabelControl txtIncrementos;
        private DevExpress.XtraEditors.SeparatorControl separador1;
        private DevExpress.XtraEditors.LabelControl lblEfectivoEsperado;
        private DevExpress.XtraEditors.LabelControl txtEfectivoEsperado;
        private DevExpress.XtraEditors.SeparatorControl separador2;
        private DevExpress.XtraEditors.LabelControl lblEfectivoContado;
        private DevExpress.XtraEditors.SpinEdit txtEfectivoContado;
        private DevExpress.XtraEditors.LabelControl lblDiferencia;
        private DevExpress.XtraEditors.LabelControl txtDiferencia;
        private DevExpress.XtraEditors.LabelControl lblObservaciones;
        private DevExpress.XtraEditors.MemoEdit txtObservaciones;
        private DevExpress.XtraEditors.SimpleButton btnCalcular;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout. Rows inside grpDetalle are stacked by advancing detY. Guardar
        /// starts disabled, and the Load handler that drives the whole form is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            lblFechaHora = new DevExpress.XtraEditors.LabelControl();
            txtFechaHora = new DevExpress.XtraEditors.TextEdit();
            grpDetalle = new DevExpress.XtraEditors.GroupControl();
            lblFondoInicial = new DevExpress.XtraEditors.LabelControl();
            txtFondoInicial = new DevExpress.XtraEditors.SpinEdit();
            lblVentasEfectivo = new DevExpress.XtraEditors.LabelControl();
            txtVentasEfectivo = new DevExpress.XtraEditors.LabelControl();
            lblRetiros = new DevExpress.XtraEditors.LabelControl();
            txtRetiros = new DevExpress.XtraEditors.LabelControl();
            lblIncrementos = new DevExpress.XtraEditors.LabelControl();
            txtIncrementos = new DevExpress.XtraEditors.LabelControl();
            separador1 = new DevExpress.XtraEditors.SeparatorControl();
            lblEfectivoEsperado = new DevExpress.XtraEditors.LabelControl();
            txtEfectivoEsperado = new DevExpress.XtraEditors.LabelControl();
            separador2 = new DevExpress.XtraEditors.SeparatorControl();
            lblEfectivoContado = new DevExpress.XtraEditors.LabelControl();
            txtEfectivoContado = new DevExpress.XtraEditors.SpinEdit();
            lblDiferencia = new DevExpress.XtraEditors.LabelControl();
            txtDiferencia = new DevExpress.XtraEditors.LabelControl();
            lblObservaciones = new DevExpress.XtraEditors.LabelControl();
            txtObservaciones = new DevExpress.XtraEditors.MemoEdit();
            btnCalcular = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)txtFechaHora.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFondoInicial.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtEfectivoContado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblTitulo
            // 
            lblTitulo.Appearance.Font = new Font("Tahoma", 14F, FontStyle.Bold);
            lblTitulo.Location = new Point(20, 15);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Text = "Arqueo de Caja";
            // 
            // lblFechaHora
            // 
            lblFechaHora.Location = new Point(20, 50);
            lblFechaHora.Name = "lblFechaHora";
            lblFechaHora.Text = "Fecha y hora:";
            // 
            // txtFechaHora
            // 
            txtFechaHora.Location = new Point(130, 47);
            txtFechaHora.Name = "txtFechaHora";
            txtFechaHora.Properties.ReadOnly = true;
            txtFechaHora.Size = new Size(200, 20);
            // 
            // grpDetalle
            // 
            grpDetalle.Location = new Point(20, 80);
            grpDetalle.Name = "grpDetalle";
            grpDetalle.Size = new Size(440, 310);
            grpDetalle.Text = "Detalle del Arqueo";
            // Posiciones dentro del grupo
            int detY = 30;
            int detLabelX = 15;
            int detInputX = 250;
            int detInputW = 170;
            // 
            // lblFondoInicial
            // 
            lblFondoInicial.Location = new Point(detLabelX, detY);
            lblFondoInicial.Name = "lblFondoInicial";
            lblFondoInicial.Text = "Fondo inicial:";
            // 
            // txtFondoInicial
            // 
            txtFondoInicial.Location = new Point(detInputX, detY - 3);
            txtFondoInicial.Name = "txtFondoInicial";
            txtFondoInicial.Size = new Size(detInputW, 20);
            txtFondoInicial.Properties.IsFloatValue = true;
            txtFondoInicial.Properties.Mask.EditMask = "n2";
            txtFondoInicial.Properties.MaxValue = 9999999m;
            txtFondoInicial.Properties.MinValue = 0m;
            txtFondoInicial.EditValue = 0m;
            txtFondoInicial.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            detY += 30;
            // 
            // lblVentasEfectivo
            // 
            lblVentasEfectivo.Location = new Point(detLabelX, detY);
            lblVentasEfectivo.Name = "lblVentasEfectivo";
            lblVentasEfectivo.Text = "(+) Ventas en efectivo:";
            // 
            // txtVentasEfectivo
            // 
            txtVentasEfectivo.Location = new Point(detInputX, detY);
            txtVentasEfectivo.Name = "txtVentasEfectivo";
            txtVentasEfectivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtVentasEfectivo.Size = new Size(detInputW, 20);
            txtVentasEfectivo.Text = "$0.00";
            txtVentasEfectivo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            detY += 25;
            // 
            // lblRetiros
            // 
            lblRetiros.Location = new Point(detLabelX, detY);
            lblRetiros.Name = "lblRetiros";
            lblRetiros.Text = "(-) Retiros del día:";
            // 
            // txtRetiros
            // 
            txtRetiros.Location = new Point(detInputX, detY);
            txtRetiros.Name = "txtRetiros";
            txtRetiros.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtRetiros.Size = new Size(detInputW, 20);
            txtRetiros.Text = "$0.00";
            txtRetiros.Appearance.ForeColor = Color.Red;
            txtRetiros.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            detY += 25;
            // 
            // lblIncrementos
            // 
            lblIncrementos.Location = new Point(detLabelX, detY);
            lblIncrementos.Name = "lblIncrementos";
            lblIncrementos.Text = "(+) Incrementos del día:";
            // 
            // txtIncrementos
            // 
            txtIncrementos.Location = new Point(detInputX, detY);
            txtIncrementos.Name = "txtIncrementos";
            txtIncrementos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtIncrementos.Size = new Size(detInputW, 20);
            txtIncrementos.Text = "$0.00";
            txtIncrementos.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            detY += 25;
            // 
            // separador1
            // 
            separador1.Location = new Point(detLabelX, detY);
            separador1.Name = "separador1";
            separador1.Size = new Size(detInputX + detInputW - detLabelX, 10);
            detY += 15;
            // 
            // lblEfectivoEsperado
            // 
            lblEfectivoEsperado.Location = new Point(detLabelX, detY);
            lblEfectivoEsperado.Name = "lblEfectivoEsperado";
            lblEfectivoEsperado.Text = "EFECTIVO ESPERADO:";
            lblEfectivoEsperado.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            // 
            // txtEfectivoEsperado
            // 
            txtEfectivoEsperado.Location = new Point(detInputX, detY);
            txtEfectivoEsperado.Name = "txtEfectivoEsperado";
            txtEfectivoEsperado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtEfectivoEsperado.Size = new Size(detInputW, 20);
            txtEfectivoEsperado.Text = "$0.00";
            txtEfectivoEsperado.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            txtEfectivoEsperado.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            detY += 25;
            // 
            // separador2
            // 
            separador2.Location = new Point(detLabelX, detY);
            separador2.Name = "separador2";
            separador2.Size = new Size(detInputX + detInputW - detLabelX, 10);
            detY += 18;
            // 
            // lblEfectivoContado
            // 
            lblEfectivoContado.Location = new Point(detLabelX, detY);
            lblEfectivoContado.Name = "lblEfectivoContado";
            lblEfectivoContado.Text = "EFECTIVO CONTADO:";
            lblEfectivoContado.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            // 
            // txtEfectivoContado
            // 
            txtEfectivoContado.Location = new Point(detInputX, detY - 3);
            txtEfectivoContado.Name = "txtEfectivoContado";
            txtEfectivoContado.Size = new Size(detInputW, 22);
            txtEfectivoContado.Properties.IsFloatValue = true;
            txtEfectivoContado.Properties.Mask.EditMask = "n2";
            txtEfectivoContado.Properties.MaxValue = 9999999m;
            txtEfectivoContado.Properties.MinValue = 0m;
            txtEfectivoContado.EditValue = 0m;
            txtEfectivoContado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            detY += 30;
            // 
            // lblDiferencia
            // 
            lblDiferencia.Location = new Point(detLabelX, detY);
            lblDiferencia.Name = "lblDiferencia";
            lblDiferencia.Text = "DIFERENCIA:";
            lblDiferencia.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            // 
            // txtDiferencia
            // 
            txtDiferencia.Location = new Point(detInputX, detY);
            txtDiferencia.Name = "txtDiferencia";
            txtDiferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            txtDiferencia.Size = new Size(detInputW, 20);
            txtDiferencia.Text = "$0.00";
            txtDiferencia.Appearance.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            txtDiferencia.Appearance.ForeColor = Color.Green;
            txtDiferencia.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            // 
            // Agregar al grupo
            // 
            grpDetalle.Controls.Add(lblFondoInicial);
            grpDetalle.Controls.Add(txtFondoInicial);
            grpDetalle.Controls.Add(lblVentasEfectivo);
            grpDetalle.Controls.Add(txtVentasEfectivo);
            grpDetalle.Controls.Add(lblRetiros);
            grpDetalle.Controls.Add(txtRetiros);
            grpDetalle.Controls.Add(lblIncrementos);
            grpDetalle.Controls.Add(txtIncrementos);
            grpDetalle.Controls.Add(separador1);
            grpDetalle.Controls.Add(lblEfectivoEsperado);
            grpDetalle.Controls.Add(txtEfectivoEsperado);
            grpDetalle.Controls.Add(separador2);
            grpDetalle.Controls.Add(lblEfectivoContado);
            grpDetalle.Controls.Add(txtEfectivoContado);
            grpDetalle.Controls.Add(lblDiferencia);
            grpDetalle.Controls.Add(txtDiferencia);
            // 
            // lblObservaciones
            // 
            lblObservaciones.Location = new Point(20, 400);
            lblObservaciones.Name = "lblObservaciones";
            lblObservaciones.Text = "Observaciones:";
            // 
            // txtObservaciones
            // 
            txtObservaciones.Location = new Point(120, 397);
            txtObservaciones.Name = "txtObservaciones";
            txtObservaciones.Size = new Size(340, 50);
            // 
            // btnCalcular
            // 
            btnCalcular.Location = new Point(100, 460);
            btnCalcular.Name = "btnCalcular";
            btnCalcular.Size = new Size(120, 30);
            btnCalcular.Text = "Calcular Arqueo";
            btnCalcular.Click += btnCalcular_Click;
            // 
            // btnGuardar
            // 
            btnGuardar.Location = new Point(230, 460);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(120, 30);
            btnGuardar.Text = "Guardar Arqueo";
            btnGuardar.Enabled = false;
            btnGuardar.Click += btnGuardar_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.Location = new Point(360, 460);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 30);
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            // 
            // ArqueoCajaFrm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(490, 505);
            Controls.Add(lblTitulo);
            Controls.Add(lblFechaHora);
            Controls.Add(txtFechaHora);
            Controls.Add(grpDetalle);
            Controls.Add(lblObservaciones);
            Controls.Add(txtObservaciones);
            Controls.Add(btnCalcular);
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ArqueoCajaFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Arqueo de Caja";
            Load += ArqueoCajaFrm_Load;
            ((System.ComponentModel.ISupportInitialize)txtFechaHora.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFondoInicial.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtEfectivoContado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
