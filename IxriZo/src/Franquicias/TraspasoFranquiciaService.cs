using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Servicios;
using static IxriZo.Core.Franquicias.TraspasoCalculo;
using static IxriZo.Core.Franquicias.TraspasoPoliza;

namespace IxriZo.Franquicias
{
    /// <summary>
    /// Registra el traspaso/venta a un franquiciatario: mueve la mercancía (salida del
    /// origen a costo real / entrada al destino a precio de transferencia), calcula
    /// precio de transferencia + IVA y arma la póliza de partida doble.
    /// Todo en una transacción: movimiento + cabecera + detalle + póliza.
    /// </summary>
    public static class TraspasoFranquiciaService
    {
        public sealed class Linea
        {
            public int IdArticulo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Cantidad { get; set; }
            /// <summary>Costo real unitario; si es ≤0 el servicio lo lee de Existencias.CostoPromedio.</summary>
            public decimal CostoRealUnit { get; set; }
            /// <summary>Tasa de IVA del artículo (0/0.08/0.16).</summary>
            public decimal TasaIva { get; set; }
        }

        public sealed class Resultado
        {
            public int IdTraspaso { get; set; }
            public string Folio { get; set; } = "";
            public TipoTraspaso Tipo { get; set; }
            public decimal TotalCostoReal { get; set; }
            public decimal TotalTransferencia { get; set; }
            public decimal TotalIva { get; set; }
            public decimal TotalConIva { get; set; }
            public decimal Utilidad { get; set; }
            public bool PolizaCuadra { get; set; }

            /// <summary>
            /// Aviso de contabilidad cuando la póliza del traspaso no se pudo segmentar
            /// por razón social: el movimiento de mercancía SÍ se registró,
            /// pero su asiento cayó en la razón social principal y hay que reclasificarlo.
            /// Vacío cuando se resolvió bien. La capa de UI lo muestra al usuario.
            /// </summary>
            public string AvisoContable { get; set; } = "";
        }

        /// <summary>
        /// Registra el traspaso + póliza. <paramref name="idempotencyKey"/>: si la
        /// operación ya se guardó (clave repetida), devuelve el resultado anterior sin
        /// volver a propagar inventario ni póliza (anti doble registro).
        /// </summary>
        public static Resultado RegistrarTraspaso(int idAlmacenOrigen, int idAlmacenDestino,
            List<Linea> lineas, string? observaciones, string? idempotencyKey = null)
        {
            if (idAlmacenOrigen <= 0 || idAlmacenDestino <= 0)
                throw new InvalidOperationException("Almacén de origen y destino requeridos.");
            if (idAlmacenOrigen == idAlmacenDestino)
                throw new InvalidOperationException("El almacén de origen y destino no pueden ser el mismo.");
            if (lineas == null || lineas.Count == 0)
                throw new InvalidOperationException("Agregue al menos un artículo.");

            using var cnn = SqlConnectionFactory.OpenNew(nameof(RegistrarTraspaso), "Franquicias/TraspasoFranquiciaService.cs");

            // Idempotencia (anti doble registro): si esta operación ya se guardó (p.ej.
            // doble clic o reintento), devuelve el resultado anterior y NO re-propaga nada.
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
            {
                // This lookup runs before any reads or validation, so a repeated key returns the
                // saved result even if catalogs or costs have changed since.
                var prev = BuscarPorIdempotencyKey(cnn, idempotencyKey!);
                if (prev != null) return prev;
            }

            var (tipoAlmacen, idFranqDestino) = LeerAlmacen(cnn, null, idAlmacenDestino);
            // Tipo del movimiento y margen según el franquiciatario del almacén destino.
            var franqMov = FranquiciatarioDelMovimiento(idFranqDestino, "El almacén destino");
            // A destination with no franchisee, or no configured mode, is treated as a firm sale
            // when the type is decided.
            string modoDefault = franqMov?.ModoVentaDefault ?? "FIRME";
            TipoTraspaso tipo = DeterminarTipo(tipoAlmacen, modoDefault);
            // Only internal moves skip transfer pricing and VAT. Any sale type applies the
            // franchisee's margin and the item's VAT rate.
            bool transferencia = tipo != TipoTraspaso.TraspasoInterno;

            var calc = new List<IxriZo.Core.Franquicias.TraspasoCalculo.LineaTraspaso>();
            foreach (var l in lineas)
            {
                // Costo real unitario: si no viene, se lee del almacén de origen.
                if (l.CostoRealUnit <= 0)
                    l.CostoRealUnit = LeerCostoReal(cnn, l.IdArticulo, idAlmacenOrigen);

                // If no franchisee is found, a sale is still priced at real cost, and the profit
                // is zero.
                decimal ptu = transferencia && franqMov != null
                    ? PrecioTransferencia(l.CostoRealUnit, franqMov.Margen, franqMov.MargenEsPorcentaje)
                    : l.CostoRealUnit;
                calc.Add(new IxriZo.Core.Franquicias.TraspasoCalculo.LineaTraspaso(
                    l.Cantidad, l.CostoRealUnit, ptu, transferencia ? l.TasaIva : 0m));
            }
            var tot = Totales(calc);
            var porTasa = IvaPorTasa(calc);

            // Cuentas contables por tienda de origen y destino: si falta alguna, se
            // aborta antes de mover la mercancía.
            var tiendaOrigen = TiendaDeAlmacen(cnn, null, idAlmacenOrigen);
            var tiendaDestino = TiendaDeAlmacen(cnn, null, idAlmacenDestino);
            var cuentas = CuentasContablesService.ObtenerCuentas(cnn, null, tiendaOrigen, tiendaDestino,
                porTasa.Select(t => t.Tasa));
            var faltantes = IxriZo.Core.Franquicias.TraspasoPoliza.Faltantes(tipo, cuentas, porTasa);
            if (faltantes.Count > 0)
                throw new InvalidOperationException(
                    "No se registró el traspaso: al catálogo de cuentas le falta la cuenta de " +
                    string.Join(", ", faltantes) + ". " +
                    "Captúrela en Contabilidad → Catálogo de cuentas (o siembre el catálogo base) " +
                    "y vuelva a registrarlo; la mercancía no se movió.");

            // Artículos exentos de IVA: solo cuentan cuando hay transferencia.
            var exentos = transferencia
                ? ArticulosExentos(cnn, null, lineas.Select(l => l.IdArticulo))
                : new HashSet<int>();
            var clases = IxriZo.Core.Franquicias.TraspasoCalculo.ClasesIva(
                lineas.Zip(calc, (l, cl) => (cl, exentos.Contains(l.IdArticulo))));
            // The entry is built and checked before the transaction opens, so a misconfigured
            // catalog fails without moving stock.
            var poliza = ConstruirEmbarque(tipo, tot.CostoReal, tot.Subtotal, porTasa, cuentas, clases);
            if (!poliza.Cuadra)
                throw new InvalidOperationException(
                    "La póliza del traspaso no cuadra (cargos ≠ abonos). " +
                    "Revise la configuración de cuentas contables de franquicia.");

            // Segmenta la póliza por razón social según el ALMACÉN de origen (la tienda
            // de origen como respaldo); si falla, cae a la principal.
            var (idRazonSocial, avisoContable) = RazonSocialDelTraspaso(cnn, idAlmacenOrigen, tiendaOrigen, HorarioSistema.Ahora());

            var res = new Resultado { Tipo = tipo, TotalCostoReal = tot.CostoReal, TotalTransferencia = tot.Subtotal,
                TotalIva = tot.Iva, TotalConIva = tot.Total, Utilidad = tot.Utilidad, PolizaCuadra = poliza.Cuadra,
                AvisoContable = avisoContable };

            using var trx = cnn.BeginTransaction();
            try
            {
                // The folio is taken inside the transaction, so a rollback also discards its
                // consumption (when the folio service honors the transaction).
                string folio = GenerarFolio(cnn, trx);
                res.Folio = folio;

                var movSalida = lineas.Select(l => new IxriZo.Inventario.InventarioService.LineaMovimiento
                {
                    IdArticulo = l.IdArticulo, Clave = l.Clave, Nombre = l.Nombre, Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoRealUnit
                }).ToList();
                var movEntrada = lineas.Zip(calc, (l, cl) => new IxriZo.Inventario.InventarioService.LineaMovimiento
                {
                    IdArticulo = l.IdArticulo, Clave = l.Clave, Nombre = l.Nombre, Cantidad = l.Cantidad,
                    // El almacén del franquiciatario valoriza a precio transferencia.
                    CostoUnitario = cl.PrecioTransfUnit
                }).ToList();

                // Stock leaves the origin at real cost and enters the destination at transfer
                // price. Only the exit posts its accounting now; the entry defers it.
                IxriZo.Inventario.InventarioService.RegistrarMovimiento("Ajuste Salida", idAlmacenOrigen, movSalida, $"Traspaso {folio} (salida fábrica)",
                    trx, origenDocumento: "TraspasoFranquicia");
                IxriZo.Inventario.InventarioService.RegistrarMovimiento("Ajuste Entrada", idAlmacenDestino, movEntrada, $"Traspaso {folio} (entrada destino)",
                    trx, origenDocumento: "TraspasoFranquicia");

                // The header is inserted after the stock moves but before the details and entry,
                // since both need idTraspaso.
                int idTraspaso = InsertarCabecera(cnn, trx, folio, idAlmacenOrigen, idAlmacenDestino, idFranqDestino, tipo, tot, observaciones, idempotencyKey);
                res.IdTraspaso = idTraspaso;
                InsertarDetalle(cnn, trx, idTraspaso, lineas, calc);
                PersistirPoliza(cnn, trx, "Traspaso", idTraspaso, folio, $"Traspaso {folio}", poliza, tiendaOrigen, idRazonSocial);
                AnotarAvisoRazonSocial(cnn, trx, avisoContable, folio, idTraspaso);

                // Venta firme: cargo al cliente espejo del franquiciatario por el importe
                // CON IVA, en la MISMA transacción.
                if (tipo == TipoTraspaso.VentaFirme && franqMov?.IdClienteEspejo is int idClienteFirme && idClienteFirme > 0)
                    Clientes.MovimientosClientesService.RegistrarMovimiento(
                        idClienteFirme, "OtrosCargos", tot.Total, null, null, null, folio,
                        string.IsNullOrWhiteSpace(observaciones) ? $"Traspaso franquicia {folio}"
                                                                 : $"Traspaso franquicia {folio} — {observaciones}",
                        null, trx);

                // Only consignment opens balance rows. Later liquidations depend on them, because
                // LeerSaldo returns zeros when they are missing.
                if (tipo == TipoTraspaso.VentaConsignacion)
                    foreach (var l in lineas)
                        InsertarSaldoConsignacion(cnn, trx, idTraspaso, l.IdArticulo, l.Cantidad);

                trx.Commit();
                return res;
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown.
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        // ── Liquidación de consignación ─────────────────

        public sealed class LineaLiquidacion
        {
            public int IdArticulo { get; set; }
            public decimal Vendida { get; set; }
            public decimal Devuelta { get; set; }
        }

        /// <summary>
        /// Liquida (vendida/devuelta por artículo) un traspaso de consignación.
        /// Lo devuelto regresa al almacén de origen a su costo real. Para un embarque
        /// del plan se registran la póliza de la venta (CxC a precio de transferencia)
        /// y la de la devolución; para un embarque anterior, el asiento de liquidación
        /// y la reversa de lo devuelto. Todo en una transacción.
        /// </summary>
        public static int LiquidarConsignacion(int idTraspaso, List<LineaLiquidacion> lineas)
        {
            if (idTraspaso <= 0) throw new InvalidOperationException("Traspaso inválido.");
            if (lineas == null || lineas.Count == 0) throw new InvalidOperationException("Indique lo vendido/devuelto por artículo.");

            using var cnn = SqlConnectionFactory.OpenNew(nameof(LiquidarConsignacion), "Franquicias/TraspasoFranquiciaService.cs");
            var (folioTr, origen, idFranq, tipoTr) = LeerCabecera(cnn, idTraspaso);
            if (!string.Equals(tipoTr, "VENTA_CONSIGNACION", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Solo se liquidan traspasos de CONSIGNACIÓN.");

            var franq = FranquiciatarioDelMovimiento(idFranq, "El traspaso");
            // This is the store of the transfer's origin warehouse, kept under the name used for
            // the liquidation entries.
            var tiendaDestino = TiendaDeAlmacen(cnn, null, origen);

            // La póliza de la liquidación se segmenta por la razón social de la póliza
            // del embarque; si no la hay, por el almacén del traspaso.
            var (idRsLiq, avisoRs) = RazonSocialDeLaLiquidacion(cnn, idTraspaso, origen, tiendaDestino);

            decimal utilidad = 0m, costoVendido = 0m, totalVendido = 0m;
            decimal costoDevuelto = 0m, subtotalDevuelto = 0m, ivaDevuelto = 0m, utilDevuelta = 0m, totalDevuelto = 0m;
            // IVA trasladado de lo vendido, desglosado por tasa.
            var noAplicaPoliza = new Dictionary<decimal, decimal>();
            var clasesVenta = new List<IxriZo.Core.Contabilidad.BaseClaseIva>();
            var movDevuelto = new List<IxriZo.Inventario.InventarioService.LineaMovimiento>();

            using var trx = cnn.BeginTransaction();
            try
            {
                var partidasEmbarque = PartidasDelEmbarque(cnn, trx, idTraspaso);
                // An empty list of shipment entries is treated as an earlier shipment, so
                // liquidating a consignment with no shipment entry on the books takes the
                // earlier-shipment accounting path.
                bool embarquePrevio = partidasEmbarque.Count == 0
                    || IxriZo.Core.Franquicias.TraspasoPoliza.EsEmbarqueAnterior(partidasEmbarque);
                var exentos = embarquePrevio ? new HashSet<int>()
                    : ArticulosExentos(cnn, trx, lineas.Select(l => l.IdArticulo));

                foreach (var l in lineas)
                {
                    // An item that is not in the shipment detail reads as zero cost, price and
                    // rate.
                    var (costoReal, preciorTransf, ivaPct) = LeerDetalle(cnn, idTraspaso, l.IdArticulo, trx);
                    var (embarcada, vendidaAntes, devueltaAntes) = LeerSaldo(cnn, idTraspaso, l.IdArticulo, trx);
                    // The tolerance of 0.0001 absorbs decimal noise in fractional quantities.
                    // Example: embarcada 10, 6 sold before, 3 sold now and 1 returned gives 0,
                    // which passes; a further 0.01 fails. Sold and returned both count against
                    // what is still pending.
                    if (vendidaAntes + l.Vendida + devueltaAntes + l.Devuelta - embarcada > 0.0001m)
                        throw new InvalidOperationException($"El artículo {l.IdArticulo}: vendida+devuelta excede lo embarcado (pendiente sería negativo).");

                    // The derived rate can carry long decimals, such as 0.1600000. Rounding to 2
                    // places gives a clean dictionary key, so all lines at 16% land on one entry.
                    var ivaPctLinea = Math.Round(ivaPct, 2);
                    decimal profit = preciorTransf - costoReal;
                    // Profit accumulates even when nothing is sold, in which case it adds 0.
                    utilidad += Math.Round(l.Vendida * profit, 2);
                    if (l.Vendida > 0)
                    {
                        decimal baseV = Math.Round(l.Vendida * preciorTransf, 2);
                        totalVendido += baseV;
                        costoVendido += Math.Round(l.Vendida * costoReal, 2);
                        decimal iva = ivaPctLinea > 0 ? Math.Round(baseV * ivaPctLinea, 2) : 0m;
                        if (ivaPctLinea > 0)
                            noAplicaPoliza[ivaPctLinea] = (noAplicaPoliza.TryGetValue(ivaPctLinea, out var prev) ? prev : 0m) + iva;
                        clasesVenta.Add(new IxriZo.Core.Contabilidad.BaseClaseIva(
                            IxriZo.Core.Contabilidad.ClasificacionIvaVenta.DeRenglon(iva, exentos.Contains(l.IdArticulo), ivaPctLinea), baseV, 0m));
                    }
                    if (l.Devuelta > 0)
                    {
                        decimal baseD = Math.Round(l.Devuelta * preciorTransf, 2);
                        costoDevuelto += Math.Round(l.Devuelta * costoReal, 2);
                        subtotalDevuelto += baseD;
                        ivaDevuelto += Math.Round(baseD * ivaPct, 2);
                        utilDevuelta += Math.Round(l.Devuelta * profit, 2);
                        movDevuelto.Add(new IxriZo.Inventario.InventarioService.LineaMovimiento
                        { IdArticulo = l.IdArticulo, Cantidad = l.Devuelta, CostoUnitario = costoReal });
                    }
                }

                totalDevuelto = Math.Round(subtotalDevuelto + ivaDevuelto, 2);
                List<IvaTasa> ivaNoAplica = noAplicaPoliza
                    .Select(kv => new IvaTasa(kv.Key, kv.Value)).ToList();
                // Sold base plus the VAT of every rate. Example: base 1000.00 with 160.00 at 16%
                // gives 1160.00, which is what the mirror customer is charged.
                decimal totalIvaNoAplica = Math.Round(totalVendido + ivaNoAplica.Sum(t => t.Importe), 2);

                // The same store is passed as origin and destination, since the liquidation books
                // everything under one store.
                var cuentasLiq = CuentasContablesService.ObtenerCuentas(cnn, trx, tiendaDestino, tiendaDestino,
                    noAplicaPoliza.Keys);
                // La mercancía en consignación se toma de la cuenta que cargó el embarque.
                string? cuentaTercerosEmb = partidasEmbarque
                    .FirstOrDefault(x => x.Concepto == "Mercancía en consignación (en poder de la franquicia)"
                                      && x.Cargo > 0)?.Cuenta;

                // For a newer shipment, the goods-on-consignment account is taken from the
                // shipment's own debit, so the liquidation credits the same account the shipment
                // charged.
                var cuentasEsp = embarquePrevio
                    ? IxriZo.Core.Franquicias.TraspasoPoliza.CuentasDelEmbarqueAnterior(partidasEmbarque, cuentasLiq)
                    : cuentasLiq with
                    {
                        MercanciasEnTerceros = string.IsNullOrWhiteSpace(cuentaTercerosEmb)
                            ? cuentasLiq.MercanciasEnTerceros
                            : cuentaTercerosEmb
                    };

                if (!embarquePrevio)
                {
                    // Missing accounts only matter when there is something sold. A return-only
                    // liquidation checks just the inventory account.
                    var faltantes = totalVendido > 0 || costoVendido > 0
                        ? IxriZo.Core.Franquicias.TraspasoPoliza.FaltantesLiquidacion(cuentasEsp, ivaNoAplica).ToList()
                        : new List<string>();
                    if (movDevuelto.Count > 0 && string.IsNullOrWhiteSpace(cuentasEsp.InvFabrica))
                        faltantes.Add("INVENTARIOS (del almacén origen)");
                    if (faltantes.Count > 0)
                        throw new InvalidOperationException(
                            "No se liquidó la consignación: al catálogo de cuentas le falta la cuenta de " +
                            string.Join(", ", faltantes.Distinct()) + ". " +
                            "Captúrela en Contabilidad → Catálogo de cuentas y vuelva a liquidar; no se movió nada.");
                }

                // The liquidation header goes in first, because the detail rows and entries
                // reference idLiq.
                int idLiq;
                using (var cmd = new SqlCommand(
                    "INSERT INTO dbo.LiquidacionConsignacion (IdTraspaso, Folio, Fecha, IdUsuario, TotalVendido, UtilidadLiberada)\r\n" +
                    "                    OUTPUT INSERTED.IdLiquidacion VALUES (@t, @f, " + HorarioSistema.SqlAhora() + ", @u, @tv, @ul)", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@t", idTraspaso);
                    // The liquidation folio is the transfer folio plus "-L". Repeated liquidations
                    // of one transfer share that folio.
                    cmd.Parameters.AddWithValue("@f", folioTr + "-L");
                    cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario is int uu ? uu : (object)DBNull.Value);
                    // Embarque anterior: TotalVendido guarda la utilidad; en los demás, la base vendida.
                    cmd.Parameters.AddWithValue("@tv", embarquePrevio ? utilidad : totalVendido);
                    cmd.Parameters.AddWithValue("@ul", utilidad);
                    idLiq = Convert.ToInt32(cmd.ExecuteScalar());
                }

                foreach (var l in lineas)
                {
                    // Balances are incremented, not replaced, so each liquidation adds to what
                    // earlier ones recorded.
                    using var u = new SqlCommand(
                        "UPDATE dbo.SaldoConsignacion SET Vendida=Vendida+@v, Devuelta=Devuelta+@d\r\n                        WHERE IdTraspaso=@t AND IdArticulo=@a", cnn, trx);
                    u.Parameters.AddWithValue("@v", l.Vendida); u.Parameters.AddWithValue("@d", l.Devuelta);
                    u.Parameters.AddWithValue("@t", idTraspaso); u.Parameters.AddWithValue("@a", l.IdArticulo);
                    u.ExecuteNonQuery();

                    using var ins = new SqlCommand(
                        "INSERT INTO dbo.LiquidacionConsignacionDetalle (IdLiquidacion, IdArticulo, CantidadVendida, CantidadDevuelta)\r\n                        VALUES (@l, @a, @v, @d)", cnn, trx);
                    ins.Parameters.AddWithValue("@l", idLiq); ins.Parameters.AddWithValue("@a", l.IdArticulo);
                    ins.Parameters.AddWithValue("@v", l.Vendida); ins.Parameters.AddWithValue("@d", l.Devuelta);
                    ins.ExecuteNonQuery();
                }

                // Movimiento por lo devuelto: regresa físicamente al almacén de origen (viaja en su costo real).
                if (movDevuelto.Count > 0)
                {
                    // Returned goods go back into the origin warehouse at their original real
                    // cost, not at transfer price.
                    IxriZo.Inventario.InventarioService.RegistrarMovimiento(
                        "Ajuste Entrada", origen, movDevuelto, $"Devolución consigna {folioTr}", trx,
                        origenDocumento: "DevolucionConsigna");
                }

                // An earlier shipment uses its own set of entries, which release reserved profit
                // and reverse the return.
                if (embarquePrevio)
                {
                    AsentarLiquidacionAnterior(cnn, trx, idLiq, folioTr, franq, cuentasEsp,
                        utilidad, costoDevuelto, subtotalDevuelto, ivaDevuelto, utilDevuelta, totalDevuelto, tiendaDestino, idRsLiq);
                }
                else
                {
                    // ── Ventas ───────────────────────────────────────────────
                    if (totalVendido > 0 || costoVendido > 0)
                    {
                        var v = IxriZo.Core.Franquicias.TraspasoPoliza.ConstruirVentaConsignacion(
                            costoVendido, totalVendido, ivaNoAplica, cuentasEsp, clasesVenta);
                        if (!v.Cuadra) throw new InvalidOperationException("La póliza de la venta en consignación no cuadra (cargos ≠ abonos).");
                        // This entry uses origin "LiquidacionFranquicia" and suffix "-L". The
                        // return entry uses "DevolucionConsignacion" and "-D". Both share idLiq,
                        // so they stay distinct under the (origin, document) key.
                        PersistirPoliza(cnn, trx, "LiquidacionFranquicia", idLiq, folioTr + "-L", "Venta en consignación liquidada " + folioTr, v, tiendaDestino, idRsLiq);

                        // Cargo al cliente espejo por lo vendido con IVA, en la misma transacción.
                        if (franq?.IdClienteEspejo is int idCliente && idCliente > 0 && totalIvaNoAplica > 0)
                            IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                                idCliente, "OtrosCargos", totalIvaNoAplica, null, null, null,
                                folioTr, "Venta en consignación liquidada " + folioTr + "-L", null, trx);
                    }

                    // ── Devuelto (reversa del embarque) ──────────────────────
                    if (movDevuelto.Count > 0)
                    {
                        var d = IxriZo.Core.Franquicias.TraspasoPoliza.ConstruirDevolucionConsignacion(costoDevuelto, cuentasEsp);
                        if (!d.Cuadra) throw new InvalidOperationException("La póliza de la devolución de consignación no cuadra (cargos ≠ abonos).");
                        PersistirPoliza(cnn, trx, "DevolucionConsignacion", idLiq, folioTr + "-D", "Devolución consigna " + folioTr, d, tiendaDestino, idRsLiq);
                    }
                }

                // The note is written inside the transaction, so it rolls back with the operation.
                AnotarAvisoRazonSocial(cnn, trx, avisoRs, folioTr, idTraspaso);

                trx.Commit();
                return idLiq;
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Liquidación de un embarque de consigna anterior al plan: libera la utilidad
        /// de lo vendido y revierte lo devuelto (inventario, costo de ventas, ventas,
        /// CxC, IVA y utilidad diferida), con abono al cliente espejo por lo devuelto.
        /// </summary>
        private static void AsentarLiquidacionAnterior(SqlConnection cnn, SqlTransaction trx,
            int idLiq, string folioTr, FranquiciatariosService.Franquiciatario? franq,
            IxriZo.Core.Franquicias.TraspasoPoliza.Cuentas cuentas,
            decimal utilVendida, decimal costoDevuelto, decimal subtotalDevuelto, decimal ivaDevuelto,
            decimal utilDevuelta, decimal totalDevuelto,
            int? tienda, int? idRazonSocial = null)
        {
            // Lo vendido: se libera la utilidad reservada en el embarque.
            if (utilVendida > 0)
            {
                var la = IxriZo.Core.Franquicias.TraspasoPoliza.ConstruirLiquidacion(utilVendida, cuentas);
                if (!la.Cuadra) throw new InvalidOperationException("La póliza de liquidación no cuadra (cargos ≠ abonos).");
                PersistirPoliza(cnn, trx, "LiquidacionFranquicia", idLiq, folioTr + "-L", "Liquidación consigna " + folioTr, la, tienda, idRazonSocial);
            }

            // Lo devuelto: reversa del embarque original.
            if (costoDevuelto > 0 || subtotalDevuelto > 0)
            {
                // The four base entries balance only with the optional ones below. Debits are
                // cost, subtotal, VAT and deferred profit; credits are cost, total (subtotal +
                // VAT, rounded) and the reserve. Example: cost 60, subtotal 100, VAT 16, profit 40
                // gives debits 216 and credits 216.
                var partidas = new List<Partida>
                {
                    new Partida(cuentas.InvFabrica, "Reingreso inventario por devolución", costoDevuelto, 0m),
                    new Partida(cuentas.CostoVentas, "Reversa costo de ventas (devolución)", 0m, costoDevuelto),
                    new Partida(cuentas.Ventas, "Reversa ventas (devolución)", subtotalDevuelto, 0m),
                    new Partida(cuentas.CxcFranquicia, "Cancela CxC por devolución", 0m, totalDevuelto),
                };
                // VAT and deferred profit lines are added only when positive, so zero-value lines
                // never reach the book.
                if (ivaDevuelto > 0)
                    partidas.Add(new Partida(cuentas.IvaTrasladado, "Reversa IVA (devolución)", ivaDevuelto, 0m));
                if (utilDevuelta > 0)
                {
                    partidas.Add(new Partida(cuentas.UtilidadDiferida, "Cancela utilidad diferida (devolución)", utilDevuelta, 0m));
                    partidas.Add(new Partida(cuentas.VentasReserva, "Reversa reserva (devolución)", 0m, utilDevuelta));
                }
                var dv = new IxriZo.Core.Franquicias.TraspasoPoliza.Poliza(partidas);
                if (!dv.Cuadra) throw new InvalidOperationException("La póliza de devolución no cuadra (cargos ≠ abonos).");
                PersistirPoliza(cnn, trx, "DevolucionConsignacion", idLiq, folioTr + "-D", "Devolución consigna " + folioTr, dv, tienda, idRazonSocial);

                // The mirror customer is credited the same total as the CxC cancellation.
                if (franq?.IdClienteEspejo is int idCliente && idCliente > 0 && totalDevuelto > 0)
                    IxriZo.Clientes.MovimientosClientesService.RegistrarMovimiento(
                        idCliente, "Devolucion", totalDevuelto, null, null, null,
                        folioTr, "Devolución consigna " + folioTr, null, trx);
            }
        }

        /// <summary>Partidas del asiento de EMBARQUE del traspaso (para reconstruir sus cuentas).</summary>
        private static List<Partida> PartidasDelEmbarque(SqlConnection cnn, SqlTransaction trx, int idTraspaso)
        {
            var res = new List<Partida>();
            const string sql = @"
SELECT d.Cuenta, ISNULL(d.Concepto, N'') AS Concepto, ISNULL(d.Cargo, 0) AS Cargo, ISNULL(d.Abono, 0) AS Abono
  FROM dbo.PolizaPartidas d
 WHERE d.IdPoliza = (SELECT TOP 1 p.IdPoliza FROM dbo.Polizas p
                      WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = @id
                        AND ";
            // The trailing ORDER BY inside TOP 1 picks the newest shipment entry that matches the
            // appended filter.
            using var cmd = new SqlCommand(sql + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p") + @"
                      ORDER BY p.IdPoliza DESC)", cnn, trx);
            cmd.Parameters.AddWithValue("@m", "Traspaso");
            cmd.Parameters.AddWithValue("@o", "Traspaso");
            cmd.Parameters.AddWithValue("@id", idTraspaso);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                res.Add(new Partida(rd["Cuenta"]?.ToString() ?? "", rd["Concepto"]?.ToString() ?? "",
                    Convert.ToDecimal(rd["Cargo"]), Convert.ToDecimal(rd["Abono"])));
            return res;
        }

        /// <summary>Tienda del almacén (Almacenes.IdTienda), o null si la columna no existe o está vacía.</summary>
        private static int? TiendaDeAlmacen(SqlConnection cnn, SqlTransaction? trx, int idAlmacen)
        {
            // The column check runs first, and the SELECT goes through sp_executesql, so the batch
            // still compiles on databases without IdTienda.
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Almacenes','IdTienda') IS NOT NULL
    EXEC sp_executesql N'SELECT IdTienda FROM dbo.Almacenes WHERE IdAlmacen = @a', N'@a INT', @a = @a;
ELSE SELECT CAST(NULL AS INT);",
                cnn, trx);
            cmd.Parameters.AddWithValue("@a", idAlmacen);
            var o = cmd.ExecuteScalar();
            // A NULL store or a missing warehouse both give null.
            return o != null && o != DBNull.Value ? Convert.ToInt32(o) : null;
        }

        /// <summary>
        /// Franquiciatario del movimiento; null si el almacén no tiene. Si el id ya no
        /// está en el catálogo, falla sin registrar nada.
        /// </summary>
        private static FranquiciatariosService.Franquiciatario? FranquiciatarioDelMovimiento(int idFranq, string quien)
        {
            // An id of 0 or less means the warehouse has no franchisee, which is not an error. A
            // positive id must exist.
            if (idFranq <= 0) return null;
            return FranquiciatariosService.ObtenerOFallar(idFranq) ?? throw new InvalidOperationException(
                $"{quien} pertenece al franquiciatario {idFranq}, que ya no está en el " +
                "catálogo de franquiciatarios. No se registró nada: sin él no se sabe con " +
                "qué margen ni a qué cuenta se carga. Revise el almacén en Franquicias → " +
                "Clasificar almacenes o vuelva a dar de alta al franquiciatario.");
        }

        private static (string tipo, int idFranq) LeerAlmacen(SqlConnection cnn, SqlTransaction? trx, int idAlmacen)
        {
            using var cmd = new SqlCommand(
                "SELECT ISNULL(Tipo,N'TIENDA_PROPIA'), ISNULL(IdFranquiciatario,0) FROM dbo.Almacenes WHERE IdAlmacen=@a", cnn, trx);
            cmd.Parameters.AddWithValue("@a", idAlmacen);
            using var rd = cmd.ExecuteReader();
            // An unknown warehouse reads as TIENDA_PROPIA with no franchisee, as do NULL columns.
            return rd.Read() ? (rd.GetString(0), Convert.ToInt32(rd.GetValue(1))) : ("TIENDA_PROPIA", 0);
        }

        /// <summary>
        /// Costo real unitario = costo promedio del almacén de origen (o último costo;
        /// si no hay, el costo del artículo).
        /// </summary>
        private static decimal LeerCostoReal(SqlConnection cnn, int idArticulo, int idAlmacen)
        {
            try
            {
                // NULLIF turns zero costs into NULL, so COALESCE moves on to the next one. Average
                // cost first, then last cost, then 0.
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 COALESCE(NULLIF(CostoPromedio,0), NULLIF(CostoUltimo,0), 0)\r\n                    FROM dbo.Existencias WHERE IdArticulo=@ar AND IdAlmacen=@al", cnn);
                cmd.Parameters.AddWithValue("@ar", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                var v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value && Convert.ToDecimal(v) > 0) return Convert.ToDecimal(v);
                using var c2 = new SqlCommand("SELECT ISNULL(Costo,0) FROM dbo.Articulos WHERE IdArticulo=@ar", cnn);
                c2.Parameters.AddWithValue("@ar", idArticulo);
                // The catalog cost is the final fallback. Any read error below fails the operation.
                return Convert.ToDecimal(c2.ExecuteScalar() ?? 0m);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"No se pudo leer el costo real del artículo {idArticulo}; no se registró el traspaso.", ex);
            }
        }

        private static string GenerarFolio(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // This is read outside the try, so a missing cash register still fails the operation
            // instead of using the fallback folio.
            int idCaja = ContextoCaja.IdCajaRequerida;
            try
            {
                var fs = new FolioService();
                // Con transacción, el folio nace dentro de la misma trx.
                return trx != null
                    ? fs.GenerarFolioEnTx(cnn, trx, "TF", idCaja)
                    : fs.GenerarFolio("TF", idCaja, 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[TraspasoFranquiciaService] folio: {ex.Message}");
                // If the folio service fails, a timestamp folio is used, such as TF20250101093000.
                // Two transfers within the same second would share it.
                return "TF" + HorarioSistema.Ahora().ToString("yyyyMMddHHmmss");
            }
        }

        private static int InsertarCabecera(SqlConnection cnn, SqlTransaction trx, string folio, int origen, int destino,
            int idFranq, TipoTraspaso tipo, IxriZo.Core.Franquicias.TraspasoCalculo.TotalesTraspaso tot, string? obs, string? idemKey)
        {
            // The key is stored only if the column exists. Without it, duplicates cannot be
            // detected later, and BuscarPorIdempotencyKey also returns null.
            bool tieneIdem = ColumnaExiste(cnn, trx, "TraspasosFranquicia", "IdempotencyKey");
            string colIdem = tieneIdem ? ", IdempotencyKey" : "";
            string valIdem = tieneIdem ? ", @idem" : "";
            using var cmd = new SqlCommand($@"
                INSERT INTO dbo.TraspasosFranquicia
                    (Folio, Fecha, IdAlmacenOrigen, IdAlmacenDestino, IdFranquiciatario, TipoMovimiento, Estatus,
                     IdUsuario, TotalCostoReal, TotalTransferencia, TotalIva, TotalConIva, UtilidadFabrica, Observaciones{colIdem})
                OUTPUT INSERTED.IdTraspaso
                VALUES (@f, {HorarioSistema.SqlAhora()}, @o, @d, @fr, @tipo, N'Embarcado', @u, @cr, @tr, @iva, @tot, @util, @obs{valIdem})", cnn, trx);
            cmd.Parameters.AddWithValue("@f", folio);
            cmd.Parameters.AddWithValue("@o", origen);
            cmd.Parameters.AddWithValue("@d", destino);
            // A franchisee id of 0 is stored as NULL.
            cmd.Parameters.AddWithValue("@fr", idFranq > 0 ? idFranq : DBNull.Value);
            cmd.Parameters.AddWithValue("@tipo", NombreTipo(tipo));
            cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario is int u ? u : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@cr", tot.CostoReal);
            cmd.Parameters.AddWithValue("@tr", tot.Subtotal);
            cmd.Parameters.AddWithValue("@iva", tot.Iva);
            cmd.Parameters.AddWithValue("@tot", tot.Total);
            cmd.Parameters.AddWithValue("@util", tot.Utilidad);
            cmd.Parameters.AddWithValue("@obs", (object?)obs ?? DBNull.Value);
            if (tieneIdem) cmd.Parameters.AddWithValue("@idem", (object?)idemKey ?? DBNull.Value);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Ids de artículos exentos de IVA entre los indicados: la columna <c>Exento</c>
        /// del catálogo de artículos. Un catálogo sin la columna o un valor nulo equivale
        /// a no exento (sesgo seguro: nunca se exenta por falta de captura).
        /// </summary>
        /// <param name="cnn">Conexión abierta, reutilizada por el llamador.</param>
        /// <param name="trx">Transacción en curso, o null si la lectura es fuera de ella.</param>
        /// <param name="ids">Artículos a consultar; se omiten los ids no positivos y se deduplican.</param>
        /// <returns>Ids de los artículos marcados exentos (Exento = 1).</returns>
        private static HashSet<int> ArticulosExentos(SqlConnection cnn, SqlTransaction? trx,
            IEnumerable<int> ids)
        {
            var exentos = new HashSet<int>();
            // Non-positive ids are dropped and duplicates removed. An empty result skips both
            // queries.
            var unicos = ids.Where(i => i > 0).Distinct().ToList();
            if (unicos.Count == 0) return exentos;
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','Exento') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            {
                // Without the Exento column every item counts as not exempt.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) return exentos;
            }
            // One parameter per id, @a0, @a1 and so on, keeps the IN list parameterized.
            var ph = unicos.Select((_, i) => "@a" + i).ToList();
            using var cmd = new SqlCommand(
                "SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(Exento, 0) = 1 AND IdArticulo IN (" +
                string.Join(",", ph) + ")", cnn, trx);
            for (int i = 0; i < unicos.Count; i++) cmd.Parameters.AddWithValue(ph[i], unicos[i]);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) exentos.Add(Convert.ToInt32(rd.GetValue(0)));
            return exentos;
        }

        /// <summary>Existencia de columna en una tabla del catálogo.</summary>
        /// <param name="cnn">Conexión abierta, reutilizada por el llamador.</param>
        /// <param name="trx">Transacción en curso, o null si la lectura es fuera de ella.</param>
        /// <param name="tabla">Nombre de la tabla (sin anteponer dbo.).</param>
        /// <param name="col">Columna a consultar.</param>
        /// <returns>Sí si la columna existe; no ante cualquier error de lectura.</returns>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string col)
        {
            // A read error is treated as the column not existing.
            try { using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                c.Parameters.AddWithValue("@t", "dbo." + tabla); c.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1; }
            catch { return false; }
        }

        /// <summary>Busca un traspaso ya guardado con esta clave de idempotencia (anti doble registro).</summary>
        /// <param name="cnn">Conexión abierta.</param>
        /// <param name="key">Clave de idempotencia a buscar.</param>
        /// <returns>El resultado equivalente si ya existe; nulo si no hay traspaso con esa clave.</returns>
        private static Resultado? BuscarPorIdempotencyKey(SqlConnection cnn, string key)
        {
            try
            {
                // Without the column there is nothing to match, so every call registers anew.
                if (!ColumnaExiste(cnn, null, "TraspasosFranquicia", "IdempotencyKey")) return null;
                using var c = new SqlCommand(@"SELECT TOP 1 IdTraspaso, ISNULL(Folio,''), ISNULL(TipoMovimiento,''),
                        ISNULL(TotalCostoReal,0), ISNULL(TotalTransferencia,0), ISNULL(TotalIva,0), ISNULL(TotalConIva,0), ISNULL(UtilidadFabrica,0)
                    FROM dbo.TraspasosFranquicia WHERE IdempotencyKey=@k", cnn);
                c.Parameters.AddWithValue("@k", key);
                using var rd = c.ExecuteReader();
                if (!rd.Read()) return null;
                string tipoTxt = rd.GetString(2);
                // Unrecognized text falls back to TrasladoInterno. The strings must match
                // NombreTipo.
                TipoTraspaso tipo = tipoTxt switch { "VENTA_FIRME" => TipoTraspaso.VentaFirme, "VENTA_CONSIGNACION" => TipoTraspaso.VentaConsignacion, _ => TipoTraspaso.TraspasoInterno };
                return new Resultado { IdTraspaso = Convert.ToInt32(rd.GetValue(0)), Folio = rd.GetString(1), Tipo = tipo,
                    TotalCostoReal = Convert.ToDecimal(rd.GetValue(3)), TotalTransferencia = Convert.ToDecimal(rd.GetValue(4)),
                    TotalIva = Convert.ToDecimal(rd.GetValue(5)), TotalConIva = Convert.ToDecimal(rd.GetValue(6)),
                    Utilidad = Convert.ToDecimal(rd.GetValue(7)), PolizaCuadra = true };
            }
            catch { return null; }
        }

        private static void InsertarDetalle(SqlConnection cnn, SqlTransaction trx, int idTraspaso, List<Linea> lineas, List<IxriZo.Core.Franquicias.TraspasoCalculo.LineaTraspaso> calc)
        {
            // Index i links each line to its calculation, so both lists must keep the same order.
            for (int i = 0; i < lineas.Count; i++)
            {
                var l = lineas[i]; var c = calc[i];
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.TraspasoFranquiciaDetalle
                        (IdTraspaso, IdArticulo, Cantidad, CostoRealUnitario, PrecioTransferenciaUnit, Subtotal, Iva, Total)
                    VALUES (@t, @a, @c, @cru, @ptu, @sub, @iva, @tot)", cnn, trx);
                cmd.Parameters.AddWithValue("@t", idTraspaso);
                cmd.Parameters.AddWithValue("@a", l.IdArticulo);
                cmd.Parameters.AddWithValue("@c", l.Cantidad);
                cmd.Parameters.AddWithValue("@cru", l.CostoRealUnit);
                cmd.Parameters.AddWithValue("@ptu", c.PrecioTransfUnit);
                cmd.Parameters.AddWithValue("@sub", c.Subtotal);
                cmd.Parameters.AddWithValue("@iva", c.Iva);
                cmd.Parameters.AddWithValue("@tot", c.Total);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Incrementa acumulativo el saldo de consignación por línea (cantidad embarcada).</summary>
        private static void InsertarSaldoConsignacion(SqlConnection cnn, SqlTransaction trx, int idTraspaso, int idArticulo, decimal embarcada)
        {
            // MERGE adds to Embarcada, so an item repeated in one transfer sums its quantities
            // into one balance row.
            using var cmd = new SqlCommand(@"
                MERGE dbo.SaldoConsignacion AS d
                USING (SELECT @t AS IdTraspaso, @a AS IdArticulo) AS s
                ON d.IdTraspaso = s.IdTraspaso AND d.IdArticulo = s.IdArticulo
                WHEN MATCHED THEN UPDATE SET Embarcada = d.Embarcada + @e
                WHEN NOT MATCHED THEN INSERT (IdTraspaso, IdArticulo, Embarcada, Vendida, Devuelta) VALUES (@t, @a, @e, 0, 0);", cnn, trx);
            cmd.Parameters.AddWithValue("@t", idTraspaso);
            cmd.Parameters.AddWithValue("@a", idArticulo);
            cmd.Parameters.AddWithValue("@e", embarcada);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Lee embarcada, vendida y devuelta de una línea de consignación, bloqueando la fila.</summary>
        private static (decimal embarcada, decimal vendida, decimal devuelta) LeerSaldo(SqlConnection cnn, int idTraspaso, int idArticulo, SqlTransaction? trx = null)
        {
            // UPDLOCK with HOLDLOCK keeps the balance row locked until commit. A second
            // liquidation of the same item waits here and then sees the updated Vendida and
            // Devuelta, so the two cannot together exceed what was shipped.
            using var cmd = new SqlCommand(
                "SELECT ISNULL(Embarcada,0), ISNULL(Vendida,0), ISNULL(Devuelta,0)\r\n                FROM dbo.SaldoConsignacion WITH (UPDLOCK, HOLDLOCK) WHERE IdTraspaso=@t AND IdArticulo=@a", cnn, trx);
            cmd.Parameters.AddWithValue("@t", idTraspaso); cmd.Parameters.AddWithValue("@a", idArticulo);
            using var rd = cmd.ExecuteReader();
            // A missing balance row reads as 0/0/0, so any positive sold or returned quantity for
            // that item fails the check above.
            return rd.Read() ? (Convert.ToDecimal(rd.GetValue(0)), Convert.ToDecimal(rd.GetValue(1)), Convert.ToDecimal(rd.GetValue(2))) : (0, 0, 0);
        }

        /// <summary>Lee costo real, precio de transferencia y tasa de IVA de una línea del embarque.</summary>
        private static (decimal costoReal, decimal preciorTransf, decimal ivaPctLinea) LeerDetalle(SqlConnection cnn, int idTraspaso, int idArticulo, SqlTransaction? trx = null)
        {
            // The rate is derived as Iva/Subtotal from the stored detail. Example: Iva 16.00 on
            // Subtotal 100.00 gives 0.16. A zero subtotal yields rate 0.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(CostoRealUnitario,0), ISNULL(PrecioTransferenciaUnit,0),\r\n                    CASE WHEN ISNULL(Subtotal,0)>0 THEN ISNULL(Iva,0)/Subtotal ELSE 0 END\r\n                FROM dbo.TraspasoFranquiciaDetalle WHERE IdTraspaso=@t AND IdArticulo=@a", cnn, trx);
            cmd.Parameters.AddWithValue("@t", idTraspaso); cmd.Parameters.AddWithValue("@a", idArticulo);
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? (Convert.ToDecimal(rd.GetValue(0)), Convert.ToDecimal(rd.GetValue(1)), Convert.ToDecimal(rd.GetValue(2))) : (0, 0, 0);
        }

        private static (string folio, int origen, int idFranq, string tipoMovimiento) LeerCabecera(SqlConnection cnn, int idTraspaso)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(Folio,''), ISNULL(IdAlmacenOrigen,0), ISNULL(IdFranquiciatario,0), ISNULL(TipoMovimiento,'')\r\n                FROM dbo.TraspasosFranquicia WHERE IdTraspaso=@t", cnn);
            cmd.Parameters.AddWithValue("@t", idTraspaso);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) throw new InvalidOperationException("Traspaso no encontrado.");
            return (rd.GetString(0), Convert.ToInt32(rd.GetValue(1)), Convert.ToInt32(rd.GetValue(2)), rd.GetString(3));
        }

        /// <summary>Persiste una póliza de partida doble en Polizas/PolizaPartidas.</summary>
        internal static void PersistirPoliza(SqlConnection cnn, SqlTransaction trx, string origen, int idDocumento,
            string folio, string concepto, IxriZo.Core.Franquicias.TraspasoPoliza.Poliza poliza,
            int? idTienda = null, int? idRazonSocial = null)
        {
            // A null account or concept becomes an empty string before it is passed to the book.
            var partidas = poliza.Partidas.Select(p =>
                new IxriZo.Contabilidad.PolizaLibro.Partida(p.Cuenta ?? "", p.Concepto ?? "", p.Cargo, p.Abono)).ToList();
            int? idPol = IxriZo.Contabilidad.PolizaLibro.RegistrarEnTrx(
                cnn, trx, "Traspaso", origen,
                idDocumento, folio ?? "", concepto ?? "", partidas, out string? avisoUnicidad, idTienda,
                idRazonSocial: idRazonSocial);
            // A null id means the entry was not registered. The uniqueness notice, if any, becomes
            // the error message.
            if (idPol == null)
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(avisoUnicidad) ? "No se pudo registrar la póliza del traspaso." : avisoUnicidad!);
            // Si la póliza ya existía con la misma llave, se niega la operación.
            if (IxriZo.Contabilidad.PolizaLibro.YaEstaba(avisoUnicidad))
                throw new InvalidOperationException(
                    $"La póliza {folio} ya existía en el libro (#{idPol}) con la misma llave " +
                    $"({origen}, {idDocumento}): no se registra la operación para no dejarla movida " +
                    "con el asiento de otra.");
        }

        // ── Segmentación de pólizas por razón social ────────────────

        /// <summary>
        /// Resuelve la razón social de la póliza de un TRASPASO por su ALMACÉN de origen
        /// (la tienda de origen como respaldo). Si no se resuelve, usa la principal y
        /// devuelve el aviso; si la configuración no se puede leer, devuelve null.
        /// </summary>
        /// <param name="cnn">Conexión abierta.</param>
        /// <param name="idAlmacenOrigen">Almacén de origen del traspaso.</param>
        /// <param name="idTiendaOrigen">Tienda asociada al almacén de origen (respaldo).</param>
        /// <param name="fecha">Fecha de reconocimiento del movimiento.</param>
        /// <returns>Id de la razón social a usar y el aviso, si lo hay.</returns>
        internal static (int? IdRazonSocial, string Aviso) RazonSocialDelTraspaso(
            SqlConnection cnn, int idAlmacenOrigen, int? idTiendaOrigen, DateTime fecha)
        {
            try
            {
                var rs = IxriZo.Contabilidad.RazonSocialDeDocumentos.Leer(cnn).Rs;
                var r = rs.DeDocumento(null, idAlmacenOrigen, idTiendaOrigen, fecha);
                if (!r.Resuelta)
                    return (rs.Principal, (r.Error ?? "").Trim() + " La póliza del traspaso se registró en la razón social principal.");
                return (r.IdRazonSocial, r.Aviso ?? "");
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[TraspasoFranquicia] razón social del almacén {idAlmacenOrigen}: {ex.Message}");
                // A null id leaves the choice of company to the book routine, and the notice says
                // it went to the principal one.
                return (null, "No se pudo leer la configuración de las razones sociales: " +
                              "la póliza del traspaso se registró en la razón social principal.");
            }
        }

        /// <summary>
        /// Razón social de la póliza de LIQUIDACIÓN de un embarque de consigna: la de la
        /// póliza original del traspaso; si no la hay, la del almacén del traspaso.
        /// </summary>
        private static (int? IdRazonSocial, string Aviso) RazonSocialDeLaLiquidacion(
            SqlConnection cnn, int idTraspaso, int idAlmacenOrigen, int? idTiendaOrigen)
        {
            try
            {
                var viva = IxriZo.Contabilidad.RazonSocialDeDocumentos.Leer(cnn);
                int? rs = viva.DePoliza(cnn, "Traspaso", "Traspaso", idTraspaso);
                // The company of the shipment's entry takes priority, so the liquidation lands
                // where the shipment was booked.
                if (rs.HasValue) return (rs.Value, "");
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[TraspasoFranquicia] razón social del embarque {idTraspaso}: {ex.Message}");
            }
            // Sin póliza del embarque, se resuelve por el almacén.
            return RazonSocialDelTraspaso(cnn, idAlmacenOrigen, idTiendaOrigen, HorarioSistema.Ahora());
        }

        /// <summary>Anota el aviso en el log y en auditoría; no interrumpe la operación.</summary>
        private static void AnotarAvisoRazonSocial(SqlConnection cnn, SqlTransaction trx,
            string? aviso, string folio, int idTraspaso)
        {
            // An empty notice writes nothing, so normal operations leave no audit row.
            if (string.IsNullOrWhiteSpace(aviso)) return;
            AppLogger.Warn($"[TraspasoFranquicia] {folio}: {aviso}");
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "TraspasoRazonSocialPrincipal",
                $"Traspaso {folio}: {aviso}", "Traspasos",
                idTraspaso.ToString(System.Globalization.CultureInfo.InvariantCulture), "Warn",
                "TraspasoFranquiciaService");
        }

        /// <summary>
        /// These texts are stored in TipoMovimiento and compared by LiquidarConsignacion and
        /// BuscarPorIdempotencyKey. Renaming one breaks both.
        /// </summary>
        private static string NombreTipo(TipoTraspaso t) => t switch
        {
            TipoTraspaso.VentaFirme => "VENTA_FIRME",
            TipoTraspaso.VentaConsignacion => "VENTA_CONSIGNACION",
            _ => "TRASPASO_INTERNO"
        };
    }
}
