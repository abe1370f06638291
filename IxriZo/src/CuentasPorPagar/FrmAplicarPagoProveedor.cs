using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Cajas;
using IxriZo.Cobranza;
using IxriZo.Compras;
using IxriZo.Core.Cajas;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.CuentasPorPagar
{
    /// <summary>
    /// Registra el pago de <b>un</b> proveedor: lo aplica a sus facturas pendientes.
    /// </summary>
    public sealed partial class FrmAplicarPagoProveedor : XtraForm
    {
        /// <summary>
        /// A row with captured amount, the amount read, and whether the grid filter showed it.
        /// </summary>
        private readonly record struct RenglonAplicado(DataRow Fila, decimal Importe, bool EnLaVista);

        private const string Titulo = "Aplicar Pago a Proveedor";

        private const string InstruccionDocumentos =
            "Escriba en «A Aplicar» cuánto del pago corresponde a cada documento; " +
            "al entrar a la celda se propone su saldo.";

        // Medio centavo de tolerancia entre lo aplicado y el pago en pesos.
        private const decimal DiferenciaPermitida = 0.005m;

        private readonly CuentasPorPagarService _svc;
        private readonly int _idProveedor;

        private string _nombreProveedor = "";
        private List<DocumentoPorPagar> _documentos = new();

        /// <summary>
        /// Se marca en cuanto los documentos del proveedor llegan de verdad.
        /// </summary>
        /// <remarks>
        /// No cabe usar la lista para saberlo: un proveedor al corriente se lee como
        /// «sin documentos», y con la lista vacía cualquiera lo confunde con una lectura
        /// fallida. Si el botón de aplicar registrara el pago sin leer los documentos,
        /// cada renglón se quedaría en cero y el pago entraría como saldo a favor por el
        /// total.
        /// </remarks>
        private bool _documentosLeidos;
        private EstadoFormas _estadoFormas = EstadoFormas.SinConsultar;
        private readonly List<(string Nombre, int Id)> _formasPago = new();
        private readonly DataTable _dt = new();
        /// <summary>
        /// A null value means the rate for today is unknown; the comparison ignores case.
        /// </summary>
        private readonly Dictionary<string, decimal?> _tcHoy = new(StringComparer.OrdinalIgnoreCase);
        private bool _registrando;
        /// <summary>
        /// The amount last written automatically to spnMonto; it decides whether the amount keeps
        /// following the total.
        /// </summary>
        private decimal _montoSeguidoDelTotal;

        private enum EstadoFormas
        {
            SinConsultar,
            Leidas,
            SinTabla,
            NoSeConsulto,
        }

        public FrmAplicarPagoProveedor(int idProveedor, CuentasPorPagarService svc)
        {
            InitializeComponent();
            _idProveedor = idProveedor;
            _svc = svc;
            ConfigurarUi();
        }

        /// <summary>
        /// El color y la forma quedan resueltos <i>aquí</i>, no en el diseñador.
        /// </summary>
        private void ConfigurarUi()
        {
            _dt.Columns.Add("IdDocumento", typeof(int));
            _dt.Columns.Add("Folio", typeof(string));
            _dt.Columns.Add("Fecha", typeof(DateTime));
            // Text, not a date, so "Sin vencimiento" can be shown for documents without one.
            _dt.Columns.Add("FechaVencimiento", typeof(string));
            _dt.Columns.Add("Total", typeof(decimal));
            _dt.Columns.Add("SaldoPendiente", typeof(decimal));       // en MXN: lo que consume el pago
            _dt.Columns.Add("DiasRestantes", typeof(int));
            _dt.Columns.Add("AplicarImporte", typeof(decimal));
            _dt.Columns.Add("EsVencido", typeof(bool));
            _dt.Columns.Add("TipoDoc", typeof(string));
            _dt.Columns.Add("Moneda", typeof(string));                // moneda del documento
            _dt.Columns.Add("SaldoMoneda", typeof(decimal));          // saldo en la moneda del documento
            _dt.Columns.Add("SaldoMonedaTexto", typeof(string));     // «1,000.00 USD a 17.25»

            gridDocumentos.DataSource = _dt;

            cmbMoneda.Properties.Items.AddRange(new object[] { "MXN", "USD", "EUR" });

            tlpEncabezado.BackColor = Ventas.TemaTouch.AzulFuerte;
            lblProveedor.Appearance.ForeColor = Color.White;
            lblProveedor.Appearance.Options.UseForeColor = true;
            lblSaldoTotal.Appearance.ForeColor = Ventas.TemaTouch.TextoSobreAcento;
            lblSaldoTotal.Appearance.Options.UseForeColor = true;
            lblImporteMxn.Appearance.ForeColor = Ventas.TemaTouch.AzulFuerte;
            lblImporteMxn.Appearance.Options.UseForeColor = true;
            lblTotalAplicado.Appearance.ForeColor = Ventas.TemaTouch.AzulFuerte;
            lblTotalAplicado.Appearance.Options.UseForeColor = true;
            lblAvisoFormas.Appearance.ForeColor = ColorSemantico.Neutro;
            lblAvisoFormas.Appearance.Options.UseForeColor = true;

            viewDocumentos.Appearance.EvenRow.BackColor = Ventas.TemaTouch.FilaAlterna;
            viewDocumentos.Appearance.EvenRow.Options.UseBackColor = true;

            Ventas.TemaTouch.AccionPrincipal(btnAplicar);
        }

        // ---------------------------------------------------------------------
        // Carga
        // ---------------------------------------------------------------------

        private async void FrmAplicarPagoProveedor_Load(object sender, EventArgs e)
        {
            await CargarAsync();
        }

        private async Task CargarAsync()
        {
            var saldoLeido = false;

            var candado = CandadoCxP.Armar();

            btnAplicar.Enabled = false;
            btnPorVencer.Enabled = false;
            try
            {
                var estado = await _svc.GenerarEstadoCuentaAsync(_idProveedor, candado);
                // The form can be closed during the await, so each resumption checks IsDisposed
                // before touching controls.
                if (IsDisposed) return;

                if (estado is null)
                {
                    lblProveedor.Text = $"Proveedor {_idProveedor}";
                    lblSaldoTotal.Text = "No se encontró la ficha de este proveedor.";
                    lblSaldoVencido.Visible = false;
                }
                else
                {
                    _nombreProveedor = estado.NombreProveedor;
                    lblProveedor.Text = estado.NombreProveedor;
                    lblSaldoTotal.Text = candado.Restringido
                        ? $"Saldo de sus tiendas: {estado.SaldoActual:C2}"
                        : $"Saldo total: {estado.SaldoActual:C2}";
                    PintarVencido(estado.SaldoVencido);
                    Text = "Aplicar Pago — " + _nombreProveedor;
                }

                // It is marked before the document read, so the catch can tell whether the balance
                // labels are valid or still need the failure text.
                saldoLeido = true;

                var documentos = await _svc.ObtenerDocumentosPorPagarAsync(
                    new FiltroCxP { IdProveedor = _idProveedor, SoloPendientes = true },
                    candado);
                // The list is assigned before the IsDisposed check; it only reaches the grid
                // further down.
                _documentos = documentos;
                if (IsDisposed) return;

                await LeerTiposDeCambioAsync();
                if (IsDisposed) return;

                RefrescarGridDocumentos();
                // It is set only after the grid is filled. A failure in the rates or in the grid
                // leaves the flag false, and the next click reloads.
                _documentosLeidos = true;
                PintarEstadoDocumentos(
                    _documentos.Count > 0 ? InstruccionDocumentos
                                          : "El proveedor no tiene documentos pendientes: el pago que se registre " +
                                            "le quedará como saldo a favor (pago a cuenta).",
                    falla: false);
                GridViewHelper.AsegurarScroll(viewDocumentos);

                CargarFormasPago();
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;

                if (!saldoLeido)
                {
                    lblSaldoTotal.Text = "No se pudo consultar el saldo del proveedor.";
                    lblSaldoVencido.Visible = false;
                }

                if (!_documentosLeidos)
                {
                    // Se le dice, y se le manda al único botón desde el que volver a preguntar.
                    PintarEstadoDocumentos(
                        "No se pudieron consultar los documentos pendientes del proveedor. Presione " +
                        "«Registrar Pago» para volver a consultarlos antes de capturar el pago.",
                        falla: true);
                }

                // Only if this load never got to read the payment methods; a result from an
                // earlier load stays as it was.
                if (_estadoFormas == EstadoFormas.SinConsultar)
                    PintarAvisoFormas();

                ErroresUi.Mostrar(this,
                    "FrmAplicarPagoProveedor.Cargar",
                    "No se pudieron consultar los datos del proveedor para registrar el pago.",
                    ex,
                    contexto: $"IdProveedor={_idProveedor}");
            }
            finally
            {
                if (!IsDisposed)
                {
                    // Si la carga falló, el botón del pie la reintenta al tocarlo.
                    btnAplicar.Enabled = !_registrando;
                    btnPorVencer.Enabled = !_registrando;
                }
            }
        }

        private void CargarFormasPago()
        {
            _formasPago.Clear();
            cmbFormaPago.Properties.Items.Clear();

            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    nameof(CargarFormasPago),
                    @"C:\ixrizo-inst\IxriZo\CuentasPorPagar\FrmAplicarPagoProveedor.cs");
                using var cmd = new SqlCommand(
                    "SELECT IdFormaPago, Nombre FROM dbo.FormasPago ORDER BY Nombre", cn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Solo las formas que se ofrecen al pagar a un proveedor.
                    if (!FormasPagoFlags.SeOfreceAlPagarProveedor(reader.GetInt32(0)))
                        continue;

                    string nombre = reader.IsDBNull(1) ? "(sin nombre)" : reader.GetString(1);
                    _formasPago.Add((nombre, reader.GetInt32(0)));
                    cmbFormaPago.Properties.Items.Add(nombre);
                }

                if (cmbFormaPago.Properties.Items.Count > 0)
                    cmbFormaPago.SelectedIndex = 0;

                // It is marked as read even with zero methods; PintarAvisoFormas reports that
                // case.
                _estadoFormas = EstadoFormas.Leidas;
            }
            catch (SqlException sex) when (sex.Number == 208)
            {
                // Número 208: no existe la tabla FormasPago.
                // Se omite el combo y se permite registrar el pago sin forma de pago.
                _formasPago.Clear();
                cmbFormaPago.Properties.Items.Clear();
                AppLogger.Debug($"[FrmAplicarPagoProveedor] sin tabla FormasPago: {sex.Message}");
                _estadoFormas = EstadoFormas.SinTabla;
            }
            catch (Exception ex)
            {
                // Both lists are emptied so the combo and _formasPago stay in step after the
                // failure.
                _formasPago.Clear();
                cmbFormaPago.Properties.Items.Clear();
                _estadoFormas = EstadoFormas.NoSeConsulto;

                PintarAvisoFormas();
                ErroresUi.Mostrar(this,
                    "FrmAplicarPagoProveedor.FormasPago",
                    "No se pudieron consultar las formas de pago.",
                    ex);
                return;
            }

            PintarAvisoFormas();
        }

        /// <summary>
        /// Dice, cuando hay algo que decir, por qué no hay formas entre las que elegir.
        /// </summary>
        private void PintarAvisoFormas()
        {
            string aviso = _estadoFormas switch
            {
                EstadoFormas.Leidas when _formasPago.Count == 0 =>
                    "No hay formas de pago activas con las que salga dinero en Catálogos → Formas de pago " +
                    "(el crédito y el saldo de un cliente no pagan): el pago se registrará sin forma de pago.",
                EstadoFormas.SinTabla =>
                    "Esta base no tiene el catálogo de formas de pago: el pago se registrará sin forma de pago.",
                EstadoFormas.SinConsultar or EstadoFormas.NoSeConsulto =>
                    "No se pudieron consultar las formas de pago. Presione «Registrar Pago» para volver a consultarlas.",
                _ => "",
            };

            lblAvisoFormas.Text = aviso;
            lblAvisoFormas.Visible = aviso.Length > 0;
        }

        /// <summary>
        /// La instrucción o el aviso de los documentos, en su color.
        /// </summary>
        private void PintarEstadoDocumentos(string texto, bool falla)
        {
            lblDocumentos.Text = texto;
            if (falla)
                lblDocumentos.Appearance.ForeColor = ColorSemantico.Neutro;
            // Without a failure the custom color is turned off and the label goes back to the
            // skin's color.
            lblDocumentos.Appearance.Options.UseForeColor = falla;
        }

        // ---------------------------------------------------------------------
        // Saldo vencido
        // ---------------------------------------------------------------------

        private void PintarVencido(decimal saldoVencido)
        {
            lblSaldoVencido.Text = $"Vencido: {saldoVencido:C2}";

            if (saldoVencido > 0)
            {
                var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
                lblSaldoVencido.Appearance.BackColor = fondo;
                lblSaldoVencido.Appearance.ForeColor = texto;
                lblSaldoVencido.Appearance.Options.UseBackColor = true;
            }
            else
            {
                // With no overdue balance the background is removed, but the label stays visible
                // showing "$0.00".
                lblSaldoVencido.Appearance.Options.UseBackColor = false;
                lblSaldoVencido.Appearance.ForeColor = Ventas.TemaTouch.TextoSobreAcento;
            }

            lblSaldoVencido.Appearance.Options.UseForeColor = true;
            lblSaldoVencido.Visible = true;
        }

        // ---------------------------------------------------------------------
        // Tipo de cambio
        // ---------------------------------------------------------------------

        /// <summary>
        /// Lee el tipo de cambio de hoy para las monedas en que se debe a este proveedor.
        /// </summary>
        /// <remarks>
        /// Se guarda en <see cref="_tcHoy"/>, junto con el de las monedas del catálogo.
        /// </remarks>
        private async Task LeerTiposDeCambioAsync()
        {
            _tcHoy.Clear();

            var monedas = _documentos
                .Where(d => d.EnOtraMoneda)
                .Select(d => d.Moneda)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Y las de todo el catálogo, aunque ningún documento las use: así se ofrecen en
            // el combo de la moneda del pago.
            var delCatalogo = new List<string>();

            try
            {
                await Task.Run(() =>
                {
                    using var cn = SqlConnectionFactory.OpenNew(
                        nameof(LeerTiposDeCambioAsync),
                        @"C:\ixrizo-inst\IxriZo\CuentasPorPagar\FrmAplicarPagoProveedor.cs");

                    using (var cmd = new SqlCommand(
                        "IF OBJECT_ID('dbo.TiposCambio','U') IS NOT NULL " +
                        "SELECT DISTINCT RTRIM(Moneda) FROM dbo.TiposCambio WHERE Moneda IS NOT NULL", cn))
                    using (var dr = cmd.ExecuteReader())
                        while (dr.Read())
                            delCatalogo.Add(MonedaProveedor.Normalizar(dr.GetString(0)));

                    // En la zona horaria del sistema, no en la de la máquina.
                    var hoy = Configuracion.HorarioSistema.Ahora();
                    // The rate is looked up for each distinct currency, for debt and catalog
                    // alike, with the same connection. A null value marks "no rate for today".
                    foreach (var moneda in monedas.Concat(delCatalogo).Distinct(StringComparer.OrdinalIgnoreCase))
                        _tcHoy[moneda] = TipoCambioCatalogo.A(cn, null, moneda, hoy)?.Valor;
                });
            }
            catch (Exception ex)
            {
                // Sin tipo de cambio los renglones en otra moneda quedan sin saldo en pesos.
                AppLogger.Debug($"[FrmAplicarPagoProveedor] tipos de cambio: {ex.Message}");
                // After a failure, only the currencies the provider is owed in are set to null.
                // Catalog currencies that were not read stay out of the combo.
                foreach (var moneda in monedas)
                    _tcHoy[moneda] = null;
            }

            // The combo only grows: currencies are added without removing ones from an earlier
            // load, and duplicates are avoided.
            foreach (var moneda in monedas.Concat(delCatalogo).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!cmbMoneda.Properties.Items.Contains(moneda))
                    cmbMoneda.Properties.Items.Add(moneda);

            // The column for the document's own currency is shown only if some document is in
            // another currency, and it goes right after the peso balance.
            colSaldoMoneda.Visible = monedas.Count > 0;
            if (monedas.Count > 0)
                colSaldoMoneda.VisibleIndex = colSaldo.VisibleIndex + 1;
        }

        /// <summary>
        /// El tipo de cambio de hoy para una moneda: el del campo cuando coinciden, el del
        /// catálogo en otro caso.
        /// </summary>
        private decimal TipoCambioHoy(string moneda)
        {
            // When the document's currency matches the payment currency, the rate typed in the
            // field wins over the catalog rate, so documents and payment are converted with the
            // same number. A rate of zero or less yields 0, meaning "no rate".
            if (string.Equals(MonedaProveedor.Normalizar(cmbMoneda.Text), moneda, StringComparison.OrdinalIgnoreCase))
                return spnTipoCambio.Value > 0 ? spnTipoCambio.Value : 0m;
            // A missing currency, a null rate and a rate of zero or less all yield 0. Callers
            // treat 0 as "no rate for today".
            return _tcHoy.TryGetValue(moneda, out var tc) && tc is > 0 ? tc.Value : 0m;
        }

        /// <summary>
        /// Rehace el saldo en MXN de cada documento con el tipo de cambio <b>de hoy</b>.
        /// </summary>
        private void RecalcularSaldosEnMoneda()
        {
            if (_dt.Rows.Count == 0) return;

            foreach (DataRow fila in _dt.Rows)
            {
                if (fila["SaldoMoneda"] == DBNull.Value) continue;

                string moneda = fila["Moneda"]?.ToString() ?? "";
                // SaldoMoneda not being DBNull only happens in documents in another currency.
                var saldoMoneda = Convert.ToDecimal(fila["SaldoMoneda"]);
                var tc = TipoCambioHoy(moneda);

                // Without a rate for today the peso balance is forced to 0, not left as the value
                // read. As a result, "Por Vencer" proposes 0 for that row, and the payment refuses
                // to apply to it.
                fila["SaldoPendiente"] = tc > 0 ? MonedaProveedor.APesos(saldoMoneda, tc) : 0m;
                fila["SaldoMonedaTexto"] = tc > 0
                    ? $"{saldoMoneda:N2} {moneda} a {tc:N4}"
                    : $"{saldoMoneda:N2} {moneda} · sin tipo de cambio de hoy";
            }

            gridDocumentos.RefreshDataSource();
        }

        private void RefrescarGridDocumentos()
        {
            _dt.Rows.Clear();
            foreach (var d in _documentos)
            {
                _dt.Rows.Add(
                    d.IdDocumento,
                    d.Folio,
                    d.Fecha,
                    d.FechaVencimiento.HasValue ? d.FechaVencimiento.Value.ToString("dd/MM/yyyy") : "Sin vencimiento",
                    d.Total,
                    d.SaldoPendiente,   // en MXN
                    d.DiasRestantes,
                    0m,                 // AplicarImporte
                    d.EsVencido,
                    d.TipoDoc,
                    d.Moneda,
                    d.SaldoMoneda.HasValue ? (object)d.SaldoMoneda.Value : DBNull.Value,
                    d.SaldoMonedaTexto);
            }

            RecalcularSaldosEnMoneda();
        }

        // ---------------------------------------------------------------------
        // Totales
        // ---------------------------------------------------------------------

        private void ActualizarImporteMXN()
        {
            decimal importe = spnMonto.Value;
            // A rate of zero or less counts as 1, so the label never shows zero for an amount
            // captured in pesos.
            decimal tc = spnTipoCambio.Value <= 0 ? 1m : spnTipoCambio.Value;
            lblImporteMxn.Text = (importe * tc).ToString("C2");
        }

        private void ActualizarTotalAplicado()
        {
            decimal aplicado = 0;

            foreach (var linea in RenglonesConImporte())
                aplicado += linea.Importe;

            lblTotalAplicado.Text = $"Total a aplicar: {aplicado:C2}";

            // Se rastrea el monto con el que acababa la última vez: si el usuario lo cambió a
            // mano después, ya no se sigue el total de los documentos.
            if (spnMonto.Value == _montoSeguidoDelTotal)
            {
                // The grid total is in pesos, but spnMonto is in the payment currency, so it is
                // converted before it is compared or assigned.
                var enMoneda = MontoEnMonedaDelPago(aplicado);
                _montoSeguidoDelTotal = enMoneda;
                spnMonto.Value = enMoneda;
            }
        }

        /// <summary>
        /// Propone el saldo completo de lo vencido y de lo que vence en los 30 días siguientes.
        /// </summary>
        private void PagarPorVencer()
        {
            // Se cierra antes el editor, para que lo que estaba a medio teclear no pise lo propuesto.
            try { viewDocumentos.CloseEditor(); } catch { }

            foreach (DataRow fila in _dt.Rows)
            {
                // A null day count counts as 999, so documents without a due date are left out of
                // "Por Vencer" and out of the colors.
                var dias = fila["DiasRestantes"] != DBNull.Value ? Convert.ToInt32(fila["DiasRestantes"]) : 999;
                // Overdue documents have negative or zero days, so they fall within the 30.
                fila["AplicarImporte"] = dias <= 30 ? fila["SaldoPendiente"] : (object)0m;
            }
            gridDocumentos.RefreshDataSource();
            // It runs before the amount is assigned. If the amount had been changed by hand,
            // ActualizarTotalAplicado would no longer touch it, but this method assigns it anyway.
            ActualizarTotalAplicado();

            decimal total = 0;
            foreach (var linea in RenglonesConImporte())
                total += linea.Importe;

            var enMoneda = MontoEnMonedaDelPago(total);
            _montoSeguidoDelTotal = enMoneda;
            spnMonto.Value = enMoneda;
        }

        /// <summary>
        /// Convierte los pesos de los documentos al monto del pago. <c>spnMonto.Value</c> se captura
        /// en la moneda del pago, así que con una moneda extranjera el total en pesos no es el monto.
        /// </summary>
        /// <remarks>
        /// En moneda extranjera se redondea hacia arriba al centavo, para que el pago alcance.
        /// </remarks>
        private decimal MontoEnMonedaDelPago(decimal pesos)
        {
            if (MonedaProveedor.EsPesos(cmbMoneda.Text))
                return pesos;

            // The same zero-or-less rule as the total shown; with rate 1 the amount equals the
            // pesos.
            var tcPago = spnTipoCambio.Value <= 0 ? 1m : spnTipoCambio.Value;
            // Rounds up to the next cent so the payment, converted back to pesos, always covers
            // the documents. For example, 1,000.00 MXN at 17.25 gives 57.9710… USD, which becomes
            // 57.98; 57.98 × 17.25 = 1,000.155, which is not short. Truncating to 57.97 would give
            // 999.98, and the difference would look like an underpayment.
            return Math.Ceiling(pesos / tcPago * 100m) / 100m;
        }

        // ---------------------------------------------------------------------
        // Aplicar
        // ---------------------------------------------------------------------

        private async Task AplicarPagoAsync()
        {
            // Un segundo toque no registra el mismo pago dos veces.
            if (_registrando) return;

            // Si se tocó registrar el mismo clic en que se acomodó una celda, ese valor no se
            // había confirmado en el origen todavía.
            try
            {
                viewDocumentos.CloseEditor();
                viewDocumentos.UpdateCurrentRow();
            }
            catch { /* el editor ya estaba cerrado */ }

            // Todavía no se ha consultado qué documentos tiene el proveedor (o esa consulta
            // falló): registrar ahora convertiría el pago en un «pago a cuenta» por el total
            // sin que nadie lo haya pedido.
            if (!_documentosLeidos)
            {
                // While the documents have not been read, this click only reloads them. It always
                // returns, so the user reviews the rows before registering.
                await CargarAsync();

                if (_documentosLeidos && !IsDisposed)
                    XtraMessageBox.Show(this,
                        "Ya se consultaron los documentos pendientes del proveedor. Revise a cuáles se " +
                        "aplica el pago y vuelva a presionar «Registrar Pago».",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Con la lectura de las formas fallida se vuelven a consultar aquí y, si ya
            // llegaron, se le deja elegir: este clic sólo hace de botón de reintento.
            if (_estadoFormas is EstadoFormas.SinConsultar or EstadoFormas.NoSeConsulto)
            {
                // Like the documents, a failed read of the payment methods makes this click a
                // retry only. It returns whether or not the read succeeded.
                CargarFormasPago();

                if (_estadoFormas is not (EstadoFormas.SinConsultar or EstadoFormas.NoSeConsulto))
                {
                    XtraMessageBox.Show(this,
                        "Ya se consultaron las formas de pago. Elija con qué se paga y vuelva a " +
                        "presionar «Registrar Pago».",
                        Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // This check comes after the retries, so a click that only reloads never shows the
            // amount warning.
            if (spnMonto.Value <= 0)
            {
                XtraMessageBox.Show(this, "Capture un monto mayor a cero.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO", "Registrar un pago a proveedor"))
                return;

            var aplicaciones = new List<AplicacionDocumentoProveedor>();
            var excluidos = new List<string>();
            decimal totalAplicado = 0;

            foreach (var linea in RenglonesConImporte())
            {
                var row = linea.Fila;
                var aplicar = linea.Importe;
                var saldo = row["SaldoPendiente"] == DBNull.Value ? 0m : Convert.ToDecimal(row["SaldoPendiente"]);
                var moneda = row["Moneda"]?.ToString() ?? "";

                // Un documento en otra moneda necesita el tipo de cambio de hoy.
                bool enMonedaExtranjera = row["SaldoMoneda"] != DBNull.Value;
                // SaldoMoneda not being DBNull is the mark of a document in another currency; peso
                // documents leave it null.
                if (enMonedaExtranjera && TipoCambioHoy(moneda) <= 0)
                {
                    XtraMessageBox.Show(this,
                        $"El documento {row["Folio"]} es en {moneda} y no hay tipo de cambio de hoy para " +
                        $"llevar el pago a esa moneda.\n\nCapture el de hoy en Tipos de cambio, o registre " +
                        $"el pago en {moneda} con el tipo de cambio de su banco.",
                        "Falta el tipo de cambio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // No se aplica más de lo que debe el documento.
                if (aplicar > saldo)
                {
                    XtraMessageBox.Show(this,
                        $"Al documento {row["Folio"]} se le están aplicando {aplicar:C2} y solo debe {saldo:C2}.\n\n" +
                        "Corrija el importe de ese renglón.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                totalAplicado += aplicar;

                // Rows hidden by the grid filter are still paid; they are only listed so the user
                // can confirm them.
                if (!linea.EnLaVista)
                    excluidos.Add($"{row["Folio"]} por {aplicar:C2}");

                aplicaciones.Add(new AplicacionDocumentoProveedor
                {
                    IdDocumento = Convert.ToInt32(row["IdDocumento"]),
                    TipoDocumento = row["TipoDoc"] is string t && t.Length > 0 ? t : "COMPRA",
                    ImporteAplicado = aplicar
                });
            }

            // Lo capturado no se descarta por el filtro de este momento: se avisa para que
            // no se pague sin darse cuenta.
            if (excluidos.Count > 0)
            {
                var pregunta =
                    $"El pago se va a aplicar a {aplicaciones.Count} documento(s)." +
                    NotaFueraDelFiltro(excluidos) +
                    Environment.NewLine + Environment.NewLine + "¿Registrar así?";

                if (XtraMessageBox.Show(this, pregunta, Titulo, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // A rate of zero or less counts as 1, the same as in ActualizarImporteMXN and in the
            // DTO, so the total shown on screen and the total validated agree. For example, 100
            // USD at 17.25 gives 1,725.00.
            var totalEnMxn = spnMonto.Value *
                             (spnTipoCambio.Value <= 0 ? 1m : spnTipoCambio.Value);

            var diferencia = totalEnMxn - totalAplicado;

            // The half-cent tolerance absorbs the rounding of the amount × rate product. For
            // example, a payment of 1,000.00 against 1,000.004 applied still passes.
            if (totalAplicado > totalEnMxn + DiferenciaPermitida)
            {
                XtraMessageBox.Show(this,
                    $"Se están aplicando {totalAplicado:C2} a documentos, pero el pago es de {totalEnMxn:C2}.\n\n" +
                    "No se puede aplicar más dinero del que se entregó: la cuenta del proveedor quedaría " +
                    "descuadrada por la diferencia.\n\nSuba el monto del pago o baje los importes del grid.",
                    "El pago no cuadra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Lo que no se gaste contra documentos queda como saldo a favor del proveedor.
            if (aplicaciones.Count > 0 && diferencia > DiferenciaPermitida)
            {
                var pregunta =
                    $"El pago es de {totalEnMxn:C2} y solo se aplican {totalAplicado:C2} a documentos.\n\n" +
                    $"La diferencia de {diferencia:C2} le quedará al proveedor como saldo " +
                    $"a favor (pago a cuenta).\n\n¿Registrar así?";

                if (XtraMessageBox.Show(this, pregunta, "Queda saldo a favor",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            int idFormaPago = 0;
            // The combo index matches the _formasPago list because both are filled in the same
            // loop. Out of range means "no payment method" (0).
            if (cmbFormaPago.SelectedIndex >= 0 && cmbFormaPago.SelectedIndex < _formasPago.Count)
                idFormaPago = _formasPago[cmbFormaPago.SelectedIndex].Id;

            var descuentaCaja = CompraCajaConfig.DescuentaCaja();

            // Sin el catálogo no se sabe si la forma saca dinero: se detiene antes que dejar el
            // pago sin retiro.
            if (descuentaCaja && idFormaPago > 0 && FormasPagoFlags.Catalogo().Count == 0)
            {
                XtraMessageBox.Show(this,
                    "No se pudo consultar si la forma de pago saca el dinero del cajón (las casillas " +
                    "del catálogo de formas de pago), así que no se puede decidir si este pago lleva " +
                    "retiro de caja.\n\nRevise la conexión y vuelva a presionar «Registrar Pago».",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Todo lo que decide lo del efectivo vive en el plan de caja.
            var planCaja = PagoProveedorCajaPlan.Planear(
                "Pago",
                decimal.Round(totalEnMxn, 2),
                idFormaPago > 0 ? idFormaPago : (int?)null,
                descuentaCaja,
                idFormaPago > 0 && FormasPagoFlags.AplicaRetirosIncrementos(idFormaPago),
                _formasPago.Count > 0);

            if (planCaja.ExigeCajaAbierta)
            {
                if (!CajaService.RequiereCajaAbierta(this, Program.IdTienda, Program.IdCaja))
                    return;

                // El mismo veredicto que el retiro manual.
                var retiro = RetiroPolitica.Evaluar(planCaja.Monto, planCaja.IdFormaPago, _formasPago.Count > 0, true,
                    Program.IdTienda, Program.IdCaja);

                if (retiro.EsBloqueado)
                {
                    XtraMessageBox.Show(this, retiro.Motivo, "Pago no permitido",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (retiro.RequiereConfirmar && XtraMessageBox.Show(this, retiro.Motivo,
                        "Confirmar pago", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            else if (descuentaCaja)
            {
                // El cajero lo pidió y el pago no va a poder comprobarse contra el cajón: se le dice.
                XtraMessageBox.Show(this,
                    $"Este pago no va a salir de la caja:\n\n{planCaja.Motivo}",
                    "El pago no llegará al corte", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // Without a payment method, the warning stops the registration; with one, the
                // payment continues without a drawer withdrawal.
                if (idFormaPago <= 0)
                    return;
            }

            var dto = new RegistrarPagoProveedorDto
            {
                IdProveedor    = _idProveedor,
                Monto          = spnMonto.Value,
                Moneda         = cmbMoneda.Text.Trim(),
                TipoCambio     = spnTipoCambio.Value <= 0 ? 1m : spnTipoCambio.Value,
                IdFormaPago    = idFormaPago,
                Referencia     = txtReferencia.Text.Trim(),
                UUID           = txtUuid.Text.Trim(),
                Observaciones  = memObservaciones.Text.Trim(),
                Usuario        = Program.UsuarioActual?.Usuario ?? "",
                Aplicaciones   = aplicaciones,
                PlanCaja       = planCaja
            };

            // It is set before the await, so a second click, or closing the window, during the
            // call is rejected by the _registrando checks.
            _registrando = true;
            HabilitarAcciones(false);

            ResultadoOperacionCxP resultado;
            try
            {
                resultado = await _svc.RegistrarPagoAsync(dto);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this,
                    "FrmAplicarPagoProveedor.RegistrarPago",
                    "No se pudo registrar el pago al proveedor.",
                    ex,
                    contexto: $"IdProveedor={_idProveedor} Monto={dto.Monto} Moneda={dto.Moneda} TC={dto.TipoCambio}");
                return;
            }
            finally
            {
                // The finally block also runs after the catch's return, so the buttons are
                // re-enabled even when registration fails.
                _registrando = false;
                if (!IsDisposed) HabilitarAcciones(true);
            }

            if (!resultado.Exitoso)
            {
                XtraMessageBox.Show(this,
                    $"No se registró el pago:\n\n{resultado.Mensaje}",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Past this point the payment exists. Any failure is reported without reopening the
            // form to capture it again, and the form still closes with OK.
            try
            {
                // El comprobante y el cheque siguen a un pago ya registrado: si fallan, se
                // avisa que el pago sí quedó, para que no se capture dos veces.
                XtraMessageBox.Show(this, $"Pago registrado correctamente.\nFolio: {resultado.FolioGenerado}" +
                                    (planCaja.Asienta ? $"\nSe retiraron ${planCaja.Monto:N2} de la caja." : ""),
                    "Pago registrado", MessageBoxButtons.OK, MessageBoxIcon.Information);

                ReciboPagoProveedorUi.ImprimirTrasPago(this, resultado.IdGenerado, resultado.FolioGenerado);
                Bancos.ChequesUi.OfrecerEmitir(this, resultado.IdGenerado);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this,
                    "FrmAplicarPagoProveedor.TrasRegistrar",
                    $"El pago {resultado.FolioGenerado} SÍ quedó registrado; no lo capture de nuevo. Falló lo que " +
                    "sigue al registro (el comprobante o el cheque): se reimprime desde el estado de cuenta " +
                    "del proveedor.",
                    ex);
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void HabilitarAcciones(bool habilitar)
        {
            btnAplicar.Enabled = habilitar;
            btnPorVencer.Enabled = habilitar;
            btnCredito.Enabled = habilitar;
            btnCancelar.Enabled = habilitar;
        }

        private async void btnCredito_Click(object sender, EventArgs e)
        {
            await AplicarCreditoDevolucion();
        }

        /// <summary>
        /// Aplica el crédito que el proveedor debe por una devolución a las compras que están
        /// marcadas en <c>«A Aplicar»</c>.
        /// </summary>
        /// <remarks>
        /// No saca dinero del cajón ni cambia lo que se le debe al proveedor: ese abono ya está
        /// asentado desde que se registró la devolución. Lo que cambia es qué factura queda cubierta.
        /// </remarks>
        private async Task AplicarCreditoDevolucion()
        {
            // Un segundo clic no aplica el crédito dos veces.
            if (_registrando) return;

            // Como en el pago: si se tocó el botón el mismo clic en que se acomodó una celda, ese
            // valor todavía no se había confirmado en el origen.
            try
            {
                viewDocumentos.CloseEditor();
                viewDocumentos.UpdateCurrentRow();
            }
            catch { }

            // Sin leer los documentos el formulario no sabe a qué factura aplicarlo.
            if (!_documentosLeidos)
            {
                XtraMessageBox.Show(this,
                    "Todavía no se han consultado los documentos pendientes del proveedor, así que no se " +
                    "sabe a qué aplicar el crédito.\n\nVuelva a abrir la ventana o presione " +
                    "«Registrar Pago» para consultarlos.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // El mismo permiso que registrar un pago.
            if (!RoleGuard.RequirePermission(this, "FUNC_CXP_REGISTRAR_PAGO",
                    "Aplicar el crédito de una devolución a proveedor"))
                return;

            var destinos = DestinosDelCredito(out var excluidos, out var fueraDelFiltro, out var reclamo);

            // The overdrawn amount is checked before anything else, so the credit window never
            // opens with wrong amounts.
            if (reclamo is not null)
            {
                XtraMessageBox.Show(this, reclamo, "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var notaCaida = excluidos.Count == 0
                ? ""
                : Environment.NewLine + Environment.NewLine + "No se incluyen:" + Environment.NewLine +
                  "  • " + string.Join(Environment.NewLine + "  • ", excluidos.Take(8));
            notaCaida += NotaFueraDelFiltro(fueraDelFiltro);

            if (destinos.Count == 0)
            {
                XtraMessageBox.Show(this,
                    "Escriba en «A Aplicar» cuánto del crédito corresponde a cada documento: el crédito de " +
                    "una devolución se aplica a las compras que cubre, no «a cuenta»." + notaCaida,
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // What is marked in the grid is the maximum the credit window offers to apply.
            var faltaPorAplicar = destinos.Sum(d => d.Importe);
            // The store lock is built before the window is shown and is passed as-is to the
            // application.
            var candado = CandadoCxP.Armar();

            var aplicacion = Compras.FrmPagoConCreditoProveedor.Pedir(
                this, _idProveedor, _nombreProveedor, faltaPorAplicar,
                "Marcado en «A Aplicar»:");

            if (!aplicacion.Aceptado) return;

            var pregunta =
                $"Se van a aplicar {aplicacion.Monto:C2} del crédito de la devolución {aplicacion.Folio} " +
                $"a {destinos.Count} documento(s)." + notaCaida + Environment.NewLine + Environment.NewLine +
                "Esto NO saca dinero del cajón y NO cambia lo que se le debe al proveedor: ese abono ya " +
                "está asentado desde que se registró la devolución. Lo que cambia es qué factura queda " +
                "cubierta." + Environment.NewLine + Environment.NewLine +
                "¿Aplicar el crédito?";

            if (XtraMessageBox.Show(this, pregunta, Titulo, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;

            _registrando = true;
            HabilitarAcciones(false);

            AsignacionSaldoService.Resultado resultado;
            try
            {
                resultado = AsignacionSaldoService.AplicarCreditoDevolucion(
                    _idProveedor, aplicacion.Folio, aplicacion.Monto, destinos, candado);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this,
                    "FrmAplicarPagoProveedor.AplicarCredito",
                    "No se pudo aplicar el crédito de la devolución.",
                    ex,
                    contexto: $"IdProveedor={_idProveedor} Folio={aplicacion.Folio} Monto={aplicacion.Monto}");
                return;
            }
            finally
            {
                _registrando = false;
                if (!IsDisposed) HabilitarAcciones(true);
            }

            XtraMessageBox.Show(this, resultado.Mensaje, Titulo, MessageBoxButtons.OK,
                resultado.Exitoso ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            // On success the form closes. On failure it only reloads when the service asks for it,
            // because the list it read may no longer hold.
            if (resultado.Exitoso)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            // Se recargan los documentos cuando la lectura quedó vieja, si el formulario sigue abierto.
            else if (resultado.RecargarDocumentos && !IsDisposed)
                await CargarAsync();
        }

        /// <summary>
        /// Lo que está marcado en «A Aplicar» y se puede aplicar el crédito.
        /// </summary>
        /// <remarks>
        /// Solo <b>compras</b>: el crédito de la devolución de una compra cubre lo que llegó a
        /// través de ella, no un gasto. Y solo pesos.
        ///
        /// <paramref name="reclamo"/> devuelve el primer importe mayor que el saldo de su
        /// documento, para que el capturista lo corrija.
        /// </remarks>
        private List<(int IdDocumento, decimal Importe)> DestinosDelCredito(
            out List<string> excluidos, out List<string> fueraDelFiltro, out string? reclamo)
        {
            var destinos = new List<(int IdDocumento, decimal Importe)>();
            excluidos = new List<string>();
            fueraDelFiltro = new List<string>();
            reclamo = null;

            foreach (var linea in RenglonesConImporte())
            {
                var row = linea.Fila;
                var importe = linea.Importe;
                var folio = row["Folio"]?.ToString() ?? "(sin folio)";
                var tipo = row["TipoDoc"] as string;

                // Any type other than COMPRA goes to the exclusions; an empty type counts as
                // COMPRA.
                if (!string.Equals(tipo is { Length: > 0 } ? tipo : "COMPRA", "COMPRA", StringComparison.OrdinalIgnoreCase))
                {
                    excluidos.Add(folio + " (no es una compra: el crédito de una devolución de mercancía no cubre un gasto)");
                    continue;
                }

                // Documents in another currency are left out; the credit only covers pesos.
                if (row["SaldoMoneda"] != DBNull.Value)
                {
                    excluidos.Add(folio + " (" + CreditoProveedorPlan.MotivoOtraMoneda(row["Moneda"]?.ToString()) + ")");
                    continue;
                }

                var saldo = row["SaldoPendiente"] == DBNull.Value ? 0m : Convert.ToDecimal(row["SaldoPendiente"]);

                if (importe > saldo)
                {
                    reclamo = $"Al documento {folio} se le están aplicando {importe:C2} y solo debe {saldo:C2}." +
                              Environment.NewLine + Environment.NewLine +
                              "Corrija el importe de ese renglón.";
                    // On the first overdrawn amount it stops and returns the partial list. The
                    // caller checks reclamo before using destinos.
                    return destinos;
                }

                if (!linea.EnLaVista)
                    fueraDelFiltro.Add($"{folio} por {importe:C2}");

                destinos.Add((Convert.ToInt32(row["IdDocumento"]), importe));
            }

            return destinos;
        }

        /// <summary>
        /// El <i>único</i> recorrido del grid: trae las filas visibles y las que el filtro
        /// escondió y se las deja al llamador en una sola pasada con su importe.
        /// </summary>
        private List<RenglonAplicado> RenglonesConImporte()
        {
            var resultado = new List<RenglonAplicado>();

            try { gridDocumentos.ForceInitialize(); } catch (Exception ex) { AppLogger.Debug($"[FrmAplicarPagoProveedor] {ex.Message}"); }

            // Primero las filas que la vista enseña; luego las que el filtro escondió.
            var filasEnLaVista = new HashSet<DataRow>();
            // The visible rows go first, to mark them as in view. Any row in the table that is not
            // among them was hidden by the filter and is collected in the second pass.
            for (int i = 0; i < viewDocumentos.DataRowCount; i++)
            {
                var fila = viewDocumentos.GetDataRow(i);
                if (fila is null)
                    continue;

                filasEnLaVista.Add(fila);

                if (ImporteCapturado(fila) is { } importe)
                    resultado.Add(new RenglonAplicado(fila, importe, true));
            }

            foreach (DataRow fila in _dt.Rows)
            {
                if (filasEnLaVista.Contains(fila)) continue;

                if (ImporteCapturado(fila) is { } importe)
                    resultado.Add(new RenglonAplicado(fila, importe, false));
            }

            return resultado;
        }

        /// <summary>El importe capturado en un renglón, o <c>null</c> si no se le capturó nada.</summary>
        internal static decimal? ImporteCapturado(DataRow row)
        {
            // Deleted or detached rows cannot be read by column, so they are skipped.
            if (row.RowState is DataRowState.Deleted or DataRowState.Detached) return null;
            if (row["AplicarImporte"] == DBNull.Value) return null;

            var importe = Convert.ToDecimal(row["AplicarImporte"]);
            // Zero and negative values count as "nothing captured", so they neither add to the
            // total nor become applications.
            return importe > 0 ? importe : null;
        }

        /// <summary>La advertencia de qué se pagó pese al filtro puesto.</summary>
        private static string NotaFueraDelFiltro(List<string> fueraDelFiltro)
        {
            if (fueraDelFiltro.Count == 0) return "";

            return Environment.NewLine + Environment.NewLine +
                   "Incluye renglones que el filtro de la lista NO está enseñando:" + Environment.NewLine +
                   "  • " + string.Join(Environment.NewLine + "  • ", fueraDelFiltro.Take(8)) +
                   (fueraDelFiltro.Count > 8 ? Environment.NewLine + $"  • … y {fueraDelFiltro.Count - 8} más" : "") +
                   Environment.NewLine + Environment.NewLine +
                   "Se incluyen a propósito: lo capturado no se descarta por un filtro. Para dejarlos fuera, " +
                   "quite el filtro de la lista y ponga su importe en cero.";
        }

        // ---------------------------------------------------------------------
        // Eventos de entorno
        // ---------------------------------------------------------------------

        /// <summary>
        /// Pinta lo vencido en rojo, lo que vence en 7 días en amarillo y lo que vence
        /// en 30 días en verde.
        /// </summary>
        private void viewDocumentos_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            var row = viewDocumentos.GetDataRow(e.RowHandle);
            if (row is null) return;

            bool esVencido = row["EsVencido"] != DBNull.Value && Convert.ToBoolean(row["EsVencido"]);
            int dias = row["DiasRestantes"] != DBNull.Value ? Convert.ToInt32(row["DiasRestantes"]) : 999;

            // Overdue takes priority over days. Up to 7 days is an alert, up to 30 is good, and
            // anything else is left unpainted.
            var prioridad = esVencido ? (Color?)ColorSemantico.Malo
                          : dias <= 7 ? ColorSemantico.Alerta
                          : dias <= 30 ? ColorSemantico.Bueno
                          : null;
            if (prioridad is not { } semaforo) return;

            var (fondo, texto) = ColorSemantico.Suave(semaforo);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        private void viewDocumentos_ShownEditor(object sender, EventArgs e)
        {
            ProponerImporteEnCelda();
        }

        /// <summary>
        /// Cada celda de «A Aplicar» recién entrada propone el saldo completo del documento.
        /// </summary>
        private void ProponerImporteEnCelda()
        {
            try
            {
                var view = viewDocumentos;
                if (view.FocusedColumn?.FieldName != "AplicarImporte") return;

                var editor = view.ActiveEditor;
                if (editor is null) return;

                // El cajero ya tecleó algo: no se le reemplaza.
                if ((editor.EditValue is null || editor.EditValue == DBNull.Value ? 0m : Convert.ToDecimal(editor.EditValue)) > 0)
                {
                    editor.SelectAll();
                    return;
                }

                object? s = view.GetFocusedRowCellValue("SaldoPendiente");
                decimal saldo = s is null || s == DBNull.Value ? 0m : Convert.ToDecimal(s);
                // Documents in another currency with no rate for today have SaldoPendiente 0, so
                // nothing is proposed for them.
                if (saldo <= 0) return;

                // Truncado al centavo.
                editor.EditValue = Math.Floor(saldo * 100m) / 100m;
                editor.SelectAll();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmAplicarPagoProveedor] proponer importe: {ex.Message}");
            }
        }

        private void viewDocumentos_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "AplicarImporte")
                ActualizarTotalAplicado();
        }

        private void spnMonto_EditValueChanged(object sender, EventArgs e)
            => ActualizarImporteMXN();

        private void cmbMoneda_EditValueChanged(object sender, EventArgs e)
        {
            var moneda = MonedaProveedor.Normalizar(cmbMoneda.Text);

            // Pesos always go at 1. Another currency takes today's rate only if it is known;
            // otherwise the typed rate stays.
            if (MonedaProveedor.EsPesos(moneda))
                spnTipoCambio.Value = 1m;
            else if (_tcHoy.TryGetValue(moneda, out var tc) && tc is > 0)
                spnTipoCambio.Value = tc.Value;

            ActualizarImporteMXN();
            // Changing the currency changes which rate TipoCambioHoy uses, so the peso balances
            // are recalculated.
            RecalcularSaldosEnMoneda();
        }

        private void spnTipoCambio_EditValueChanged(object sender, EventArgs e)
        {
            ActualizarImporteMXN();
            RecalcularSaldosEnMoneda();
        }

        private async void btnAplicar_Click(object sender, EventArgs e)
        {
            await AplicarPagoAsync();
        }

        private void btnPorVencer_Click(object sender, EventArgs e)
            => PagarPorVencer();

        /// <summary>
        /// El usuario no cierra la ventana a medio registro.
        /// </summary>
        private void FrmAplicarPagoProveedor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closing by the user is blocked during registration; a close with any other
            // reason goes through.
            if (_registrando && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
        }
    }
}
