using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Clientes;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Devoluciones;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Lanvevik;
using IxriZo.Lavanderia;
using IxriZo.Pedidos;
using IxriZo.Precios;
using IxriZo.Restaurante;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Consulta previa y cancelación completa de una venta: la transacción que revierte sus efectos, el reintegro a
    /// caja por forma de pago y los avisos que acompañan al resultado.
    /// </summary>
    public static class CancelacionVentaService
    {
        /// <summary>
        /// Reintegro de lo pagado, parcial por construcción. <b>El grano es la <i>forma de pago</i>, no el total del
        /// ticket</b>: un ticket puede pagarse parte en efectivo y parte en tarjeta o transferencia, y reintegrar el
        /// total en efectivo le mete al corte de caja una salida que no corresponde.
        /// </summary>
        /// <remarks>
        /// Restan lo que las devoluciones de esta venta ya reintegraron por esa misma forma de pago.
        /// </remarks>
        public readonly record struct ReintegroDeForma(
            int IdFormaPago, string Nombre, decimal Pagado, decimal YaDevuelto, decimal Falta);

        /// <summary>
        /// Qué revirtió la transacción de la cancelación sobre el cliente y los documentos ligados a la venta.
        /// </summary>
        private readonly struct ReversaCliente
        {
            public int IdCliente { get; init; }
            public bool SaldoAfectado { get; init; }
            public decimal SaldoAnterior { get; init; }
            public decimal SaldoNuevo { get; init; }
            public decimal Cargo { get; init; }
            public decimal Abonos { get; init; }
            /// <summary>Las órdenes de lavandería que la cancelación volvió a dejar por cobrar.</summary>
            public int OrdenesLavanderiaLiberadas { get; init; }
            /// <summary>Los beneficios que la venta costeó y que la cancelación restituyó.</summary>
            public RestitucionCancelacionService.Resultado Restitucion { get; init; }
            /// <summary>Los pedidos que la cancelación volvió a dejar por cobrar.</summary>
            public int PedidosLiberados { get; init; }
        }

        public const string MotivoPorOmision = "Cancelada por usuario";

        /// <summary>Origen con el que las devoluciones registran sus reintegros a caja.</summary>
        public const string OrigenDevolucion = "Devolucion";

        /// <summary>
        /// Origen con el que se registran en caja los reintegros de la cancelación y la reversión de inventario.
        /// </summary>
        public const string OrigenCancelacion = "NotaVenta";

        public static CancelacionVentaConsulta Consultar(int idVenta)
        {
            // Non-positive ids are answered as not existing without opening a connection.
            if (idVenta <= 0) return new CancelacionVentaConsulta { IdVenta = idVenta, Existe = false };

            using var cnn = SqlConnectionFactory.OpenNew("Consultar");

            // These columns are probed so the SELECT below only references the ones that exist,
            // and missing ones read as 0.
            bool hayCancelada = ColumnaExiste(cnn, null, "Ventas", "Cancelada");
            bool hayCliente = ColumnaExiste(cnn, null, "Ventas", "IdCliente");
            bool hayTienda = ColumnaExiste(cnn, null, "Ventas", "IdTienda");
            bool hayPendiente = ColumnaExiste(cnn, null, "Ventas", "SaldoPendiente");

            var sql = $@"
SELECT TOP 1
    ISNULL(CONVERT(NVARCHAR(40), v.Folio), '')      AS Folio,
    v.Fecha                                          AS Fecha,
    ISNULL(v.Total, 0)                               AS Total,
    {(hayCancelada ? "ISNULL(v.Cancelada, 0)" : "CAST(0 AS INT)")}          AS Cancelada,
    {(hayCliente ? "ISNULL(v.IdCliente, 0)" : "CAST(0 AS INT)")}          AS IdCliente,
    {(hayTienda ? "ISNULL(v.IdTienda, 0)" : "CAST(0 AS INT)")}          AS IdTienda,
    {(hayPendiente ? "ISNULL(v.SaldoPendiente, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS SaldoPendiente
FROM Ventas v
WHERE v.IdVenta = @Id";

            bool existe = false;
            bool yaCancelada = false;
            string folio = string.Empty;
            DateTime? fecha = null;
            decimal total = 0m;
            decimal saldoPendienteVenta = 0m;
            int idCliente = 0, idTienda = 0;

            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@Id", idVenta);
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    existe = true;
                    folio = rd["Folio"]?.ToString() ?? string.Empty;
                    fecha = rd["Fecha"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["Fecha"]);
                    total = rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]);
                    // Only the value 1 counts as already cancelled.
                    yaCancelada = rd["Cancelada"] != DBNull.Value && Convert.ToInt32(rd["Cancelada"]) == 1;
                    idCliente = rd["IdCliente"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdCliente"]);
                    idTienda = rd["IdTienda"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdTienda"]);
                    saldoPendienteVenta = rd["SaldoPendiente"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["SaldoPendiente"]);
                }
            }

            if (!existe) return new CancelacionVentaConsulta { IdVenta = idVenta, Existe = false };

            string nombreCliente = idCliente > 0 ? ObtenerNombreCliente(cnn, idCliente) : string.Empty;
            var (cargo, abonos) = LeerLibroDeLaVenta(cnn, null, idVenta);
            // El saldo del cliente ANTERIOR a la reversión, para que el aviso pueda enseñar el antes y el después.
            decimal saldoClienteActual = idCliente > 0 ? MovimientosClientesService.ObtenerSaldoActual(idCliente) : 0m;

            bool perteneceHoy;
            bool corteIndeterminado = false;
            try
            {
                // perteneceHoy is the inverse of "belongs to the open shift": true means the sale
                // sits in an already closed cash cut. The warnings and PerteneceACorteCerrado both
                // read it that way.
                perteneceHoy = !CajaService.VentaPerteneceAlTurnoAbierto(idVenta);
            }
            catch (Exception ex)
            {
                // No se pudo determinar: se asume que es de un corte cerrado porque ese es el caso que tiene consecuencia.
                perteneceHoy = true;
                corteIndeterminado = true;
                AppLogger.Warn($"[CancelacionVentaService] no se pudo determinar el turno de la venta {idVenta}: {ex.Message}");
            }

            // Qué se le devolvería al cliente, por forma de pago: quien cancela tiene que saber el monto antes de tocar nada.
            var reintegroPrevisto = new List<CancelacionVentaReintegro>();
            foreach (var reg in CalcularReintegro(idVenta, VentasPagosHelper.ObtenerPagosPorVenta(cnn, idVenta)))
                if (reg.Falta > 0m)
                    reintegroPrevisto.Add(new CancelacionVentaReintegro { IdFormaPago = reg.IdFormaPago, FormaPago = reg.Nombre, Monto = reg.Falta });

            // Si NO se puede cancelar completo (p. ej. una recarga ya aprobada). En Cancelar la transacción lo VUELVE a
            // comprobar bajo su propio candado, así que este campo es sólo el aviso.
            string? motivoNoSeCancelaCompleta = yaCancelada
                ? null
                : CancelacionCompleta.Motivo(folio, LeerCandadoCompleta(cnn, null, idVenta));

            // Si tiene una factura vigente. La transacción lo vuelve a comprobar bajo su propio candado.
            var revisionFacturas = yaCancelada
                ? RevisionFacturasVenta.Libre
                : RevisarFacturas(cnn, null, idVenta, folio);

            var advertencias = new List<string>();
            if (yaCancelada) advertencias.Add("La venta ya está cancelada.");

            // The closed-cut warning appears only when there are payments to refund and the sale
            // is not already cancelled.
            if (perteneceHoy && !yaCancelada && reintegroPrevisto.Count > 0)
            {
                advertencias.Add(
                    "La venta pertenece a un corte de caja YA CERRADO: el reintegro se registrará en la caja de HOY, no en la del día de la venta. " +
                    "El corte de hoy mostrará esa salida.");
            }
            if (corteIndeterminado)
                advertencias.Add("No se pudo determinar a qué corte pertenece la venta; se asume corte cerrado.");

            if (cargo > 0m)
                advertencias.Add($"Venta a CRÉDITO: se revertirá el cargo de {cargo:C2} en la cuenta de {nombreCliente}.");

            if (abonos > 0m)
            {
                advertencias.Add(
                    $"El cliente YA abonó {abonos:C2} a esta venta. Al cancelarla esos abonos también se " +
                    "revierten, de modo que el saldo queda como si la venta no se hubiera hecho; ese dinero debe devolvérsele " +
                    "(el reintegro a caja lo incluye). Si NO se le va a devolver, hay que registrarle un movimiento manual de saldo a favor por ese importe.");
            }

            return new CancelacionVentaConsulta
            {
                IdVenta = idVenta,
                Existe = true,
                YaCancelada = yaCancelada,
                Folio = folio,
                Fecha = fecha,
                Total = total,
                IdTienda = idTienda,
                IdCliente = idCliente,
                NombreCliente = nombreCliente,
                EsCredito = cargo > 0m || saldoPendienteVenta > 0m,
                CargoCredito = cargo,
                SaldoPendiente = saldoPendienteVenta,
                AbonadoALaVenta = abonos,
                SaldoClienteActual = saldoClienteActual,
                PerteneceACorteCerrado = perteneceHoy,
                CorteIndeterminado = corteIndeterminado,
                ReintegroPrevisto = reintegroPrevisto,
                Advertencias = advertencias,
                MotivoNoSeCancelaCompleta = motivoNoSeCancelaCompleta,
                MotivoFacturaVigente = revisionFacturas.Motivo,
                AvisoMarcaFacturado = revisionFacturas.AvisoMarca,
            };
        }

        /// <summary>
        /// Lee si una venta tiene factura vigente, y cuál: la misma revisión que <see cref="AsegurarCancelable"/> hace
        /// dentro de la transacción, con los mismos mensajes.
        /// </summary>
        /// <param name="idVenta">Venta a revisar.</param>
        public static RevisionFacturasVenta RevisarFacturas(int idVenta)
        {
            if (idVenta <= 0) return RevisionFacturasVenta.Libre;

            using var cnn = SqlConnectionFactory.OpenNew("RevisarFacturas");
            // The folio comes from a separate connection, and is used only for the message texts.
            return RevisarFacturas(cnn, null, idVenta, ObtenerFolioVenta(idVenta));
        }

        private static RevisionFacturasVenta RevisarFacturas(
            SqlConnection cnn, SqlTransaction? trx, int idVenta, string folio)
        {
            var (facturas, revisarSinMarca) = VentaFacturadaService.LeerParaCancelar(cnn, trx, idVenta);
            return new RevisionFacturasVenta(
                CancelacionVentaFacturada.Motivo(folio, facturas),
                CancelacionVentaFacturada.AvisoMarcaSinFactura(folio, revisarSinMarca, facturas),
                CancelacionVentaFacturada.Vigentes(facturas));
        }

        /// <summary>
        /// Cancela una venta completa: revierte sus efectos en una transacción, reintegra a caja lo pagado por forma de
        /// pago y regresa el saldo Lanvevik que haya usado.
        /// </summary>
        public static CancelacionVentaResultado Cancelar(int idVenta, string? motivo = null, int? idUsuario = null,
            bool reintegrarACaja = true)
        {
            if (idVenta <= 0) throw new ArgumentException("IdVenta inválido.", nameof(idVenta));

            // A null, empty or whitespace-only reason is replaced by MotivoPorOmision.
            var motivoFinal = string.IsNullOrWhiteSpace(motivo) ? MotivoPorOmision : motivo!;

            // La tienda de la venta, para el candado de corte por tienda.
            int tiendaDeLaVenta = CajaService.ObtenerTiendaDeVenta(idVenta);
            // The cut lock for the sale's store is held until Cancelar returns, because of the
            // using declaration. That covers the transaction, the cash refunds and the Lanvevik
            // return. A store cut cannot close halfway through a cancellation.
            using var candadoCorteTienda = CajaService.AdquirirCandadoCorte(tiendaDeLaVenta);

            // Si deja crédito vivo, se retira de la partida de crédito del corte junto con su reintegro. Va aparte del
            // reintegro por forma de pago a propósito (ver RetirarCreditoDelCorte). Se lee ANTES porque
            // CancelarEnTransaccion es el que cancela.
            decimal creditoVivoRetirable = 0m;
            // This is read before CancelarEnTransaccion, because the cancellation can zero
            // SaldoPendiente and switch off the entries the live credit comes from. If the read
            // fails, the value stays 0 and RetirarCreditoDelCorte does nothing. The cancellation
            // still goes ahead.
            try { creditoVivoRetirable = VentasPagosHelper.ObtenerCreditoVivo(idVenta); }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CancelacionVentaService] no se pudo leer el crédito vivo de la venta {idVenta}: {ex.Message}");
            }

            // TODA la cancelación va dentro de UNA transacción: la venta, sus movimientos, el inventario y lo demás
            // quedan todos o ninguno aplicados.
            var reversa = CancelarEnTransaccion(idVenta, motivoFinal, idUsuario);

            // Folio and total are re-read after the commit on new connections. Both have
            // fallbacks, so they never throw.
            string folio = ObtenerFolioVenta(idVenta);
            decimal total = ObtenerTotalVenta(idVenta);
            // Aviso de la cancelación; se encola después del commit y nunca rompe nada.
            try
            {
                IxriZo.Notificaciones.AlertasService.Encolar(
                    "CANCELACION", "Venta cancelada " + folio,
                    $"Total: {total:C2}\nUsuario: {Program.UsuarioActual?.Usuario}\nTienda {tiendaDeLaVenta}",
                    total, tiendaDeLaVenta);
            }
            catch { /* un aviso que no se encoló no detiene la cancelación */ }

            var reintegros = new List<CancelacionVentaReintegro>();
            var reintegrosFallidos = new List<string>();
            bool omitidoPorTurnoAbierto = false;
            if (reintegrarACaja)
            {
                try
                {
                    // Una venta del turno abierto se cancela sin tocar caja.
                    if (CajaService.VentaPerteneceAlTurnoAbierto(idVenta))
                    {
                        omitidoPorTurnoAbierto = true;
                    }
                    else
                    {
                        // Se le devuelve al cliente lo que pagó, por forma y por lo que falte, y no la venta entera. Lo
                        // que ya entregaron las devoluciones sobre esta venta se resta por forma de pago.
                        foreach (var reg in CalcularReintegro(idVenta,
                                     VentasPagosHelper.ObtenerPagosPorVenta(idVenta)))
                        {
                            // A zero or negative remainder means returns already gave back
                            // everything paid by this method. No "Devuelto" movement is written
                            // for it, so the money is not paid out twice.
                            if (reg.Falta <= 0m)
                            {
                                AppLogger.Debug(
                                    $"[CancelacionVentaService] {reg.Nombre} de la venta {folio} ya estaba " +
                                    $"reintegrada por devoluciones ({reg.YaDevuelto:C2} de {reg.Pagado:C2}): no se emite Devuelto.");
                                continue;
                            }

                            // Each payment method is registered on its own. A failure in one is
                            // listed in reintegrosFallidos and the loop continues with the rest.
                            try
                            {
                                CajaService.RegistrarMovimientoCaja(
                                    "Devuelto",
                                    reg.Falta,                    // SOLO lo que falta, por forma
                                    "Dev:" + reg.Nombre + " Cancelación venta " + folio,
                                    null,
                                    null,
                                    reg.IdFormaPago,
                                    idVenta,
                                    OrigenCancelacion);

                                reintegros.Add(new CancelacionVentaReintegro
                                {
                                    IdFormaPago = reg.IdFormaPago,
                                    FormaPago = reg.Nombre,
                                    Monto = reg.Falta,
                                });
                            }
                            catch (Exception exPago)
                            {
                                // Las otras formas de la venta se intentan igual, y se le avisa al cajero de la que falló.
                                reintegrosFallidos.Add($"{reg.Nombre}: {reg.Falta:C2}");
                                AppLogger.Error(
                                    $"[CancelacionVentaService] no se registró el Devuelto de {reg.Nombre} " +
                                    $"({reg.Falta:C2}) al cancelar la venta {folio} (IdVenta={idVenta})",
                                    exPago);
                            }
                        }

                        // The credit withdrawal runs only on the closed-cut path, after the
                        // per-method refunds. Its failure is added to the same reintegrosFallidos
                        // list.
                        RetirarCreditoDelCorte(idVenta, folio, creditoVivoRetirable, reintegrosFallidos);
                    }
                }
                catch (Exception exCaja)
                {
                    // If something throws here after some methods were already registered, those
                    // stay in reintegros. This entry is added next to them.
                    reintegrosFallidos.Add("el reintegro completo");
                    AppLogger.Error(
                        $"[CancelacionVentaService] no se pudo decidir/registrar el reintegro a caja de la " +
                        $"venta {folio} (IdVenta={idVenta})", exCaja);
                }
            }

            // Lanvevik es crédito de fidelidad: si la venta se pagó con saldo Lanvevik se le regresa al cliente, fuera de la
            // transacción de la venta (consume la API externa). Una falla no deshace la cancelación; queda el aviso.
            var lanvevikAvisos = new List<string>();
            try
            {
                // This runs outside the sale transaction and after the cash refund. A failure
                // leaves the sale cancelled and only adds a warning.
                var devK = LanvevikDevolucionService.DevolverPorVenta(idVenta);
                if (devK.Devueltos > 0)
                    lanvevikAvisos.Add($"Se regresaron {devK.MontoDevuelto:C2} al saldo Lanvevik Ejad del socio.");
                lanvevikAvisos.AddRange(devK.Avisos);
            }
            catch (Exception exK)
            {
                AppLogger.Error(
                    $"[CancelacionVentaService] no se pudo devolver el saldo Lanvevik de la venta {folio} " +
                    $"(IdVenta={idVenta})", exK);
                lanvevikAvisos.Add("No se pudo regresar el saldo Lanvevik Ejad de esta venta. Revíselo en el portal de Lanvevik Ejad.");
            }

            // The customer payments on the sale were reversed together with the charge inside the
            // transaction. The money itself still has to be handed back or recorded manually.
            if (reversa.Abonos > 0m)
            {
                lanvevikAvisos.Add($"El cliente ya había abonado {reversa.Abonos:C2} a esta venta. Esos abonos se " +
                                "revirtieron junto con el cargo, así que su saldo quedó como si la venta no se hubiera hecho: " +
                                "ese dinero debe devolvérsele. Si se le queda a favor, regístrele un movimiento manual por ese importe.");
            }

            if (reversa.OrdenesLavanderiaLiberadas > 0)
            {
                lanvevikAvisos.Add("La orden de lavandería de esta venta vuelve a deber su saldo (sus anticipos siguen aplicables). " +
                                "Cóbrela desde Lavandería → Entrega y seguimiento; si la ropa ya se entregó, aparece ahí como «entregada sin cobrar».");
            }

            // A negative new balance means the customer ends up with money in their favour. The
            // warning shows it as a positive amount.
            if (reversa.SaldoNuevo < 0m)
                lanvevikAvisos.Add($"El cliente queda con saldo A FAVOR de {Math.Abs(reversa.SaldoNuevo):C2}.");

            if (reversa.PedidosLiberados > 0)
            {
                lanvevikAvisos.Add("El pedido de esta venta vuelve a estar POR COBRAR. Cóbrelo desde Pedidos a domicilio; " +
                                "si ya se entregó, se entregó sin cobrar.");
            }

            if (reversa.Restitucion is { } rest)
            {
                // Lo que costeó la venta y vuelve a su lugar: el monedero y el anticipo del pedido.
                if (rest.Monedero > 0m)
                {
                    lanvevikAvisos.Add(rest.Monederos == 1
                        ? $"Se regresaron {rest.Monedero:C2} al monedero con que se pagó la venta."
                        : $"Se regresaron {rest.Monedero:C2} a los {rest.Monederos} monederos con que se pagó la venta.");
                }

                if (rest.Anticipo > 0m)
                {
                    lanvevikAvisos.Add("El anticipo del pedido recupera " + $"{rest.Anticipo:C2}: se aplica al volver a cobrar el pedido, o se " +
                                    "devuelve al cliente desde Pedidos a domicilio → Anticipo.");
                }

                // Y qué de lo gastado NO se pudo regresar.
                if (rest.ValeDescontado > 0m)
                {
                    lanvevikAvisos.Add("No se regresaron " + $"{rest.ValeDescontado:C2} al monedero o al anticipo: una devolución de este ticket " +
                                    "ya se los entregó al cliente en vale.");
                }

                if (rest.AnticipoSinLugar > 0m)
                {
                    lanvevikAvisos.Add("La venta aplicó " + $"{rest.AnticipoSinLugar:C2} de anticipo que no se pudieron regresar a ningún " +
                                    "anticipo del pedido (no se sabe de qué pedido salió, o su anticipo ya no lo tiene aplicado). " +
                                    "Revise el pedido y, si corresponde, devuelva ese importe al cliente.");
                }
            }

            // Cancelada is always true here. Any failure in CancelarEnTransaccion throws before
            // this point, and failures after the commit only fill the warnings and the failure
            // lists.
            return new CancelacionVentaResultado
            {
                IdVenta = idVenta,
                Cancelada = true,
                Folio = folio,
                Total = total,
                IdTienda = tiendaDeLaVenta,
                IdCliente = reversa.IdCliente,
                SaldoClienteAfectado = reversa.SaldoAfectado,
                SaldoClienteAnterior = reversa.SaldoAnterior,
                SaldoClienteNuevo = reversa.SaldoNuevo,
                CargoCreditoRevertido = reversa.Cargo,
                AbonosDelClienteRevertidos = reversa.Abonos,
                Reintegros = reintegros,
                ReintegroOmitidoPorTurnoAbierto = omitidoPorTurnoAbierto,
                ReintegroOmitidoPorElLlamador = !reintegrarACaja,
                ReintegrosFallidos = reintegrosFallidos,
                Advertencias = lanvevikAvisos
            };
        }

        /// <summary>
        /// Por forma de pago: lo pagado, lo que las devoluciones de la venta ya reintegraron por esa forma y lo que
        /// falta por reintegrar.
        /// </summary>
        public static List<ReintegroDeForma> CalcularReintegro(int idVenta, IEnumerable<(int, string, decimal)> pagos)
        {
            // These are the cash-drawer amounts that returns of this sale already paid out,
            // recorded with origin "Devolucion" and summed per payment method. For example, two
            // returns of 50.00 and 70.50 in cash give cash = 120.50.
            Dictionary<int, decimal> yaDevueltoPorForma = CajaService
                .ObtenerReintegradoPorDocumento(idVenta, OrigenDevolucion, null, null)
                .GroupBy(r => r.IdFormaPago)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Monto));

            var reintegros = new List<ReintegroDeForma>();
            foreach (var (idFormaPago, nombre, pagado) in pagos)
            {
                // A payment method with no prior returns has nothing already refunded, so its
                // whole payment is still owed.
                decimal yaDevuelto = yaDevueltoPorForma.TryGetValue(idFormaPago, out decimal devuelto) ? devuelto : 0m;
                // Falta = pagado − yaDevuelto, rounded to 2 places away from zero. For example,
                // 500.00 paid in cash with 120.50 already returned gives Falta = 379.50. Falta can
                // be zero or negative when returns covered the whole method; Cancelar skips those.
                reintegros.Add(new ReintegroDeForma(idFormaPago, nombre, pagado, yaDevuelto,
                    Math.Round(pagado - yaDevuelto, 2, MidpointRounding.AwayFromZero)));
            }

            return reintegros;
        }

        /// <summary>
        /// Retira del corte el crédito vivo de la venta, registrándolo como salida en la forma de pago marcada como
        /// crédito de clientes. El crédito no es una forma de pago de la venta, así que no sale en el reintegro por forma.
        /// </summary>
        private static void RetirarCreditoDelCorte(int idVenta, string folio, decimal creditoVivo, List<string> reintegrosFallidos)
        {
            // Zero or negative live credit means there is nothing to withdraw from the cut.
            if (creditoVivo <= 0m) return;

            int? idFormaCredito = FormasPagoFlags.IdCreditoPreferido();
            // Without a payment method flagged as customer credit, the amount is only logged.
            // Nothing is added to reintegrosFallidos, so the cashier gets no warning for it.
            if (!idFormaCredito.HasValue)
            {
                AppLogger.Debug($"[CancelacionVentaService] la venta {folio} tenía {creditoVivo:C2} a crédito, pero " +
                                "ninguna forma de pago está marcada como crédito de clientes: el corte no puede retirarlo de su rubro.");
                return;
            }

            string nombre = FormasPagoFlags.De(idFormaCredito.Value)?.Nombre ?? "Crédito";
            decimal monto = Math.Round(creditoVivo, 2, MidpointRounding.AwayFromZero);
            // Rounding can bring tiny amounts to zero (for example, 0.004 becomes 0.00). A zero
            // movement is not written.
            if (monto <= 0m) return;

            try
            {
                CajaService.RegistrarMovimientoCaja(
                    "Devuelto",
                    monto,
                    $"Dev:{nombre} Cancelación venta {folio} (crédito)",
                    null,
                    null,
                    idFormaCredito.Value,
                    idVenta,
                    OrigenCancelacion);
            }
            catch (Exception ex)
            {
                reintegrosFallidos.Add($"{nombre} (crédito): {monto:C2}");
                AppLogger.Error(
                    $"[CancelacionVentaService] no se registró el Devuelto del crédito de {nombre} " +
                    $"({monto:C2}) al cancelar la venta {folio} (IdVenta={idVenta})", ex);
            }
        }

        private static CancelacionVentaService.ReversaCliente CancelarEnTransaccion(int idVenta, string motivo, int? idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew("CancelarEnTransaccion");
            using var trx = cnn.BeginTransaction();
            try
            {
                // El mismo candado por ticket que toma la facturación, para que no se facture una venta mientras se cancela.
                CFDI.FacturaParcialService.TomarCandadoTicketSinRevisar(cnn, trx, idVenta, 15000);

                // Cliente de la venta, para recalcular su saldo: se lee ANTES de cancelar.
                int idCliente = 0;
                using (var cmdCli = new SqlCommand(
                    "SELECT TOP 1 ISNULL(IdCliente, 0) FROM Ventas WHERE IdVenta = @IdVenta", cnn, trx))
                {
                    cmdCli.Parameters.AddWithValue("@IdVenta", idVenta);
                    // No row gives null, which is treated as 0. The ISNULL in the query covers a
                    // NULL IdCliente.
                    idCliente = Convert.ToInt32(cmdCli.ExecuteScalar() ?? 0);
                }

                // Se asegura y calcula bajo el candado del ticket: el cargo y los abonos que se leen abajo son los del
                // estado que ve ESTA cancelación.
                AsegurarCancelable(idVenta, cnn, trx);

                var (cargoVenta, abonosDeLaVenta) = LeerLibroDeLaVenta(cnn, trx, idVenta);

                // The balance is read inside the transaction, before the reversal, so
                // SaldoAnterior is the true "before" value.
                decimal saldoClienteAnterior = idCliente > 0
                    ? MovimientosClientesService.ObtenerSaldoActual(idCliente, trx)
                    : 0m;

                // Cancelar = sp de base si existe; si no existe, fallback directo sobre Ventas.
                try
                {
                    using var cmd = new SqlCommand("spVentaCancelar", cnn, trx);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                    cmd.Parameters.AddWithValue("@MotivoCancelacion", motivo);
                    cmd.ExecuteNonQuery();
                    AuditLogService.CancelacionVenta(idVenta, motivo + " (sp)");
                }
                catch (SqlException ex)
                    when (ex.Message.Contains("Could not find stored procedure 'spVentaCancelar'"))
                {
                    // Fallback: un UPDATE dinámico con solo las columnas que existan, verificando el conteo de filas
                    // afectadas.
                    using var cmdCancel = new SqlCommand(@"
DECLARE @sql NVARCHAR(MAX) = N'UPDATE Ventas SET ';

IF COL_LENGTH('dbo.Ventas', 'Cancelada') IS NOT NULL
    SET @sql += N'Cancelada = 1,';

IF COL_LENGTH('dbo.Ventas', 'Estatus') IS NOT NULL
    SET @sql += N'Estatus = ''Cancelada'',';

IF COL_LENGTH('dbo.Ventas', 'Estado') IS NOT NULL
    SET @sql += N'Estado = ''Cancelada'',';

IF COL_LENGTH('dbo.Ventas', 'SaldoPendiente') IS NOT NULL
    SET @sql += N'SaldoPendiente = 0,';

IF RIGHT(@sql, 1) = ','
    SET @sql = LEFT(@sql, LEN(@sql) - 1);

SET @sql += N' WHERE IdVenta = @IdVenta';

EXEC sp_executesql @sql, N'@IdVenta INT', @IdVenta;", cnn, trx);
                    cmdCancel.Parameters.AddWithValue("@IdVenta", idVenta);

                    // ExecuteNonQuery returns the rows touched by the dynamic UPDATE. Zero means
                    // no row matched the IdVenta, so the transaction is aborted rather than
                    // committing reversals for a sale that was not marked.
                    if (cmdCancel.ExecuteNonQuery() <= 0)
                        throw new InvalidOperationException("No se pudo cancelar la venta seleccionada.");
                }

                // Los clientes que traen asientos de la venta se anotan ANTES de apagarlos (después no habría manera
                // de leerlos) y se recalculan junto con el del ticket.
                var clientesConAsientos = LeerClientesConAsientosDeLaVenta(cnn, trx, idVenta);

                DesactivarMovimientosDeLaVenta(idVenta, cnn, trx);

                decimal saldoNuevo = saldoClienteAnterior;
                bool saldoAfectado = false;
                if (idCliente > 0)
                {
                    saldoNuevo = MovimientosClientesService.RecalcularSaldo(idCliente, trx);
                    // For the ticket's own client, the balance counts as affected only when the
                    // sale had an active charge or payment.
                    saldoAfectado = cargoVenta > 0m || abonosDeLaVenta > 0m;
                }

                foreach (int otroCliente in clientesConAsientos)
                {
                    // The ticket's own client was recalculated just above, and ids of 0 or less
                    // are not real clients. Both are skipped so no client is recalculated twice.
                    if (otroCliente <= 0 || otroCliente == idCliente) continue;
                    MovimientosClientesService.RecalcularSaldo(otroCliente, trx);
                    // Any other client whose entries were switched off counts as an affected
                    // balance, even when the ticket's own client had no charge or payment.
                    saldoAfectado = true;
                }

                // Los puntos de lealtad que esta venta dejó se revierten en la MISMA transacción. Si falla, la venta
                // no se cancela.
                try
                {
                    // Points reversal has no fallback. Any failure is rethrown as
                    // InvalidOperationException, the outer catch rolls back, and the sale stays
                    // uncancelled.
                    PuntosClientesService.Reversar(idVenta, idUsuario ?? Program.UsuarioActual?.IdUsuario, trx);
                }
                catch (Exception exP)
                {
                    AppLogger.Error($"[CancelacionVenta.RevPuntos] venta {idVenta}: no se revirtieron los puntos", exP);
                    throw new InvalidOperationException(
                        "La venta NO se canceló: no se pudieron revertir los puntos de lealtad que dejó.\n\n" +
                        "Detalle: " + exP.Message, exP);
                }

                // Las promociones consumidas por esta venta se liberan en la misma transacción.
                PromocionesConsumoService.LiberarPorCancelacionEnTx(
                    trx, idVenta, $"CANCELA-{idVenta}", idUsuario ?? Program.UsuarioActual?.IdUsuario);

                InventarioService.RegistrarReversionPorDocumento(
                    idVenta, OrigenCancelacion, "Entrada por cancelación de nota de venta", trx);
                // Inventory and recipe reversals go into the same transaction, so stock comes back
                // only if the whole cancellation commits.
                RecetasPosPersistence.RevertirPorCancelacionEnTrx(trx, idVenta);

                new ComisionService().RevertirDocumento(idVenta, "Venta", "Se canceló la venta: se retira la comisión.",
                    idUsuario ?? Program.UsuarioActual?.IdUsuario, trx);

                // Las órdenes de lavandería que esta venta cobró vuelven a deber su saldo.
                int lavanderiaLiberada = LavanderiaService.LiberarOrdenesDeVentaCanceladaEnTx(
                    trx, idVenta, idUsuario ?? Program.UsuarioActual?.IdUsuario);

                // The folio is read inside the transaction. When it is blank, the IdVenta as
                // invariant-culture text is used instead, so the restitution and order references
                // always carry some identifier.
                string folioCancelada = LeerFolioEnTx(cnn, trx, idVenta);

                // Los beneficios que esta venta costeó se devuelven en la MISMA transacción.
                var resturado = RestitucionCancelacionService.RestituirEnTx(
                    cnn, trx, idVenta, folioCancelada, idUsuario ?? Program.UsuarioActual?.IdUsuario);

                // El pedido cobrado por esta venta vuelve a quedar por cobrar.
                var pedidoCancelado = PedidosService.LiberarPorVentaCanceladaEnTx(
                    trx, idVenta, resturado.IdPedido, folioCancelada, idUsuario ?? Program.UsuarioActual?.IdUsuario);

                CancelacionVentaPendienteService.CerrarPorVentaCanceladaEnTx(
                    cnn, trx, idVenta, motivo, idUsuario ?? Program.UsuarioActual?.IdUsuario);

                // Only after this commit does the caller touch the cash drawer, Lanvevik or alerts.
                // None of those can be rolled back together with the sale.
                trx.Commit();
                return new CancelacionVentaService.ReversaCliente
                {
                    IdCliente = idCliente,
                    SaldoAfectado = saldoAfectado,
                    SaldoAnterior = saldoClienteAnterior,
                    SaldoNuevo = saldoNuevo,
                    Cargo = cargoVenta,
                    Abonos = abonosDeLaVenta,
                    Restitucion = resturado,
                    PedidosLiberados = pedidoCancelado,
                    OrdenesLavanderiaLiberadas = lavanderiaLiberada
                };
            }
            catch
            {
                // A failure in Rollback itself is swallowed, so the bare throw rethrows the
                // original exception that aborted the cancellation.
                try { trx.Rollback(); } catch { /* ignore */ }
                throw;
            }
        }

        /// <summary>
        /// Protege el carril de dinero: si ya está cancelada, no permite un segundo proceso contable. Tampoco permite
        /// cancelar una venta con factura vigente o que no se puede cancelar completa.
        /// Se valida dentro de la misma transacción/conexión, con la fila de la venta bloqueada.
        /// </summary>
        private static void AsegurarCancelable(int idVenta, SqlConnection cnn, SqlTransaction trx)
        {
            // Without a Cancelada column, the query still locks the row and returns 0 when the
            // sale exists. A null scalar therefore always means no such sale.
            using var cmd = new SqlCommand(ColumnaExiste(cnn, trx, "Ventas", "Cancelada")
                ? "SELECT TOP 1 ISNULL(Cancelada, 0) FROM Ventas WITH (UPDLOCK, ROWLOCK) WHERE IdVenta = @IdVenta"
                : "SELECT TOP 1 0 FROM Ventas WITH (UPDLOCK, ROWLOCK) WHERE IdVenta = @IdVenta", cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);

            object? scalar = cmd.ExecuteScalar();
            if (scalar == null)
                throw new InvalidOperationException($"No existe la venta {idVenta}.");

            // Only the value 1 counts as cancelled. This guard is what keeps a second cancellation
            // from reaching the cash refund.
            if (Convert.ToInt32(scalar) == 1)
                throw new InvalidOperationException(
                    "La venta ya está cancelada (otro usuario o proceso la canceló). No se reintegró nada a caja para no devolver el dinero dos veces.");

            string folio;
            using (var cmdFolio = new SqlCommand("SELECT ISNULL(CONVERT(NVARCHAR(40), Folio), '') FROM Ventas " +
                "WHERE IdVenta = @IdVenta", cnn, trx))
            {
                cmdFolio.Parameters.AddWithValue("@IdVenta", idVenta);
                folio = Convert.ToString(cmdFolio.ExecuteScalar()) ?? string.Empty;
            }

            // Same check as Consultar, repeated under the row lock so that an invoice issued
            // between the preview and the cancellation still blocks it.
            string? motivoFactura = RevisarFacturas(cnn, trx, idVenta, folio).Motivo;
            if (motivoFactura != null) throw new VentaConFacturaVigenteException(folio, motivoFactura);

            // Approved top-ups, top-up lines and top-up wallet credit are re-read under the lock.
            // A non-null reason aborts the transaction.
            string? motivoCompleta = CancelacionCompleta.Motivo(folio, LeerCandadoCompleta(cnn, trx, idVenta));
            if (motivoCompleta != null) throw new CancelacionCompletaBloqueadaException(folio, motivoCompleta);
        }

        /// <summary>Por qué la venta no se puede cancelar completa, o <c>null</c> si no hay impedimento.</summary>
        public static string? MotivoNoSeCancelaCompleta(int idVenta)
        {
            if (idVenta <= 0) return null;
            using var cnn = SqlConnectionFactory.OpenNew("MotivoNoSeCancelaCompleta");
            return CancelacionCompleta.Motivo(ObtenerFolioVenta(idVenta), LeerCandadoCompleta(cnn, null, idVenta));
        }

        /// <summary>
        /// Lee lo que impide cancelar completa una venta: las recargas aprobadas, los renglones de recarga del ticket y
        /// lo que la venta abonó al monedero como recarga. Las tablas opcionales sólo se consultan si existen.
        /// </summary>
        internal static CancelacionCompleta.Estado LeerCandadoCompleta(SqlConnection cnn, SqlTransaction? trx, int idVenta)
        {
            bool hayRecargas;
            bool hayMonedero;
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.RecargasEmida','U') IS NOT NULL AND COL_LENGTH('dbo.RecargasEmida','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.RecargasEmida','Estatus') IS NOT NULL AND COL_LENGTH('dbo.RecargasEmida','Monto') IS NOT NULL
             AND COL_LENGTH('dbo.RecargasEmida','InvoiceNo') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','Concepto') IS NOT NULL
             AND COL_LENGTH('dbo.MovimientosMonedero','Importe') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx))
            using (var rd = cmd.ExecuteReader())
            {
                // The probe SELECT has no FROM, so it always returns exactly one row.
                rd.Read();
                hayRecargas = Convert.ToInt32(rd[0]) == 1;
                hayMonedero = Convert.ToInt32(rd[1]) == 1;
            }

            var recargas = new List<CancelacionCompleta.Recarga>();
            // The top-up and wallet queries go through sp_executesql, so their text is compiled
            // only when the probe found the table and all its columns. Otherwise a missing column
            // would fail at compile time.
            if (hayRecargas)
            {
                using var cmdRecargas = new SqlCommand(@"EXEC sp_executesql N'
SELECT CONVERT(NVARCHAR(30), r.InvoiceNo) AS Folio, ISNULL(r.Monto, 0) AS Monto
  FROM dbo.RecargasEmida r
 WHERE r.IdVenta = @v AND r.Estatus = @aprobada
 ORDER BY r.InvoiceNo', N'@v INT, @aprobada NVARCHAR(30)', @v = @v, @aprobada = @aprobada", cnn, trx);
                cmdRecargas.Parameters.AddWithValue("@v", idVenta);
                // Only top-ups with status "Aprobada" block a full cancellation.
                cmdRecargas.Parameters.AddWithValue("@aprobada", "Aprobada");
                using var rd = cmdRecargas.ExecuteReader();
                while (rd.Read())
                {
                    recargas.Add(new CancelacionCompleta.Recarga(
                        Convert.ToString(rd["Folio"]) ?? string.Empty, Convert.ToDecimal(rd["Monto"])));
                }
            }

            int renglonesRecarga;
            using (var cmdRec = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.DetalleVentas d JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
 WHERE d.IdVenta = @v AND a.Clave = @rec", cnn, trx))
            {
                cmdRec.Parameters.AddWithValue("@v", idVenta);
                cmdRec.Parameters.AddWithValue("@rec", "REC");
                // This counts ticket lines whose article key is "REC". This query is not guarded,
                // so DetalleVentas and Articulos must exist.
                renglonesRecarga = Convert.ToInt32(cmdRec.ExecuteScalar() ?? 0);
            }

            decimal monedero = 0m;
            if (hayMonedero)
            {
                using var cmdMonedero = new SqlCommand(@"EXEC sp_executesql N'
SELECT ISNULL(SUM(ISNULL(Importe, 0)), 0) FROM dbo.MovimientosMonedero WHERE IdVenta = @v AND Concepto = @recarga',
     N'@v INT, @recarga NVARCHAR(40)', @v = @v, @recarga = @recarga", cnn, trx);
                cmdMonedero.Parameters.AddWithValue("@v", idVenta);
                cmdMonedero.Parameters.AddWithValue("@recarga", "Recarga");
                // This sums wallet movements of this sale with concept "Recarga". With no rows the
                // ISNULL makes it 0.
                monedero = Convert.ToDecimal(cmdMonedero.ExecuteScalar() ?? 0m);
            }

            return new CancelacionCompleta.Estado(recargas, renglonesRecarga, monedero);
        }

        /// <summary>
        /// Los clientes que traen asientos activos de la venta, para recalcular su saldo junto con el del ticket.
        /// </summary>
        private static List<int> LeerClientesConAsientosDeLaVenta(SqlConnection cnn, SqlTransaction? trx, int idVenta)
        {
            var ids = new List<int>();
            // With neither movements table present, no clients are returned, and the cancellation
            // recalculates only the ticket's client.
            string? tabla = ResolverTablaMovimientos(cnn, trx);
            if (tabla == null) return ids;

            // When there is no Activo column, every entry of the sale counts as active.
            bool hayActivo = ColumnaExiste(cnn, trx, tabla, "Activo");
            using var cmd = new SqlCommand($@"
SELECT DISTINCT ISNULL(IdCliente, 0)
FROM [{tabla}]
WHERE IdVenta = @IdVenta
  {(hayActivo ? "AND ISNULL(Activo, 1) = 1" : string.Empty)}", cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Non-positive ids (including nulls turned into 0) are dropped. Duplicates cannot
                // appear because of DISTINCT.
                int id = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                if (id > 0)
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Apaga los asientos de la venta al cancelarla. <b>No toca el saldo del cliente</b>: eso lo hace la
        /// cancelación, dentro de la misma transacción, con <c>RecalcularSaldo</c>.
        /// </summary>
        private static void DesactivarMovimientosDeLaVenta(int idVenta, SqlConnection cnn, SqlTransaction? trx)
        {
            string? tabla = ResolverTablaMovimientos(cnn, trx);
            if (tabla == null) return;

            bool hayEstatus = ColumnaExiste(cnn, trx, tabla, "Estatus");
            bool hayActivo = ColumnaExiste(cnn, trx, tabla, "Activo");
            var sets = new List<string>();
            if (hayEstatus) sets.Add("Estatus = 'Cancelado'");
            if (hayActivo) sets.Add("Activo = 0");
            // With neither Estatus nor Activo there is nothing to switch off. The folio-matched
            // payments below are skipped too.
            if (sets.Count == 0) return;

            using var cmd = new SqlCommand($@"
UPDATE [{tabla}]
SET {string.Join(", ", sets)}
WHERE IdVenta = @IdVenta", cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            cmd.ExecuteNonQuery();

            // Los pagos registrados sin IdVenta pero con el folio de la venta como referencia, del mismo cliente y
            // del mismo día, también se apagan.
            if (!ColumnaExiste(cnn, trx, tabla, "Referencia")
                || !ColumnaExiste(cnn, trx, tabla, "Concepto")
                || !ColumnaExiste(cnn, trx, tabla, "IdCliente")
                || !ColumnaExiste(cnn, trx, tabla, "Fecha")
                || !ColumnaExiste(cnn, trx, "Ventas", "Folio")
                || !ColumnaExiste(cnn, trx, "Ventas", "IdCliente"))
                return;

            using var cmdCobro = new SqlCommand($@"
UPDATE m
SET {string.Join(", ", sets)}
FROM [{tabla}] m
INNER JOIN dbo.Ventas v ON v.IdVenta = @IdVenta
WHERE m.IdVenta IS NULL
  AND LTRIM(RTRIM(ISNULL(m.Concepto, N''))) IN (N'Pago', N'PagoContado')
  AND ISNULL(m.Referencia, N'') <> N'' AND m.Referencia = v.Folio
  AND m.IdCliente = v.IdCliente
  AND CAST(m.Fecha AS DATE) = CAST(v.Fecha AS DATE){(hayActivo ? " AND ISNULL(m.Activo, 1) = 1" : "")}", cnn, trx);
            cmdCobro.Parameters.AddWithValue("@IdVenta", idVenta);
            cmdCobro.ExecuteNonQuery();
        }

        /// <summary>
        /// Suma los cargos y los abonos activos que la venta tiene en los movimientos de clientes.
        /// </summary>
        private static (decimal Cargo, decimal Abonos) LeerLibroDeLaVenta(SqlConnection cnn, SqlTransaction? trx, int idVenta)
        {
            string? tabla = ResolverTablaMovimientos(cnn, trx);
            if (tabla == null) return (0m, 0m);

            bool hayConcepto = ColumnaExiste(cnn, trx, tabla, "Concepto");
            bool hayActivo = ColumnaExiste(cnn, trx, tabla, "Activo");
            string sql = $@"
SELECT {(hayConcepto ? "ISNULL(Concepto, '')" : "''")} AS Concepto,
       ISNULL(TipoMovimiento, '')                        AS TipoMovimiento,
       ISNULL(Monto, 0)                                  AS Monto
FROM [{tabla}]
WHERE IdVenta = @IdVenta
  {(hayActivo ? "AND ISNULL(Activo, 1) = 1" : "")}";

            decimal cargo = 0m;
            decimal abonos = 0m;
            using var cmd = new SqlCommand(sql, cnn, trx);
            cmd.Parameters.AddWithValue("@IdVenta", idVenta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string concepto = rd["Concepto"]?.ToString() ?? string.Empty;
                string tipoMovimiento = rd["TipoMovimiento"]?.ToString() ?? string.Empty;
                decimal monto = rd["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Monto"]);

                // Entries without a concept are classified by TipoMovimiento: "Abono" (any case)
                // counts as "Pago", anything else as "Venta".
                if (string.IsNullOrWhiteSpace(concepto))
                    concepto = string.Equals(tipoMovimiento, "Abono", StringComparison.OrdinalIgnoreCase) ? "Pago" : "Venta";

                // Concepts classified as neither charge nor payment are left out of both sums.
                switch (CobranzaSaldoCalculo.Clasificar(concepto))
                {
                    case CobranzaSaldoCalculo.Naturaleza.Cargo:
                        cargo += monto;
                        break;
                    case CobranzaSaldoCalculo.Naturaleza.Abono:
                        abonos += monto;
                        break;
                }
            }

            return (cargo, abonos);
        }

        private static string ObtenerNombreCliente(SqlConnection cnn, int idCliente)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Nombre, '') FROM Clientes WHERE IdCliente = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ObtenerFolioVenta(int idVenta)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerFolioVenta");
                using var cmd = new SqlCommand("SELECT TOP 1 CONVERT(NVARCHAR(40),ISNULL(Folio,'')) FROM Ventas WHERE IdVenta=@id", cnn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                // A missing sale falls back to the IdVenta text. A sale with an empty folio
                // returns the empty string, unlike LeerFolioEnTx.
                return cmd.ExecuteScalar()?.ToString() ?? idVenta.ToString();
            }
            catch
            {
                return idVenta.ToString();
            }
        }

        private static string LeerFolioEnTx(SqlConnection cnn, SqlTransaction trx, int idVenta)
        {
            using var cmd = new SqlCommand("SELECT TOP 1 CONVERT(NVARCHAR(40),ISNULL(Folio,'')) FROM Ventas WHERE IdVenta=@id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idVenta);
            string folio = cmd.ExecuteScalar()?.ToString() ?? "";
            return folio.Length > 0 ? folio : idVenta.ToString(CultureInfo.InvariantCulture);
        }

        private static decimal ObtenerTotalVenta(int idVenta)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ObtenerTotalVenta");
                using var cmd = new SqlCommand("SELECT ISNULL(Total,0) FROM Ventas WHERE IdVenta=@i", cnn);
                cmd.Parameters.AddWithValue("@i", idVenta);
                // A missing sale, or any error, reads as a total of 0, which only feeds the alert
                // and the result.
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
            catch
            {
                return 0m;
            }
        }

        private static string? ResolverTablaMovimientos(SqlConnection cnn, SqlTransaction? trx)
        {
            // "MovimientosClientes" is preferred. "MovimientosCliente" is used only when the first
            // does not exist in dbo.
            foreach (string tabla in new[] { "MovimientosClientes", "MovimientosCliente" })
            {
                if (TablaExiste(cnn, trx, tabla))
                    return tabla;
            }

            return null;
        }

        private static bool TablaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // OBJECT_ID with type 'U' only matches user tables in dbo.
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // COL_LENGTH returns NULL for a missing table as well as a missing column, so both
            // read as false.
            cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@Columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
