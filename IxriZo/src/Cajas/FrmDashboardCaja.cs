using DevExpress.XtraEditors;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Panel de control que muestra en tiempo real: totales del turno, los
    /// cinco números de dirección (ticket promedio, máximo, hora pico, %
    /// cancelados y forma de pago dominante), además de un desglose por forma
    /// de pago. Se actualiza solo cada 15 segundos.
    /// </summary>
    public partial class FrmDashboardCaja : XtraForm
    {
        /// <summary>
        /// Holds the folio of the failure still in progress. It is null after a successful refresh,
        /// so a failure that keeps repeating is logged only once.
        /// </summary>
        private string _folioFalla;

        public FrmDashboardCaja()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it colors labels that are created there.
            ConfigurarUi();
        }

        /// <summary>
        /// Colorea los totales del encabezado con los colores del tema de pago
        /// del POS.
        /// </summary>
        private void ConfigurarUi()
        {
            Pintar(lblVentasEfectivo, Ventas.TemaTouch.PagoEfectivo.Solido);
            Pintar(lblVentasTarjeta, Ventas.TemaTouch.PagoTarjeta.Solido);
            Pintar(lblVentasTransferencia, Ventas.TemaTouch.PagoTransferencia.Solido);
            Pintar(lblVentasOtros, Ventas.TemaTouch.PagoOtros.Solido);
            Pintar(lblFondo, Ventas.TemaTouch.TextoTenue);
            Pintar(lblEfectivoEnCaja, Ventas.TemaTouch.Texto);
            Pintar(lblPropinas, Ventas.TemaTouch.Naranja);
            Pintar(lblActualizado, Ventas.TemaTouch.TextoTenue);
            Pintar(lblPctCancelados, Helpers.ColorSemantico.Neutro);
        }

        private static void Pintar(LabelControl l, System.Drawing.Color color)
        {
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseForeColor = true;
        }

        private void FrmDashboardCaja_Load(object sender, System.EventArgs e)
        {
            // The first load reports errors in a window. The timer starts only after this, so its
            // ticks refresh silently.
            Refrescar(avisarConVentana: true);
            tmrRefresco.Start();
        }

        private void tmrRefresco_Tick(object sender, System.EventArgs e)
        {
            // Mientras haya una venta a la mitad no se actualiza nada; el
            // siguiente refresco lo alcanza.
            if (Helpers.OperacionEnCurso.HayVentaEnCurso) return;

            Refrescar(avisarConVentana: false);
        }

        private void FrmDashboardCaja_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Parar el temporizador al cerrar el formulario.
            tmrRefresco.Stop();
        }

        private void FrmDashboardCaja_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Only Escape closes the form; every other key passes through untouched.
            if (e.KeyCode != System.Windows.Forms.Keys.Escape)
                return;
            e.Handled = true;
            Close();
        }

        /// <param name="avisarConVentana">
        /// Si es false, un error se registra en logs (para que el siguiente
        /// refresco del temporizador vuelva a intentar) pero no abre una
        /// ventana al cajero, que ya está viendo números desactualizados.
        /// </param>
        private void Refrescar(bool avisarConVentana)
        {
            try
            {
                // Both queries run before any label changes. If either one throws, every label
                // keeps its previous figures, which the failure message relies on.
                CajaService.TotalesCaja t = CajaService.ObtenerTotalesCaja();
                CajaInsights.EstadisticasCorte e = CajaInsights.ObtenerEstadisticasCorte();

                lblFondo.Text = $"Fondo inicial: {t.FondoInicial:C}";
                lblVentasEfectivo.Text = $"Efectivo: {t.VentasEfectivo:C}";
                lblVentasTarjeta.Text = $"Tarjeta: {t.VentasTarjeta:C}";
                lblVentasTransferencia.Text = $"Transferencia: {t.VentasTransferencia:C}";
                lblVentasOtros.Text = $"Otros: {t.VentasOtros:C}";
                lblTotal.Text = $"TOTAL VENTAS: {t.TotalVentas:C}  ({t.NumVentas} ticket(s))";
                lblEfectivoEnCaja.Text = $"Efectivo esperado en cajón: {t.EfectivoEnCaja:C}";

                lblTicketPromedio.Text = $"Ticket promedio: {e.TicketPromedio:C}";
                lblTicketMaximo.Text = $"Ticket máximo: {e.TicketMaximo:C}  ·  mínimo: {e.TicketMinimo:C}";
                // With no peak hour value, a dash is shown instead of a time.
                lblHoraPico.Text = e.HoraPico.HasValue
                    ? $"Hora pico: {e.HoraPico.Value:hh\\:mm} ({e.VentasEnHoraPico} venta(s))"
                    : "Hora pico: —";

                lblPctCancelados.Text = $"Cancelados: {e.NumCancelados} ({e.PorcentajeCancelados:0.##}%)";
                // The color is set again on every refresh. Once cancellations drop to zero, the
                // label goes back to neutral.
                Pintar(lblPctCancelados,
                    e.NumCancelados > 0 ? Helpers.ColorSemantico.Malo : Helpers.ColorSemantico.Neutro);

                // A null or empty method shows a dash and omits the amount.
                lblFormaPredominante.Text = string.IsNullOrEmpty(e.FormaPagoPredominante)
                    ? "Forma dominante: —"
                    : $"Forma dominante: {e.FormaPagoPredominante}  ({e.MontoPredominante:C})";

                lblPropinas.Text = $"Propinas: {e.TotalPropinas:C}";

                gridDesglose.DataSource = t.DesglosePorFormaPago;
                // PopulateColumns rebuilds the columns from the new data source on every refresh.
                // That is why the captions and visibility below are applied again each time.
                viewDesglose.PopulateColumns();
                viewDesglose.OptionsView.ColumnAutoWidth = true;

                // Traspasos entre cajas y retiros pagados de compras: con las
                // mismas reglas que el corte, las columnas solo se muestran
                // cuando tienen importe.
                foreach ((string nombreColumna, string titulo) in new[]
                {
                    ("TraspasosRecibidos", "Traspasos recibidos"),
                    ("TraspasosEnviados", "Traspasos enviados"),
                })
                {
                    var col = viewDesglose.Columns[nombreColumna];
                    // A column that the row type does not produce is skipped rather than
                    // dereferenced.
                    if (col == null) continue;
                    col.Caption = titulo;
                    col.Visible = CorteXFrm.ColumnaConImporte(t.DesglosePorFormaPago, nombreColumna);
                }
                var colRetirosCompras = viewDesglose.Columns[nameof(CorteXService.DesgloseRow.RetirosCompras)];
                if (colRetirosCompras != null)
                {
                    colRetirosCompras.Caption = "De compras";
                    colRetirosCompras.Visible = CorteXFrm.HayRetirosDeCompras(t.DesglosePorFormaPago);
                }

                // Venta a crédito: la columna se titula y solo se muestra
                // cuando hay ventas a crédito.
                var colCredito = viewDesglose.Columns[nameof(CorteXService.DesgloseRow.Credito)];
                if (colCredito != null)
                {
                    colCredito.Caption = "A crédito";
                    colCredito.Visible = CorteXFrm.HayCredito(t.DesglosePorFormaPago);
                }

                // Clearing the folio means the next failure after a success is logged again with
                // its own folio.
                _folioFalla = null;
                lblActualizado.Text = $"Actualizado: {Configuracion.HorarioSistema.AhoraDelServidorOLocal():HH:mm:ss}";
                // Restores the normal color in case an earlier failure painted this label red.
                Pintar(lblActualizado, Ventas.TemaTouch.TextoTenue);
            }
            catch (System.Exception ex)
            {
                // La falla se registra una sola vez mientras persista (se
                // conserva el folio) y además se le avisa en pantalla al cajero.
                if (avisarConVentana)
                    _folioFalla = Diagnostico.ErroresUi.Mostrar(
                        this, "FrmDashboardCaja.Refrescar",
                        "No se pudieron consultar los totales de la caja.", ex);
                else if (_folioFalla == null)
                    _folioFalla = Diagnostico.ErroresUi.Registrar("FrmDashboardCaja.Refrescar", ex);

                // The message shows the interval in whole seconds, for example 15000 ms becomes
                // 15. The folio is the one kept from the first silent failure, or the one returned
                // by the error window.
                lblActualizado.Text = $"No se pudo actualizar a las {Configuracion.HorarioSistema.Ahora():HH:mm:ss} " +
                                      $"(folio {_folioFalla}); las cifras son las de la última actualización. " +
                                      $"Se vuelve a intentar cada {tmrRefresco.Interval / 1000} segundos.";
                // The label stays red until a refresh succeeds.
                Pintar(lblActualizado, Helpers.ColorSemantico.Malo);
            }
        }
    }
}
