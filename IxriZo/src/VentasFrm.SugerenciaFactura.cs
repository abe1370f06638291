/*
 * Adds to the sales document form the steps around a ticket that are not the line capture itself:
 * offering an invoice after a sale, reading a customer card from the scanner, capping promotions
 * to what is still available, and recording that use inside the save transaction. It also re-links
 * saved discounts to their offers when a document is loaded, shows the live notice of incoming
 * cash-box transfers, prepares entry-unit capture, and pins the seller taken from a source
 * document. Most of these methods read and rewrite the shared dtDetalle rows, then call
 * RecalcularDetalleConTasa and ActualizarTotales once. Purchases (EsCompra) skip nearly all of
 * them.
 */
using System;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using IxriZo.CFDI;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;
using IxriZo.Clientes;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using DevExpress.XtraReports.UI;
using System.Data;
using System.Windows.Forms;
using Dapper;
using Microsoft.AspNetCore.SignalR.Client;
using IxriZo.Ventas;
using System.Text;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Runs a chain of gates, and any gate that fails ends the offer without a message. The
        /// gates are: the feature is active, the customer's name and RFC are read,
        /// SugerenciaFactura.Evaluar agrees, the ticket has no reason not to be invoiced, and it is
        /// not a recharge-only sale. Only then does it offer the invoice, first through the
        /// after-payment mechanism and otherwise through a Yes/No question. Every exception is
        /// logged at debug level only, so a failure here never interrupts the sale that was just
        /// charged.
        /// </summary>
        private void OfrecerFacturarVenta(int idVenta)
        {
            try
            {
                if (!SugerenciaFacturaConfig.Activo)
                {
                    return;
                }

                string nombreCliente = string.Empty;
                string rfcCliente = string.Empty;
                // With no customer selected, name and RFC stay empty strings and the prompt falls
                // back to "el cliente".
                if (_clienteIdSeleccionado > 0)
                {
                    using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("OfrecerFacturarVenta");
                    // Tries the column spelled "RFC" first, then "Rfc". If neither exists, the
                    // literal '' is selected instead, so the query still returns two columns and
                    // GetString(1) keeps working. Only one of these two fixed names can be spliced
                    // into the SQL text.
                    var campoRfc = ColumnaExiste("Clientes", "RFC") ? "RFC"
                                 : ColumnaExiste("Clientes", "Rfc") ? "Rfc" : string.Empty;
                    var selectRfc = campoRfc.Length > 0 ? $"ISNULL([{campoRfc}],'')" : "''";
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 ISNULL(Nombre,''), " + selectRfc
                        + " FROM dbo.Clientes WHERE IdCliente = @id", cn);
                    cmd.Parameters.AddWithValue("@id", _clienteIdSeleccionado);
                    using var reader = cmd.ExecuteReader();
                    // If no row matches the id, both values stay empty. ISNULL in the query means
                    // GetString never receives DBNull.
                    if (reader.Read())
                    {
                        nombreCliente = reader.GetString(0);
                        rfcCliente = reader.GetString(1);
                    }
                }

                var predeterminado = ClientePredeterminadoCfg();

                // Only the Ofrecer flag of the result is used. The customer id, the configured
                // default customer, the name and the RFC are all passed in for that decision.
                var oferta = SugerenciaFactura.Evaluar(true, idVenta, false, false,
                    _clienteIdSeleccionado, predeterminado, nombreCliente, rfcCliente);
                if (!oferta.Ofrecer)
                {
                    return;
                }

                // Any non-null reason, whatever its text, means this ticket is not to be invoiced,
                // so nothing is offered.
                if (CFDI.TicketSinImpuestosService.MotivoSiNoSeFactura(idVenta) != null)
                {
                    return;
                }

                // Si es un saldo de tiempo aire, quien manda es la decisión de
                // recarga, no el monto total del ticket.
                var decisionRecarga = CFDI.FacturaRecargaService.Decidir(
                    idVenta, CFDI.FacturaRecargaService.LeerUno(idVenta), null);
                // The recharge verdict comes from the stored recharge record for this sale. A
                // SoloRecarga verdict ends the offer even when the ticket total alone would have
                // qualified.
                if (decisionRecarga.Veredicto == Core.Recargas.FacturaRecarga.Veredicto.SoloRecarga)
                {
                    return;
                }

                // When this returns true, the after-payment mechanism has taken over the offer and
                // the question box below is skipped. The invoice dialog is passed as a lambda, so
                // it opens only if chosen there.
                if (OfrecerDespuesDelCobro(
                        Core.Ventas.DespuesDelCobro.Accion.Factura,
                        "Facturar este ticket a " + (!string.IsNullOrWhiteSpace(nombreCliente) ? nombreCliente : "el cliente"),
                        () => AbrirFacturarEsteTicket(idVenta)))
                {
                    return;
                }
                // Button2 (No) is the default button, so pressing Enter after a sale declines the
                // invoice. Only an explicit Yes continues.
                if (DevExpress.XtraEditors.XtraMessageBox.Show(
                        "¿Facturar este ticket a " + (!string.IsNullOrWhiteSpace(nombreCliente) ? nombreCliente : "el cliente") + "?",
                        "Factura",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2)
                    != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }

                AbrirFacturarEsteTicket(idVenta);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm.OfrecerFacturarVenta] {ex.Message}");
            }
        }

        /// <summary>
        /// The stamping permission is checked before the dialog is built. Without it the method
        /// returns and nothing opens. The dialog is preselected with the sale and disposed when it
        /// closes.
        /// </summary>
        private void AbrirFacturarEsteTicket(int idVenta)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CFDI_TIMBRAR", "Facturar ticket"))
                return;
            using (var frm = new FrmFacturarTicket())
            {
                frm.PreseleccionarVenta(idVenta);
                frm.ShowDialog(this);
            }
        }

        // Qué hacer cuando se lee algo que parece la credencial de un cliente.
        // Devuelve true si el código SÍ era la credencial y se actuó sobre ella —
        // en ese caso el llamador no lo trata como artículo.
        private bool IntentarCredencialCliente(string codigo)
        {
            // En una compra a proveedor no se carga un cliente.
            if (EsCompra)
            {
                return false;
            }

            // Solo el RECONOCIMIENTO va en el candado: decide si el código se lee
            // como una credencial y no como un artículo. Si después el catálogo no
            // se puede consultar, el empleado se entera de eso.
            IxriZo.Core.Clientes.LecturaTarjeta lectura;
            try
            {
                // The active flag, prefix and length come from the card configuration. Any
                // exception here, including one raised while reading that configuration, returns
                // false, so the scanned code goes on to be treated as an article.
                lectura = IxriZo.Core.Clientes.TarjetaCliente.Reconocer(
                    IxriZo.Clientes.TarjetaClienteConfig.Activa,
                    codigo,
                    IxriZo.Clientes.TarjetaClienteConfig.Prefijo,
                    IxriZo.Clientes.TarjetaClienteConfig.Longitud, false);
            }
            catch (Exception exConfig)
            {
                AppLogger.Debug("[VentasFrm.IntentarCredencialCliente] " + exConfig.Message);
                return false;
            }

            // Recognition decided the code is not a customer card.
            if (!lectura.BuscarCliente)
            {
                return false;
            }

            bool falloConsulta;
            int idCliente = BuscarClientePorClave(lectura.Clave, out falloConsulta);
            // Returns true even though the lookup failed: the code was recognised as a card, so it
            // must not be added to the ticket as an article.
            if (falloConsulta)
            {
                XtraMessageBox.Show(
                    "No se pudo consultar el catálogo de clientes para leer esta credencial. "
                    + "Selecciónelo con F6.",
                    "Credencial de cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }

            // Zero covers both "no customer has this key" and "more than one has it". In either
            // case the card is consumed and no customer is assigned.
            if (idCliente <= 0)
            {
                XtraMessageBox.Show(
                    "Se leyó la credencial «" + lectura.Clave + "», pero ningún cliente tiene esa clave."
                    + "\n\nRevise la clave del cliente en su ficha, o selecciónelo con F6.",
                    "Credencial de cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }

            AsignarClienteSeleccionado(idCliente);
            return true;
        }

        // Devuelve 0 y prende `falloConsulta` si no se pudo consultar (conexión a BD
        // caída, error de la consulta): el llamador debe distinguir «esta clave no
        // existe en el catálogo» de «no pude ni preguntar». Devuelve el Id solo si hay
        // UN cliente con esa clave; si hay varios devuelve 0, antes que asignarle la
        // venta a la persona equivocada sin avisar.
        private static int BuscarClientePorClave(string clave, out bool falloConsulta)
        {
            falloConsulta = false;
            // A blank key never reaches the database and is not counted as a failure.
            if (string.IsNullOrWhiteSpace(clave))
            {
                return 0;
            }
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("BuscarClientePorClave");

                // Instalación sin la columna Clave: ningún cliente tiene credencial.
                using (var check = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','Clave') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    // A missing Clave column returns 0 with falloConsulta still false, so the
                    // caller reports "no customer has this key" instead of a query failure.
                    if (Convert.ToInt32(check.ExecuteScalar() ?? 0) != 1)
                    {
                        return 0;
                    }
                }

                // TOP 2 is enough to tell one match from several. For example, three customers
                // sharing key "77" give two rows here, coincidencias becomes 2, and the method
                // returns 0.
                using var cmd = new SqlCommand(
                    "SELECT TOP 2 IdCliente FROM dbo.Clientes WHERE LTRIM(RTRIM(ISNULL(Clave,''))) = @c", cn);
                // The key is trimmed on both sides of the comparison. A stored " 77 " matches a
                // scanned "77 ".
                cmd.Parameters.AddWithValue("@c", clave.Trim());

                int idEncontrado = 0;
                int coincidencias = 0;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    coincidencias++;
                    if (coincidencias == 1)
                    {
                        idEncontrado = reader.GetInt32(0);
                    }
                }
                return coincidencias == 1 ? idEncontrado : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.BuscarClientePorClave] " + ex.Message);
                // Only the catch sets the flag, so any exception during the connection, the column
                // check or the lookup counts as "could not ask".
                falloConsulta = true;
                return 0;
            }
        }

        /// <summary>
        /// A missing OfertaId column or a DBNull value both read as 0, which every caller treats as
        /// "no offer".
        /// </summary>
        private static int IdOfertaDeFila(DataRow r)
        {
            if (!r.Table.Columns.Contains("OfertaId") || r["OfertaId"] == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(r["OfertaId"]);
        }

        /// <summary>
        /// True only when the PromoAxB column exists, is not null and converts to true. Otherwise
        /// the row is not part of an AxB set.
        /// </summary>
        private static bool AxBDeFila(DataRow r)
        {
            return r.Table.Columns.Contains("PromoAxB")
                && r["PromoAxB"] != DBNull.Value
                && Convert.ToBoolean(r["PromoAxB"]);
        }

        /// <summary>
        /// True cuando la partida trae un descuento que no viene de una oferta,
        /// de un juego AxB ni de un combo (o es un regalo).
        /// </summary>
        private bool TraeDescuentoPropio(DataRow r)
        {
            // Gifts count as an own discount whatever their DescPropioLinea holds.
            if (EsRegaloDeFila(r))
            {
                return true;
            }
            decimal descPropio = r.Table.Columns.Contains("DescPropioLinea") && r["DescPropioLinea"] != DBNull.Value
                ? Convert.ToDecimal(r["DescPropioLinea"])
                : 0m;
            if (descPropio <= 0m)
            {
                return false;
            }
            // Example: DescPropioLinea 5, OfertaId 0, PromoAxB false and ComboId null give true.
            // The same row with OfertaId 12, or with ComboId 3, gives false.
            bool esCombo = r.Table.Columns.Contains("ComboId")
                && r["ComboId"] != DBNull.Value
                && Convert.ToInt32(r["ComboId"]) > 0;
            return IdOfertaDeFila(r) <= 0 && !AxBDeFila(r) && !esCombo;
        }

        private List<DataRow> FilasConPromocion()
        {
            // Deleted rows are filtered first because reading a deleted DataRow's fields throws.
            // Rows without an article and gifts are also excluded. What remains is every row
            // linked to an offer or flagged AxB.
            return dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted
                         && r["ArticuloId"] != DBNull.Value
                         && !EsRegaloDeFila(r)
                         && (IdOfertaDeFila(r) > 0 || AxBDeFila(r)))
                .ToList();
        }

        private bool AsegurarTopesDePromocion()
        {
            // Returns true on every path. The cashier is only informed of the adjustment and is
            // never asked whether to continue.
            string aviso = RepartirTopesDePromocion();
            if (aviso.Length > 0)
            {
                XtraMessageBox.Show(this, aviso + "\n\nEl total ya se ajustó.",
                    "Tope de la promoción", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }

        /// <summary>
        /// Ajusta las partidas con promoción a lo que queda disponible de cada una
        /// y devuelve el aviso para el cajero, o vacío si no hubo nada que decir.
        /// </summary>
        private string RepartirTopesDePromocion()
        {
            // Purchases, or a form without a detail table, return an empty notice and leave every
            // row untouched.
            if (EsCompra || dtDetalle == null)
            {
                return string.Empty;
            }
            try
            {
                var filas = FilasConPromocion();
                var filasOferta = filas.Where(r => IdOfertaDeFila(r) > 0).ToList();
                var decisiones = new List<Core.Ventas.TopePromocionTicket.DecisionOferta>();
                if (filasOferta.Count > 0)
                {
                    // Offer ids are passed once per row, so several rows may repeat the same
                    // offer. If the query fails or returns nothing, the offer rows keep their
                    // quantities, but packages and AxB sets below are still reconciled.
                    var disponible = IxriZo.Precios.PromocionesConsumoService.DisponibleOfertas(
                        filasOferta.Select(IdOfertaDeFila), out bool falloDisponible);
                    if (!falloDisponible && disponible.Count > 0)
                    {
                        // Each RenglonOferta carries its position i within filasOferta. At the
                        // next steps a decision's Indice finds its row again through that list.
                        // The list is a separate snapshot, so rows inserted into dtDetalle by
                        // AplicarTopeOferta do not shift those positions.
                        var renglones = filasOferta
                            .Select((r, i) => new Core.Ventas.TopePromocionTicket.RenglonOferta(
                                i, IdOfertaDeFila(r), Convert.ToDecimal(r["Cantidad"]), SePuedePartirPorCombo(r)))
                            .ToList();
                        decisiones = Core.Ventas.TopePromocionTicket.PlanearOfertas(renglones, disponible).ToList();
                        foreach (var decision in decisiones.Where(x => !x.SinCambio))
                        {
                            AplicarTopeOferta(filasOferta[decision.Indice], decision);
                        }
                    }
                }

                bool cambioPaquetes = ReconciliarPaquetesYCombos(out string avisoPaquetes);
                bool cambioAxB = ReconciliarJuegosAxB(true, out string avisoAxB);
                // The AxB decision list is passed empty because the AxB text comes from
                // ReconciliarJuegosAxB. Offer and AxB names are looked up with the 'O' and 'A'
                // kind codes.
                string aviso = Core.Ventas.TopePromocionTicket.Aviso(
                    decisions: decisiones,
                    Array.Empty<Core.Ventas.TopePromocionTicket.DecisionAxB>(),
                    id => IxriZo.Precios.PromocionesConsumoService.Nombre('O', id),
                    id => IxriZo.Precios.PromocionesConsumoService.Nombre('A', id));
                // The three notices are joined with blank lines in a fixed order: offers, then
                // packages, then AxB sets.
                if (avisoPaquetes.Length > 0)
                {
                    aviso = aviso.Length == 0 ? avisoPaquetes : aviso + "\n\n" + avisoPaquetes;
                }
                if (avisoAxB.Length > 0)
                {
                    aviso = aviso.Length == 0 ? avisoAxB : aviso + "\n\n" + avisoAxB;
                }

                // Rows are repriced and totals refreshed once, and only when a notice exists or
                // some row actually changed.
                if (aviso.Length > 0 || cambioPaquetes || cambioAxB || decisiones.Any(x => !x.SinCambio))
                {
                    RecalcularDetalleConTasa();
                    ActualizarTotales();
                }
                return aviso;
            }
            catch (Exception ex)
            {
                // On an exception the cashier sees nothing. Rows already adjusted before the
                // failure keep their changes.
                AppLogger.Warn("[VentasFrm.TopePromocion] no se pudo repartir el tope: " + ex.Message);
                return string.Empty;
            }
        }

        // Lo que cabe en el tope se queda con la oferta; el resto pasa a una
        // partida nueva, justo debajo, sin oferta.
        private void AplicarTopeOferta(DataRow fila, Core.Ventas.TopePromocionTicket.DecisionOferta d)
        {
            // Example: a row of 10 units whose offer has 6 left gives ConOferta 6 and SinOferta 4.
            // This row keeps 6 with the offer, and a cloned row inserted right below it gets 4
            // without the offer. A ConOferta of 0 takes the offer off the whole row instead.
            int idArticulo = Convert.ToInt32(fila["ArticuloId"]);
            if (d.ConOferta > 0m)
            {
                DataRow resto = dtDetalle.NewRow();
                // Cloning ItemArray copies every column of the original, so the new row starts as
                // an exact copy before its quantity and offer are changed.
                resto.ItemArray = (object[])fila.ItemArray.Clone();
                dtDetalle.Rows.InsertAt(resto, dtDetalle.Rows.IndexOf(fila) + 1);
                fila["Cantidad"] = d.ConOferta;
                resto["Cantidad"] = d.SinOferta;
                QuitarOfertaDeFila(resto, idArticulo);
                // The kept row goes back through ReaplicarPromocionAutomatica with its reduced
                // quantity.
                ReaplicarPromocionAutomatica(fila, idArticulo);
                return;
            }
            QuitarOfertaDeFila(fila, idArticulo);
        }

        /// <summary>
        /// Clears the offer link, the line discount and the AxB flag, then reprices the row at its
        /// level price, so no discount from the removed promotion stays behind.
        /// </summary>
        private void QuitarOfertaDeFila(DataRow fila, int idArticulo)
        {
            fila["OfertaId"] = 0;
            fila["DescPropioLinea"] = 0m;
            if (fila.Table.Columns.Contains("PromoAxB"))
            {
                fila["PromoAxB"] = false;
            }
            RepreciarPartidaAlNivel(fila, idArticulo);
        }

        /// <summary>
        /// Writes the promotion use of this ticket inside the caller's transaction. That includes
        /// one record per offer row, AxB use and package use from PaqueteService. The sale id, the
        /// reference and the current user's id go with it, and that id is null when no user is set.
        /// </summary>
        private void ConsumirTopesEnTx(SqlTransaction trx, int idVenta, string referencia)
        {
            if (EsCompra || dtDetalle == null)
            {
                return;
            }
            var consumos = new List<IxriZo.Precios.PromocionesConsumoService.Consumo>();
            foreach (DataRow fila in FilasConPromocion())
            {
                int idOferta = IdOfertaDeFila(fila);
                if (idOferta > 0)
                {
                    // A null quantity counts as 0. TopePromocionTicket.Consumo converts the row
                    // quantity into the amount that is recorded.
                    decimal cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                    consumos.Add(new IxriZo.Precios.PromocionesConsumoService.Consumo(
                        'O', idOferta, Convert.ToInt32(fila["ArticuloId"]),
                        Core.Ventas.TopePromocionTicket.Consumo(cantidad)));
                }
            }
            consumos.AddRange(ConsumosAxB());
            consumos.AddRange(IxriZo.Precios.PaqueteService.ConsumosDeTicket(trx, dtDetalle));
            IxriZo.Precios.PromocionesConsumoService.ConsumirEnTx(
                trx, idVenta, consumos, referencia, Program.UsuarioActual?.IdUsuario);
        }

        /// <summary>
        /// Al cargar un documento guardado, vuelve a ligar sus partidas con la
        /// oferta que les corresponde cuando el descuento guardado coincide con ella.
        /// </summary>
        protected void ReevaluarOfertasDelDocumentoCargado()
        {
            // Without an OfertaId column there is nothing to link, so the loaded document stays as
            // saved.
            if (EsCompra || dtDetalle == null || !dtDetalle.Columns.Contains("OfertaId"))
            {
                return;
            }
            bool huboCambios = false;
            foreach (DataRow fila in dtDetalle.Rows.Cast<DataRow>().ToList())
            {
                // Rows that are deleted, have no article, are gifts or already carry an offer are
                // skipped. So are combo rows, rows with a target amount and rows with a manual
                // price. Only plain priced rows are re-linked.
                if (fila.RowState == DataRowState.Deleted
                    || fila["ArticuloId"] == DBNull.Value
                    || EsRegaloDeFila(fila)
                    || IdOfertaDeFila(fila) > 0)
                {
                    continue;
                }
                if (fila.Table.Columns.Contains("ComboId") && fila["ComboId"] != DBNull.Value
                    && Convert.ToInt32(fila["ComboId"]) > 0)
                {
                    continue;
                }
                if (fila.Table.Columns.Contains("MontoObjetivo") && fila["MontoObjetivo"] != DBNull.Value)
                {
                    continue;
                }
                if (fila.Table.Columns.Contains("PrecioManual") && fila["PrecioManual"] != DBNull.Value
                    && Convert.ToBoolean(fila["PrecioManual"]))
                {
                    continue;
                }

                int idArt = Convert.ToInt32(fila["ArticuloId"]);
                decimal descPropio = fila["DescPropioLinea"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["DescPropioLinea"]);
                try
                {
                    // A row with no stored discount only gets its automatic promotion reapplied,
                    // and counts as a change when that call returns true.
                    if (descPropio <= 0m)
                    {
                        if (ReaplicarPromocionAutomatica(fila, idArt))
                        {
                            huboCambios = true;
                        }
                        continue;
                    }
                    // Articles excluded from discounts keep their stored discount without being
                    // linked to any offer.
                    if (EsArticuloSinDescuento(idArt))
                    {
                        continue;
                    }
                    decimal cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                    decimal precio = PrecioEfectivoDe(fila);
                    decimal importe = cantidad * precio;
                    if (importe <= 0m)
                    {
                        continue;
                    }

                    // Level-type offers and offers with no positive percentage are skipped. Only a
                    // percentage discount can be compared with the stored amount.
                    var oferta = OfertaDelArticulo(idArt, precio,
                        FiscalOfertaDeArticulo(idArt, ObtenerTasaIvaLinea(fila)),
                        NivelPrecioPromosEfectivo(),
                        n => PrecioDeNivelParaOferta(idArt, cantidad, n),
                        out bool sinOferta);
                    if (sinOferta || oferta == null
                        || oferta.Tipo == Core.Ventas.TipoDescuentoOferta.Nivel
                        || oferta.DescuentoPct <= 0m)
                    {
                        continue;
                    }

                    // Example: 3 units at 50.00 give an importe of 150.00, and a 10% offer gives
                    // 15.00. A stored discount of 15.01 is within 0.01, so the row is linked to
                    // the offer. A stored 14.97 leaves it unlinked.
                    decimal descOferta = Math.Round(importe * (oferta.DescuentoPct / 100m), 2, MidpointRounding.AwayFromZero);
                    if (Math.Abs(descOferta - descPropio) <= 0.01m)
                    {
                        fila["OfertaId"] = oferta.IdOferta;
                        huboCambios = true;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[VentasFrm.ReevaluarOfertasDelDocumentoCargado] " + ex.Message);
                }
            }

            // Packages are reconciled after the loop. Rows are repriced and totals refreshed once,
            // only if anything changed.
            if (ReconciliarSoloPaquetes())
            {
                huboCambios = true;
            }
            if (!huboCambios)
            {
                return;
            }
            RecalcularDetalleConTasa();
            ActualizarTotales();
        }

        // Avisa en tiempo real de traspasos a esta caja sin recibir. Solo en el POS:
        // COMPRAS hereda del mismo formulario y no debe pedirle traspasos a la red.
        protected virtual bool PermiteAvisoTraspasos => false;

        /// <summary>
        /// Calling this again while a notice is running does nothing. The balloon's click opens the
        /// pending-transfers window. Closing the form stops the notice through
        /// DetenerAvisoTraspasos.
        /// </summary>
        private void IniciarAvisoTraspasos()
        {
            if (!PermiteAvisoTraspasos || _avisoTraspasos != null)
            {
                return;
            }
            try
            {
                _globoTraspasos = IxriZo.Cajas.TraspasosAvisoUi.CrearGlobo(AbrirTraspasosPorRecibir);
                _avisoTraspasos = IxriZo.Cajas.TraspasosAviso.Iniciar(this);
                _avisoTraspasos.CambioPorRecibir += AvisoTraspasos_CambioPorRecibir;
                FormClosed += (_, __) => DetenerAvisoTraspasos();
            }
            catch (Exception ex)
            {
                // If startup fails, the form works without the notice and only a warning is
                // logged.
                IxriZo.Helpers.AppLogger.Warn(
                    "[POS.TraspasosAviso] no se pudo arrancar el aviso de traspasos por recibir: " + ex.Message);
            }
        }

        private void DetenerAvisoTraspasos()
        {
            try
            {
                // Errors while stopping are only logged. The fields are cleared afterwards in
                // every case, so a later IniciarAvisoTraspasos can start again.
                _avisoTraspasos?.Detener();
                _globoTraspasos?.Dispose();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[POS.TraspasosAviso] al detener: " + ex.Message);
            }
            _avisoTraspasos = null;
            _globoTraspasos = null;
        }

        private void AvisoTraspasos_CambioPorRecibir(int total, IxriZo.Cajas.TraspasoCajaService.Traspaso nuevo)
        {
            // The notice can still fire after the form is disposed, and then the button must not
            // be touched.
            if (IsDisposed)
            {
                return;
            }
            // Visibility is read before PintarBoton changes it. Example: going from 0 to 3 pending
            // transfers relays out the form, while going from 3 to 5 only repaints the count.
            bool veniaVisible = bbTraspasosPorRecibir.Visibility == BarItemVisibility.Always;
            IxriZo.Cajas.TraspasosAvisoUi.PintarBoton(bbTraspasosPorRecibir, total);
            // Solo se reacomoda al cambiar de estado (aparece o desaparece), no en
            // cada conteo, y en diferido para no reacomodar a media entrega del aviso.
            if (veniaVisible != (total > 0))
            {
                ReacomodarTrasCambiarLaBarra();
            }
            // The balloon is shown only for a newly arrived transfer, and only while the notice
            // has not been stopped.
            if (nuevo != null && _globoTraspasos != null && _avisoTraspasos != null)
            {
                IxriZo.Cajas.TraspasosAvisoUi.MostrarGlobo(_globoTraspasos, this, _avisoTraspasos, nuevo);
            }
        }

        private void ReacomodarTrasCambiarLaBarra()
        {
            // BeginInvoke needs a window handle, so a form without a handle is not relaid out.
            if (!IsHandleCreated)
            {
                return;
            }
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // The posted layout runs later on the UI thread, and the form may have closed
                    // by then.
                    if (IsDisposed)
                    {
                        return;
                    }
                    PerformLayout();
                    AjustarLayoutAdaptable();
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug(
                        "[POS.TraspasosAviso] al reacomodar tras cambiar la barra: " + ex.Message);
                }
            }));
        }

        private void bbTraspasosPorRecibir_ItemClick(object sender, ItemClickEventArgs e)
        {
            AbrirTraspasosPorRecibir();
        }

        // Abrir, recibir o cancelar no toca el documento en captura; al cerrar se
        // vuelve a consultar el aviso.
        private void AbrirTraspasosPorRecibir()
        {
            // A failure to open the window is shown to the cashier and the sale in progress is
            // left untouched.
            try
            {
                using (var frm = new IxriZo.Cajas.FrmTraspasosCaja())
                {
                    frm.AbrirEn("PorRecibir");
                    frm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmDocumentoVentaBase.AbrirTraspasosPorRecibir",
                    "No se pudo abrir «Traspasos entre cajas». La venta en captura no se perdió.", ex);
            }
            // Runs after the window closes, and also after an error, so the button count is
            // refreshed at once.
            _avisoTraspasos?.ConsultarYa();
        }

        /// <summary>
        /// Prepara la unidad de entrada del artículo para la captura, si la
        /// configuración la ofrece.
        /// </summary>
        private void PrepararUnidadEntradaCaptura(IxriZo.Ventas.Articulo articulo, int idArticulo, bool codigoYaConvierte)
        {
            // A null article, a non-positive id or a weighed article keeps its base unit.
            if (articulo == null || idArticulo <= 0 || articulo.EsPesable)
                return;
            try
            {
                var u = IxriZo.Articulos.UnidadesArticulo.Obtener(idArticulo);
                // Purchases are checked against the warehouse-movements scope and sales against
                // point of sale. codigoYaConvierte is passed through to that decision.
                if (!IxriZo.Articulos.UnidadEntradaConfig.Ofrecer(
                        EsCompra
                            ? Core.Articulos.AmbitoUnidadEntrada.MovimientosAlmacen
                            : Core.Articulos.AmbitoUnidadEntrada.PuntoVenta,
                        u,
                        codigoYaConvierte))
                {
                    return;
                }

                // The unit price is marked as a cost only in purchases. Any exception leaves the
                // article without entry-unit data.
                articulo.FactorUnidadEntrada = u.Factor;
                articulo.UnidadSalidaNombre = u.Salida ?? string.Empty;
                articulo.UnidadEntradaEtiqueta = u.EtiquetaEntrada;
                articulo.UnitarioEsCosto = EsCompra;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.UnidadCaptura] " + ex.Message);
            }
        }

        /// <summary>
        /// True cuando una partida ya agregada se capturó con la MISMA unidad de
        /// entrada: sólo entonces lo capturado se puede sumar tal cual. En
        /// cualquier otro caso no tiene sentido mezclarlos y se renglona aparte.
        /// </summary>
        private bool MismaUnidadDeCaptura(DataRow fila)
        {
            // Factors of 1 or less, and missing ones, all count as 1. Example: a row factor of 12
            // with a captured factor of 12 gives true. A row with no factor against a captured
            // factor of 6 gives false.
            decimal factorFila = 1m;
            if (fila.Table.Columns.Contains("FactorUnidad") && fila["FactorUnidad"] != DBNull.Value)
                factorFila = Convert.ToDecimal(fila["FactorUnidad"]);
            if (factorFila <= 1m) factorFila = 1m;
            decimal factorCaptura = VentaCantidadHelper.UnidadEntradaCapturada
                ? VentaCantidadHelper.FactorUnidadCapturado
                : 1m;
            if (factorCaptura <= 1m) factorCaptura = 1m;
            return factorFila == factorCaptura;
        }

        /// <summary>
        /// Marca una partida recién creada cuando la cantidad se capturó en la
        /// unidad de entrada.
        /// </summary>
        private void MarcarUnidadEntradaCapturada(DataRow fila)
        {
            // Nothing is marked unless the quantity was captured in the entry unit, the row has an
            // article, and the factor is greater than 1.
            if (fila == null || !VentaCantidadHelper.UnidadEntradaCapturada)
                return;
            if (fila["ArticuloId"] == DBNull.Value) return;

            decimal factor = VentaCantidadHelper.FactorUnidadCapturado;
            if (factor <= 1m) return;

            var u = IxriZo.Articulos.UnidadesArticulo.Obtener(
                Convert.ToInt32(fila["ArticuloId"]));

            // UnidadVenta guarda la de salida ORIGINAL: una reconversión posterior
            // re-lee Unidad, y sin esto se derivaría de sí misma.
            if (string.IsNullOrEmpty(fila["UnidadVenta"]?.ToString()))
                fila["UnidadVenta"] = fila["Unidad"]?.ToString() ?? string.Empty;

            // The row keeps the factor, and Unidad is replaced by the label built from the
            // article's entry unit and that factor.
            fila["FactorUnidad"] = factor;
            fila["Unidad"] = Core.Articulos.UnidadEntradaCalculo
                .Etiqueta(u.Entrada, factor);
        }

        /// <summary>
        /// Fija el vendedor del documento de origen mientras se captura, según la
        /// configuración. En una compra a proveedor no aplica.
        /// </summary>
        private void AplicarVendedorDeOrigen(int idVendedorDocumento, string documentoDescripcion)
        {
            if (txtVendedor == null || EsCompra)
            {
                return;
            }
            // EngancharCandadoVendedor runs before any change of the seller selection.
            EngancharCandadoVendedor();
            if (_vendedorDeOrigenActivo)
            {
                RestaurarVendedorDeCaja(); // documento de corrido: no apilar las selecciones ajenas
            }
            // Remembers the seller selected before this document so it can be restored when the
            // document is released.
            _vendedorAntesDeOrigen = ObtenerIdVendedorSeleccionado();
            _vendedorDeOrigenActivo = true;
            _vendedorDocumentoDescripcion = documentoDescripcion;

            // Whether the document's seller appears in the combo is found before deciding, because
            // a seller missing from the list is added as an extra item.
            bool existeEnLaLista = IndiceVendedorEnCombo(idVendedorDocumento) >= 0;
            var d = Core.Ventas.VendedorDocumentoOrigen.Decidir(
                Ventas.VendedorPosConfig.ConservaOrigen, idVendedorDocumento,
                _vendedorAntesDeOrigen, existeEnLaLista, documentoDescripcion);

            if (d.Origen == Core.Ventas.VendedorDocumentoOrigen.Origen.Documento)
            {
                if (d.FueraDeLista)
                {
                    // El vendedor del documento no está en la lista: sin esto el
                    // cajero vería el combo vacío y no sabría de quién es la venta.
                    string item = Core.Ventas.VendedorDocumentoOrigen.Etiqueta(
                        d.IdVendedor, NombreVendedor(d.IdVendedor), fueraDeLista: true);
                    txtVendedor.Properties.Items.Add(item);
                    _vendedorItemAgregado = item;
                }
                FijarVendedorPorCodigo(d.IdVendedor);
                // A non-zero _vendedorBloqueadoId pins the document's seller. When the decision
                // does not come from the document, nothing is pinned and only the reason is shown
                // as a tooltip.
                _vendedorBloqueadoId = d.IdVendedor;
                txtVendedor.ToolTip = d.Motivo + "\nCambiarlo pide autorización.";
            }
            else
            {
                _vendedorBloqueadoId = 0;
                txtVendedor.ToolTip = d.Motivo;
            }
            AppLogger.Info($"[VentasFrm] vendedor de {documentoDescripcion}: {d.Motivo} (Id {d.IdVendedor}).");
        }

        private void SoltarVendedorDeOrigen()
        {
            // Does nothing unless AplicarVendedorDeOrigen left a source-document seller active.
            if (!_vendedorDeOrigenActivo)
            {
                return;
            }
            // The seller is restored first, then the origin state is cleared, so the restore can
            // still read the saved previous seller.
            RestaurarVendedorDeCaja();
            _vendedorDeOrigenActivo = false;
            _vendedorAntesDeOrigen = 0;
            _vendedorDocumentoDescripcion = string.Empty;
            if (txtVendedor != null)
            {
                txtVendedor.ToolTip = string.Empty;
            }
        }

        private void RestaurarVendedorDeCaja()
        {
            if (txtVendedor == null)
            {
                return;
            }
            _vendedorBloqueadoId = 0; // se desbloquea antes de restaurar
            // The seller to restore comes from VendedorDocumentoOrigen.VendedorAlTerminar, using
            // the one saved before the document and the one selected now.
            int alTerminar = Core.Ventas.VendedorDocumentoOrigen.VendedorAlTerminar(
                true, _vendedorAntesDeOrigen, ObtenerIdVendedorSeleccionado());
            if (_vendedorItemAgregado != null)
            {
                // The flag is raised around every programmatic change to the combo and lowered in
                // finally, even if the change throws.
                _cambiandoVendedorPorCodigo = true;
                try { txtVendedor.Properties.Items.Remove(_vendedorItemAgregado); }
                finally { _cambiandoVendedorPorCodigo = false; }
                _vendedorItemAgregado = null;
            }
            // A positive id is selected by code. Otherwise the combo is left with no selection.
            if (alTerminar > 0)
            {
                FijarVendedorPorCodigo(alTerminar);
            }
            else
            {
                _cambiandoVendedorPorCodigo = true;
                try { txtVendedor.SelectedIndex = -1; }
                finally { _cambiandoVendedorPorCodigo = false; }
            }
        }

        /// <summary>Índice en el combo con ese Id, o -1.</summary>
        private int IndiceVendedorEnCombo(int idVendedor)
        {
            // A null combo or a non-positive id never matches.
            if (txtVendedor == null || idVendedor <= 0)
            {
                return -1;
            }
            for (int i = 0; i < txtVendedor.Properties.Items.Count; i++)
            {
                // Each item's text is parsed by IdDeEtiqueta, so the match is by id and not by
                // display text. The first match wins.
                if (Core.Ventas.VendedorDocumentoOrigen.IdDeEtiqueta(txtVendedor.Properties.Items[i]?.ToString()) == idVendedor)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
