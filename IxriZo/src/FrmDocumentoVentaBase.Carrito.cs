/*
 * Adds a captured article to the sale or purchase detail table and supports the form's SKU picker,
 * checkout and client search dialogs. AgregarPartidaDeArticulo first resolves equivalents,
 * prescription, lot or roll, and kit. It then picks the price and applies any line discount, offer
 * or combo. Finally it merges the quantity into a matching row of dtDetalle or adds a new one.
 * After that it reprices by volume, reconciles combos, recalculates taxes and totals, and resets
 * the capture fields. The methods share dtDetalle, _clienteIdSeleccionado, the values held by
 * VentaCantidadHelper and the capture text boxes. CargarBuscadorClientes queries the Clientes
 * table and preselects the current client; SeleccionarClienteBuscador assigns the chosen row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Clientes;
using IxriZo.Core.Datos;
using IxriZo.Core.Inventario;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Trazabilidad;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        #region Carrito acumulable

        /// <summary>
        /// Precio base del escalon que corresponde a la cantidad indicada.
        /// </summary>
        private decimal PrecioPorCantidadEscalonada(int idArticulo, decimal cantidad)
        {
            // The quantity first goes through CantidadParaEscalon, and that result, not the raw
            // quantity, is priced by PrecioPorCantidadBase.
            return PrecioPorCantidadBase(idArticulo, CantidadParaEscalon(idArticulo, cantidad));
        }

        /// <summary>
        /// Agrega al detalle la partida capturada del articulo: resuelve
        /// equivalentes, receta, lote/rollo, kit, precio, descuento de linea,
        /// oferta y combo; si ya hay una fila igual (mismo precio, talla,
        /// combo y unidad) suma la cantidad en ella, si no crea una fila nueva.
        /// </summary>
        private void AgregarPartidaDeArticulo(int idArticulo, decimal cantidad, string sku,
            string descripcion, string unidad, string objetoImpArticulo, bool esPesable,
            decimal precioBase, decimal tasaIvaArticulo, bool requiereReceta,
            ArticuloSnapshot snapArticulo, int? idArticuloTalla,
            bool montoPrevioUsado, decimal montoObjetivo,
            decimal precioManualEntrante, string descripcionManualEntrante,
            bool partidaDeRecargaEntrante)
        {
            // Used on the lot, roll, purchase-piece and kit abort paths so the cashier can scan
            // again right away; the equivalent and prescription exits do not call it.
            void LimpiarCodigo()
            {
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
            }

            // Stays null unless KitVenta.PrecioConCambios fills it by ref when a kit adjustment
            // changes the price.
            string cambiosKit = null;
            // A negative captured percentage means none was captured; otherwise it replaces the
            // article rate, so 16 becomes 0.16.
            if (VentaCantidadHelper.IvaPctCapturado >= 0m)
                tasaIvaArticulo = VentaCantidadHelper.IvaPctCapturado / 100m;
            // -1 marks that no IEPS rate was captured, and only a rate of zero or more is written
            // to IepsTasaLinea on a new row.
            decimal tasaIeps = VentaCantidadHelper.IepsPctCapturado >= 0m
                ? VentaCantidadHelper.IepsPctCapturado / 100m
                : -1m;

            decimal precioCapturado = VentaCantidadHelper.PrecioUnitarioCapturado;
            bool precioFueManual = VentaCantidadHelper.PrecioFueCapturadoManualmente;
            // A positive incoming manual price wins over the helper's captured price and marks the
            // line as manually priced.
            if (precioManualEntrante > 0m)
            {
                precioCapturado = precioManualEntrante;
                precioFueManual = true;
            }
            if (!string.IsNullOrEmpty(descripcionManualEntrante))
                descripcion = descripcionManualEntrante;

            // When equivalents take over, nothing is added here; if they return a code, it goes
            // into the code box and the article search starts again from it.
            if (IntentarResolverConEquivalentes(idArticulo, cantidad, out string codigoEquivalente, idArticuloTalla))
            {
                if (!string.IsNullOrWhiteSpace(codigoEquivalente))
                {
                    txtArticuloCodigo.Text = codigoEquivalente;
                    BuscarArticulo();
                }
                return;
            }

            // Receta: las compras no la piden; el cliente puede estar exento.
            bool recetaExenta = false;
            string motivoExencion = string.Empty;
            RecetaDePartida receta = null;
            // Purchases never require a prescription.
            if (EsCompra)
                requiereReceta = false;
            // An exempt client clears the requirement, but the exemption flag and its reason are
            // still written to the new row later.
            if (requiereReceta && RecetaExentaPorCliente(idArticulo, out string motivo))
            {
                recetaExenta = true;
                motivoExencion = motivo;
                requiereReceta = false;
            }
            // A null prescription cancels the whole capture and leaves the code box untouched.
            if (requiereReceta && DocumentoSurteReceta())
            {
                receta = PedirReceta(idArticulo, cantidad, descripcion, null);
                if (receta == null) return;
            }

            // Lote / rollo de la salida.
            int idLote = 0;
            string lote = string.Empty;
            bool lotePeps = false;
            // Both lists start empty so the later Count checks work when no lot or roll was
            // resolved.
            var cortes = new List<CorteRollo>();
            var lotesAdicionales = new List<CorteRollo>();
            // Rolls are cut only on sales; purchases of roll articles go through the piece branch
            // further down.
            bool esRollo = !EsCompra && RolloService.EsArticuloPorRollo(snapArticulo);
            if (esRollo)
            {
                ResolucionRollo resolucion = ResolverCorteRolloPos(idArticulo, descripcion, cantidad, out cortes);
                if (resolucion == ResolucionRollo.Cancelado)
                {
                    LimpiarCodigo();
                    return;
                }
                // With no pieces available the line continues as a normal one, and because the lot
                // branch is an else-if, no lot is chosen for it.
                if (resolucion == ResolucionRollo.SinPiezas)
                {
                    esRollo = false;
                }
                else
                {
                    // The first cut becomes this row, and its meters replace the captured
                    // quantity; any further cuts are added as extra rows after the row is placed.
                    idLote = cortes[0].IdLote;
                    lote = cortes[0].NumeroRollo;
                    cantidad = cortes[0].Metros;
                }
            }
            else if (!EsCompra && (snapArticulo.ManejeLote || snapArticulo.ManejeCaducidad))
            {
                // In FIFO mode no specific lot is stored: idLote stays 0 and the lot text is the
                // PEPS marker, so the row can still merge with an equal one.
                if (SalidaCaducidadPeps())
                {
                    if (!RevisarLoteCaducadoPeps(idArticulo, descripcion, ref cantidad))
                    {
                        LimpiarCodigo();
                        return;
                    }
                    lotePeps = true;
                    lote = "PEPS";
                }
                else if (!ResolverLoteVentaPos(idArticulo, descripcion, ref cantidad, out idLote, out lote, out lotesAdicionales))
                {
                    LimpiarCodigo();
                    return;
                }
            }
            // Several lots are turned into a cut list so the same extra-row path as rolls handles
            // them. The list starts with the chosen lot and its possibly adjusted quantity,
            // followed by the additional lots.
            if (!esRollo && lotesAdicionales.Count > 0 && idLote > 0)
            {
                cortes = new List<CorteRollo>
                {
                    new CorteRollo(idLote, lote, cantidad, 0m, false, false, string.Empty, false, false)
                };
                cortes.AddRange(lotesAdicionales);
            }

            // Piezas de rollo en compras.
            IReadOnlyList<AltaRolloDto> piezasCompra = Array.Empty<AltaRolloDto>();
            bool esRolloCompra = false;
            string tono = string.Empty;
            decimal ancho = 0m;
            // On purchases the first roll piece supplies the lot number, tone, width and meters of
            // this row; the remaining pieces become extra rows later.
            if (EsCompra && RolloService.EsArticuloPorRollo(snapArticulo))
            {
                if (!ResolverPiezasCompraPos(idArticulo, descripcion, cantidad, out piezasCompra))
                {
                    LimpiarCodigo();
                    return;
                }
                esRolloCompra = true;
                lote = piezasCompra[0].NumeroRollo;
                tono = piezasCompra[0].Tono;
                ancho = piezasCompra[0].Ancho;
                cantidad = piezasCompra[0].Metros;
            }

            // Kit.
            if (!ResolverKitPos(idArticulo, descripcion, out List<ComponenteKit> componentesKit, out decimal ajusteKit))
            {
                LimpiarCodigo();
                return;
            }
            // Component stock is checked only when KitVenta.PideComponentes says this kit, setting
            // and document type ask for components.
            if (KitVenta.PideComponentes(KitVentaService.Habilitado, KitVentaService.EsKit(idArticulo), EsCompra)
                && !RevisarExistenciaKit(idArticulo, descripcion, cantidad, componentesKit))
            {
                LimpiarCodigo();
                return;
            }

            // Sums every row of the same article, whatever its size, lot or price, with a null
            // quantity counted as 0. With 3 already in the cart and 2 captured, the price is asked
            // for 5.
            decimal cantidadEnDetalle = dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r["ArticuloId"] != DBNull.Value && Convert.ToInt32(r["ArticuloId"]) == idArticulo)
                .Sum(r => r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]));
            decimal cantidadAcumulada = cantidadEnDetalle + cantidad;

            // Precio por cliente / nivel / volumen acumulado.
            decimal precioUnitario;
            // Sales price comes from the price service using the selected client (null when none),
            // cash register, store, accumulated quantity and manual level; purchases use the base
            // price.
            if (!EsCompra)
            {
                int? idCliente = _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : (int?)null;
                precioUnitario = _precioService.ObtenerPrecio(idArticulo, idCliente, Program.IdCaja,
                    Program.IdTienda, cantidadAcumulada, _nivelPrecioManual);
            }
            else
            {
                precioUnitario = precioBase;
            }
            // Order of precedence: a manual price replaces the service price, a non-positive
            // result falls back to the base price, and a kit adjustment is applied last and marks
            // the price as manual.
            if (precioFueManual && precioCapturado > 0m)
                precioUnitario = precioCapturado;
            if (precioUnitario <= 0m)
                precioUnitario = precioBase;
            if (ajusteKit != 0m)
            {
                precioUnitario = KitVenta.PrecioConCambios(precioUnitario, ajusteKit, ref cambiosKit);
                precioFueManual = true;
            }

            // Descuento de linea capturado.
            decimal descuentoCapturado = VentaCantidadHelper.DescuentoPctCapturado;
            if (descuentoCapturado <= 0m)
                decimal.TryParse(txtDescuento.Text, out descuentoCapturado);
            decimal descuentoPct = 0m;
            bool sinDescuento = !EsCompra && EsArticuloSinDescuento(idArticulo);
            // A captured discount applies only if the article allows discounts, individual or line
            // discounts are enabled, and the authorization succeeds. It is then capped by the
            // article's limit, so 25 with a cap of 10 gives 10. Otherwise the discount box is
            // reset to 0.
            if (!EsCompra && descuentoCapturado > 0m)
            {
                if (!sinDescuento
                    && (PermiteDescuentoIndividual() || PideDescuentoLinea())
                    && AutorizarDescuentoLinea())
                {
                    descuentoPct = descuentoCapturado;
                    decimal? tope = TopeDescuentoLinea(idArticulo);
                    if (tope.HasValue)
                        descuentoPct = Math.Min(descuentoPct, tope.Value);
                }
                else
                {
                    txtDescuento.Text = "0";
                }
            }

            // Oferta del articulo.
            int idOferta = 0;
            // Offers are looked up only when no line discount applies. A level-type offer with a
            // positive final price replaces the unit price and leaves the discount at 0; any other
            // offer supplies a discount percentage.
            if (descuentoPct == 0m && !sinDescuento && !EsCompra)
            {
                OfertaAplicada oferta = OfertaDelArticulo(idArticulo, precioUnitario,
                    FiscalOfertaDeArticulo(idArticulo, tasaIvaArticulo),
                    NivelPrecioPromosEfectivo(),
                    n => PrecioDeNivelParaOferta(idArticulo, cantidadAcumulada, n));
                if (oferta != null)
                {
                    idOferta = oferta.IdOferta;
                    if (oferta.Tipo == TipoDescuentoOferta.Nivel && oferta.PrecioBaseFinal > 0m)
                        precioUnitario = oferta.PrecioBaseFinal;
                    else
                        descuentoPct = oferta.DescuentoPct;
                }
            }

            // Combo.
            bool comboAplicado = false;
            int comboIdAplicado = 0;
            // Because a level-type offer leaves descuentoPct at 0, a combo can still be evaluated
            // after such an offer.
            if (descuentoPct == 0m && !EsCompra && !sinDescuento && CombosEnEstaCaja)
            {
                try
                {
                    ComboBeneficio beneficio = ComboService.ObtenerBeneficio(idArticulo,
                        CantidadesEnCarrito(), Program.IdTienda, NivelPrecioPromosEfectivo());
                    // A combo with an article limit is skipped when the quantity came from an
                    // amount. CabeCompleta must also accept the whole captured quantity against
                    // what the combo already holds in the cart.
                    bool limitadoPorMonto = montoPrevioUsado && beneficio?.LimiteArticulos > 0;
                    if (beneficio != null && !limitadoPorMonto
                        && ComboLimite.CabeCompleta(cantidad, beneficio.LimiteArticulos, CantidadConCombo(beneficio.IdCombo))
                        && ResolverBeneficioCombo(beneficio, idArticulo, cantidadAcumulada, precioUnitario,
                            out decimal precioCombo, out decimal descuentoCombo))
                    {
                        comboAplicado = true;
                        comboIdAplicado = beneficio.IdCombo;
                        precioUnitario = precioCombo;
                        descuentoPct = descuentoCombo;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[VentasFrm.Combo] " + ex.Message, null);
                }
            }
            // Recorded on every call, whether or not a combo applied.
            _nivelPromoCarrito = NivelPrecioPromosEfectivo();

            // Venta por monto: la cantidad sale del monto objetivo con impuestos.
            if (montoPrevioUsado && montoObjetivo > 0m && precioUnitario > 0m)
            {
                decimal precioConImpuestos = CalcularImpuestoTotalLinea(idArticulo, 100m,
                    100m * precioUnitario, tasaIvaArticulo).Item3 / 100m;
                if (precioConImpuestos <= 0m)
                    precioConImpuestos = precioUnitario;
                cantidad = Math.Round(montoObjetivo / precioConImpuestos, 4, MidpointRounding.AwayFromZero);
                // Rounding to four decimals can reach 0, so the smallest quantity kept is 0.0001.
                if (cantidad <= 0m)
                    cantidad = 0.0001m;
            }

            // The capture start time is set once, on the first sales line of the document.
            if (!EsCompra && !_inicioCaptura.HasValue)
                _inicioCaptura = HorarioSistema.AhoraDelServidorOLocal();

            bool unaFilaPorPartida = UnaFilaPorPartidaHabilitado();
            // Merging is ruled out for recharge lines, specific lots, the one-row-per-entry
            // setting, purchase rolls, prescriptions and kits that don't consolidate. Otherwise a
            // row must match on article, size and capture unit, carry no doctor id, be priced
            // within 0.01, have compatible combos and have no discount of its own.
            DataRow filaExistente =
                partidaDeRecargaEntrante || idLote > 0 || unaFilaPorPartida || esRolloCompra
                || receta != null || !KitVenta.SeConsolida(componentesKit)
                    ? null
                    : dtDetalle.Rows.Cast<DataRow>().FirstOrDefault(r =>
                        r["ArticuloId"] != DBNull.Value
                        && Convert.ToInt32(r["ArticuloId"]) == idArticulo
                        && MismaTallaFila(r, idArticuloTalla)
                        && RxEntero(r, "IdMedicoPos") <= 0
                        && Math.Abs(PrecioEfectivoDe(r) - precioUnitario) <= 0.01m
                        && ComboLimite.SeJuntan(IdComboDeFila(r), comboIdAplicado)
                        && MismaUnidadDeCaptura(r)
                        && !TraeDescuentoPropio(r));

            DataRow filaPartida = filaExistente;
            if (filaExistente != null)
            {
                // The discount is recomputed on the merged quantity: 2 existing plus 3 at 10 with
                // 5% gives 50 and a discount of 2.5. Tax uses the row's own IVA rate, not the
                // captured one, and PrecioManual is left as it was.
                decimal cantidadNueva = Convert.ToDecimal(filaExistente["Cantidad"]) + cantidad;
                decimal importe = cantidadNueva * precioUnitario;
                decimal descuento = importe * (descuentoPct / 100m);
                decimal tasaIvaFila = ObtenerTasaIvaLinea(filaExistente);
                var (impuesto, ieps, totalLinea) = CalcularImpuestoTotalLinea(filaExistente, importe - descuento, tasaIvaFila);

                filaExistente["Cantidad"] = cantidadNueva;
                FijarPrecioPartida(filaExistente, precioUnitario);
                filaExistente["Descuento"] = descuento;
                filaExistente["DescPropioLinea"] = descuento;
                filaExistente["OfertaId"] = idOferta;
                filaExistente["PromoAxB"] = false;
                filaExistente["Impuesto"] = impuesto;
                filaExistente["IEPS"] = ieps;
                filaExistente["Total"] = totalLinea;
                if (comboAplicado)
                    filaExistente["ComboId"] = comboIdAplicado;
                // The target amount accumulates only when both the existing row and this entry
                // came from amounts; any other mix clears it.
                if (montoPrevioUsado && filaExistente["MontoObjetivo"] != DBNull.Value)
                    filaExistente["MontoObjetivo"] = Convert.ToDecimal(filaExistente["MontoObjetivo"]) + montoObjetivo;
                else
                    filaExistente["MontoObjetivo"] = DBNull.Value;
            }
            else
            {
                decimal importe = cantidad * precioUnitario;
                decimal descuento = importe * (descuentoPct / 100m);
                var (impuesto, ieps, totalLinea) = CalcularImpuestoTotalLinea(idArticulo, cantidad, importe - descuento, tasaIvaArticulo);

                DataRow nuevaFila = dtDetalle.NewRow();
                nuevaFila["ArticuloId"] = idArticulo;
                nuevaFila["SKU"] = sku;
                nuevaFila["Descripcion"] = descripcion;
                nuevaFila["Cantidad"] = cantidad;
                nuevaFila["Unidad"] = unidad;
                nuevaFila["UnidadVenta"] = unidad;
                nuevaFila["ComboId"] = comboIdAplicado;
                nuevaFila["PrecioManual"] = precioFueManual;
                FijarPrecioPartida(nuevaFila, precioUnitario);
                nuevaFila["Descuento"] = descuento;
                nuevaFila["DescPropioLinea"] = descuento;
                nuevaFila["OfertaId"] = idOferta;
                nuevaFila["PromoAxB"] = false;
                if (montoPrevioUsado)
                    nuevaFila["MontoObjetivo"] = montoObjetivo;
                nuevaFila["Impuesto"] = impuesto;
                nuevaFila["IEPS"] = ieps;
                nuevaFila["Total"] = totalLinea;
                nuevaFila["TasaIvaLinea"] = tasaIvaArticulo;
                if (tasaIeps >= 0m)
                    nuevaFila["IepsTasaLinea"] = tasaIeps;
                if (snapArticulo.ManejaUnidadAuxiliar && VentaCantidadHelper.CantidadAuxiliarCapturada > 0m)
                    nuevaFila["CantidadAuxiliar"] = VentaCantidadHelper.CantidadAuxiliarCapturada;
                nuevaFila["ObjetoImpuesto"] = objetoImpArticulo;
                nuevaFila["EsPesable"] = esPesable;
                EscribirRecetaEnFila(nuevaFila, requiereReceta, recetaExenta, motivoExencion, receta);
                // A null size is stored as DBNull.
                nuevaFila["IdArticuloTalla"] = (object)idArticuloTalla ?? DBNull.Value;
                nuevaFila["IdLote"] = idLote;
                nuevaFila["Lote"] = lote;
                nuevaFila["LotePeps"] = lotePeps;
                // Roll lines pass 0 instead of the article id.
                MarcarLoteCaducadoEnFila(nuevaFila, esRollo ? 0 : idArticulo, idLote, lotePeps);
                // These optional columns are written only if dtDetalle has them; EsRollo is true
                // only when a roll cut was actually taken or for purchase roll pieces.
                if (dtDetalle.Columns.Contains("EsRollo")) nuevaFila["EsRollo"] = (esRollo && idLote > 0) || esRolloCompra;
                if (dtDetalle.Columns.Contains("LoteTono")) nuevaFila["LoteTono"] = tono;
                if (dtDetalle.Columns.Contains("LoteAncho")) nuevaFila["LoteAncho"] = ancho;
                // Components are stored three ways: serialized, as grid text and as ticket text.
                if (componentesKit != null)
                {
                    nuevaFila["KitComponentes"] = KitVenta.Serializar(componentesKit);
                    nuevaFila["KitComponentesGrid"] = KitVenta.TextoComponentes(componentesKit, true);
                    nuevaFila["KitComponentesTexto"] = KitVenta.TextoTicket(componentesKit, true);
                }
                dtDetalle.Rows.Add(nuevaFila);
                filaPartida = nuevaFila;
            }

            MarcarUnidadEntradaCapturada(filaPartida);
            // Extra cuts or lots, and extra purchase pieces, become additional rows built from the
            // row just placed.
            if (cortes.Count > 1 && filaPartida != null)
                AgregarLineasRestantesDelCorte(filaPartida, cortes);
            if (piezasCompra.Count > 1 && filaPartida != null)
                AgregarLineasRestantesDeCompra(filaPartida, piezasCompra);
            MostrarAvisoOferta(filaPartida);

            // The preview shows the quantity of this entry times its price, not the merged row
            // total.
            txtNombreArticulo.Text = descripcion;
            txtPrecioUnitario.Text = precioUnitario.ToString("N2");
            txtImporteInput.Text = (cantidad * precioUnitario).ToString("N2");

            // Runs after the row changes because the accumulated quantity may move every row of
            // this article to another volume price. Combos, taxes and totals follow in that order.
            ReapreciarPartidasPorVolumen(idArticulo);
            ReconciliarCombos();
            RecalcularDetalleConTasa();
            ActualizarTotales();
            if (filaPartida != null)
                EnfocarFilaDetalle(filaPartida);

            txtArticuloCodigo.Text = string.Empty;
            // The capture fields return to their defaults: quantity 1.00 and discount 0.
            txtCantidad.Text = "1.00";
            txtDescuento.Text = "0";
            LimpiarCamposCapturaArticulo();
            txtArticuloCodigo.Focus();
        }

        #endregion

        #region Selector de SKU

        /// <summary>
        /// Toma la clave de la fila enfocada y cierra el selector con OK.
        /// </summary>
        private static void SeleccionarSkuEnfocado(GridView view, Form frm, ref string skuSeleccionado)
        {
            // With no focused data row nothing happens and the dialog stays open.
            if (view.FocusedRowHandle < 0) return;
            DataRow fila = view.GetDataRow(view.FocusedRowHandle);
            if (fila == null) return;
            // The key is trimmed and may end up null if the cell is null.
            skuSeleccionado = fila["Clave"]?.ToString()?.Trim();
            frm.DialogResult = DialogResult.OK;
            frm.Close();
        }

        private static void SeleccionarSkuConEnter(GridView view, Form frm, KeyEventArgs e, ref string skuSeleccionado)
        {
            // Enter is marked handled even when no row was focused, which stops the grid's own
            // Enter navigation.
            if (e.KeyCode == Keys.Enter)
            {
                SeleccionarSkuEnfocado(view, frm, ref skuSeleccionado);
                e.Handled = true;
            }
        }

        #endregion

        #region Cobro

        private static void CerrarEsperaSiVisible(ref bool esperaVisible)
        {
            // The ref flag makes repeated calls harmless; it is cleared before closing, and any
            // error from closing the wait form is swallowed.
            if (!esperaVisible) return;
            esperaVisible = false;
            try
            {
                SplashScreenManager.CloseDefaultWaitForm();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Indica si el pago de la fila es con credito de clientes.
        /// </summary>
        private bool EsFilaPagoCreditoClientes(DataRow r)
        {
            // A DBNull payment method is passed as 0.
            return EsFormaPagoCreditoClientes(r["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdFormaPago"]));
        }

        private void EnviarTicketWhatsApp(int idVenta)
        {
            // Passes this form and the sale id to the WhatsApp ticket service.
            WhatsAppTicketService.EnviarTicket(this, idVenta);
        }

        private static void ActualizarEquivalenciaPuntos(SpinEdit spnPuntos, LabelControl lblEquivale, decimal valorPunto)
        {
            // A null value counts as 0 points. For example, 150 points at 0.10 each shows
            // "Equivale a $15.00".
            decimal puntos = spnPuntos.EditValue == null ? 0m : Convert.ToDecimal(spnPuntos.EditValue);
            lblEquivale.Text = $"Equivale a ${Math.Round(puntos * valorPunto, 2):N2}";
        }

        #endregion

        #region Buscador de clientes

        /// <summary>
        /// Llena la rejilla del buscador con los clientes activos que coinciden
        /// con el texto (nombre, RFC, clave o tipo de cliente) y marca el
        /// cliente ya seleccionado.
        /// </summary>
        private void CargarBuscadorClientes(string filtro, DataGridView grid)
        {
            string texto = filtro.Trim();
            // The Clave and Activo columns are checked first. Without Clave an empty codigo column
            // keeps the grid shape, and without Activo every client is listed.
            bool tieneClave = ColumnaExiste("Clientes", "Clave", null);
            bool tieneActivo = ColumnaExiste("Clientes", "Activo", null);
            bool tieneTipo = TipoClienteReporte.Disponible;

            string sql = "SELECT IdCliente AS id, "
                + (tieneClave ? "Clave AS codigo" : "CAST('' AS varchar(50)) AS codigo")
                + ", Nombre, RFC, Email, Direccion"
                + TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente")
                + "\r\n                               FROM Clientes\r\n                               WHERE "
                + (tieneActivo ? "ISNULL(Activo, 1) = 1" : "1 = 1");
            // All searched columns share one @q parameter built by ParametroLikeContiene, and the
            // parameter is added only when there is text.
            if (!string.IsNullOrWhiteSpace(texto))
            {
                sql += " AND (Nombre LIKE @q OR RFC LIKE @q";
                if (tieneClave)
                    sql += " OR Clave LIKE @q";
                if (tieneTipo)
                    sql += " OR " + TipoClienteNormalizador.SqlNormalizado("TipoCliente") + " LIKE @q";
                sql += ")";
            }
            sql += " ORDER BY Nombre";

            // A new connection is opened for each reload of the grid.
            using (SqlConnection cn = SqlConnectionFactory.OpenNew("MostrarBuscadorClientes", "C:\\ixrizo-inst\\IxriZo\\VentasFrm.cs"))
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                if (!string.IsNullOrWhiteSpace(texto))
                    cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(texto));

                var tabla = new DataTable();
                new SqlDataAdapter(cmd).Fill(tabla);
                // The client type values are normalized in the table before it is bound to the
                // grid.
                TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");
                tabla.AcceptChanges();
                grid.DataSource = tabla;

                // Reselects the current client and moves the current cell to the first visible
                // column, or 0 if none is found.
                if (_clienteIdSeleccionado > 0)
                {
                    foreach (DataGridViewRow fila in grid.Rows)
                    {
                        object valor = fila.Cells["id"].Value;
                        if (valor != null && valor != DBNull.Value && Convert.ToInt32(valor) == _clienteIdSeleccionado)
                        {
                            fila.Selected = true;
                            int columna = Math.Max(0, grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible)?.Index ?? 0);
                            grid.CurrentCell = fila.Cells[columna];
                            break;
                        }
                    }
                }

                // Hides the id column and relabels headers after binding, since the columns come
                // from the query aliases.
                if (grid.Columns.Contains("id"))
                    grid.Columns["id"].Visible = false;
                if (grid.Columns.Contains("codigo"))
                    grid.Columns["codigo"].HeaderText = "Clave";
                if (grid.Columns.Contains("Direccion"))
                    grid.Columns["Direccion"].HeaderText = "Dirección";
            }
        }

        /// <summary>
        /// Cierra el buscador y asigna el cliente de la fila actual.
        /// </summary>
        private void SeleccionarClienteBuscador(DataGridView grid, Form frm)
        {
            // The id is read before the dialog closes; a missing or zero id just closes it without
            // assigning anyone.
            if (grid.CurrentRow == null) return;
            object valor = grid.CurrentRow.Cells["id"].Value;
            int idCliente = valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor);
            frm.Close();
            if (idCliente > 0)
                AsignarClienteSeleccionado(idCliente);
        }

        #endregion
    }
}
