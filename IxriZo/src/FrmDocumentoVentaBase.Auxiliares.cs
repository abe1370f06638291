using IxriZo.Actualizacion;
using IxriZo.Articulos;
using IxriZo.Core.Datos;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Recargas;

namespace IxriZo
{
    // Forma base reutilizable para documentos de venta/compra POS.
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void ActualizarBotonCobroSimplificada()
        {
            // Only the simplified window has this two-step pay button; in other windows this does
            // nothing.
            if (!_ventanaSimplificada || btnAplicarPago == null) return;
            btnAplicarPago.Text = _cobrandoSimplificada ? "COBRAR  (Enter)" : "Cobrar  (Insert)";
            btnAplicarPago.ToolTip = _cobrandoSimplificada
                ? "Aplica los pagos capturados y termina la venta"
                : "Pasa a capturar el pago una vez revisado el ticket (Insert o Alt+C)";
        }

        private void GridViewPagosSimplificada_ShowingEditor(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Payment cells only become editable once the window is in payment mode; if that
            // cannot be entered, the edit is cancelled.
            if (!AsegurarEnCobro()) e.Cancel = true;
        }

        private void GridViewDetalleSimplificada_ShowingEditor(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Editing a ticket line leaves payment mode, because the captured payments may no
            // longer match the total.
            SalirDelCobroPorCambioDelTicket();
        }

        private bool TratarClaveComoEscaneo(string texto)
        {
            if (!_ventanaSimplificada || txtArticuloCodigo == null) return false;
            string clave = (texto ?? string.Empty).Trim();
            // Only a run of at least 8 digits counts as a scan; shorter or mixed text stays a
            // typed key and false is returned.
            if (clave.Length < 8 || !clave.All(char.IsDigit)) return false;

            // A scan changes the ticket, so payment capture is left before the article is looked
            // up.
            SalirDelCobroSimplificado();
            // The form's key box is cleared so the scanned code is not also handled as a typed
            // key.
            if (_txtClaveForma != null) _txtClaveForma.Text = string.Empty;
            txtArticuloCodigo.Text = clave;
            BuscarArticulo();
            txtArticuloCodigo.Focus();
            return true;
        }

        /// <summary>El visor del cliente muestra el último artículo del ticket, o el total durante el cobro.
        /// Si hay pagos capturados, muestra recibido o cambio.</summary>
        private void ActualizarVisorCliente(SaleTotals t)
        {
            try
            {
                if (EsCompra || _soloParaMedir) return;     // ni las mediciones ni las compras tocan el visor
                // The on-screen display is refreshed before checking whether the device service is
                // enabled, so screen mode works on its own.
                ActualizarVisorPantalla(t);
                if (!IxriZo.Dispositivos.VisorClienteService.Habilitado) return;
                if (dtDetalle == null || dtDetalle.Rows.Count == 0)
                {
                    IxriZo.Dispositivos.VisorClienteService.Reposo();
                    return;
                }
                bool enCobro = EnCobro;
                // Once there is any payment the display shows money: change when the payment
                // covers the total, otherwise the amount received so far.
                if (t.TotalPagado > 0m)
                {
                    if (t.TotalPagado >= t.Total) IxriZo.Dispositivos.VisorClienteService.Cambio(t.Cambio);
                    else IxriZo.Dispositivos.VisorClienteService.Recibido(t.TotalPagado);
                }
                else if (enCobro)
                {
                    IxriZo.Dispositivos.VisorClienteService.Total(t.Total);
                }
                else
                {
                    // Outside payment, the display shows the last row of the table, i.e. the most
                    // recently added line.
                    var r = dtDetalle.Rows[dtDetalle.Rows.Count - 1];
                    string desc = r["Descripcion"] != DBNull.Value ? Convert.ToString(r["Descripcion"]) ?? string.Empty : string.Empty;
                    decimal tot = r["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Total"]);
                    IxriZo.Dispositivos.VisorClienteService.Articulo(desc, tot);
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[VISOR] " + ex.Message); }
        }

        private void ActualizarVisorPantalla(SaleTotals t)
        {
            if (EsCompra) return;
            if (IxriZo.Dispositivos.VisorClienteService.Modo !=
                IxriZo.Dispositivos.VisorClienteService.ModoVisor.Pantalla) return;

            if (dtDetalle == null || dtDetalle.Rows.Count == 0)
            {
                IxriZo.Dispositivos.VisorClienteService.PantallaEnReposo(this);
                return;
            }

            var lineas = new System.Collections.Generic.List<IxriZo.Core.Dispositivos.LineaVisor>(dtDetalle.Rows.Count);
            foreach (DataRow r in dtDetalle.Rows)
                lineas.Add(new IxriZo.Core.Dispositivos.LineaVisor(
                    r["Descripcion"] == DBNull.Value ? string.Empty : Convert.ToString(r["Descripcion"]),
                    Dec(r, "Cantidad"), Dec(r, "PrecioUnitario"), Dec(r, "Descuento"), Dec(r, "Total")));

            // The total must be above zero so that an empty or zero-value ticket is not shown as
            // paid with change.
            bool cobrada = t.TotalPagado >= t.Total && t.Total > 0m;
            IxriZo.Dispositivos.VisorClienteService.MostrarVenta(
                lineas,
                cobrada ? t.Cambio : t.Total,
                cobrada ? "SU CAMBIO" : "TOTAL A PAGAR",
                this);
        }

        /// <summary>
        /// Missing columns and nulls read as 0 so a partial table can still be sent to the display.
        /// </summary>
        private static decimal Dec(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToDecimal(r[col]) : 0m;

        /// <summary>Cantidad sobre la que se evalúa el escalón de volumen. Sin grupos de volumen vigentes
        /// es la cantidad del artículo en el carrito más la que se captura; con grupos, la calcula
        /// <c>VolumenAgrupado</c> sumando los renglones que comparten grupo.</summary>
        private decimal CantidadParaEscalon(int idArticulo, decimal extra = 0m)
        {
            // Sales with no volume group, purchases, and any failure all fall back to this
            // quantity; a pricing lookup error never blocks the sale.
            decimal miCantidad = CantidadEnCarrito(idArticulo) + extra;
            if (EsCompra || idArticulo <= 0) return miCantidad;

            List<IxriZo.Precios.GrupoVolumen> grupos;
            try { grupos = IxriZo.Precios.GruposVolumenRepo.Vigentes(); }
            catch { return miCantidad; }
            if (grupos.Count == 0 || GruposVolumenDe(idArticulo, grupos).Count == 0)
                return miCantidad;

            try
            {
                var reglon = new List<Core.Ventas.VolumenAgrupado.Renglon>();
                int i = 0;
                foreach (DataRow r in dtDetalle.Rows)
                {
                    // Deleted or detached rows would throw when their fields are read, and they no
                    // longer belong to the ticket.
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                    if (r["ArticuloId"] == DBNull.Value) continue;
                    int id = Convert.ToInt32(r["ArticuloId"]);
                    if (id <= 0) continue;
                    decimal c = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    reglon.Add(new Core.Ventas.VolumenAgrupado.Renglon(i++, id, c,
                        IxriZo.Articulos.UnidadesArticulo.Obtener(id).Salida));
                }
                // The extra row is indexed after every real row, so its Indice is unique and the
                // First lookup below finds exactly the row being captured.
                int indice = i;
                // The pending capture is added as its own row with only the extra quantity, since
                // what is already in the cart was counted above.
                reglon.Add(new Core.Ventas.VolumenAgrupado.Renglon(
                    indice, idArticulo, extra, IxriZo.Articulos.UnidadesArticulo.Obtener(idArticulo).Salida));

                decimal volumen = Core.Ventas.VolumenAgrupado.Calcular(reglon, id => GruposVolumenDe(id, grupos),
                        grupos.Select(g => new Core.Ventas.VolumenAgrupado.Grupo(g.Id, g.Orden)),
                        IxriZo.Precios.GruposVolumenRepo.Traslape)
                    .First(x => x.Indice == indice).CantidadParaEscalon;
                // El escalón nunca vale menos que la cantidad del propio artículo.
                return Math.Max(miCantidad, volumen);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm.VolumenGrupo] " + ex.Message);
                return miCantidad;
            }
        }

        /// <summary>Grupos de volumen a los que pertenece el artículo, según su clasificación.</summary>
        private IReadOnlyList<int> GruposVolumenDe(int idArticulo, List<IxriZo.Precios.GrupoVolumen> grupos)
        {
            if (grupos.Count == 0 || idArticulo <= 0) return Array.Empty<int>();
            var miembros = grupos.SelectMany(g => g.Miembros);
            return IxriZo.Core.Ventas.VolumenAgrupado.GruposDe(
                IxriZo.Precios.AgrupadorArticulosRepo.Clasificacion(idArticulo), miembros);
        }

        private List<int> ArticulosDelMismoGrupoVolumen(int idArticulo)
        {
            if (EsCompra || idArticulo <= 0 || dtDetalle == null) return new List<int>();

            try
            {
                List<IxriZo.Precios.GrupoVolumen> grupos = IxriZo.Precios.GruposVolumenRepo.Vigentes();
                IReadOnlyList<int> mios = GruposVolumenDe(idArticulo, grupos);
                if (mios.Count == 0) return new List<int>();

                // The article is always first in the returned list; an empty list means it has no
                // volume group or the lookup failed.
                var hermanos = new List<int> { idArticulo };
                var vistos = new HashSet<int>();
                foreach (DataRow r in dtDetalle.Rows)
                {
                    if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached) continue;
                    if (r["ArticuloId"] == DBNull.Value) continue;
                    int id = Convert.ToInt32(r["ArticuloId"]);
                    // The article itself is skipped because it already heads the list, and vistos
                    // keeps an article on several rows from being added twice.
                    if (id <= 0 || id == idArticulo || !vistos.Add(id)) continue;

                    // Un renglón cuenta como compañero sólo si comparte algún grupo de volumen con el artículo.
                    if (GruposVolumenDe(id, grupos).Intersect(mios).Any())
                        hermanos.Add(id);
                }
                return hermanos;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm.VolumenGrupo] compañeros: " + ex.Message);
                return new List<int>();
            }
        }

        /// <summary>
        /// -1 marks a value that has not been worked out yet.
        /// </summary>
        private static int _fuenteSkuExacta = -1;
        private static int _fuenteSkuRespaldo = -1;
        /// <summary>
        /// The column-existence caches are static, so they are shared by every form instance for
        /// the whole process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cacheColIeps = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> _cacheColCantAux = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> _cacheColTallaDet = new();
        private static readonly ConcurrentDictionary<string, bool> _cacheColNivelLista = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> _cacheColumnaExiste =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> _columnaExisteEnTrx =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<int, string> _nombresAxB = new();

        private LabelControl Etiqueta(string texto, Font? letraRotulo)
        {
            var lbl = new LabelControl { Text = texto, AutoSizeMode = LabelAutoSizeMode.Default,
                Margin = new Padding(0, 6, 4, 0) };
            if (letraRotulo != null) { lbl.Appearance.Font = letraRotulo; lbl.Appearance.Options.UseFont = true; }
            return lbl;
        }

        private TextEdit CampoPieBajo(string nombre, Font? letraCampo)
        {
            // Width follows the discount box so the footer fields line up; 60 is used if that box
            // does not exist.
            var te = new TextEdit { Name = nombre, Width = txtDescuento?.Width ?? 60,
                Margin = new Padding(0, 3, 10, 0) };
            if (letraCampo != null)
            {
                te.Properties.Appearance.Font = letraCampo;
                te.Properties.Appearance.Options.UseFont = true;
            }
            // Footer fields are display only and skipped by Tab; they still get
            // CampoFranja_KeyDown for keyboard handling.
            te.Properties.ReadOnly = true;
            te.TabStop = false;
            te.KeyDown += CampoFranja_KeyDown;
            return te;
        }

        /// <summary>Rótulo del almacén de un lote.</summary>
        internal static string TextoAlmacenCondicion(IxriZo.Trazabilidad.Lote l)
            => string.IsNullOrWhiteSpace(l.Almacen) ? "sin almacén registrado" : "en «" + l.Almacen + "»";

        internal static void EstiloLineaVisual(LabelControl lbl)
        {
            if (lbl == null) return;
            lbl.Appearance.ForeColor = TemaTouch.AzulFuerte;
            lbl.Appearance.Options.UseForeColor = true;
        }

        internal static void EstiloLineaBloqueo(LabelControl lbl, Color c)
        {
            if (lbl == null) return;
            lbl.Appearance.ForeColor = c;
            lbl.Appearance.Options.UseForeColor = true;
            lbl.Appearance.Font = TemaTouch.Fuente(24f, true);
            lbl.Appearance.Options.UseFont = true;
        }

        private decimal MontoPagoDeOrden(string oid)
        {
            // With no terminal-order column there is nothing to match, so 0 is returned; the first
            // matching row's amount wins.
            if (!dtPagos.Columns.Contains("OrderIdTerminal")) return 0m;
            foreach (DataRow rr in dtPagos.Rows)
            {
                if (rr.RowState == DataRowState.Deleted) continue;
                // Order ids match without regard to case.
                if (string.Equals(LeerColTexto(rr, "OrderIdTerminal"), oid, StringComparison.OrdinalIgnoreCase)
                    && rr.Table.Columns.Contains("Monto") && rr["Monto"] != DBNull.Value)
                    return Convert.ToDecimal(rr["Monto"]);
            }
            return 0m;
        }

        private static void AgregarParametroQ(string? col, string parametro, object? valor, List<string> nombres, List<string> parametros, SqlCommand cmd)
        {
            if (col == null) return;
            // The column name is wrapped in brackets, not passed as a parameter; a null column
            // leaves the command untouched.
            nombres.Add("[" + col + "]");
            parametros.Add(parametro);
            // A null value is sent as DBNull so the column is written as SQL NULL.
            cmd.Parameters.AddWithValue(parametro, valor ?? DBNull.Value);
        }

        private static void AgregarParametroH(string? col, string parametro, object? valor, List<string> nombres, List<string> parametros, SqlCommand cmd)
        {
            if (col == null) return;
            nombres.Add("[" + col + "]");
            parametros.Add(parametro);
            cmd.Parameters.AddWithValue(parametro, valor ?? DBNull.Value);
        }

        private static string ClausulaFiltro(string? expr, string q2)
        {
            return TextoBusqueda.ClausulaRowFilter(expr, q2);
        }

        /// <summary>Nombre de la promoción, en caché mientras viva el proceso.</summary>
        internal static string NombreAB_Cache(int id)
            => _nombresAxB.GetOrAdd(id, static k => IxriZo.Precios.PromocionesConsumoService.Nombre('A', k));

        private void LayoutAdaptable_Cambio(object s, EventArgs e)
        {
            AjustarLayoutAdaptable();
        }

        private void AgregarAlApilado(Control c, int w, int h, Control stack)
        {
            if (c == null) return;
            // Margin and size go through Esc so stacked controls scale the same as the rest of the
            // layout.
            c.Margin = new Padding(0, 0, 0, Esc(6));
            c.Width = Esc(w);
            c.Height = Esc(h);
            stack.Controls.Add(c);
        }

        /// <summary>
        /// Holds one top-up charged on the ticket together with the rows it added, so those rows
        /// can be found again; Quitada marks one that was removed.
        /// </summary>
        private sealed class RecargaDelTicket
        {
            public RecargaDelTicket(string terminalId, int invoiceNo, decimal monto, decimal comision, string referencia, OrigenCobroRecarga origen)
            {
                // Null text values are stored as empty strings so callers never need null checks.
                TerminalId = terminalId ?? string.Empty;
                InvoiceNo = invoiceNo;
                Monto = monto;
                Comision = comision;
                Referencia = referencia ?? string.Empty;
                Origen = origen;
            }

            public string TerminalId { get; }
            public int InvoiceNo { get; }
            public decimal Monto { get; }
            public decimal Comision { get; }
            public string Referencia { get; }
            public OrigenCobroRecarga Origen { get; }
            public DataRow? RenglonMonto { get; set; }
            public DataRow? RenglonComision { get; set; }
            public bool ComisionEnRenglonMonto { get; set; }
            public bool Quitada { get; set; }
        }

        internal sealed record DatosRecargaTicket(
            string TerminalId,
            string InvoiceNo,
            decimal Monto,
            decimal Comision,
            string Categoria,
            string Referencia,
            string Producto,
            string Autorizacion,
            string TransactionId,
            OrigenCobroRecarga Origen);

#if false // CapturaFranjaEnCurso está completa en FrmDocumentoVentaBase.CapturaFranja.cs
        private sealed class CapturaFranjaEnCurso
        {
            public Articulo Articulo;
            public Action<decimal> Continuar;
            public CampoFranja Actual;
            public decimal Cantidad;
            public decimal PrecioPropuesto;
            public decimal CantidadPreciada;
            public IReadOnlyList<CampoFranja> Campos = Array.Empty<CampoFranja>();
            public string Codigo = string.Empty;
            /// <summary>
            /// Keyed by each field's editor, so every field of the band keeps its own three flags
            /// during capture.
            /// </summary>
            public readonly Dictionary<TextEdit, (bool, bool, bool)> Estado = new Dictionary<TextEdit, (bool, bool, bool)>();
            /// <summary>
            /// -1 means no field has taken focus yet.
            /// </summary>
            public long EnfocadoEn = -1L;
            public string TextoAlEnfocar = string.Empty;
        }
#endif

        private readonly partial record struct SaleTotals : IEquatable<SaleTotals>
        {
            private readonly decimal _subtotal;
            private readonly decimal _descuento;
            private readonly decimal _iva;
            private readonly decimal _ieps;
            private readonly decimal _total;
            private readonly decimal _totalPagado;
            private readonly decimal _cambio;
            private readonly decimal _faltante;
            private readonly decimal _articulos;
        }
    }
}
