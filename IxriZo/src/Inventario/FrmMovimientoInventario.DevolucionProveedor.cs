using DevExpress.Utils.Menu;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using IxriZo.Helpers;
using IxriZo.Clientes;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Cajas;
using IxriZo.Compras;
using IxriZo.Core.Compras;



namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>¿Este movimiento es una devolución al proveedor? Se lee del tipo elegido en el
        /// combo.</summary>
        private bool EsTipoDevolucionProveedor()
            => string.Equals((cmbTipoMovimiento.Text ?? string.Empty).Trim(), "Devolucion Proveedor",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// ¿Es «Devolucion Proveedor» el tipo de movimiento <paramref name="tipo"/>?
        /// </summary>
        private static bool EsDevolucionProveedor(string tipo)
            => string.Equals((tipo ?? string.Empty).Trim(), "Devolucion Proveedor",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Limpia el estado de la devolución al proveedor.
        /// </summary>
        private void LimpiarDevolucionProveedor()
        {
            // Zero and empty strings mean no purchase is chosen. Saving and cancelling both test
            // the id for values above zero.
            _idCompraDevProv = 0;
            _folioCompraDevProv = string.Empty;
            _nombreProveedorDevProv = string.Empty;
            _avisoSinImpuestoDevProv = string.Empty;
        }
        
        /// <summary>
        /// Elige la compra a la que se le devuelve la mercancía. El proveedor y los renglones salen de
        /// ella: así lo que se devuelve es exactamente lo que se le compró, al costo al que se le compró.
        /// </summary>
        private void ElegirCompraDevolucionProveedor()
        {
            // Si ya hay renglones de una compra, no se reemplazan sin preguntar.
            if (_dtDetalle.Rows.Count > 0 && _idCompraDevProv > 0)
            {
                // Replacing the purchase wipes the typed quantities. Each row is valued at its own
                // purchase's cost, so lines from two purchases cannot share one return.
                var contesta = XtraMessageBox.Show(this,
                    "El detalle trae los renglones de la compra " + _folioCompraDevProv +
                    ". Al elegir otra compra se reemplaza: los renglones de dos compras no se devuelven en un " +
                    "mismo documento, porque cada uno se valúa al costo de su compra.\n\n¿Reemplazarlo?",
                    "Devolución al proveedor", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                // The default button is No, so anything other than an explicit Yes keeps the
                // current detail.
                if (contesta != DialogResult.Yes) return;
            }

            bool eligio;
            int idCompra;
            string folio;

            // When a supplier is already set, the search is limited to that supplier's purchases.
            // This way the purchase can never belong to a different entity than the movement.
            if (_entidadMovimientoId > 0)
            {
                // Ya se eligió o se cargó el proveedor: se le buscan sus compras, sin volver a
                // preguntar de quién.
                eligio = SelectorDevolucionProveedorUi.ElegirCompraDe(_btnBuscarEntidad,
                    _entidadMovimientoId, _nombreProveedorDevProv, out idCompra, out folio);
            }
            else
            {
                // Aún no hay proveedor: el buscador lo elige también.
                eligio = SelectorDevolucionProveedorUi.ElegirCompra(_btnBuscarEntidad,
                    out var idProveedor, out var nombreProveedor, out idCompra, out folio);
                // The supplier is assigned only once the user picks something. A cancelled search
                // leaves the movement's entity untouched.
                if (eligio)
                    AsignarProveedorDevolucion(idProveedor, nombreProveedor);
            }

            // A cancelled search, or a purchase id of zero or less, leaves the current purchase
            // and detail as they are.
            if (!eligio || idCompra <= 0) return;

            _idCompraDevProv = idCompra;
            _folioCompraDevProv = folio;
            CargarRenglonesDevolucionProveedor();
        }

        /// <summary>
        /// Asigna el proveedor elegido como entidad del movimiento y guarda su nombre.
        /// </summary>
        /// <returns>
        /// Siempre <c>true</c>.
        /// </returns>
        private bool AsignarProveedorDevolucion(int idProveedor, string nombre)
        {
            // The name is trimmed here because the loader tests it for length zero to decide
            // whether to read it from the database.
            _nombreProveedorDevProv = (nombre ?? string.Empty).Trim();
            AsignarEntidadMovimiento(idProveedor, _nombreProveedorDevProv);
            return true;
        }

        /// <summary>
        /// Copia los renglones de la compra elegida al detalle, con lo comprado, lo ya devuelto y el costo
        /// al que vino en la compra. La cantidad a devolver no se carga: la teclea el usuario.
        /// </summary>
        private void CargarRenglonesDevolucionProveedor()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "CargarRenglonesDevolucionProveedor", "FrmMovimientoInventario.DevolucionProveedor.cs");
                var renglones = DevolucionProveedorService.LineasDeLaCompra(_idCompraDevProv, cn);
                _avisoSinImpuestoDevProv = DevolucionProveedorService.AvisoRenglonSinImpuesto(
                    _idCompraDevProv, cn);

                // Si todavía no se tiene el nombre del proveedor, se lee de la base.
                if (_nombreProveedorDevProv.Length == 0 && _entidadMovimientoId > 0)
                    _nombreProveedorDevProv = DevolucionProveedorService.NombreProveedor(
                        _entidadMovimientoId, cn);

                // A purchase with no lines cannot back a return. The form drops the purchase, the
                // entity and the detail, so it goes back to a plain document rather than keeping a
                // half-chosen supplier.
                if (renglones.Count == 0)
                {
                    // Se guarda el folio antes de LimpiarDevolucionProveedor, que lo vacía.
                    var foliado = _folioCompraDevProv;

                    // Sin renglones la devolución no se puede capturar contra esta compra: se vacía el
                    // detalle, se regresa a documento común y se avisa.
                    _dtDetalle.Clear();
                    // This clears the saved folio, which is why the folio is copied into «foliado»
                    // first for the warning below.
                    LimpiarDevolucionProveedor();
                    LimpiarEntidadMovimiento();
                    ActualizarConfiguracionEntidadMovimiento();
                    gridControlDetalle.RefreshDataSource();
                    ActualizarTotales();

                    XtraMessageBox.Show(this,
                        "No se encontraron los renglones de la compra " + foliado +
                        ". Sin ellos no hay con qué comprobar qué se le compró a este proveedor ni a qué precio " +
                        "lo cobró, así que la devolución no se puede capturar contra esta compra. Elija otra " +
                        "compra.",
                        "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // El almacén de donde salió la mercancía --el de la compra-- para que la salida le pegue al
                // almacén correcto. El usuario lo puede cambiar.
                var deLaCompra = DevolucionProveedorService.AlmacenDeLaCompra(_idCompraDevProv, cn);
                // Zero or less means the purchase has no known warehouse, and the selection is
                // left as it is.
                if (deLaCompra > 0)
                {
                    var tablaAlmacenes = lueAlmacenOrigen.Properties.DataSource as DataTable;
                    var colAlm = lueAlmacenOrigen.Properties.ValueMember;
                    // The purchase's warehouse is selected only if it exists in the lookup's data
                    // source. This keeps EditValue from being set to a value the editor cannot
                    // show. Otherwise the current choice stays.
                    if (tablaAlmacenes != null && colAlm != null && tablaAlmacenes.Columns.Contains(colAlm)
                        && tablaAlmacenes.AsEnumerable().Any(r =>
                            r[colAlm] != DBNull.Value && Convert.ToInt32(r[colAlm]) == deLaCompra))
                    {
                        lueAlmacenOrigen.EditValue = deLaCompra;
                    }
                }

                // La existencia se consulta en el almacén de origen; clave y nombre salen de la compra.
                int idAlmacenOrigen = ObtenerIdAlmacenOrigenSeguro();
                var claveNombre = DevolucionProveedorService.ClaveYNombreDeLaCompra(_idCompraDevProv, cn);

                // Cell-change handlers are muted while the detail is rebuilt, so filling each new
                // row does not fire recalculation mid-load. The finally block always turns them
                // back on, even if a stock lookup throws.
                _suppressCellChange = true;
                try
                {
                    _dtDetalle.Clear();
                    foreach (var r in renglones)
                    {
                        // An item missing from the key/name map leaves the tuple at its default.
                        // The fallbacks below then use the item id as the key and an empty name.
                        claveNombre.TryGetValue(r.IdArticulo, out var cn2);
                        var existencia = idAlmacenOrigen > 0
                            ? InventarioService.ObtenerExistencia(r.IdArticulo, idAlmacenOrigen)
                            : 0m;

                        // La cantidad la captura el usuario; el costo es el de la compra.
                        var fila = _dtDetalle.NewRow();
                        fila["IdArticulo"] = r.IdArticulo;
                        fila["Clave"] = string.IsNullOrWhiteSpace(cn2.Item1)
                            ? r.IdArticulo.ToString(CultureInfo.InvariantCulture) : cn2.Item1;
                        fila["Nombre"] = cn2.Item2 ?? string.Empty;
                        // Quantity always starts at zero. A line is only returned once the user
                        // types a positive amount, because zero rows are skipped when the lines
                        // are collected.
                        fila["Cantidad"] = 0m;
                        fila["Comprado"] = r.Comprado;
                        fila["YaDevuelto"] = r.YaDevuelto;
                        fila["Costo"] = r.CostoUnitario;
                        fila["ExistenciaActual"] = existencia;
                        // Projected stock is worked out with quantity zero, so it starts equal to
                        // current stock. For example, 12 on hand stays 12 until a quantity is
                        // entered.
                        fila["ExistenciaNueva"] = CalcularExistenciaNueva(
                            "Devolucion Proveedor", existencia, 0m);
                        fila["IdLote"] = 0;
                        fila["LotePeps"] = false;
                        _dtDetalle.Rows.Add(fila);
                    }
                }
                finally { _suppressCellChange = false; }

                gridControlDetalle.RefreshDataSource();
                ActualizarTotales();
                ActualizarConfiguracionEntidadMovimiento();

                // Si ya no queda nada por devolver se avisa; si no, se muestra el aviso de impuesto, si lo hay.
                if (!renglones.Any(l => l.Comprado > l.YaDevuelto))
                    XtraMessageBox.Show(this,
                        "De la compra " + _folioCompraDevProv + " ya se devolvió todo: no queda mercancía " +
                        "por regresarle al proveedor. Sus renglones quedan a la vista con «Comprado» y " +
                        "«Ya devuelto»; si lo que quiere es DESHACER una devolución, capture en «Cantidad» " +
                        "cuánto vuelve al almacén y presione «Cancelar devolución al proveedor…». Si no, " +
                        "elija otra compra.",
                        "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (_avisoSinImpuestoDevProv.Length > 0)
                    AvisoCaptura("⚠ " + _avisoSinImpuestoDevProv, ColorSemantico.Alerta);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientoInventario.CargarRenglonesDevolucionProveedor",
                    "No se pudieron leer los renglones de la compra.", ex);
            }
        }

        /// <summary>
        /// ¿Hay en el detalle algún renglón con saldo por devolver?
        /// </summary>
        private bool HayPorDevolverEnElGrid()
        {
            // If the detail was not loaded from a purchase, these columns may be missing, and then
            // nothing counts as pending.
            if (!_dtDetalle.Columns.Contains("Comprado") || !_dtDetalle.Columns.Contains("YaDevuelto"))
                return false;

            foreach (DataRow dr in _dtDetalle.Rows)
            {
                // Reading fields of a deleted row throws, so deleted rows are skipped.
                if (dr.RowState == DataRowState.Deleted) continue;
                var comprado = dr["Comprado"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Comprado"]);
                var devuelto = dr["YaDevuelto"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["YaDevuelto"]);
                if (comprado > devuelto)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Lo capturado en el detalle como «lo que se le devuelve al proveedor»: cada renglón con cantidad.
        /// </summary>
        private List<DevolucionProveedorPlan.LineaADevolver> LineasADevolverCapturadas()
        {
            var lineas = new List<DevolucionProveedorPlan.LineaADevolver>();
            foreach (DataRow dr in _dtDetalle.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                if (dr["IdArticulo"] == DBNull.Value) continue;

                var cantidad = dr["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Cantidad"]);
                // Zero or negative quantities are left out. An empty list therefore means nothing
                // was typed, not that the purchase is empty.
                if (cantidad <= 0m) continue;   // el renglón se trajo de la compra pero no se le devuelve nada

                lineas.Add(new DevolucionProveedorPlan.LineaADevolver(Convert.ToInt32(dr["IdArticulo"]), cantidad));
            }
            return lineas;
        }

        /// <summary>
        /// Registra la devolución al proveedor contra la compra elegida.
        /// </summary>
        /// <returns>
        /// <c>true</c> si se registró; <c>false</c> en cualquier otro caso, con el motivo en pantalla.
        /// </returns>
        private bool GuardarDevolucionProveedor(int idAlmacenOrigen, string referencia)
        {
            // A return needs both a purchase and a supplier. Without them there is no cost to
            // value it at and no invoice to credit.
            if (_idCompraDevProv <= 0 || _entidadMovimientoId <= 0)
            {
                XtraMessageBox.Show(this,
                    "Elija la compra contra la que se devuelve la mercancía: presione «Buscar» junto a " +
                    "«Compra». Sin ella no hay con qué comprobar que la mercancía salió de este proveedor, " +
                    "ni a qué precio la cobró, ni a qué factura se le abona.",
                    "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Focusing may fail if the button is not available. Any failure is ignored,
                // because the warning has already been shown.
                try { _btnBuscarEntidad?.Focus(); } catch { }
                return false;
            }

            var lineas = LineasADevolverCapturadas();
            // The message depends on whether any balance is left. With nothing pending, it points
            // the user to cancelling a return instead.
            if (lineas.Count == 0)
            {
                XtraMessageBox.Show(this,
                    HayPorDevolverEnElGrid()
                        ? "Capture en «Cantidad» cuánto regresa de cada renglón. La columna «Comprado» " +
                          "dice cuánto trajo esa compra y «Ya devuelto», cuánto se le ha regresado."
                        : "De esta compra ya no queda mercancía por devolverle al proveedor. Si lo que " +
                          "quiere es DESHACER una devolución, capture en «Cantidad» cuánto vuelve al " +
                          "almacén y presione «Cancelar devolución al proveedor…».",
                    "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Se vuelve a comprobar la devolución contra la compra recién leída.
            DevolucionProveedorPlan.Plan plan;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "GuardarDevolucionProveedor", "FrmMovimientoInventario.DevolucionProveedor.cs");
                // The quantities are checked again against purchase lines read fresh from the
                // database, not against the grid. Returns saved elsewhere since the grid was
                // loaded then count toward «Ya devuelto» before anything is recorded.
                plan = DevolucionProveedorPlan.Planear(
                    DevolucionProveedorService.LineasDeLaCompra(_idCompraDevProv, cn), lineas);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientoInventario.GuardarDevolucionProveedor",
                    "No se pudo leer la compra para comprobar la devolución.", ex);
                return false;
            }

            if (!plan.Aplica)
            {
                XtraMessageBox.Show(this, plan.Motivo, "Devolución al proveedor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Se pregunta a dónde vuelve el dinero. «Cancelar» no registra nada.
            var (continua, canal, bancoDevuelto) = FrmCanalCreditoProveedor.Pedir(
                this, plan.ImporteAbono, _idCompraDevProv, _folioCompraDevProv, _nombreProveedorDevProv);
            // Choosing cancel in the money-destination dialog stops here, before anything is
            // written.
            if (!continua) return false;

            var texto = DevolucionProveedorPlan.TextoAplicar(plan, lueAlmacenOrigen.Text,
                _folioCompraDevProv, _avisoSinImpuestoDevProv, canal,
                FormasPagoFlags.NombreDe(bancoDevuelto ?? 0));
            // The default button is No, so a stray Enter does not record the return.
            var respuesta = XtraMessageBox.Show(this, texto + Environment.NewLine + Environment.NewLine +
                "¿Registrar la devolución?",
                "Devolución al proveedor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (respuesta != DialogResult.Yes) return false;

            var total = DevolucionProveedorService.Registrar(_idCompraDevProv, _entidadMovimientoId,
                idAlmacenOrigen, lineas, referencia, canal, bancoDevuelto, out var mensaje,
                out var planAplicado, out var folio);

            // Zero or a negative total means nothing was recorded. The service message is shown
            // when there is one, and a generic text otherwise, so the user is never left without a
            // reason.
            if (total <= 0)
            {
                XtraMessageBox.Show(this,
                    string.IsNullOrWhiteSpace(mensaje) ? "No se pudo registrar la devolución al proveedor."
                                                       : mensaje,
                    "Devolución al proveedor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var avisos = new List<string> { DevolucionProveedorPlan.TextoRegistrada(total, folio,
                _folioCompraDevProv, canal, FormasPagoFlags.NombreDe(bancoDevuelto ?? 0)) };
            if (_avisoSinImpuestoDevProv.Length > 0)
                avisos.Add(_avisoSinImpuestoDevProv);

            // Se prefiere el plan aplicado por el servicio; si no aplica, se usa el de la pantalla.
            var aplicado = planAplicado.Aplica ? planAplicado : plan;
            CerrarTrasGuardar(string.IsNullOrWhiteSpace(folio) ? "(sin folio)" : folio,
                "Devolucion Proveedor", aplicado.Renglones.Count,
                aplicado.Renglones.Sum(r => r.Cantidad),
                idAlmacenOrigen, avisos, _avisoSinImpuestoDevProv.Length > 0);
            return true;
        }

        private void btnCancelarDevProv_Click(object sender, EventArgs e)
        {
            CancelarDevolucionProveedor();
        }

        // Cancelar la devolución al proveedor: regresa al almacén la mercancía que se le devolvió de ESTA
        // compra y revierte el crédito o el dinero que se había aplicado.
        private void CancelarDevolucionProveedor()
        {
            // A movement opened for viewing is read-only, so nothing may be undone from it.
            if (_consultaCargada)
            {
                XtraMessageBox.Show(this, "Está viendo un movimiento consultado (solo lectura). Presione «Nuevo» para registrar otro.",
                    "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_idCompraDevProv <= 0 || _entidadMovimientoId <= 0)
            {
                XtraMessageBox.Show(this, "Elija primero la compra cuya devolución se va a cancelar: presione " +
                    "«Buscar» junto a «Compra».", "Cancelar devolución",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { _btnBuscarEntidad?.Focus(); } catch { }
                return;
            }

            // Here «Cantidad» means how much of what was already returned comes back into stock,
            // not how much is sent out.
            var lineas = LineasADevolverCapturadas();
            if (lineas.Count == 0)
            {
                XtraMessageBox.Show(this,
                    "Capture en «Cantidad» cuánto de lo ya devuelto regresa al almacén, y vuelva a presionar " +
                    "«Cancelar devolución al proveedor».",
                    "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Undoing a return moves stock and money, so it needs the inventory-out permission
            // before anything else is asked.
            if (!Security.RoleGuard.RequirePermission(this, "FUNC_INV_SALIDA", "Cancelar una devolución al proveedor"))
                return;

            int idAlmacen = ObtenerIdAlmacenOrigenSeguro();
            // The chosen warehouse is only the fallback. Each return goes back to the warehouse it
            // left from, and this one receives only what the kardex cannot place.
            if (idAlmacen <= 0)
            {
                XtraMessageBox.Show(this, "Elija el almacén al que regresa la mercancía y vuelva a presionar " +
                    "«Cancelar devolución al proveedor»: cada devolución vuelve al almacén de donde salió, y el " +
                    "elegido solo recibe lo que el kardex no alcance a ubicar.",
                    "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacenOrigen.Focus();
                return;
            }

            // The user picks which return folio to undo. Backing out here stops the process with
            // nothing changed.
            var cancelaDevolucionProveedor = IxriZo.Compras.SelectorDevolucionProveedorUi
                .ElegirFolioACancelar(_btnCancelarDevProv, _idCompraDevProv,
                    out var metodoDevolucion, out var folioDevolucion);
            if (!cancelaDevolucionProveedor) return;

            // The typed quantities are reused as lines to cancel, one for one, by item id.
            var lineasACancelar = lineas
                .Select(l => new CancelacionDevolucionProveedorPlan.LineaACancelar(l.IdArticulo, l.Cantidad))
                .ToList();

            CancelacionDevolucionProveedorPlan.Plan plan;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(
                    "CancelarDevolucionProveedor", "FrmMovimientoInventario.DevolucionProveedor.cs");
                // Cancellations are planned against freshly read purchase lines, just as returns
                // are. A quantity the user types cannot undo more than the database shows as
                // returned.
                plan = CancelacionDevolucionProveedorPlan.Planear(
                    DevolucionProveedorService.LineasDeLaCompra(_idCompraDevProv, cn), lineasACancelar);
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, "FrmMovimientoInventario.CancelarDevolucionProveedor",
                    "No se pudo leer la compra para comprobar la cancelación.", ex);
                return;
            }

            if (!plan.Aplica)
            {
                XtraMessageBox.Show(this, plan.Motivo, "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string textoCancelar = CancelacionDevolucionProveedorPlan.TextoCancelar(plan, metodoDevolucion, folioDevolucion);
            var respuestaCancelar = XtraMessageBox.Show(this,
                textoCancelar + Environment.NewLine + Environment.NewLine + "¿Cancelar la devolución?",
                "Cancelar devolución", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (respuestaCancelar != DialogResult.Yes) return;

            // An empty method is sent as null rather than as an empty string.
            var total = DevolucionProveedorService.Cancelar(_idCompraDevProv, _entidadMovimientoId, idAlmacen,
                lineasACancelar, ReferenciaCompra.ParaGuardar(txtReferencia.Text),
                out string msg, out _, out var reverso,
                metodoDevolucion.Length > 0 ? metodoDevolucion : null);

            // As with saving, zero or less means nothing was cancelled.
            if (total <= 0)
            {
                XtraMessageBox.Show(this, string.IsNullOrWhiteSpace(msg) ? "No se pudo cancelar la devolución." : msg,
                    "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The reversal result may be null, so every field is read with null checks and money
            // defaults to zero.
            XtraMessageBox.Show(this, CancelacionDevolucionProveedorPlan.TextoCancelada(total,
                    reverso?.Canal, reverso?.Folio, reverso?.DineroDevuelto ?? 0m, reverso?.FormaDinero, reverso?.Aviso),
                "Cancelar devolución", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // La cantidad ya devuelta baja y la mercancía vuelve al kardex: la pantalla se refresca para que
            // sea visible y para que no queden capturados los renglones recién cancelados.
            CargarRenglonesDevolucionProveedor();
        }

    }
}
