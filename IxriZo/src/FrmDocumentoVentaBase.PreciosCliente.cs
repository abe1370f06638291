/*
 * Handles the customer side of a sale document. At save time it redeems and accrues loyalty points
 * inside the caller's SQL transaction. On screen it shows the customer's price list, price level
 * and agreed discounts. RepreciarCarrito walks the detail table and, for each row, may release a
 * combo, reprice to the current level and reapply the automatic offer; it then reconciles packages
 * and recalculates totals once. Customer commercial data is cached in fields keyed by
 * _clienteDatosCargadosPara and reloaded only when the selected customer changes. The customer
 * search dialog is built in code, with its state and handlers held in the nested BuscadorClientes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Actualizacion;
using System.Drawing;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using System.Linq;
using IxriZo.Clientes;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Runs inside the caller's transaction, with redemption first and accrual second. A
        /// problem with redemption throws InvalidOperationException, which reaches the caller. A
        /// failure during accrual is caught and logged, and a warning is left in _avisoPuntosVenta
        /// so the save continues.
        /// </summary>
        private void RegistrarPuntosVenta(Microsoft.Data.SqlClient.SqlTransaction trx,
            int idVenta, int idCliente, decimal total, string folio)
        {
            // MANTENER el reset de _avisoPuntosVenta en la PRIMERA línea: la venta que
            // falló no puede dejarle su aviso a la siguiente.
            _avisoPuntosVenta = null;
            // Null when there is no current user; the value is passed as is to both the redeem and
            // accrue calls.
            int? usuario = Program.UsuarioActual?.IdUsuario;
            RecalcularCanjeDesdePagos(); // por si se editó/borró un pago después de guardar
            // These checks run only when points were used as payment. A sale with no points
            // payment goes through even while the points module is off.
            if (_puntosCanjeadosCantidad > 0)
            {
                if (!PuntosClientesService.Habilitado())
                {
                    throw new InvalidOperationException(
                        "Hay un pago con puntos pero el sistema de puntos está apagado: no se puede " +
                        "descontar. Quite ese pago o encienda los puntos en Configuración → Puntos.");
                }

                // Checked with the same transaction, so the customer lookup sees the same data the
                // redemption will write against.
                if (!PuntosClientesService.ClienteCanjea(idCliente, trx))
                {
                    throw new InvalidOperationException(
                        "Hay un pago con puntos y la venta no tiene un cliente registrado (F6): no hay de " +
                        "quién descontarlos. Elija al cliente o quite ese pago.");
                }
                // References are built from the folio, e.g. folio A120 gives "CANJE-A120". The N0
                // format prints the count with no decimals and with group separators, e.g. 1500
                // shows as "1,500" in an en-US culture.
                PuntosClientesService.Canjear(idCliente, _puntosCanjeadosCantidad, idVenta,
                    "CANJE-" + folio, $"Canje de {_puntosCanjeadosCantidad:N0} puntos en venta {folio}", usuario, trx);
            }

            // Acumular desde la VENTA: si el módulo está apagado o el cliente no acumula, no se hace nada.
            if (!PuntosClientesService.Habilitado()) return;
            if (!PuntosClientesService.ClienteAcumula(idCliente, trx)) return;

            // Declared outside the try so the catch block can put it in its log and warning text.
            decimal puntosGanados = 0;
            try
            {
                decimal compraAcumulable = 0;
                // Only when ExcluirCredito is on does this loop run. It adds up the amounts of
                // customer-credit payments, e.g. 300 cash plus 200 credit gives 200. When it is
                // off, the value stays 0.
                if (PuntosClientesService.ExcluirCredito())
                {
                    // El crédito no suma puntos: su importe se pasa aparte a la acumulación.
                    foreach (DataRow rp in dtPagos.Rows)
                    {
                        // Deleted rows are skipped because reading their current values throws
                        // DeletedRowInaccessibleException.
                        if (rp.RowState == DataRowState.Deleted) continue;
                        // Payment rows with no form of payment or no amount are ignored, not
                        // treated as zero.
                        if (rp["IdFormaPago"] == DBNull.Value || rp["Monto"] == DBNull.Value) continue;
                        if (!FormasPagoFlags.EsCreditoClientes(Convert.ToInt32(rp["IdFormaPago"])))
                            continue;
                        compraAcumulable += Convert.ToDecimal(rp["Monto"]);
                    }
                }
                // Receives the transaction's connection and the transaction itself, so the accrual
                // is written in the same unit as the sale. The pesos paid with points and the
                // per-row own discounts are passed along with it.
                var logica = PuntosClientesService.AcumularPorVenta(trx.Connection, trx, idVenta, idCliente,
                    _puntosCanjeadosPesos, compraAcumulable, "ACUM-" + folio, "Puntos por compra " + folio, usuario,
                    DescuentoPropioPorRenglon());
                puntosGanados = logica.Total;
            }
            catch (Exception exAcc)
            {
                AppLogger.Error($"[Puntos.Acumular] venta {folio} (IdVenta={idVenta}), cliente {idCliente}: " +
                    $"NO se acumularon {puntosGanados:N0} puntos. La venta SÍ se guarda.", exAcc);
                // The exception is not rethrown, so the transaction stays usable for the rest of
                // the save. Only this message is kept for later display.
                _avisoPuntosVenta =
                    $"No se pudieron acumular {puntosGanados:N0} puntos al cliente en la venta {folio}.\n\n" +
                    $"Detalle: {exAcc.Message}\n\n" +
                    "La venta SÍ se guardó y se cobró. Los puntos se pueden abonar a mano desde el cliente.";
            }
        }

        /// <summary>
        /// Muestra la lista de precios + nivel del cliente bajo el total de la venta.
        /// Sin lista ni nivel mayor a 1, la etiqueta queda oculta.
        /// </summary>
        private void MostrarListaPrecioCliente(int idCliente)
        {
            // When the label was never created on this form, there is nothing to update.
            if (_lblListaPrecioCliente == null) return;

            var (nombreLista, nivel) = ObtenerInfoPrecioCliente(idCliente);
            // Level 1 counts as the default and is not shown. Examples: list "Mayoreo" with level
            // 3 shows "Lista: Mayoreo  Nv.3"; no list with level 2 shows "Nv.2"; no list with
            // level 1 hides the label.
            bool mostrarNivel = nivel > 1;
            bool hayLista = !string.IsNullOrWhiteSpace(nombreLista);
            if (!hayLista && !mostrarNivel)
            {
                _lblListaPrecioCliente.Visible = false;
                return;
            }

            string texto = hayLista ? "Lista: " + nombreLista : string.Empty;
            if (mostrarNivel)
                texto = texto + (hayLista ? "  " : "") + $"Nv.{nivel}";

            _lblListaPrecioCliente.Text = texto;
            _lblListaPrecioCliente.Visible = true;
        }

        /// <summary>
        /// Nombre de la lista de precios y nivel del cliente. Dos consultas independientes:
        /// <see cref="ObtenerNombreListaPrecioCliente"/> y el nivel (NivelPrecio de Clientes y,
        /// si ahí no pasa de 1, el de AsignacionListaCliente).
        /// </summary>
        private static (string NombreLista, int Nivel) ObtenerInfoPrecioCliente(int idCliente)
        {
            // The list name is fetched on its own connection, even for a non-positive id, where it
            // returns empty without querying.
            string nombreLista = ObtenerNombreListaPrecioCliente(idCliente);
            int nivel = 1;
            // With no customer selected, the level stays 1 and no query is made.
            if (idCliente <= 0) return (nombreLista, nivel);

            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    // COL_LENGTH returns NULL when the column is absent, so databases without
                    // Clientes.NivelPrecio skip this query and keep level 1.
                    using (var cmdExiste = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','NivelPrecio') IS NOT NULL THEN 1 ELSE 0 END", cn))
                    {
                        if (Convert.ToInt32(cmdExiste.ExecuteScalar()) == 1)
                        {
                            using (var cmd = new SqlCommand(
                                "SELECT TOP 1 ISNULL(NivelPrecio, 1) FROM dbo.Clientes WHERE IdCliente = @id", cn))
                            {
                                cmd.Parameters.AddWithValue("@id", idCliente);
                                object valor = cmd.ExecuteScalar();
                                if (valor != null && valor != DBNull.Value)
                                    nivel = Convert.ToInt32(valor);
                            }
                        }
                    }

                    // The assignment table is consulted only when the customer record gave 1 or
                    // less. Among active assignments, the highest IdAsignacionListaCliente wins.
                    if (nivel <= 1)
                    {
                        using (var cmdExiste = new SqlCommand(@"
SELECT CASE
    WHEN OBJECT_ID('dbo.AsignacionListaCliente','U') IS NOT NULL
     AND COL_LENGTH('dbo.AsignacionListaCliente','NivelPrecio') IS NOT NULL
    THEN 1 ELSE 0 END", cn))
                        {
                            if (Convert.ToInt32(cmdExiste.ExecuteScalar()) == 1)
                            {
                                using (var cmd = new SqlCommand(@"
SELECT TOP 1 ISNULL(NivelPrecio, 1)
FROM dbo.AsignacionListaCliente
WHERE IdCliente = @id AND Activo = 1
ORDER BY IdAsignacionListaCliente DESC", cn))
                                {
                                    cmd.Parameters.AddWithValue("@id", idCliente);
                                    object valor = cmd.ExecuteScalar();
                                    if (valor != null && valor != DBNull.Value)
                                        nivel = Convert.ToInt32(valor);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the level keeps whatever was read before it. For example, if
                // Clientes returned 1 and the assignment query failed, the result is 1.
                AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message);
            }
            return (nombreLista, nivel);
        }

        private static string ObtenerNombreListaPrecioCliente(int idCliente)
        {
            if (idCliente <= 0) return string.Empty;
            try
            {
                // Takes the newest active assignment whose list is active (a NULL Activo counts as
                // active). It excludes the list whose trimmed, upper-cased name is 'PUBLICO EN
                // GENERAL', so that list never shows as the customer's.
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 lp.Nombre
FROM AsignacionListaCliente alc
INNER JOIN ListasPrecios lp ON lp.IdListaPrecio = alc.IdListaPrecio
WHERE alc.IdCliente = @IdCliente
  AND alc.Activo = 1
  AND ISNULL(lp.Activo, 1) = 1
  AND LTRIM(RTRIM(UPPER(ISNULL(lp.Nombre, '')))) <> 'PUBLICO EN GENERAL'
ORDER BY alc.IdAsignacionListaCliente DESC", cn))
                {
                    cmd.Parameters.AddWithValue("@IdCliente", idCliente);
                    // When no row matches, ExecuteScalar returns null and the result is empty;
                    // otherwise the name is trimmed.
                    return cmd.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                }
            }
            catch
            {
                // Any error gives an empty name, which leaves the list part of the label out.
                return string.Empty;
            }
        }

        /// <summary>
        /// Revalúa el carrito: cada partida a su precio vigente por nivel y, si el nivel
        /// EFECTIVO de las promos cambió (o la partida se repreció), combo y promoción automática.
        /// </summary>
        private void RepreciarCarrito()
        {
            if (dtDetalle == null || dtDetalle.Rows.Count == 0) return;
            // En COMPRA la promo y el nivel de cliente no aplican.
            if (EsCompra) return;

            // The level change is measured against the level saved at the end of the previous run
            // of this method.
            int nivelEfectivo = NivelPrecioPromosEfectivo();
            bool nivelCambio = nivelEfectivo != _nivelPromoCarrito;

            // Held until the method returns, so all row writes below happen while detail refresh
            // is suspended.
            using var pausa = SuspenderRefrescoDetalle();
            bool algoCambio = false;
            // The order per row matters. A combo is released first, because
            // ReaplicarPromocionAutomatica skips any row whose ComboId is still above 0. Only
            // after that release can the row receive an automatic offer.
            foreach (DataRow row in dtDetalle.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                int idArticulo = row["ArticuloId"] != DBNull.Value
                    ? Convert.ToInt32(row["ArticuloId"]) : 0;
                // Rows without a valid article id are left untouched.
                if (idArticulo <= 0) continue;

                if (nivelCambio && SoltarComboFueraDeNivel(row, idArticulo)) algoCambio = true;

                bool repriced = RepreciarPartidaAlNivel(row, idArticulo);
                if (repriced) algoCambio = true;

                // The automatic promo is revisited only when the level moved or this row's price
                // changed. Otherwise the row's promo fields stay as they are.
                if ((nivelCambio || repriced) && ReaplicarPromocionAutomatica(row, idArticulo)) algoCambio = true;
            }
            // Saved after the loop so every row in this pass saw the same nivelCambio value.
            _nivelPromoCarrito = nivelEfectivo;

            // Packages are reconciled when the level changed, or when any live row belongs to a
            // package even if the level did not change.
            if (nivelCambio || dtDetalle.AsEnumerable().Any(
                r => r.RowState != DataRowState.Deleted && IdPaqueteDeFila(r) > 0))
            {
                if (ReconciliarSoloPaquetes()) algoCambio = true;
            }

            // Totals are recomputed once, and only if some step reported a change.
            if (algoCambio)
            {
                RecalcularDetalleConTasa();
                ActualizarTotales();
            }
        }

        /// <summary>
        /// Precio vigente de una partida: lo que <see cref="RepreciarPartidaAlNivel"/> le
        /// escribiría a la línea si hubiera que revaluarla ahora. <paramref name="resuelto"/> dice
        /// si el precio salió sin error.
        /// </summary>
        private decimal PrecioVigenteDePartida(DataRow row, int idArticulo, out bool resuelto)
        {
            // Stays false unless the price service returns without throwing.
            resuelto = false;
            // A null quantity counts as 1 for the price break.
            decimal cantidadFila = row["Cantidad"] == DBNull.Value ? 1 : Convert.ToDecimal(row["Cantidad"]);
            decimal cantidad = CantidadParaEscalonDePartida(idArticulo, cantidadFila);
            try
            {
                // No selected customer is sent as null, and the manual level override is passed
                // through.
                decimal precio = _precioService.ObtenerPrecio(
                    idArticulo,
                    _clienteIdSeleccionado <= 0 ? (int?)null : _clienteIdSeleccionado,
                    Program.IdCaja, Program.IdTienda, cantidad, _nivelPrecioManual);
                resuelto = true;
                return precio;
            }
            catch (Exception ex)
            {
                // On failure this returns 0 with resuelto false. Callers must check the flag
                // rather than the price.
                AppLogger.Debug("[VentasFrm.PrecioVigenteDePartida] " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Cantidad para escalón de precio de una partida: el agregado del grupo de volumen si el
        /// producto lo tiene; si no, lo que lleva el carrito (con una fila por partida) o la propia fila.
        /// </summary>
        private decimal CantidadParaEscalonDePartida(int idArticulo, decimal cantidadFila)
        {
            // There are three sources. With a volume group, the group's aggregate is used. Without
            // one, and with one row per item enabled, the article's total in the cart is used.
            // Otherwise the row's own quantity is used.
            decimal paraEscalon = ArticulosDelMismoGrupoVolumen(idArticulo).Count > 0
                ? CantidadParaEscalon(idArticulo, 0m)
                : (UnaFilaPorPartidaHabilitado()
                    ? CantidadEnCarrito(idArticulo, null)
                    : cantidadFila);
            return paraEscalon > 0 ? paraEscalon : cantidadFila; // el mínimo de escalón, igual que en la captura
        }

        /// <summary>
        /// Revalúa el precio de UNA partida a su precio VIGENTE por nivel. Se omite si la partida
        /// no es repreciable, si el precio no se pudo resolver o si queda igual.
        /// </summary>
        private bool RepreciarPartidaAlNivel(DataRow row, int idArticulo)
        {
            // Rows that EsPartidaRepreciable rejects keep their current price.
            if (!EsPartidaRepreciable(row)) return false;

            decimal nuevoPrecio = PrecioVigenteDePartida(row, idArticulo, out bool resuelto);
            // A price of zero or less from the service is treated as unusable, the same as an
            // error.
            if (!resuelto || nuevoPrecio <= 0) return false;
            // The 0.0001 tolerance avoids rewriting a price over rounding noise, e.g. 10.00005
            // against 10 counts as unchanged.
            if (Math.Abs(nuevoPrecio - PrecioEfectivoDe(row)) <= 0.0001m) return false;

            FijarPrecioPartida(row, nuevoPrecio);
            return true;
        }

        /// <summary>
        /// Suelta el COMBO de un renglón cuyo artículo ya no pertenece a ese combo en el nivel
        /// efectivo actual: limpia <c>ComboId</c> y el descuento propio de la línea.
        /// Regalos y renglones de paquete no se tocan.
        /// </summary>
        private bool SoltarComboFueraDeNivel(DataRow row, int idArticulo)
        {
            // In a purchase, or when the table has no ComboId column, there is no combo to
            // release.
            if (EsCompra || !row.Table.Columns.Contains("ComboId")) return false;

            int idCombo = row["ComboId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ComboId"]);
            if (idCombo <= 0) return false;
            // Gift rows and package rows keep their combo whatever the level.
            if (EsRegaloDeFila(row)) return false;
            if (IdPaqueteDeFila(row) > 0) return false;

            // When combos are off at this register, any combo is released. When they are on, the
            // combo is asked for this article's benefit at the current cart quantities and
            // effective level. The combo is kept only if it still maps to the same combo id.
            if (CombosEnEstaCaja)
            {
                try
                {
                    var beneficios = IxriZo.Precios.ComboService.ObtenerBeneficios(
                        new[] { idArticulo }, CantidadesEnCarrito(), Program.IdTienda,
                        NivelPrecioPromosEfectivo(), out bool fallo);
                    // If the benefit lookup reports a failure or throws, the combo is kept rather
                    // than dropped.
                    if (fallo) return false;
                    if (beneficios.TryGetValue(idArticulo, out IxriZo.Precios.ComboBeneficio beneficio)
                        && beneficio.IdCombo == idCombo)
                        return false;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[VentasFrm.SoltarComboFueraDeNivel] " + ex.Message);
                    return false;
                }
            }

            // The combo's own discount is cleared along with the id, so the row returns to plain
            // price.
            row["ComboId"] = 0;
            row["DescPropioLinea"] = 0m;
            return true;
        }

        /// <summary>
        /// Revalúa la promoción AUTOMÁTICA de una línea al nivel efectivo de las promos.
        /// No toca combos, líneas con monto objetivo ni descuentos manuales sin oferta.
        /// </summary>
        private bool ReaplicarPromocionAutomatica(DataRow row, int idArticulo)
        {
            if (EsCompra) return false;
            // Rows in tables lacking the offer columns are skipped. So are rows still in a combo
            // and rows with a target amount.
            if (!row.Table.Columns.Contains("OfertaId") || !row.Table.Columns.Contains("PromoAxB")) return false;
            if (row.Table.Columns.Contains("ComboId") && row["ComboId"] != DBNull.Value
                && Convert.ToInt32(row["ComboId"]) > 0)
                return false;
            if (row.Table.Columns.Contains("MontoObjetivo") && row["MontoObjetivo"] != DBNull.Value) return false;

            int ofertaIdActual = row["OfertaId"] == DBNull.Value ? 0 : Convert.ToInt32(row["OfertaId"]);
            bool promoAxBActual = row["PromoAxB"] != DBNull.Value && Convert.ToBoolean(row["PromoAxB"]);
            decimal descActual = row["DescPropioLinea"] == DBNull.Value ? 0m : Convert.ToDecimal(row["DescPropioLinea"]);
            // A positive discount with no offer and no AxB flag is taken as a manual discount and
            // is kept.
            if (descActual > 0 && ofertaIdActual == 0 && !promoAxBActual) return false;

            // A null quantity gives an amount of 0. Then no offer is looked up and all new values
            // stay zero, so an existing automatic promo is removed.
            decimal cantidad = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
            decimal precioEfectivo = PrecioEfectivoDe(row);
            decimal importe = cantidad * precioEfectivo;

            decimal pctNuevo = 0m;
            int ofertaIdNueva = 0;
            bool promoAxBNueva = false;
            decimal precioOfertaNuevo = 0m;

            if (importe > 0 && !EsArticuloSinDescuento(idArticulo))
            {
                try
                {
                    IxriZo.Core.Ventas.OfertaAplicada oferta = OfertaDelArticulo(
                        idArticulo, precioEfectivo,
                        FiscalOfertaDeArticulo(idArticulo, ObtenerTasaIvaLinea(row)),
                        NivelPrecioPromosEfectivo(),
                        nivel => PrecioDeNivelParaOferta(idArticulo, cantidad, nivel),
                        out bool omitir);
                    // When the offer lookup asks to skip, the row is left exactly as it was.
                    if (omitir) return false;

                    if (oferta != null)
                    {
                        ofertaIdNueva = oferta.IdOferta;
                        // Level-type offers with a positive final base price change the unit price
                        // instead of adding a percentage discount.
                        if (oferta.Tipo == IxriZo.Core.Ventas.TipoDescuentoOferta.Nivel && oferta.PrecioBaseFinal > 0)
                            precioOfertaNuevo = oferta.PrecioBaseFinal;
                        else
                            pctNuevo = oferta.DescuentoPct;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[VentasFrm.ReaplicarPromocionAutomatica] " + ex.Message);
                    return false;
                }
            }

            // For example, amount 250 at 10% gives 25.00. Rounding is away from zero, so 12.345
            // becomes 12.35.
            decimal descNuevo = pctNuevo > 0
                ? Math.Round(importe * (pctNuevo / 100m), 2, MidpointRounding.AwayFromZero)
                : 0m;
            bool cambiaPrecio = precioOfertaNuevo > 0 && Math.Abs(precioOfertaNuevo - precioEfectivo) > 0.0001m;

            // When price, offer id, AxB flag and discount all match what the row has, nothing is
            // written and no change is reported.
            if (!cambiaPrecio && ofertaIdNueva == ofertaIdActual && promoAxBNueva == promoAxBActual
                && Math.Abs(descNuevo - descActual) <= 0.0001m)
                return false;

            if (cambiaPrecio)
                FijarPrecioPartida(row, precioOfertaNuevo);
            row["DescPropioLinea"] = descNuevo;
            row["OfertaId"] = ofertaIdNueva;
            row["PromoAxB"] = promoAxBNueva;
            return true;
        }

        protected virtual void AbrirCobranza()
        {
            // Opens the selected customer's collections as a modal dialog and disposes it on
            // close.
            using (var frm = new FrmCobranzaCliente(_clienteIdSeleccionado))
            {
                frm.ShowDialog(this);
            }
        }

        protected virtual void AbrirAltaRapidaCliente()
        {
            // Quick customer creation goes through the search dialog, which has its own
            // new-customer button.
            MostrarBuscadorClientes();
        }

        protected virtual void MostrarBuscadorClientes()
        {
            // The dialog is built entirely in code. Its controls are stored on the
            // BuscadorClientes instance so the handlers can reach them.
            var buscador = new BuscadorClientes();
            buscador.Documento = this;
            buscador.frm = new XtraForm
            {
                Text = "Buscar cliente",
                Size = new Size(860, 520),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };
            // The finally block disposes the form even if building or showing it throws.
            try
            {
                buscador.txtQ = new TextEdit { Location = new Point(70, 12), Width = 480 };
                var lblBuscar = new LabelControl { Text = "Buscar:", Location = new Point(12, 15) };
                var btnBuscar = new SimpleButton { Text = "Buscar", Location = new Point(560, 10), Width = 90 };
                buscador.grid = new DataGridView
                {
                    Location = new Point(12, 45),
                    Size = new Size(820, 380),
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };

                var btnSeleccionar = new SimpleButton { Text = "Seleccionar", Location = new Point(548, 436), Size = new Size(150, 34) };
                btnSeleccionar.Appearance.BackColor = TemaTouch.Exito;
                btnSeleccionar.Appearance.ForeColor = Color.White;
                btnSeleccionar.Appearance.Options.UseBackColor = true;
                btnSeleccionar.Appearance.Options.UseForeColor = true;
                btnSeleccionar.Appearance.Font = new Font("Tahoma", 9.5f, FontStyle.Bold);
                btnSeleccionar.Appearance.Options.UseFont = true;

                var btnCancelar = new SimpleButton { Text = "Cancelar", Location = new Point(710, 436), Size = new Size(120, 34) };
                // This button returns Cancel, and through CancelButton it also responds to the Esc
                // key.
                btnCancelar.DialogResult = DialogResult.Cancel;

                var btnNuevo = new SimpleButton { Text = "+ Nuevo cliente", Location = new Point(12, 436), Size = new Size(160, 34) };
                var btnEditar = new SimpleButton { Text = "Editar ficha", Location = new Point(185, 436), Size = new Size(150, 34) };
                btnEditar.ToolTip = "Abre la ficha completa del cliente resaltado; al guardarla, queda seleccionado para esta venta.";

                buscador.frm.CancelButton = btnCancelar;
                buscador.frm.Controls.AddRange(new Control[]
                {
                    lblBuscar, buscador.txtQ, btnBuscar, buscador.grid, btnNuevo, btnEditar, btnSeleccionar, btnCancelar
                });

                // Every handler belongs to the same BuscadorClientes, so they share Documento,
                // txtQ and grid.
                btnBuscar.Click += buscador.BtnBuscar_Click;
                btnSeleccionar.Click += buscador.BtnSeleccionar_Click;
                btnNuevo.Click += buscador.BtnNuevo_Click;
                btnEditar.Click += buscador.BtnEditar_Click;
                buscador.txtQ.KeyDown += buscador.TxtQ_KeyDown;
                buscador.txtQ.EditValueChanged += buscador.TxtQ_EditValueChanged;
                buscador.grid.DoubleClick += buscador.Grid_DoubleClick;
                buscador.grid.KeyDown += buscador.Grid_KeyDown;
                // The KeyPress guard flag is cleared before its handler is attached.
                buscador._procesandoKPCli = false;
                buscador.grid.KeyPress += buscador.Grid_KeyPress;
                // An initial search runs before the dialog opens, so the grid already has rows
                // when it appears.
                buscador.Buscar();
                buscador.frm.Shown += buscador.Frm_Shown;

                buscador.frm.ShowDialog(this);
                // After the dialog closes, focus returns to the article code box for the next
                // capture.
                txtArticuloCodigo.Focus();
            }
            finally
            {
                buscador.frm?.Dispose();
            }
        }

        /// <summary>Estado del buscador de clientes; sus manejadores viven junto a él.</summary>
        private sealed partial class BuscadorClientes
        {
            /// <summary>
            /// These fields are filled by MostrarBuscadorClientes before the dialog is shown and
            /// read by the handlers.
            /// </summary>
            public FrmDocumentoVentaBase Documento;
            public XtraForm frm;
            public TextEdit txtQ;
            public DataGridView grid;
            public bool _procesandoKPCli;
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
        }

        private void barButtonItem3_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
        }

        private bool TieneConvenioCliente
        {
            get
            {
                // Reading this property triggers the lazy load of the customer's commercial data.
                AsegurarDatosComercialesCliente();
                return _convenioCliente.Count > 0;
            }
        }

        /// <summary>
        /// Carga una sola vez por cliente su convenio, descuento de ficha, tipo y recargo.
        /// En COMPRA o sin cliente quedan vacíos.
        /// </summary>
        private void AsegurarDatosComercialesCliente()
        {
            int idCliente = _clienteIdSeleccionado;
            // The cache is keyed by customer id. Data reloads only when the selected customer
            // differs from the last one loaded.
            if (_clienteDatosCargadosPara == idCliente) return;

            _convenioCliente = new List<IxriZo.Core.Clientes.ReglaDescuentoCliente>();
            _convenioGeneral = null;
            _convenioFallo = false;
            _recargoCliente = 0m;
            _tipoClienteCliente = string.Empty;
            // The key is set before the reads. A failed read is therefore not retried for the same
            // customer; the defaults above stay until the customer changes.
            _clienteDatosCargadosPara = idCliente;

            // With no customer, or in a purchase, all values stay at the empty defaults set above.
            if (idCliente <= 0 || EsCompra) return;

            _convenioGeneral = LeerPorcentajeFicha(idCliente, "DescuentoFijo");
            _tipoClienteCliente = LeerTipoCliente(idCliente);
            try
            {
                // A failure can be reported through the out flag or by an exception; both leave
                // _convenioFallo true.
                var reglas = DescuentoClienteRepo.Leer(idCliente, out _convenioFallo);
                _convenioCliente = new List<IxriZo.Core.Clientes.ReglaDescuentoCliente>(reglas);
            }
            catch (Exception ex)
            {
                _convenioFallo = true;
                AppLogger.Debug("[VentasFrm.AsegurarDatosComercialesCliente] " + ex.Message);
            }
            _recargoCliente = LeerRecargoCliente(idCliente);
        }

        private static decimal? LeerPorcentajeFicha(int idCliente, string columna)
        {
            if (idCliente <= 0) return null;
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    // Checks that the named column exists in Clientes. If not, the method returns
                    // null with no second query.
                    using (var cmdExiste = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Clientes', @col) IS NULL THEN 0 ELSE 1 END", cn))
                    {
                        cmdExiste.Parameters.AddWithValue("@col", columna);
                        if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) != 1)
                            return null;
                    }

                    // Reached only when COL_LENGTH found the column. The name is wrapped in
                    // brackets, with any ] doubled.
                    using (var cmd = new SqlCommand(
                        "SELECT [" + columna.Replace("]", "]]") + "] FROM dbo.Clientes WHERE IdCliente = @id", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCliente);
                        object valor = cmd.ExecuteScalar();
                        // A NULL or missing value means there is no percentage, which is different
                        // from 0.
                        return valor != null && valor != DBNull.Value ? Convert.ToDecimal(valor) : (decimal?)null;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.LeerPorcentajeFicha:" + columna + "] " + ex.Message);
                return null;
            }
        }

        private decimal? PctConvenioLinea(int idArticulo)
        {
            AsegurarDatosComercialesCliente();
            // Returns null with no agreement rules, with a non-positive article, or on any lookup
            // error.
            if (_convenioCliente.Count == 0 || idArticulo <= 0) return null;
            try
            {
                AgrupacionArticulo agrupacion = ArticuloAgrupacionRepo.De(idArticulo);
                // Matches the rules against the article and its family, subfamily and category,
                // with the customer's general discount passed along. Only the resulting percentage
                // is returned.
                return IxriZo.Core.Clientes.DescuentoClienteArticulo.Resolver(
                    _convenioCliente, idArticulo, agrupacion.IdFamilia, agrupacion.IdSubfamilia,
                    agrupacion.IdCategoria, _convenioGeneral, true).Porcentaje;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.PctConvenioLinea] " + ex.Message);
                return null;
            }
        }

        private string TextoConvenioCliente()
        {
            AsegurarDatosComercialesCliente();
            // A failed read is reported first, even if some rules were loaded. Then no rules gives
            // empty text, and several rules give a count, e.g. 3 gives "Convenio: 3 descuentos
            // pactados (van por renglón)".
            if (_convenioFallo)
                return "Sin convenio a la vista: no se pudo leer. Se cobra con el de su ficha.";
            if (_convenioCliente.Count == 0)
                return string.Empty;
            if (_convenioCliente.Count != 1)
                return $"Convenio: {_convenioCliente.Count} descuentos pactados (van por renglón)";
            return "Convenio: 1 descuento pactado (va por renglón)";
        }

        private void MostrarConvenioCliente()
        {
            if (_lblConvenioCliente == null) return;
            try
            {
                string texto = TextoConvenioCliente();
                _lblConvenioCliente.Text = texto;
                // Empty text hides the label. The colour is red when the read failed and blue
                // otherwise.
                _lblConvenioCliente.Visible = texto.Length > 0;
                _lblConvenioCliente.Appearance.ForeColor = _convenioFallo
                    ? Color.FromArgb(170, 40, 40)
                    : Color.FromArgb(0, 90, 150);
            }
            catch (Exception ex)
            {
                // On any error the label is hidden rather than left showing stale text.
                _lblConvenioCliente.Visible = false;
                AppLogger.Debug("[VentasFrm.MostrarConvenioCliente] " + ex.Message);
            }
        }

        protected string TipoClienteDelDocumento
        {
            get
            {
                AsegurarDatosComercialesCliente();
                return _tipoClienteCliente;
            }
        }

        private static string LeerTipoCliente(int idCliente)
        {
            // With no customer, or when Clientes has no TipoCliente column, the type is empty.
            if (idCliente <= 0) return string.Empty;
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    using (var cmdExiste = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','TipoCliente') IS NULL THEN 0 ELSE 1 END", cn))
                    {
                        if (Convert.ToInt32(cmdExiste.ExecuteScalar() ?? 0) != 1)
                            return string.Empty;
                    }

                    using (var cmd = new SqlCommand("SELECT TipoCliente FROM dbo.Clientes WHERE IdCliente = @id", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", idCliente);
                        object valor = cmd.ExecuteScalar();
                        return valor != null && valor != DBNull.Value
                            ? Convert.ToString(valor) ?? string.Empty
                            : string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.LeerTipoCliente] " + ex.Message);
                return string.Empty;
            }
        }

        private static List<decimal> DescuentoGuardadoDeLasFilas(DataTable origen)
        {
            // Returns one entry per table row, deleted rows included, so list positions match row
            // positions.
            var descuentos = new List<decimal>(origen.Rows.Count);
            foreach (DataRow row in origen.Rows)
            {
                // Deleted rows only expose their Original version, so that version is read for
                // them. A NULL discount counts as 0.
                var version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
                descuentos.Add(row["Descuento", version] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento", version]));
            }
            return descuentos;
        }
    }
}
