using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Actualizacion;
using IxriZo.Recargas;
using IxriZo.Helpers;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void GridViewDetalle_CellValueChanged(object? sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e)
        {
            // The flag is raised while this handler writes Descuento itself and inside the
            // deferred block, so those writes do not re-enter this handler.
            if (_editandoDescuentoGrid)
                return;

            if (e.Column?.FieldName != "Descuento" && e.Column?.FieldName != "DescuentoPct")
                return;

            var row = gridViewDetalle.GetDataRow(e.RowHandle);
            if (row == null)
                return;

            // Descuento capturado en %: se convierte a pesos contra la base de la partida
            // (cantidad × precio) antes de aplicar los topes, para que éstos actúen sobre lo que
            // el cajero tecleó.
            decimal? pctTecleadoGrid = null;
            if (e.Column?.FieldName == "DescuentoPct")
            {
                decimal cantPct  = row["Cantidad"]       == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                decimal precioPct = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
                decimal baseRenglon = cantPct * precioPct;
                decimal pct = row["DescuentoPct"] == DBNull.Value ? 0m : Convert.ToDecimal(row["DescuentoPct"]);
                if (pct < 0m) pct = 0m;
                if (pct > 100m) pct = 100m;
                pctTecleadoGrid = pct;
                _editandoDescuentoGrid = true;
                // Example: 3 units at 45.50 with 10% gives a base of 136.50 and a discount of
                // 13.65. The flag is lowered in finally so a failed write does not leave the grid
                // ignoring every later edit.
                try { row["Descuento"] = Math.Round(baseRenglon * pct / 100m, 2, MidpointRounding.AwayFromZero); }
                finally { _editandoDescuentoGrid = false; }
            }

            // Las consecuencias del descuento (sacar la partida del combo, aplicar el tope, avisar y
            // recalcular totales) corren con BeginInvoke, una vez cerrado el editor del grid y
            // confirmado el valor en la celda.
            BeginInvoke(new Action(() =>
            {
            // The delegate runs later on the UI thread, so it raises the flag again itself; the
            // one set above was already lowered.
            _editandoDescuentoGrid = true;
            try { 
            int idArticulo = row["ArticuloId"] != DBNull.Value ? Convert.ToInt32(row["ArticuloId"]) : 0;

            // Sin derecho a descuento la partida conserva su oferta, promoción y combo.
            bool sinDescuentoArt = EsArticuloSinDescuento(idArticulo);
            bool descuentoAutorizado = !sinDescuentoArt && PermiteDescuentoIndividual() && AutorizarDescuentoLinea();

            // Un descuento capturado a mano manda: se limpian la oferta y la promoción AxB de la partida.
            if (descuentoAutorizado && row.Table.Columns.Contains("OfertaId"))
                row["OfertaId"] = 0;
            if (descuentoAutorizado && row.Table.Columns.Contains("PromoAxB"))
                row["PromoAxB"] = false;

            // Si la partida llevaba un COMBO, el descuento propio no se suma al del combo: se saca
            // del combo y, si el descuento se tecleó en %, el monto se recalcula contra el precio
            // que le quedó.
            bool habiaComboDecision = descuentoAutorizado && SacarDelComboPorDecisionPropia(row, idArticulo);
            // Taking the line out of the combo changes its price, so a discount typed as a
            // percentage is worked out again against the new price. A discount typed as an amount
            // is kept as typed.
            if (habiaComboDecision && pctTecleadoGrid.HasValue)
            {
                decimal cantC = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                decimal precC = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
                row["Descuento"] = Math.Round(cantC * precC * pctTecleadoGrid.Value / 100m, 2, MidpointRounding.AwayFromZero);
            }

            // Artículo sin descuento: el monto se fuerza a 0 y se avisa. Si el documento no permite
            // descuentos individuales o no se autorizó el de la línea, el monto queda en 0 sin aviso.
            // En otro caso el monto se acota al subtotal y al tope por artículo.
            if (sinDescuentoArt)
            {
                row["Descuento"] = 0m;
                row["DescPropioLinea"] = 0m;
                XtraMessageBox.Show("Este artículo no permite descuento.", "Descuento",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (!descuentoAutorizado)
            {
                // Una partida con oferta, promoción o combo conserva su descuento: DescPropioLinea
                // aún lo guarda y RecalcularDetalleConTasa rehace Descuento desde él.
                bool conPromocion =
                    (row.Table.Columns.Contains("OfertaId") && row["OfertaId"] != DBNull.Value && Convert.ToInt32(row["OfertaId"]) > 0)
                    || (row.Table.Columns.Contains("PromoAxB") && row["PromoAxB"] != DBNull.Value && Convert.ToBoolean(row["PromoAxB"]))
                    || (row.Table.Columns.Contains("ComboId") && row["ComboId"] != DBNull.Value && Convert.ToInt32(row["ComboId"]) > 0);
                if (!conPromocion || row["DescPropioLinea"] == DBNull.Value)
                {
                    row["Descuento"] = 0m;
                    row["DescPropioLinea"] = 0m;
                }
            }
            else
            {
                decimal cantBase = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                decimal precio   = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
                decimal subtotal = cantBase * precio;
                decimal desc     = row["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento"]);
                if (desc < 0m) desc = 0m;
                // The amount is clamped to 0..subtotal before the split, so a negative or
                // oversized entry never reaches the per-item cap.
                if (desc > subtotal) desc = subtotal;

                // El descuento propio de la línea se separa del general del documento y se acota
                // una vez al tope por artículo.
                int artDesc = row["ArticuloId"] != DBNull.Value ? Convert.ToInt32(row["ArticuloId"]) : 0;
                decimal? topeLin = TopeDescuentoLinea(artDesc);
                // The caller's amount includes the document-wide share. Only the line's own part
                // is kept and capped here. pegadoAlGeneral reports that the general discount alone
                // already covers the requested amount.
                decimal propio = DescuentoLinea.PropioDesdeTotal(desc, subtotal, ObtenerDescuentoGeneralPorcentaje(),
                    out bool pegadoAlGeneral, topeLin, EsArticuloSinDescuento(artDesc));
                bool recortadoEnCapturaLinea = false;
                if (topeLin.HasValue)
                {
                    // The cap is a percentage of the subtotal. Example: a subtotal of 200.00 with
                    // a 15% cap allows at most 30.00 of the line's own discount.
                    decimal maxMontoLin = Math.Round(subtotal * (topeLin.Value / 100m), 2);
                    if (propio > maxMontoLin) { propio = maxMontoLin; recortadoEnCapturaLinea = true; }
                }
                // What is stored is the own discount converted by DescuentoDeListaDe, not the
                // capped value itself.
                row["DescPropioLinea"] = DescuentoDeListaDe(row, propio);

                // The general-discount notice takes precedence, so at most one of these two
                // messages is shown per edit.
                if (pegadoAlGeneral)
                {
                    XtraMessageBox.Show("El descuento general del documento ya aplica a este renglón y no puede " +
                        "quitarse por partida.\n\nPara dejarlo por debajo, baje el % de descuento general del " +
                        "documento.", "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (recortadoEnCapturaLinea)
                {
                    XtraMessageBox.Show($"Este artículo no admite más de {topeLin!.Value:0.##}% de descuento.\n\n" +
                        $"El renglón queda en {Math.Round(subtotal * (topeLin.Value / 100m), 2):C2} " +
                        $"(el descuento general del documento ya va incluido en esa cifra).",
                        "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // El combo se revisa con todo ya aplicado (cantidad, precio y descuento confirmados).
            ReconciliarCombos();

            // Ya reconciliado: sólo se avisa si la partida quedó fuera del combo.
            if (habiaComboDecision && IdComboDeFila(row) <= 0)
            {
                XtraMessageBox.Show("Esta partida llevaba un combo, y el combo no se suma a otro descuento: se le " +
                    "quitó y regresó a su precio, con el descuento que capturó.\n\nPara volver al precio del " +
                    "combo, deje el descuento en cero.",
                    "Descuento", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // El descuento confirmado baja la base del impuesto: RecalcularDetalleConTasa reaplica la
            // tasa/exento del cliente y el IEPS.
            RecalcularDetalleConTasa();

            ActualizarTotales();
            // Returning inside try still runs the finally, so the flag is lowered on both the
            // normal path and the error path.
            return; }
            catch (Exception ex)
            {
                // Errors are only logged. The row may be left partly updated, but the flag is
                // still cleared.
                Helpers.AppLogger.Debug($"[VentasFrm.GridViewDetalle_CellValueChanged] {ex.Message}");
            }
            finally
            {
                _editandoDescuentoGrid = false;
            }
            }));
        }

        private bool UnidadCompraHabilitada() => HabilitaUnidadEntrada();

        /// <summary>
        /// Cambia la partida entre la unidad de venta y la de compra.
        /// </summary>
        private void AlternarUnidadCompra(DataRow row)
        {
            // Leaving checkout runs before the null check, so it happens even when no row is
            // passed.
            SalirDelCobroPorCambioDelTicket();
            if (row == null)
                return;

            decimal factorActual = row.Table.Columns.Contains("FactorUnidad") && row["FactorUnidad"] != DBNull.Value
                ? Convert.ToDecimal(row["FactorUnidad"]) : 1m;
            // A factor of 1 or less means the line is in sale units, so the toggle moves it to
            // purchase units, and the other way round.
            AplicarUnidadCompraLinea(row, factorActual <= 1m);
        }

        private void AplicarUnidadCompraLinea(DataRow row, bool aCompra)
        {
            if (row == null || row["ArticuloId"] == DBNull.Value)
                return;

            int idArt = Convert.ToInt32(row["ArticuloId"]);
            var unidades = IxriZo.Articulos.UnidadesArticulo.Obtener(idArt);
            if (!unidades.HayEntrada)
            {
                XtraMessageBox.Show("Este artículo no tiene unidad de entrada configurada (unidad de compra y relación compra/venta).",
                    "Unidad de compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal factorActual = row.Table.Columns.Contains("FactorUnidad") && row["FactorUnidad"] != DBNull.Value
                ? Convert.ToDecimal(row["FactorUnidad"]) : 1m;
            // A zero or negative stored factor is treated as 1, the sale unit, so the conversion
            // below never divides by zero.
            if (factorActual <= 0m)
                factorActual = 1m;
            bool enCompra = factorActual > 1m;
            // Asking for the unit the line already has does nothing, so repeated calls change
            // nothing.
            if (aCompra == enCompra)
                return;

            // The snapshot is taken before any change, so the audit trail below can compare
            // against the original quantity.
            var foto = FotografiarPartida(row);
            decimal cantidadAntes = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
            decimal cantidadUnidad = UnidadEntradaCalculo.ACantidadUnidad(cantidadAntes, factorActual, enCompra);
            decimal precioActual = PrecioEfectivoDe(row);
            var linea = UnidadEntradaCalculo.Resolver(cantidadUnidad, aCompra, unidades.Factor, precioActual,
                cantidad => PrecioPorCantidadBase(idArt, cantidad), EsCompra ? 4 : 2);

            // If a switch would lower the base quantity, it needs authorisation. Refusal leaves
            // the row untouched, because no field has been written yet.
            if (!AutorizarBajarCantidad(row, cantidadAntes, linea.CantidadBase, unidades.Salida, out int? autorizoId))
                return;

            // Al pasar a compra se recuerda la unidad de venta, para poder regresar a ella.
            if (aCompra && string.IsNullOrEmpty(row["UnidadVenta"]?.ToString()))
                row["UnidadVenta"] = row["Unidad"]?.ToString() ?? string.Empty;

            // Called before quantity and price change, so the combo decision is based on the line
            // as it was.
            bool dejoCombo = DejarParaVolverADecidirCombo(row);
            row["Cantidad"] = linea.CantidadBase;
            FijarPrecioPartida(row, linea.PrecioBase);
            row["FactorUnidad"] = aCompra ? unidades.Factor : 1m;
            if (aCompra)
            {
                row["Unidad"] = unidades.EtiquetaEntrada;
            }
            else
            {
                string unidadVenta = row["UnidadVenta"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(unidadVenta))
                    unidadVenta = unidades.Salida;
                // On the way back to sale units, the remembered sale unit is used first, then the
                // item's configured sale unit. The current label is kept only when both are empty.
                row["Unidad"] = !string.IsNullOrEmpty(unidadVenta) ? unidadVenta : row["Unidad"]?.ToString() ?? string.Empty;
            }
            // After a unit change, a target amount set earlier no longer applies. Clearing it also
            // lets the line be repriced by volume again.
            if (row.Table.Columns.Contains("MontoObjetivo"))
                row["MontoObjetivo"] = DBNull.Value;

            // Order matters: the line totals first, then volume tiers, combos and promotions,
            // which depend on the new quantity and price, and only then tax and document totals.
            RecalcularLineaDetalleUnidad(row);
            ReapreciarPartidasPorVolumen(idArt);
            ReconciliarCombos();
            ReaplicarPromocionSiPerdioCombo(row, idArt, dejoCombo);
            ReaplicarPromocionAutomatica(row, idArt);
            RecalcularDetalleConTasa();
            ActualizarTotales();

            // Only a drop in base quantity is recorded, using the authoriser's id obtained above.
            if (foto != null && linea.CantidadBase < foto.Cantidad)
                AnotarRastro(AccionPartidaQuitada.Reducida, foto, linea.CantidadBase, autorizoId);
        }

        /// <summary>
        /// Precio de venta del artículo para una cantidad en unidad base (escalón por volumen),
        /// con el nivel manual y el recargo del cliente. En compra no aplica: devuelve 0.
        /// </summary>
        private decimal PrecioPorCantidadBase(int idArticulo, decimal cantidadBase)
        {
            if (idArticulo <= 0 || cantidadBase <= 0m)
                return 0m;
            // Purchases use no sale tiers. A 0 here makes callers skip repricing.
            if (EsCompra)
                return 0m;
            try
            {
                int? idCliente = _clienteIdSeleccionado <= 0 ? null : _clienteIdSeleccionado;
                decimal precio = _precioService.ObtenerPrecio(idArticulo, idCliente, Program.IdCaja, Program.IdTienda,
                    cantidadBase, _nivelPrecioManual);
                return ConRecargoDelCliente(idArticulo, precio);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.PrecioPorCantidadBase] " + ex.Message);
                // Returning 0 makes ReapreciarArticuloPorVolumen leave the prices as they are
                // instead of writing a broken price.
                return 0m;
            }
        }

        private decimal PrecioPorVolumenTicket(int idArticulo) =>
            PrecioPorCantidadBase(idArticulo, CantidadParaEscalon(idArticulo, 0m));

        private static bool PrecioManualDe(DataRow r) =>
            r.Table.Columns.Contains("PrecioManual") && r["PrecioManual"] != DBNull.Value && Convert.ToBoolean(r["PrecioManual"]);

        /// <summary>
        /// Partida cuyo precio puede reajustarse por volumen: no lleva precio manual, combo ni monto objetivo.
        /// </summary>
        private static bool EsPartidaRepreciable(DataRow r)
        {
            if (PrecioManualDe(r))
                return false;
            if (r.Table.Columns.Contains("ComboId") && r["ComboId"] != DBNull.Value && Convert.ToInt32(r["ComboId"]) > 0)
                return false;
            if (r.Table.Columns.Contains("MontoObjetivo") && r["MontoObjetivo"] != DBNull.Value)
                return false;
            return true;
        }

        private void ReapreciarPartidasPorVolumen(int idArticulo)
        {
            // Si el artículo comparte grupo de volumen con otros, se reaprecian todos los del grupo.
            var ids = ArticulosDelMismoGrupoVolumen(idArticulo);
            // When the item has group mates, each of them is repriced, and the per-row setting
            // check below is skipped.
            if (ids.Count > 0)
            {
                foreach (int pariente in ids)
                    ReapreciarArticuloPorVolumen(pariente);
                return;
            }
            if (idArticulo <= 0 || !UnaFilaPorPartidaHabilitado())
                return;
            ReapreciarArticuloPorVolumen(idArticulo);
        }

        /// <summary>
        /// El arreglo puntual de un artículo — nace de ReapreciarPartidasPorVolumen.
        /// </summary>
        private void ReapreciarArticuloPorVolumen(int idArticulo)
        {
            if (idArticulo <= 0) return;
            try
            {
                var partidas = dtDetalle.Rows.Cast<DataRow>()
                    .Where(r => r["ArticuloId"] != DBNull.Value && Convert.ToInt32(r["ArticuloId"]) == idArticulo)
                    .ToList();
                if (partidas.Count == 0) return;
                decimal precioMejor = PrecioPorVolumenTicket(idArticulo);
                // No tier price found, so nothing is repriced.
                if (precioMejor <= 0m) return;
                using var _pausa = SuspenderRefrescoDetalle(); // UNA repintada para todo el arreglo, no una por partida
                bool cambio = false;
                foreach (var r in partidas)
                {
                    // Precio manual, combo y monto objetivo: intactos.
                    if (!EsPartidaRepreciable(r)) continue;
                    decimal actual = PrecioEfectivoDe(r);
                    // Differences within half a cent are treated as equal, so rounding noise does
                    // not reprice the line or rerun promotions.
                    if (actual <= 0m || Math.Abs(actual - precioMejor) <= 0.005m) continue;
                    decimal cant = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    decimal lista = cant * actual;
                    decimal descL = r["DescPropioLinea"] != DBNull.Value ? Convert.ToDecimal(r["DescPropioLinea"]) : 0m;
                    if (lista > 0m && descL > 0m)
                        r["DescPropioLinea"] = Math.Round(descL / lista * (cant * precioMejor), 2);
                    FijarPrecioPartida(r, precioMejor);
                    // El precio nuevo obliga a re-evaluar las promociones automáticas de la partida.
                    ReaplicarPromocionAutomatica(r, idArticulo);
                    cambio = true;
                }
                // Tax is recalculated only if some line actually changed.
                if (cambio) RecalcularDetalleConTasa();
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[VentasFrm.ReapreciarPartidasPorVolumen] {ex.Message}"); }
        }

        private void RecalcularLineaDetalleUnidad(System.Data.DataRow row)
        {
            // Recalcula impuesto, IEPS y total de UNA línea recién reconvertida de unidad y refresca los
            // totales. Cantidad, precio y factor ya los fijó quien llama.
            decimal cantidad = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
            decimal precio   = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
            decimal desc     = row["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento"]);
            decimal subtotal = cantidad * precio;
            // A discount larger than the subtotal leaves a tax base of 0, never a negative one.
            decimal baseImp  = Math.Max(0m, subtotal - desc);
            decimal tasaIva  = ObtenerTasaIvaLinea(row);
            var (imp, ieps, tot) = CalcularImpuestoTotalLinea(row, baseImp, tasaIva);
            row["Impuesto"] = imp;
            row["IEPS"]     = ieps;
            row["Total"]    = tot;
            ActualizarTotales();
        }

        private string ObtenerUnidadSalidaNombre(int idArticulo)
        {
            if (idArticulo <= 0)
                return string.Empty;

            // El nombre se cachea por artículo; la cache se invalida cuando cambia la generación del
            // catálogo de artículos.
            IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);
            long gen = IxriZo.Articulos.ArticuloCache.Generacion;
            if (gen != _unidadSalidaGeneracion)
            {
                // A new catalogue generation empties the whole cache at once, not just this item's
                // entry.
                _unidadSalidaCache.Clear();
                _unidadSalidaGeneracion = gen;
            }
            if (_unidadSalidaCache.TryGetValue(idArticulo, out string cacheada))
                return cacheada;

            ObtenerUnidadesArticulo(idArticulo, out _, out string nombreSalida, out _);
            // A missing name is stored as empty, so the item is not looked up again until the
            // generation changes.
            nombreSalida ??= string.Empty;
            _unidadSalidaCache[idArticulo] = nombreSalida;
            return nombreSalida;
        }

        private void ObtenerUnidadesArticulo(int idArticulo, out decimal factor, out string nombreSalida, out string nombreEntrada)
        {
            var u = IxriZo.Articulos.UnidadesArticulo.Obtener(idArticulo);
            factor = u.Factor;
            nombreSalida = u.Salida;
            nombreEntrada = u.Entrada;
        }
    }
}
