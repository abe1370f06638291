using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Config;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Drawing;
using System.Collections.Concurrent;
using DevExpress.XtraBars.Ribbon;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        // ═══════════════ Panel Movimiento (barra compacta + detalle) ═══════════════

        private void RecalcularTotalNetoPorRenglon()
        {
            try
            {
                // Both lists are built in full first and then assigned together, so the per-row
                // net and tax lists always have the same length and order.
                var neto = TotalNetoLinea.Calcular(this.RepartoDescuentoProveedor().Lineas);
                var nueva = new List<decimal?>(neto.Lineas.Count);
                var nuevaImp = new List<(decimal, decimal)?>(neto.Lineas.Count);
                foreach (var l in neto.Lineas)
                {
                    // Lines without a cost get null instead of 0, so they stay distinguishable
                    // from a real zero net.
                    nueva.Add(l.SinCostear ? (decimal?)null : l.Neto);
                    nuevaImp.Add(l.SinCostear ? ((decimal, decimal)?)null : (l.Iva, l.Ieps));
                }
                _netoPorRenglon = nueva;
                _impuestoPorRenglon = nuevaImp;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmMovimientoInventario.TotalNeto] " + ex.Message);
                // On failure both lists are cleared together, never only one of them.
                _netoPorRenglon = null;
                _impuestoPorRenglon = null;
            }
        }

        // Compara la talla del renglón (NULL si no la tiene) con la indicada: ambas sin
        // valor, o ambas con el mismo id.
        private static bool MismaTallaLinea(DataRow r, int? idArticuloTalla)
        {
            // A detail table without the IdArticuloTalla column is taken to have no talla on every
            // row, so it matches only a null request.
            if (!r.Table.Columns.Contains("IdArticuloTalla")) return idArticuloTalla == null;
            int? a = r["IdArticuloTalla"] != DBNull.Value ? (int?)Convert.ToInt32(r["IdArticuloTalla"]) : null;
            int? b = idArticuloTalla;
            // A check on GetValueOrDefault alone would treat a missing talla and talla id 0 as
            // equal, because both give 0. The HasValue comparison keeps them apart, so null
            // against 0 gives false, and null against null or 7 against 7 gives true.
            return a.GetValueOrDefault() == b.GetValueOrDefault() && a.HasValue == b.HasValue;
        }

        private static bool ColumnaExisteDetalleVenta(SqlConnection cnn, string columna)
        {
            // The answer is cached per column name for the life of the process. A failed query is
            // cached as false and is not retried.
            if (_colsDetalleVenta.TryGetValue(columna, out var esta)) return esta;
            bool existe = false;
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.DetalleVentas',@c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@c", columna);
                    // A null scalar becomes 0, which counts as the column being absent.
                    existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario] COL_LENGTH " + columna + ": " + ex.Message); }
            _colsDetalleVenta[columna] = existe;
            return existe;
        }

        private void btnAgregar_Click(object sender, EventArgs e)
        {
            // La devolución al proveedor no se captura aquí: se captura sobre los renglones
            // de la compra que trajo la mercancía.
            if (EsTipoDevolucionProveedor())
            {
                XtraMessageBox.Show(this,
                    "La devolución al proveedor se captura sobre los renglones de SU"
                    + " compra: presione «Buscar» junto a «Compra», elija la compra que trajo esa"
                    + " mercancía y ajuste en «Cantidad» cuánto regresa de cada renglón. Así el"
                    + " abono sale al costo que el proveedor cobró, que es el que va a acreditar.",
                    "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Focus failures are ignored; the message has already been shown.
                try { _btnBuscarEntidad?.Focus(); } catch { }
                return;
            }
            if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione el almacén.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacenOrigen.Focus();
                return;
            }
            if (_idArticuloSeleccionado <= 0 && string.IsNullOrWhiteSpace(lueArticuloBuscar.Text))
            {
                XtraMessageBox.Show("Seleccione un artículo.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueArticuloBuscar.Focus();
                return;
            }
            // Si el artículo todavía no se resolvió, se busca ahora en vez de rechazar al vuelo.
            if (_idArticuloSeleccionado <= 0)
            {
                BuscarArticuloPorTexto(desdeAgregar: true);
                // The text search may fail, and it shows its own notice, so here the method only
                // stops.
                if (_idArticuloSeleccionado <= 0) return;
            }

            // An empty spinner converts to 0 and is rejected by the check below.
            decimal cantidad = Convert.ToDecimal(spnCantidad.EditValue);
            if (cantidad <= 0)
            {
                XtraMessageBox.Show("Ingrese una cantidad mayor a cero.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnCantidad.Focus();
                return;
            }

            // Unidad de entrada (caja/paquete): la cantidad se captura en esa unidad y se
            // convierte a la unidad de salida (base) antes de guardar. El detalle muestra
            // Unidad + Cantidad; la Existencia Anterior/Posterior trabaja en la unidad base.
            string unidadMostrada = (((ComboBoxEdit)_cboUnidad)?.Text ?? string.Empty);
            string unidadBase = unidadMostrada;
            // The conversion applies only with a factor above 1. A factor of 1 means the entry
            // unit and the base unit are the same quantity.
            bool aplicaUnidadEntrada = UnidadEntradaSeleccionada && _factorUnidadLinea > 1m;
            if (aplicaUnidadEntrada)
            {
                cantidad = IxriZo.Core.Articulos.UnidadEntradaCalculo.ACantidadBase(cantidad, _factorUnidadLinea, true);
                // If the article has no output unit, the shown unit is kept as the row's unit.
                unidadBase = string.IsNullOrWhiteSpace(_uniSalidaLinea) ? unidadMostrada : _uniSalidaLinea;
            }

            int idArticulo = _idArticuloSeleccionado;
            int idAlmacen = Convert.ToInt32(lueAlmacenOrigen.EditValue);
            string tipo = cmbTipoMovimiento.Text ?? "";
            string clave = _claveArticuloSeleccionado;
            string nombre = _nombreArticuloSeleccionado;

            // Una recarga de tiempo aire (o su comisión) no se devuelve: el proveedor no
            // reversa una recarga entregada.
            if (EsDevolucion(tipo) && IxriZo.Core.Recargas.ArticulosRecarga.EsRenglonDeRecarga(clave))
            {
                XtraMessageBox.Show(
                    $"El artículo {clave} - {nombre} es una recarga de tiempo aire o su comisión, y no se devuelve: el "
                    + "proveedor no reversa una recarga entregada.",
                    "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueArticuloBuscar.Focus();
                return;
            }

            // Devolución con ticket puesto: sólo de la venta seleccionada.
            // Sin ticket puesto, puede venir de cualquier venta.
            if (EsDevolucion(tipo) && _idVentaDevolucion > 0 && !_cantVendidaPorArticulo.ContainsKey(idArticulo))
            {
                XtraMessageBox.Show(
                    $"El artículo {clave} - {nombre} no está en el ticket {_folioVentaDevolucion}.\n"
                    + "En una devolución con ticket sólo puede devolver artículos de ese ticket.",
                    "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueArticuloBuscar.Focus();
                return;
            }

            // An empty, zero or negative captured cost counts as not captured and falls back to
            // the article's cost.
            decimal costoCaptura = _spnCosto != null && _spnCosto.EditValue != null
                                      && Convert.ToDecimal(_spnCosto.EditValue) > 0
                ? Convert.ToDecimal(_spnCosto.EditValue) : 0m;
            // El costo capturado está por unidad de entrada; el del renglón vive por unidad
            // base. Sin costo capturado se toma el del artículo.
            decimal costo = costoCaptura > 0 ? IxriZo.Core.Articulos.UnidadEntradaCalculo.CostoABase(costoCaptura, _factorUnidadLinea, aplicaUnidadEntrada)
                                  // En compra, el costo del artículo en la moneda de captura.
                                  : EsTipoCompra()
                                      ? CostoEnMonedaDeCaptura(ObtenerCostoArticulo(idArticulo))
                                      : ObtenerCostoArticulo(idArticulo);
            // Existencia en la unidad base, igual que el resto del motor de cantidades.
            decimal existenciaActual = InventarioService.ObtenerExistencia(idArticulo, idAlmacen);

            // Corrección de partida: si el catálogo contradice el artículo, se pregunta
            // qué hacer antes de agregarlo.
            IxriZo.Core.Inventario.CorreccionPartida.Decision? accionPartida;
            // When the decision is to cancel, nothing is added. accionPartida is later used to
            // keep the talla or lot from the corrected row.
            if (!ResolverCorreccionAlAgregar(idArticulo, clave, nombre, tipo, out accionPartida))
                return;

            // Talla (si el artículo maneja tallas) — va primero: el inventario es por artículo+talla, así que la existencia anterior/nueva depende de la talla elegida.
            int? idArticuloTallaMov = null;
            string tallaMov = "";
            if (IxriZo.Inventario.ArticulosTallaService.ArticuloManejaTallas(idArticulo))
            {
                TallaElegida tSel;
                if (_tallaPreset == null)
                {
                    tSel = TallaConservada(accionPartida, idArticulo, idAlmacen);
                    if (tSel == null)
                    {
                        // In deferred assignment the talla is left as id 0 with no existence. The
                        // row is marked PendienteAsignar further down and must be completed in
                        // ResolverPendientesDeAsignar before saving.
                        tSel = _asignacionDiferida
                            ? new TallaElegida { IdArticuloTalla = 0, Talla = string.Empty, Existencia = 0m }
                            : SelectorTalla.Elegir(this, idArticulo,
                                $"{clave} - {nombre}", idAlmacen);
                    }
                }
                else
                {
                    tSel = SelectorTalla.PorValor(idArticulo, _tallaPreset, idAlmacen);
                }
                // A null result means the selector was cancelled or the preset talla was not
                // found, and the article is not added.
                if (tSel == null) return;
                idArticuloTallaMov = tSel.IdArticuloTalla;
                tallaMov = tSel.Talla;
                // From here on the existence is the one for the chosen talla, replacing the
                // article-wide figure read above. That is why the talla has to be resolved before
                // the lot and before the rows are built.
                existenciaActual = tSel.Existencia;
            }

            // Lote/caducidad del movimiento: la entrada elige o crea lotes del artículo;
            // la salida toma un lote con existencia (o PEPS si aplica).
            int idLoteMov = 0;
            string loteMov = "";
            DateTime? loteCadMov = null;
            bool lotePepsMov = false;
            bool esTransferencia = string.Equals(tipo, "Transferencia", StringComparison.OrdinalIgnoreCase);
            // A transfer counts as an entry but never creates lots; its lot is resolved like any
            // other existing lot.
            bool esAltaLote = EsMovimientoEntrada(tipo) && !esTransferencia;
            var artMov = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);
            bool esLoteORollo = IxriZo.Trazabilidad.RolloService.EsArticuloPorRollo(artMov);
            if (artMov.ManejeLote || artMov.ManejeCaducidad || esLoteORollo)
            {
                if (EsMovimientoSalida(tipo) && SalidaCaducidadPepsMov())
                {
                    lotePepsMov = true;
                    loteMov = "PEPS";
                }
                else if (esAltaLote)
                {
                    // Alta de un artículo por lote o por rollo: el operador captura los lotes
                    // (cantidades, tono y ancho) de la partida.
                    // Lote conservado: un reajuste con lote no vuelve a pedir los lotes.
                    var loteConservado = LoteConservado(accionPartida, cantidad);
                    List<LoteCapturado> lotesAlta;
                    if (loteConservado != null)
                        lotesAlta = new List<LoteCapturado> { loteConservado.Value };
                    else if (!CapturarLotesEntrada(idArticulo, nombre, cantidad, out lotesAlta))
                        return;
                    // Agrega una PARTIDA POR LOTE (no una sola fila): así el detalle enseña
                    // cada lote con su cantidad y existencia propias.
                    decimal existGuia = existenciaActual;
                    // existGuia carries the running existence from one lot row to the next. Each
                    // row's ExistenciaActual is therefore the previous row's ExistenciaNueva, not
                    // the warehouse figure repeated.
                    int insertadas = 0;
                    foreach (var lc in lotesAlta)
                    {
                        decimal existNueva = CalcularExistenciaNueva(tipo, existGuia, lc.Cant);
                        var rowL = _dtDetalle.NewRow();
                        rowL["IdArticulo"]         = idArticulo;
                        rowL["Clave"]              = clave;
                        rowL["Nombre"]             = nombre;
                        rowL["Cantidad"]           = lc.Cant;
                        rowL["Unidad"]             = unidadBase;
                        rowL["Costo"]              = costo;
                        rowL["ExistenciaActual"]   = existGuia;
                        rowL["ExistenciaNueva"]    = existNueva;
                        rowL["IdArticuloTalla"]    = (object)idArticuloTallaMov ?? DBNull.Value;
                        rowL["Talla"]              = tallaMov;
                        rowL["IdLote"]             = 0;
                        rowL["Lote"]               = lc.Numero;
                        rowL["LoteCaducidad"]      = (object)lc.Cad ?? DBNull.Value;
                        rowL["LotePeps"]           = false; // la alta siempre crea/toma un lote concreto
                        rowL["LoteTono"]           = lc.Tono;
                        rowL["LoteAncho"]          = lc.Ancho;
                        rowL["LoteEsPieza"]        = lc.EsPieza;
                        // Talla sin asignar (diferida): queda pendiente de asignar antes de guardar.
                        if (_asignacionDiferida && idArticuloTallaMov == 0)
                            rowL["PendienteAsignar"] = true;
                        // InsertAt with insertadas++ puts the lot rows at the top in the order
                        // they were captured, instead of reversing them as repeated inserts at 0
                        // would.
                        _dtDetalle.Rows.InsertAt(rowL, insertadas++);
                        existGuia = existNueva;
                    }
                    PartidaCorregidaAgregada(idArticulo, clave, nombre);
                    gridControlDetalle.RefreshDataSource();
                    ActualizarTotales();
                    ScrollDetalleArriba();
                    // En compra se ofrece actualizar el precio del artículo a partir del costo
                    // capturado (no mientras se importa el colector).
                    if (EsTipoCompra() && costo > 0 && !_importandoColector)
                        OfrecerActualizarPrecioPorCosto(idArticulo, clave, nombre, idAlmacen,
                            CostoNetoCompra(idArticulo, costo));
                    LimpiarArticuloSeleccionado();
                    lueArticuloBuscar.Text          = string.Empty;
                    spnCantidad.EditValue           = 1m;
                    EstablecerCostoCampo(0m, false);
                    lblExistenciaDisp.Text          = "Disp: 0.00";
                    lueArticuloBuscar.Focus();
                    // The lot-entry path clears the capture and returns here, so it never reaches
                    // the merge and single-row logic below.
                    return;
                }
                else
                {
                    if (!ResolverLoteMovimiento(idArticulo, nombre, ref cantidad, tipo,
                        out idLoteMov, out loteMov, out loteCadMov))
                        return;
                }
            }

            // Sin lote concreto (o con PEPS), la cantidad se suma al renglón igual: mismo
            // artículo, misma talla y mismo costo de compra.
            DataRow existing = idLoteMov > 0 || (!string.IsNullOrWhiteSpace(loteMov) && !lotePepsMov)
                ? null
                : _dtDetalle.Rows.Cast<DataRow>().FirstOrDefault(r =>
                    Convert.ToInt32(r["IdArticulo"]) == idArticulo
                    && MismaTallaLinea(r, idArticuloTallaMov)
                    && MismoCostoDeCompra(r, tipo, costo));

            // Compra de un artículo que ya estaba con otro costo: va en su propio renglón.
            if (existing == null && EsTipoCompra() && costo > 0
                && _dtDetalle.Rows.Cast<DataRow>().Any(r =>
                    Convert.ToInt32(r["IdArticulo"]) == idArticulo
                    && MismaTallaLinea(r, idArticuloTallaMov)))
                AvisoCaptura($"«{clave} — {nombre}» ya estaba en el movimiento con otro costo: el de {costo.ToString("N2", CultureInfo.InvariantCulture)} va en su propio renglón.",
                    ColorSemantico.Alerta);
            else
                AvisoCaptura(string.Empty, Color.Empty);

            // A merged row takes the summed quantity, and its new existence is recomputed from the
            // fresh existence plus that sum, not from the old row values.
            if (existing != null)
            {
                decimal cantidadSumada = Convert.ToDecimal(existing["Cantidad"]) + cantidad;
                existing["Cantidad"] = cantidadSumada;
                // A zero cost never overwrites a cost already on the row.
                if (costo > 0)
                    existing["Costo"] = costo;
                // The sold price is looked up only when the merged row lacks one, so a price
                // already there is kept.
                if (EsDevolucion(tipo) && ToDecimal(existing["PrecioVendido"]) <= 0)
                    existing["PrecioVendido"] = ObtenerPrecioVendidoParaDevolucion(idArticulo);
                existing["ExistenciaActual"] = existenciaActual;
                existing["ExistenciaNueva"]  = CalcularExistenciaNueva(tipo, existenciaActual, cantidadSumada);
            }
            else
            {
                DataRow row = _dtDetalle.NewRow();
                row["IdArticulo"]          = idArticulo;
                row["Clave"]               = clave;
                row["Nombre"]              = nombre;
                row["Cantidad"]            = cantidad;
                row["Unidad"]              = unidadBase;
                row["Costo"]               = costo;
                if (EsDevolucion(tipo))
                    row["PrecioVendido"] = ObtenerPrecioVendidoParaDevolucion(idArticulo);
                row["ExistenciaActual"]    = existenciaActual;
                row["ExistenciaNueva"]     = CalcularExistenciaNueva(tipo, existenciaActual, cantidad);
                // Partida sin lote ni talla: queda pendiente de asignar antes de guardar.
                if (_asignacionDiferida)
                    row["PendienteAsignar"] = true;
                row["IdArticuloTalla"]     = (object)idArticuloTallaMov ?? DBNull.Value;
                row["Talla"]               = tallaMov;
                row["IdLote"]              = idLoteMov;
                row["Lote"]                = loteMov;
                row["LoteCaducidad"]       = (object)loteCadMov ?? DBNull.Value;
                row["LotePeps"]            = lotePepsMov;
                // New rows go at the top, so the latest capture is always shown first.
                _dtDetalle.Rows.InsertAt(row, 0);
            }

            // Partida agregada/fusionada: la existencia que se leyó al seleccionar el artículo ya
            // no refleja el almacén — se actualiza.
            PartidaCorregidaAgregada(idArticulo, clave, nombre);

            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();
            ScrollDetalleArriba();

            // Partida fusionada: se enfoca el renglón al que se sumó.
            if (existing != null)
                EnfocarPartida(existing);

            // En compra se ofrece actualizar el precio del artículo a partir del costo
            // capturado (no mientras se importa el colector).
            if (EsTipoCompra() && costo > 0 && !_importandoColector)
                OfrecerActualizarPrecioPorCosto(idArticulo, clave, nombre, idAlmacen,
                    CostoNetoCompra(idArticulo, costo));

            LimpiarArticuloSeleccionado();
            lueArticuloBuscar.Text          = string.Empty;
            spnCantidad.EditValue           = 1m;
            EstablecerCostoCampo(0m, false);
            lblExistenciaDisp.Text          = "Disp: 0.00";
            lueArticuloBuscar.Focus();
        }

        // Fija el artículo seleccionado: id + claves + texto visible + unidades de captura.
        // Centraliza el par id/texto para que nunca se desfasen.
        private void AsignarArticuloSeleccionado(int idArticulo, string clave, string nombre)
        {
            _idArticuloSeleccionado       = idArticulo;
            _claveArticuloSeleccionado    = clave ?? string.Empty;
            _nombreArticuloSeleccionado   = nombre ?? string.Empty;
            _txtArticuloTexto.Text        = _nombreArticuloSeleccionado;
            CargarUnidadesArticuloCombo(idArticulo);
        }

        // Precarga la cantidad a devolver con lo vendido − lo ya capturado del mismo artículo, para
        // que el dependiente no recuente a ciegas lo que la venta ya dice. Se dispara la primera vez
        // que se selecciona el artículo en un movimiento de devolución (no en cada recálculo).
        private void PrecargarCantidadDevolvible()
        {
            try
            {
                if (!EsDevolucion(cmbTipoMovimiento.Text ?? string.Empty)) return;
                if (_idVentaDevolucion <= 0) return;
                if (_idArticuloSeleccionado <= 0) return;
                // The preload runs once per selected article; LimpiarArticuloSeleccionado resets
                // the marker so the next article preloads again.
                if (_idArticuloDevolviblePrecargado == _idArticuloSeleccionado) return;
                if (!_cantVendidaPorArticulo.TryGetValue(_idArticuloSeleccionado, out decimal vendida)) return;

                decimal devuelta = 0m;
                foreach (DataRow r in _dtDetalle.Rows)
                    if (r.RowState != DataRowState.Deleted && r["IdArticulo"] != DBNull.Value
                        && Convert.ToInt32(r["IdArticulo"]) == _idArticuloSeleccionado)
                        devuelta += r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);

                // Worked example: 5 sold and 2 already in the detail preloads 3. With 5 or more
                // already captured, nothing is preloaded.
                decimal restante = vendida - devuelta;
                if (restante <= 0m) return;

                decimal cantActual = spnCantidad.EditValue == null ? 0m : ToDecimal(spnCantidad.EditValue);
                // A quantity of 1 or less is treated as the untouched default and is replaced;
                // anything higher was typed by the user and is kept.
                if (cantActual > 1m) return; // ya hay cantidad capturada: no pelear con ella

                // The marker is set only when a preload actually happens, so the early returns
                // above allow a later attempt.
                _idArticuloDevolviblePrecargado = _idArticuloSeleccionado;
                spnCantidad.EditValue = restante;
            }
            catch (Exception ex) { AppLogger.Debug("[FrmMovimientoInventario] precargar devolvible: " + ex.Message); }
        }

        private void LimpiarArticuloSeleccionado()
        {
            _idArticuloSeleccionado            = 0;
            _claveArticuloSeleccionado         = string.Empty;
            _nombreArticuloSeleccionado        = string.Empty;
            _txtArticuloTexto.Text             = string.Empty;
            _idArticuloCostoPrecargado         = 0;
            _idAlmacenCostoPrecargado          = 0;
            _costoTecleado                     = false;
            // El siguiente artículo vuelve a precargar su cantidad devolvible.
            _idArticuloDevolviblePrecargado    = 0;
            CargarUnidadesArticuloCombo(0);
        }

        private void btnEliminarLinea_Click(object sender, EventArgs e)
        {
            EliminarLineasSeleccionadas();
        }

        private void GridDetalle_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Suprimir quita los renglones seleccionados; dentro del editor de celda
            // (lote, cantidad) Suprimir es del editor, no de la lista.
            if (e.KeyCode != Keys.Delete) return;
            // While a cell editor is open, Delete belongs to the editor and no rows are removed.
            if (gridViewDetalle.ActiveEditor != null) return;
            EliminarLineasSeleccionadas();
            e.Handled = true;
        }

        private void EliminarLineasSeleccionadas()
        {
            // Una o varias filas seleccionadas (arrastre / Ctrl+clic); sin selección, la
            // fila enfocada.
            var filas = new List<DataRow>();
            int[] idx = gridViewDetalle.GetSelectedRows();
            if (idx != null && idx.Length > 0)
            {
                foreach (int h in idx)
                    if (h >= 0 && gridViewDetalle.GetRow(h) is DataRowView drv) filas.Add(drv.Row);
            }
            else if (gridViewDetalle.FocusedRowHandle >= 0
                     && gridViewDetalle.GetRow(gridViewDetalle.FocusedRowHandle) is DataRowView drv2)
                filas.Add(drv2.Row);
            // With no selection and no focused data row (a group or new-item row has a negative
            // handle), there is nothing to remove.
            if (filas.Count == 0) return;
            // Un movimiento consultado no se modifica.
            if (_consultaCargada) return;

            // Only a multi-row removal asks for confirmation, and No is the default button.
            if (filas.Count > 1
                && XtraMessageBox.Show($"¿Quitar los {filas.Count} renglones seleccionados del movimiento?",
                    "Quitar renglones", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The notice text is built before the rows are removed, while their Clave and Nombre
            // can still be read.
            string aviso = filas.Count == 1
                ? $"Se quitó «{filas[0]["Clave"]} — {filas[0]["Nombre"]}» del movimiento."
                : $"Se quitaron {filas.Count} renglones del movimiento.";
            // Cell-change handling is switched off during removal. The finally block turns it back
            // on even if a removal throws.
            _suppressCellChange = true;
            try
            {
                foreach (var row in filas)
                {
                    try
                    {
                        // Rows that are already detached or deleted are skipped; the same DataRow
                        // can appear more than once in the list.
                        if (row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted)
                            _dtDetalle.Rows.Remove(row);
                    }
                    catch (Exception ex) { AppLogger.Debug("[FrmMovInv.Eliminar] " + ex.Message); }
                }
            }
            finally { _suppressCellChange = false; }

            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();
            AvisoCaptura(aviso, IxriZo.Helpers.ColorSemantico.Neutro);
        }


        /// <summary>
        /// Antes del guardado, si quedaron renglones sin lote ni talla (importados sin
        /// asignar), ofrece elegirlos ahora — uno por uno, con el mismo selector. Sin
        /// asignarlos el movimiento no se guarda.
        /// </summary>
        private bool ResolverPendientesDeAsignar(string tipo)
        {
            // Without the PendienteAsignar column no row can be pending, and saving goes ahead.
            if (!_dtDetalle.Columns.Contains("PendienteAsignar")) return true;
            var pend = new List<DataRow>();
            foreach (DataRow r in _dtDetalle.Rows)
                if (r.RowState != DataRowState.Deleted && r["PendienteAsignar"] != DBNull.Value
                    && Convert.ToBoolean(r["PendienteAsignar"])) pend.Add(r);
            if (pend.Count == 0) return true;

            var r1 = XtraMessageBox.Show(
                $"{pend.Count} renglón(es) importado(s) no traen lote ni talla en el archivo."
                + Environment.NewLine + Environment.NewLine
                + "Se le va a pedir uno por uno, con la cantidad que ya trae cada renglón."
                + Environment.NewLine + Environment.NewLine
                + "¿Asignarlos ahora? Sin asignarlos el movimiento no se puede guardar.",
                "Faltan lote o talla", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining returns false, which blocks the save.
            if (r1 != DialogResult.Yes) return false;

            // An almacén value that is not an int falls back to 0.
            int idAlmacen = lueAlmacenOrigen.EditValue is int a ? a : 0;
            foreach (var r in pend)
            {
                int idArticulo = Convert.ToInt32(r["IdArticulo"]);
                string clave   = r["Clave"]?.ToString() ?? string.Empty;
                string nombre  = r["Nombre"]?.ToString() ?? string.Empty;
                decimal cant   = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);

                if (IxriZo.Inventario.ArticulosTallaService.ArticuloManejaTallas(idArticulo))
                {
                    var ts = SelectorTalla.Elegir(this, idArticulo, $"{clave} - {nombre}  ({cant:0.####})", idAlmacen);
                    // Cancelling on any row aborts the save. Rows already resolved keep their
                    // assignment and cleared flag, so the next attempt asks only for the rest.
                    if (ts == null) return false;
                    r["IdArticuloTalla"] = ts.IdArticuloTalla;
                    r["Talla"]           = ts.Talla;
                }
                else
                {
                    // The resolver may adjust the quantity, but it works on a copy, so the row's
                    // Cantidad is never changed here.
                    decimal c = cant;
                    if (!ResolverLoteMovimiento(idArticulo, $"{nombre}  ({cant:0.####})", ref c, tipo,
                        out int idLote, out string loteNum, out DateTime? loteCad))
                        return false;
                    r["IdLote"]           = idLote;
                    r["Lote"]             = loteNum;
                    r["LoteCaducidad"]    = (object)loteCad ?? DBNull.Value;
                }

                // The flag is cleared only after the talla or lot has been written to the row.
                r["PendienteAsignar"] = false;
            }
            return true;
        }
    }
}
