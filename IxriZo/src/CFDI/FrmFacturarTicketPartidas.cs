using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Recargas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Genera N facturas a partir de un mismo ticket, repartiendo sus renglones
    /// conforme indique el operador. Cada factura va a nombre de un cliente
    /// distinto y por tanto requiere capturar sus propios datos fiscales, razón
    /// por la que se pide N, no se calcula.
    /// </summary>
    public sealed partial class FrmFacturarTicketPartidas : XtraForm
    {
        private readonly int _idVenta;
        private readonly string _folio;
        private readonly int? _clienteTicket;

        private DataTable _dt = new DataTable();
        private int _minN = 2;
        private bool _operacionEnCurso;
        private RepositoryItemSpinEdit _spinFacturaRepo;

        public FrmFacturarTicketPartidas(int idVenta, string folio, int? clienteTicket)
        {
            InitializeComponent();
            _idVenta = idVenta;
            _folio = folio ?? string.Empty;
            _clienteTicket = clienteTicket;
            Text = "Facturar ticket en partidas — Folio " + _folio;
            ConfigurarUi();
        }

        /// <summary>
        /// El botón principal se pinta aparte del resto porque es la única acción
        /// irreversible de la pantalla: va en negrita.
        /// </summary>
        private void ConfigurarUi()
        {
            _btnGenerar.Appearance.Font = new Font("Tahoma", 9.5f, FontStyle.Bold);
            _btnGenerar.Appearance.Options.UseFont = true;
        }

        #region Carga / formulario

        /// <summary>
        /// Se carga en Shown y no en el constructor: la carga puede mostrar un
        /// MessageBox y cerrar el formulario, y eso no debe correrse antes de que
        /// el formulario esté visible.
        /// </summary>
        private void FrmFacturarTicketPartidas_Shown(object sender, EventArgs e) => CargarRenglones();

        private void _spinN_EditValueChanged(object sender, EventArgs e)
        {
            ClampAsignaciones();
            ActualizarResumen();
        }

        private void _btnRepartir_Click(object sender, EventArgs e)
        {
            RepartirEnOrden();
            ActualizarResumen();
        }

        private async void _btnGenerar_Click(object sender, EventArgs e)
            => await GenerarFacturasAsync();

        private void _btnCerrar_Click(object sender, EventArgs e) => Close();

        #endregion

        #region Datos

        /// <summary>
        /// Solo los renglones que realmente saldrán en una factura: los que no se
        /// facturan y los ya facturados quedan fuera. Un renglón que el timbrado
        /// de todas formas iba a descartar no puede repartirse.
        /// </summary>
        private void CargarRenglones()
        {
            try
            {
                // When the partial-invoice table exists, lines already linked to a saved partial
                // invoice are excluded. Without the table, every billable line of the sale is
                // offered.
                string soloSinFacturar =
                    FacturaParcialService.Existe()
                        ? " AND NOT EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle m" +
                          " WHERE m.IdVenta = dv.IdVenta AND m.LineaVenta = dv.Linea)"
                        : string.Empty;

                string sql = $@"
SELECT dv.Linea,
       ISNULL(a.Clave, '') AS Clave,
       ISNULL(a.Nombre, dv.Descripcion) AS Articulo,
       ISNULL(dv.Cantidad, 0) AS Cantidad,
       ISNULL(dv.Subtotal, 0) AS Subtotal,
       ISNULL(dv.IVA, 0) AS IVA,
       ISNULL(dv.Total, 0) AS Total
FROM DetalleVentas dv
LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo
WHERE dv.IdVenta = @v{soloSinFacturar}
  AND {FacturaRecarga.CondicionSeFacturaSql("a")}
ORDER BY dv.Linea";

                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@v", _idVenta);
                _dt = new DataTable("Renglones");
                new SqlDataAdapter(cmd).Fill(_dt);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmFacturarTicketPartidas.CargarRenglones", ex);
                XtraMessageBox.Show("Error al cargar los renglones del ticket:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            int total = _dt.Rows.Count;

            if (total == 0)
            {
                XtraMessageBox.Show("El ticket no tiene renglones disponibles para facturar.",
                    "Sin renglones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            if (total < 2)
            {
                XtraMessageBox.Show(
                    "El ticket solo tiene un renglón disponible; use la facturación normal del ticket.\n" +
                    "Facturar en partidas requiere al menos 2 renglones.",
                    "Un solo renglón", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            // The Factura column is added after Fill, so it does not come from the query. Every
            // row starts at 1 before RepartirEnOrden overwrites it.
            _dt.Columns.Add("Factura", typeof(int));
            foreach (DataRow r in _dt.Rows) r["Factura"] = 1;

            _minN = 2;
            // MinValue is set before MaxValue and EditValue. With at least 2 rows, N therefore
            // ranges from 2 to the row count. For example, 5 rows allow N of 2 through 5.
            _spinN.Properties.MinValue = _minN;
            _spinN.Properties.MaxValue = total;
            // Assigning EditValue raises EditValueChanged, which runs the clamp and summary before
            // the grid is bound. The distribution that matters comes from the calls below.
            _spinN.EditValue = Math.Min(2, total);

            _grid.DataSource = _dt;
            ConfigurarColumnas();
            RepartirEnOrden();
            ActualizarResumen();
        }

        private void ConfigurarColumnas()
        {
            _view.PopulateColumns();
            imt("Linea", "#", 40, true);
            imt("Clave", "Clave", 90, true);
            imt("Articulo", "Artículo", 300, true);
            imt("Cantidad", "Cant.", 70, true, "N2");
            imt("Subtotal", "Subtotal", 90, true, "N2");
            imt("IVA", "IVA", 80, true, "N2");
            imt("Total", "Total", 90, true, "N2");

            var colF = _view.Columns["Factura"];
            if (colF != null)
            {
                colF.Caption = "Factura #";
                colF.Width = 90;
                colF.Visible = true;
                colF.OptionsColumn.AllowEdit = true;

                var spin = new RepositoryItemSpinEdit();
                spin.IsFloatValue = false;
                spin.MinValue = 1;
                // The cell editor's maximum tracks N. RepartirEnOrden and ClampAsignaciones update
                // it whenever N changes, so a cell can never accept an invoice number above N.
                spin.MaxValue = ObtenerN();
                _grid.RepositoryItems.Add(spin);
                colF.ColumnEdit = spin;
                _spinFacturaRepo = spin;
            }

            // This handler is attached once per load. Because CargarRenglones runs again after
            // every batch, repeated runs add more handlers, and each one triggers the same summary
            // refresh.
            _view.CellValueChanged += (_, _) => ActualizarResumen();
        }

        private int ObtenerN()
        {
            int n = Convert.ToInt32(_spinN.EditValue ?? 2);
            // A null EditValue falls back to 2, and any result below 1 becomes 1. This keeps the
            // modulo in RepartirEnOrden from dividing by zero.
            return Math.Max(1, n);
        }

        /// <summary>
        /// Reparto automático por defecto: renglón 1 → F1, 2 → F2, …, N+1 → F1…
        /// Garantiza que toda factura quede con al menos un renglón y que todos
        /// los renglones se usen, sin pensarlo el operador. A partir de ahí la
        /// división es suya.
        /// </summary>
        private void RepartirEnOrden()
        {
            _view.CloseEditor();
            int n = ObtenerN();
            if (_spinFacturaRepo != null) _spinFacturaRepo.MaxValue = n;
            for (int i = 0; i < _dt.Rows.Count; i++)
                _dt.Rows[i]["Factura"] = i % n + 1;
            _view.RefreshData();
        }

        private void ClampAsignaciones()
        {
            _view.CloseEditor();
            int n = ObtenerN();
            if (_spinFacturaRepo != null) _spinFacturaRepo.MaxValue = n;
            foreach (DataRow r in _dt.Rows)
            {
                // A null assignment is treated as 1. Values outside 1..N are pulled to the nearest
                // bound instead of being redistributed, so lowering N can leave some invoices
                // empty. ValidarParticion rejects that case.
                int f = r["Factura"] == DBNull.Value ? 1 : Convert.ToInt32(r["Factura"]);
                if (f > n) r["Factura"] = n;
                if (f < 1) r["Factura"] = 1;
            }
            _view.RefreshData();
        }

        /// <summary>
        /// Resumen "F1: x art. $total    F2: …" con número de renglones e importe
        /// total por factura, para que el operador vea el reparto antes de generar.
        /// </summary>
        private void ActualizarResumen()
        {
            int n = ObtenerN();
            var porFactura = new Dictionary<int, (decimal sub, decimal tot, int art)>();
            for (int f = 1; f <= n; f++) porFactura[f] = (0m, 0m, 0);

            foreach (DataRow r in _dt.Rows)
            {
                // Here null maps to 0 and is skipped, so an unassigned or out-of-range row counts
                // toward no invoice in the summary.
                int f = r["Factura"] == DBNull.Value ? 0 : Convert.ToInt32(r["Factura"]);
                if (f < 1 || f > n) continue;
                decimal sub = r["Subtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Subtotal"]);
                decimal tot = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                var p = porFactura[f];
                porFactura[f] = (p.sub + sub, p.tot + tot, p.art + 1);
            }

            _lblResumen.Text = string.Join("    ",
                Enumerable.Range(1, n).Select(f =>
                    $"F{f}: {porFactura[f].art} art. $" +
                    porFactura[f].tot.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)));
        }

        #endregion

        #region Generación

        /// <summary>
        /// Qué dice el ticket de cobrarse, decidido por el saldo y los cobros
        /// reales.
        ///
        /// Si el saldo no se puede leer, devuelve <c>null</c>: nunca se debe
        /// imponer un método de pago cuando el sistema no sabe si la venta se
        /// liquidó o no.
        /// </summary>
        private MetodoPagoTicket.Decision? DecidirMetodoDelTicket()
        {
            var saldos = SaldosVentaSql.Obtener(new[] { _idVenta },
                out bool errorLectura, out bool _);
            // On a read error the method returns null before cobros are queried, so no payment
            // method is proposed. The discarded out flag is not consulted.
            if (errorLectura) return null;

            var cobros = CobrosVentaSql.ObtenerLote(new[] { _idVenta });
            return MetodoPagoTicket.Decidir(
                saldos.TryGetValue(_idVenta, out var s) ? s : 0m,
                cobros.TryGetValue(_idVenta, out var c) ? c : null);
        }

        /// <summary>
        /// Captura los datos de cada factura, guarda y timbra. Si se cancela la
        /// captura de una, se deja decidir si seguir; si una no puede timbrarse,
        /// se avisa y se detiene el proceso. Lo ya guardado queda íntegro y se
        /// factura lo restante más tarde desde el módulo de Facturas.
        /// </summary>
        private async Task GenerarFacturasAsync()
        {
            // This guard, together with CambiarEstado(true) below, keeps a second click from
            // starting an overlapping batch while the first is awaiting stamping. The flag is only
            // set after validation and confirmation pass.
            if (_operacionEnCurso) return;
            // CloseEditor commits a value still being typed in a Factura cell, so validation sees
            // the operator's last change.
            _view.CloseEditor();

            int n = ObtenerN();
            if (!ValidarParticion(n, out string error, out var asignacion))
            {
                XtraMessageBox.Show(error, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var conf = XtraMessageBox.Show(
                $"Se generarán {n} factura(s) del ticket {_folio}, cada una pidiendo sus datos.\n\n¿Continuar?",
                "Facturar en partidas", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (conf != DialogResult.Yes) return;

            CambiarEstado(true);
            try
            {
                // Se lee una vez y vale para todas las facturas: son del mismo
                // ticket, así que el ticket no puede decir «ya está cobrado» para
                // la primera y «pendiente» para la segunda.
                MetodoPagoTicket.Decision? decisionTicket = DecidirMetodoDelTicket();
                if (decisionTicket == null)
                    XtraMessageBox.Show(
                        "No se pudo leer el saldo del ticket, así que el sistema no puede proponer " +
                        "el método de pago.\n\n" +
                        "Revise cada factura: PUE con la forma con la que se cobró si ya está pagado; " +
                        "PPD con forma 99 si queda saldo.",
                        "Facturar en partidas", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                for (int f = 1; f <= n; f++)
                {
                    var lineas = asignacion[f];

                    _lblEstado.Text = $"Factura {f} de {n}: capturando datos del receptor...";
                    using (var dlg = new FrmDatosReceptorCfdi(_clienteTicket,
                        $"Factura {f} de {n} — Folio {_folio}", decisionTicket))
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            var abortar = XtraMessageBox.Show(
                                $"Canceló la captura de la factura {f}.\n\n" +
                                $"¿Abortar la generación de las facturas restantes?\n" +
                                $"(Las facturas ya generadas NO se deshacen; el remanente puede facturarse después.)",
                                "Abortar", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (abortar == DialogResult.Yes)
                            {
                                _lblEstado.Text = $"Proceso detenido en la factura {f}.";
                                break;
                            }
                            // Repetir la misma factura capturando de nuevo.
                            f--;
                            continue;
                        }

                        var datos = new DatosFacturaParcial
                        {
                            IdVenta            = _idVenta,
                            IdCliente          = dlg.IdClienteResuelto,
                            UsoCFDI            = dlg.UsoCFDI,
                            FormaPago          = dlg.FormaPago,
                            MetodoPago         = dlg.MetodoPago,
                            LugarExpedicion    = ObtenerLugarExpedicion(),
                            Lineas             = lineas
                        };

                        _lblEstado.Text = $"Factura {f} de {n}: generando y timbrando...";

                        int idFactura = FacturaParcialService.GuardarFacturaParcial(datos);
                        // Task.Run keeps the stamping call off the UI thread. The awaited result
                        // is the task the service returns, because Task.Run unwraps a
                        // Func<Task<T>>. The save on the line above still runs on the UI thread.
                        TimbradoResult timbre = await Task.Run(() =>
                            new TimbradoService().TimbrarFacturaAsync(idFactura));

                        if (timbre.Exitoso)
                        {
                            _lblEstado.Text = $"Factura {f} de {n} timbrada (UUID {timbre.UUID}).";
                            try { new FacturaPrintService().ImprimirFactura(idFactura, true); }
                            catch { /* la impresión no debe abortar el lote */ }
                        }
                        else
                        {
                            XtraMessageBox.Show(
                                $"La factura {f} se guardó pero el timbrado falló:\n{timbre.Error}\n\n" +
                                "Puede reintentarla desde el módulo de Facturas. Se detiene el proceso.",
                                "Timbrado pendiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            _lblEstado.Text = $"Timbrado pendiente en la factura {f}. Proceso detenido.";
                            // Stopping here leaves earlier invoices and this saved but unstamped
                            // one in place. Nothing is rolled back, and the finally block's reload
                            // hides the lines already saved.
                            break;
                        }
                    }
                }

                XtraMessageBox.Show("Proceso de facturación en partidas finalizado.",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmFacturarTicketPartidas.GenerarFacturasAsync", ex);
                XtraMessageBox.Show("Error al generar las facturas:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                CambiarEstado(false);
                // Reloading after the batch also rebuilds the grid from the database. With the
                // unstamped-line filter active, lines already saved on invoices drop out, so a
                // second run offers only what remains. If fewer than two lines remain, the load
                // closes the form.
                CargarRenglones();   // refresca lo ya facturado: esos renglones ya no se ofrecen
            }
        }

        /// <summary>
        /// Valida la partición. Reporta cada anomalía con identificador de
        /// factura/renglón para que el operador pueda corregirla desde la grilla
        /// sin andar adivinando qué línea rompió el reparto.
        /// </summary>
        private bool ValidarParticion(int n, out string error,
            out Dictionary<int, List<int>> asignacion)
        {
            asignacion = new Dictionary<int, List<int>>();
            for (int f = 1; f <= n; f++) asignacion[f] = new List<int>();
            error = string.Empty;

            // Both N checks are repeated here even though the spinner limits already enforce them.
            // This guards the batch against an N that changed after loading.
            if (n < 2)
            {
                error = "Debe generar al menos 2 facturas.";
                return false;
            }
            if (_dt.Rows.Count < n)
            {
                error = "El número de facturas no puede superar el número de renglones disponibles.";
                return false;
            }

            foreach (DataRow r in _dt.Rows)
            {
                int linea = Convert.ToInt32(r["Linea"]);
                int f = r["Factura"] == DBNull.Value ? 0 : Convert.ToInt32(r["Factura"]);
                // The first invalid row stops validation, so the message names only that line
                // number.
                if (f < 1 || f > n)
                {
                    error = $"El renglón #{linea} no tiene una factura válida (1..{n}).";
                    return false;
                }
                // Assignments are stored by ticket Linea number, not by grid row index, and each
                // line lands in exactly one list.
                asignacion[f].Add(linea);
            }

            // Empty invoices are collected and reported together. For example, N=3 with every row
            // on F1 produces "F2, F3".
            var vacías = asignacion.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList();
            if (vacías.Count > 0)
            {
                error = "Estas facturas quedaron sin renglones: " +
                        string.Join(", ", vacías.Select(x => "F" + x)) +
                        ".\nCada factura debe llevar al menos un renglón (o reduzca N).";
                return false;
            }

            return true;
        }

        private static string ObtenerLugarExpedicion()
            => ConfigFacturacion.LugarExpedicion();

        /// <summary>
        /// Bloquea la captura mientras corre el timbrado para no generar N facturas a
        /// partir de un mismo ticket con operaciones solapadas por un doble clic.
        /// </summary>
        private void CambiarEstado(bool enCurso)
        {
            _operacionEnCurso = enCurso;
            UseWaitCursor = enCurso;
            _btnGenerar.Enabled = !enCurso;
            _btnRepartir.Enabled = !enCurso;
            _btnCerrar.Enabled = !enCurso;
            _spinN.Enabled = !enCurso;
            // Disabling Cerrar and grid editing keeps the form open and the assignment fixed while
            // invoices are saved and stamped.
            _view.OptionsBehavior.Editable = !enCurso;
        }

        #endregion

        #region Helpers

        private void imt(string campo, string cap, int ancho, bool visible, string fmt = "")
        {
            var c = _view.Columns[campo];
            if (c == null) return;
            c.Caption = cap;
            c.Width = ancho;
            c.Visible = visible;
            // Every column set up through this helper is read-only. Only Factura is made editable
            // separately.
            c.OptionsColumn.AllowEdit = false;
            if (!string.IsNullOrEmpty(fmt))
            {
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = fmt;
            }
        }

        #endregion
    }
}
