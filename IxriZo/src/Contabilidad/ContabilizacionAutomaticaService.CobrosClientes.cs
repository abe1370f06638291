/*
 * Builds the accounting entries for customer collections read between two dates, either only
 * previewing them or writing them to the journal depending on escribir, and adds one result row
 * per collection to the shared Resultado. Collections taken at the moment of sale are split off
 * and handed to CobrosEnElActo. The rest are given a payment form and destination, then matched
 * against context loaded up front: the entry each sale or direct invoice already left, the amounts
 * and VAT already collected against it, and franchisee receivables. Each pending collection then
 * goes through residual-balance handling, the unbooked-invoice check, business-name resolution,
 * VAT reclassification and optional advance allocation before its entry is planned and registered.
 * The running-total dictionaries are updated after each collection, so later collections in the
 * same run see the earlier ones, and already-booked collections are summarized per day and store
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
            /// <summary>
            /// desde and hasta bound the period queries that go through Rango. rc resolves each
            /// document's business name (razón social), and its warnings go into r.Avisos.
            /// inicioFacturas and facturaListo are only passed to the check for a complement whose
            /// direct invoice has no entry of its own, and facturaListo only counts while
            /// previewing.
            /// </summary>
            private static void Cobros(DateTime desde, DateTime hasta, bool escribir, Resultado r,
                                       RazonSocialDeDocumentos rc,
                                       DateTime? inicioFacturas, HashSet<int> facturaListo)
        {
            // This single connection is shared by every query and helper call in the method, and
            // the using declaration disposes it on the early returns as well.
            using var cnn = SqlConnectionFactory.OpenNew();
            // The probe result chooses the SQL variants generated below, from
            // ContabilizacionAutomaticaSql.Cobros through the sale, invoice and franchise lookups.
            // When Disponible is false the method adds no rows at all.
            var opciones = SondearCobros(cnn);
            if (!opciones.Disponible) return;

            // The payment-form catalog is keyed by id. DestinoDe uses it, with bancosDe and the
            // year's points settings, to decide where each collection's money lands.
            var f = IxriZo.Cajas.FormasPagoFlags.Catalogo().ToDictionary(x => x.Id, x => x);
            var bancosDe = PolizaPeriodoService.CuentasBancariasContables(cnn);
            // puntos and puntosCanje are called per collection with the year of its date, so a
            // period that crosses a year boundary uses each year's settings.
            var puntos = ContabilidadPuntosConfig.Lector();
            var puntosCanje = ContabilidadPuntosConfig.LectorCanje();

            string cobrosSql = ContabilizacionAutomaticaSql.Cobros(opciones);
            // Each tuple holds one movement. Nullable ids stay null when the column is DBNull, and
            // text columns fall back to an empty string.
            var leidos = new List<(long IdMov, int IdCliente, string Cliente, DateTime Fecha, string Concepto, decimal Monto,
                                   int? IdFormaPago, int? IdPago, string Referencia, int? IdVenta, int? IdTienda, bool Ya, int? IdCaja, string Observaciones)>();
            // Holds the ids of movements flagged EnElActo. They are still read into leidos so
            // their full data is available, and are then moved out below.
            var enElActo = new HashSet<long>();
            using (var cmd = new SqlCommand(cobrosSql, cnn))
            {
                // The same Rango call bounds the main collections query and the sale entry lookups
                // that follow.
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // The flag is tested before the tuple is added, so every id in enElActo also
                    // has its row in leidos.
                    if (Convert.ToBoolean(rd["EnElActo"])) enElActo.Add(Convert.ToInt64(rd["IdMov"]));
                    leidos.Add((Convert.ToInt64(rd["IdMov"]), Convert.ToInt32(rd["IdCliente"]),
                                rd["Cliente"]?.ToString() ?? "", Convert.ToDateTime(rd["Fecha"]),
                                rd["Concepto"]?.ToString() ?? "", Convert.ToDecimal(rd["Monto"]),
                                rd["IdFormaPago"] == DBNull.Value ? null : Convert.ToInt32(rd["IdFormaPago"]),
                                rd["IdPago"]      == DBNull.Value ? null : Convert.ToInt32(rd["IdPago"]),
                                rd["Referencia"]?.ToString() ?? "",
                                rd["IdVenta"]     == DBNull.Value ? null : Convert.ToInt32(rd["IdVenta"]),
                                rd["IdTienda"]    == DBNull.Value ? null : Convert.ToInt32(rd["IdTienda"]),
                                Convert.ToBoolean(rd["Ya"]),
                                rd["IdCaja"]      == DBNull.Value ? null : Convert.ToInt32(rd["IdCaja"]),
                                rd["Observaciones"]?.ToString() ?? ""));
                }
            }

            // Los cobros que entraron al mismo tiempo que la venta se contabilizan aparte.
            if (enElActo.Count > 0)
            {
                // Each in-the-act collection is passed as id, date, amount, reference, whether it
                // has no payment form, and its till. Removing them from leidos afterwards keeps
                // the general path from booking them a second time.
                CobrosEnElActo(cnn, leidos.Where(x => enElActo.Contains(x.IdMov))
                    .Select(x => (x.IdMov, x.Fecha, x.Monto, x.Referencia, x.IdFormaPago == null, x.IdCaja)).ToList(), escribir, r);
                leidos.RemoveAll(x => enElActo.Contains(x.IdMov));
            }
            // If there were no collections, or all of them were in-the-act, every lookup below is
            // skipped.
            if (leidos.Count == 0) return;

            // The SAT payment-form map is loaded lazily, at most once per run, and only if some
            // payment complement lacks its own form.
            Dictionary<string, int>? formasSat = null;
            var ligados = new List<CobroLeido>();
            var saldosResiduales = new HashSet<long>();
            foreach (var c in leidos)
            {
                // Residual balances are detected from the original reference, observations and
                // form, before the form can be filled in from the complement. They are remembered
                // by IdMov and take the diary-entry path in the main loop.
                if (SaldoResidualPlan.EsAsiento(c.Referencia, c.Observaciones, c.IdFormaPago)) saldosResiduales.Add(c.IdMov);
                // Un complemento de pago sin forma de pago la toma del comprobante.
                int? forma = c.IdFormaPago;
                // Only a ComplementoPago row with no form and a positive IdPago qualifies. For
                // example, form null and IdPago 57 takes the form from the payment recorded on
                // complement 57 at that date, while a row with IdPago 0 keeps a null form.
                if (forma == null && c.IdPago is int idPago && idPago > 0 && c.Concepto == "ComplementoPago")
                {
                    formasSat ??= FormaPagoSat.Mapa(cnn, null);
                    forma = CfdiService.FormaDelAbonoComplemento(cnn, idPago, c.Fecha, formasSat);
                }
                // DestinoDe returns the destination, a not-money flag, the form, and a destination
                // account and detail. CobroLeido then adds the sale, store, already-booked flag
                // and till, which CobroCliente does not carry.
                var (destino, noEsDinero, formaPago, cuentaDestino, detalleDestino) = DestinoDe(forma, f, bancosDe, puntos(c.Fecha.Year));
                var cobro = new CobroCliente(c.IdMov, c.IdCliente, c.Cliente, c.Fecha, c.Concepto, c.Monto,
                                             formaPago, destino, noEsDinero, cuentaDestino, detalleDestino, c.Referencia);
                ligados.Add(new CobroLeido(cobro, c.IdVenta, c.IdTienda, c.Ya, c.IdCaja));
            }

            // Lo que la póliza de cada venta cobrada dejó asentado.
            var porVenta = new Dictionary<int, IReadOnlyList<PartidaIngreso>>();
            // An empty SQL string means the options do not support this lookup, and porVenta stays
            // empty. Rows are keyed by sale, so a later row for the same sale overwrites an
            // earlier one.
            string instantaneasSql = ContabilizacionAutomaticaSql.InstantaneasDeVentasCobradas(opciones);
            if (instantaneasSql.Length > 0)
            {
                using var cmd = new SqlCommand(instantaneasSql, cnn);
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    porVenta[Convert.ToInt32(rd["IdVenta"])] = ContabilizacionAutomatica.Deserializar(
                        rd["Asiento"] == DBNull.Value ? "" : rd["Asiento"].ToString()!);
            }

            // Lo ya cobrado de cada venta y el IVA que ya se reclasificó por tasa.
            var cobradoAntes = new Dictionary<int, decimal>();
            // cobradoAntes sums collected amounts per sale, and reclasAntes sums, per sale and VAT
            // rate, what IvaCobradoEn finds in each earlier entry. For example, earlier
            // collections of 500 and 300 on sale 10 give cobradoAntes[10] = 800.
            var reclasAntes = new Dictionary<(int, decimal), decimal>();
            string asentadosSql = ContabilizacionAutomaticaSql.CobrosAsentadosDeVentas(opciones);
            if (asentadosSql.Length > 0)
            {
                using var cmd = new SqlCommand(asentadosSql, cnn);
                Rango(cmd, desde, hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int venta = Convert.ToInt32(rd["IdVenta"]);
                    // Rows accumulate rather than replace each other, because a sale can have
                    // several earlier collections.
                    cobradoAntes[venta] = (cobradoAntes.TryGetValue(venta, out var cobrado) ? cobrado : 0m) + Convert.ToDecimal(rd["Monto"]);
                    foreach (var (tasa, importe) in IvaCobradoEn(ContabilizacionAutomatica.Deserializar(
                             rd["Asiento"] == DBNull.Value ? "" : rd["Asiento"].ToString()!)))
                        reclasAntes[(venta, tasa)] = (reclasAntes.TryGetValue((venta, tasa), out var ya) ? ya : 0m) + importe;
                }
            }

            bool hayAnticipos = false;
            // Advances applied to sales are only read when the sales option is on and the schema
            // has the applied-advances table plus Ventas.IdCliente and Ventas.Cancelada. Otherwise
            // hayAnticipos stays false, and the advance allocation in the loop is skipped too.
            if (opciones.Venta)
            {
                using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.CobrosACuentaAplicados', N'U') IS NULL OR COL_LENGTH('dbo.Ventas', 'IdCliente') IS NULL
              OR COL_LENGTH('dbo.Ventas', 'Cancelada') IS NULL THEN 0 ELSE 1 END", cnn);
                // A SELECT of a CASE with no FROM returns exactly one row, so the scalar is 0 or
                // 1.
                hayAnticipos = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            // Advance amounts already distributed to the sales in porVenta go into the same
            // cobradoAntes and reclasAntes totals, so they count as prior collection when the
            // remaining VAT is computed. Only sales with a loaded entry are queried.
            if (hayAnticipos && porVenta.Count > 0)
                PorLotes(cnn, porVenta.Keys.ToList(), CobroACuentaSql.RepartidoAVentas, o =>
                {
                    {
                        int venta = Convert.ToInt32(o["IdVenta"]);
                        cobradoAntes[venta] = (cobradoAntes.TryGetValue(venta, out var cobrado) ? cobrado : 0m) + Convert.ToDecimal(o["Monto"]);
                        foreach (var (tasa, importe) in IvaCobradoEn(ContabilizacionAutomatica.Deserializar(
                                 o["Asiento"] == DBNull.Value ? "" : o["Asiento"].ToString()!)))
                            reclasAntes[(venta, tasa)] = (reclasAntes.TryGetValue((venta, tasa), out var ya) ? ya : 0m) + importe;
                    }
                }, cmd => PrepararLote(cmd));

            // These preview totals of advance amounts and VAT allocated, keyed by document type
            // and id, are both passed to VentasPendientesIva. They are only incremented in the
            // loop when escribir is false.
            var repartidoEnVista = new Dictionary<(string, int), decimal>();
            var reclasEnVista = new Dictionary<(string, int, decimal), decimal>();
            // This is the clients concept label, used to find a sale entry's receivable line when
            // pending documents are looked up for advances.
            var conceptoCliVenta = PolizaIngresosPlan.ConceptoDestino(DestinoCobro.Clientes);
            bool hayCargosIva;
            // hayCargosIva only tells VentasPendientesIva whether the CargosTerceroIva table
            // exists.
            using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                hayCargosIva = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

            // Los complementos de pago sin venta que nombran una factura directa en sus observaciones.
            var cobrosVenta = new Dictionary<long, int>();
            // A payment complement with no sale whose observations name a direct invoice maps its
            // IdMov to that invoice. For example, IdMov 900 with observations naming invoice 42
            // gives cobrosVenta[900] = 42.
            foreach (var l in leidos)
                if (l.IdVenta == null && l.Concepto == "ComplementoPago" && PolizaFacturaDirectaPlan.FacturaDelTexto(l.Observaciones) is int factura)
                    cobrosVenta[l.IdMov] = factura;

            // instantaneaF, pagadoEnF and ivaEnF play the same roles for direct invoices that
            // porVenta, cobradoAntes and reclasAntes play for sales.
            var instantaneaF = new Dictionary<int, IReadOnlyList<PartidaIngreso>>();
            var pagadoEnF = new Dictionary<int, decimal>();
            var ivaEnF = new Dictionary<(int, decimal), decimal>();
            if (cobrosVenta.Count > 0)
            {
                // Distinct ids mean an invoice named by two complements is read only once.
                PorLotes(cnn, cobrosVenta.Values.Distinct().ToList(), ContabilizacionAutomaticaSql.InstantaneasDeFacturas, o =>
                {
                    instantaneaF[Convert.ToInt32(o["IdFactura"])] =
                        ContabilizacionAutomatica.Deserializar(o["Asiento"] == DBNull.Value ? "" : o["Asiento"]!.ToString()!);
                }, cmd => PrepararLote(cmd));
                string aplicadosFSql = ContabilizacionAutomaticaSql.CobrosAsentadosDeFacturas(opciones);
                if (aplicadosFSql.Length > 0)
                {
                    using var cmd = new SqlCommand(aplicadosFSql, cnn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // Rows whose observations name no invoice, or an invoice with no loaded
                        // entry, are skipped. The others add amount and VAT per invoice, as the
                        // sale totals do.
                        if (PolizaFacturaDirectaPlan.FacturaDelTexto(rd["Observaciones"]?.ToString()) is not int ff || !instantaneaF.ContainsKey(ff)) continue;
                        pagadoEnF[ff] = (pagadoEnF.TryGetValue(ff, out var pagado) ? pagado : 0m) + Convert.ToDecimal(rd["Monto"]);
                        foreach (var (tasa, importe) in IvaCobradoEn(ContabilizacionAutomatica.Deserializar(
                                 rd["Asiento"] == DBNull.Value ? "" : rd["Asiento"].ToString()!)))
                            ivaEnF[(ff, tasa)] = (ivaEnF.TryGetValue((ff, tasa), out var ya) ? ya : 0m) + importe;
                    }
                }
            }

            // Las facturas que no tienen póliza propia se leen para saber si el cobro puede contabilizarse ya.
            var facturaSinLibro = new Dictionary<int, (string, DateTime, bool)>();
            // These are invoices named by a complement but with no loaded entry. When direct
            // invoices are available, their data fills facturaSinLibro, which the loop uses to
            // hold back or fail such complements.
            var sinInstantanea = cobrosVenta.Values.Where(id => !instantaneaF.ContainsKey(id)).Distinct().ToList();
            if (sinInstantanea.Count > 0)
            {
                var opcionesFacturas = SondearFacturasDirectas(cnn);
                if (opcionesFacturas.Disponible)
                    PorLotes(cnn, sinInstantanea, lista => FacturasSinLibroSql(opcionesFacturas, lista),
                             o => LeerFacturasSinLibro(o, facturaSinLibro), null);
            }

            // Deudas de franquiciatarios: lo que se les cobra sin venta se aplica contra su cuenta por cobrar.
            var deudasFranquicia = new Dictionary<int, DeudaFranquicia>();
            // cobradoPorFranquicia and ivaPorFranquicia are keyed by client: the amount already
            // collected and, per VAT rate, the VAT already moved to collected.
            var cobradoPorFranquicia = new Dictionary<int, decimal>();
            var ivaPorFranquicia = new Dictionary<int, Dictionary<decimal, decimal>>();
            bool hayFranquicias, hayConsignacion;
            // One query answers both schema checks. F needs the franchisee and transfer tables
            // plus the mirror-client column, and L, the consignment settlement table, changes
            // which franchise entries query is built.
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Franquiciatarios','U') IS NULL OR OBJECT_ID('dbo.TraspasosFranquicia','U') IS NULL
              OR COL_LENGTH('dbo.Franquiciatarios','IdClienteEspejo') IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN OBJECT_ID('dbo.LiquidacionConsignacion','U') IS NULL THEN 0 ELSE 1 END AS L", cnn))
            using (var rd = cmd.ExecuteReader())
            {
                // A SELECT with no FROM always yields one row, so Read succeeds here.
                rd.Read();
                hayFranquicias = Convert.ToInt32(rd["F"]) == 1;
                hayConsignacion = Convert.ToInt32(rd["L"]) == 1;
            }
            // Franchise debts are only loaded when some collection has no sale, because the loop
            // only looks a debt up for such collections.
            if (hayFranquicias && ligados.Any(x => x.IdVenta == null))
            {
                var partidasFranquicia = new Dictionary<int, List<PartidaFranquicia>>();
                using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.PartidasDeFranquicias(hayConsignacion), cnn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Entry lines are grouped by client before DeudaFranquicia.Leer turns each
                        // group into one debt.
                        int cliente = Convert.ToInt32(rd["IdCliente"]);
                        if (!partidasFranquicia.TryGetValue(cliente, out var lista))
                            partidasFranquicia[cliente] = lista = new List<PartidaFranquicia>();
                        lista.Add(new PartidaFranquicia(Convert.ToInt32(rd["IdPoliza"]), rd["Cuenta"]?.ToString() ?? "",
                            rd["Concepto"]?.ToString() ?? "", Convert.ToDecimal(rd["Cargo"]), Convert.ToDecimal(rd["Abono"])));
                    }
                }
                foreach (var par in partidasFranquicia)
                    deudasFranquicia[par.Key] = DeudaFranquicia.Leer(par.Value);
                if (deudasFranquicia.Count > 0)
                {
                    using var cmd = new SqlCommand(ContabilizacionAutomaticaSql.CobrosAsentadosDeFranquicias(opciones), cnn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // Complements that name a direct invoice are left out of the franchisee's
                        // collected totals; the same observations text is what maps a complement
                        // to its invoice above.
                        if (rd["Concepto"]?.ToString() == "ComplementoPago"
                            && PolizaFacturaDirectaPlan.FacturaDelTexto(rd["Observaciones"]?.ToString()) is int) continue;
                        int cliente = Convert.ToInt32(rd["IdCliente"]);
                        cobradoPorFranquicia[cliente] = (cobradoPorFranquicia.TryGetValue(cliente, out var cobrado) ? cobrado : 0m) + Convert.ToDecimal(rd["Monto"]);
                        if (!ivaPorFranquicia.TryGetValue(cliente, out var ivaCliente))
                            ivaPorFranquicia[cliente] = ivaCliente = new Dictionary<decimal, decimal>();
                        foreach (var (tasa, importe) in IvaCobradoEn(ContabilizacionAutomatica.Deserializar(
                                 rd["Asiento"] == DBNull.Value ? "" : rd["Asiento"].ToString()!)))
                            ivaCliente[tasa] = (ivaCliente.TryGetValue(tasa, out var ya) ? ya : 0m) + importe;
                    }
                }
            }

            // The cache is keyed by store, so RolesDeTienda can reuse account roles already looked
            // up for the same store in this run.
            var rolesCache = new Dictionary<int, Dictionary<string, string>>();
            var yaAsentados = new List<CobroLeido>();
            foreach (var leido in ligados)
            {
                var c = leido.Cobro;
                // Already-booked collections get no row of their own here; they are summarized per
                // day at the end.
                if (leido.Ya)
                {
                    yaAsentados.Add(leido);
                    continue;
                }
                // RegistrarDocumento takes an int document id, so a movement id above int.MaxValue
                // fails with a manual-capture message and never reaches the cast below.
                if (c.IdMovimiento > int.MaxValue)
                {
                    r.Renglones.Add(new RenglonLote("CobroCliente", null, PolizaCobroClientePlan.Folio(c.IdMovimiento), c.Fecha, c.Monto,
                        ResultadoRenglon.Fallido, "El número del movimiento no cabe en el libro de pólizas; captúrelo a mano.", null, 1, null));
                    continue;
                }
                int idMov = (int)c.IdMovimiento;
                var roles = RolesDeTienda(cnn, leido.IdTienda, rolesCache);

                // Saldo residual dado por pagado: póliza de diario contra el ajuste por redondeo.
                if (saldosResiduales.Contains(c.IdMovimiento))
                {
                    // A residual balance written off becomes a diary entry between the
                    // rounding-adjustment and clients accounts, under the till or store's business
                    // name. It skips the sale, invoice, VAT and advance logic and always ends the
                    // iteration.
                    string folioResidual = PolizaCobroClientePlan.Folio(c.IdMovimiento);
                    var rsResidual = rc.Rs.DeDocumento(leido.IdCaja, null, leido.IdTienda, c.Fecha);
                    RazonSocialDeDocumentos.Avisar(r.Avisos, rsResidual);
                    if (!rsResidual.Resuelta)
                    {
                        r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioResidual, c.Fecha, c.Monto, ResultadoRenglon.Fallido, rsResidual.Error!, null, 1, leido.IdTienda));
                        continue;
                    }
                    // An empty list of lines means the plan declined, and motivoResidual becomes
                    // the failure detail.
                    var (partidasResidual, motivoResidual) = SaldoResidualPlan.Poliza(c.Monto, Cuenta(roles, "AJUSTE_REDONDEO"), Cuenta(roles, "CLIENTES"));
                    // For example, a blank client name with id 15 and reference A7 gives "Saldo
                    // residual de cliente 15 dado por pagado (A7)".
                    string conceptoResidual = "Saldo residual de " + (!string.IsNullOrWhiteSpace(c.Cliente) ? c.Cliente.Trim() : $"cliente {c.IdCliente}")
                        + " dado por pagado" + (string.IsNullOrWhiteSpace(c.Referencia) ? "" : " (" + c.Referencia.Trim() + ")");
                    if (partidasResidual.Count == 0)
                        r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioResidual, c.Fecha, c.Monto, ResultadoRenglon.Fallido, motivoResidual, null, 1, leido.IdTienda));
                    else if (!escribir)
                        r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioResidual, c.Fecha, c.Monto, ResultadoRenglon.PorContabilizar, conceptoResidual, null, 1, leido.IdTienda));
                    else
                    {
                        // The plan's tuples are mapped field by field onto PartidaIngreso lines.
                        int? idPolizaResidual = RegistrarDocumento("Clientes", "CobroCliente", idMov, folioResidual,
                            conceptoResidual + rc.EnConcepto(rsResidual.IdRazonSocial, c.Fecha),
                            partidasResidual.Select(x => new PartidaIngreso(x.Item1, x.Item2, x.Item3, x.Item4)).ToList(),
                            c.Fecha.Date, leido.IdTienda, TipoPoliza.Diario, "CobroCliente", r.IdLote, out var folioRegistrado,
                            rsResidual.IdRazonSocial, null, null);
                        // A null id means registration failed, and the returned folio text is the
                        // detail. Otherwise PolizaLibro.YaEstaba on the folio tells an entry that
                        // already existed from a new one.
                        r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioResidual, c.Fecha, c.Monto,
                            idPolizaResidual is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(folioRegistrado) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                            idPolizaResidual is null ? folioRegistrado : conceptoResidual, idPolizaResidual, 1, leido.IdTienda));
                    }
                    continue;
                }

                // facturaDelCobro is set only for a collection with no sale whose complement names
                // an invoice that has a loaded entry.
                int? facturaDelCobro = leido.IdVenta == null && cobrosVenta.TryGetValue(c.IdMovimiento, out var fq) && instantaneaF.ContainsKey(fq) ? fq : null;
                // When the named invoice has no entry of its own, CobroSinSuFactura decides from
                // its data whether the complement waits or fails. If it yields a status and
                // detail, that row is recorded and the collection skipped. While previewing, an
                // invoice in facturaListo counts as ready.
                if (leido.IdVenta == null && cobrosVenta.TryGetValue(c.IdMovimiento, out var fs) && facturaSinLibro.TryGetValue(fs, out var sinLibro)
                    && PolizaFacturaDirectaPlan.CobroSinSuFactura(sinLibro.Item1, sinLibro.Item2, sinLibro.Item3, false,
                           !escribir && facturaListo.Contains(fs), inicioFacturas) is var (ren, detalle))
                {
                    r.Renglones.Add(new RenglonLote("CobroCliente", idMov, PolizaCobroClientePlan.Folio(c.IdMovimiento), c.Fecha, c.Monto, ren, detalle, null, 1, leido.IdTienda));
                    continue;
                }

                // La razón social del cobro: la de su venta, la ligada a su factura, o la de la caja.
                ResolucionRazonSocial rs = leido.IdVenta is int vd ? rc.DeVenta(cnn, vd, null, leido.IdTienda, c.Fecha, null) :
                    facturaDelCobro is int vl && rc.DeLiga(cnn, "FacturaDirecta", vl, null) is int ld ? new ResolucionRazonSocial(ld, null, null) :
                    rc.Rs.DeDocumento(leido.IdCaja, null, leido.IdTienda, c.Fecha);
                RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
                // A collection whose business name cannot be resolved fails with the resolver's
                // error and gets no entry.
                if (!rs.Resuelta) { r.Renglones.Add(new RenglonLote("CobroCliente", idMov, PolizaCobroClientePlan.Folio(c.IdMovimiento), c.Fecha, c.Monto, ResultadoRenglon.Fallido, rs.Error!, null, 1, leido.IdTienda)); continue; }

                // La razón social por cuya caja entró el dinero, cuando no es la del documento.
                int? entroPor = null;
                // This applies only to a money-bringing collection tied to a sale or invoice, with
                // no resolver warning, on a date when business names are kept apart, whose till or
                // store resolves cleanly to a different name. For example, document name 1 and
                // till name 2 give entroPor = 2, and the entry is split below.
                if ((leido.IdVenta is not null || facturaDelCobro is not null) && rs.Aviso == null
                    && rs.IdRazonSocial is int quedo
                    && IxriZo.Core.Contabilidad.LibroCobroCliente.EntraDinero(c.Destino) && rc.Rs.Separa(c.Fecha)
                    && (leido.IdCaja is not null || leido.IdTienda is not null)
                    && rc.Rs.DeDocumento(leido.IdCaja, null, leido.IdTienda, c.Fecha) is { Resuelta: true, Aviso: null } de
                    && de.IdRazonSocial is int cobro && cobro != quedo)
                    entroPor = cobro;

                // facturas is the entry left by the sale, or by the direct invoice, and null for
                // collections tied to neither.
                var facturas = leido.IdVenta is int idv && porVenta.TryGetValue(idv, out var deVenta) ? deVenta :
                               facturaDelCobro is int vt ? instantaneaF[vt] : null;
                var conceptoClientes = PolizaIngresosPlan.ConceptoDestino(DestinoCobro.Clientes);
                // The receivable account comes first from the clients line of that entry, then
                // from the franchisee's own receivable account, and finally from the store's
                // CLIENTES role.
                string? cuentaClientes = facturas?.Where(p => p.Concepto == conceptoClientes).Select(p => p.Cuenta).FirstOrDefault();
                // A franchise debt is only used for a collection with neither sale nor invoice.
                DeudaFranquicia? deuda = leido.IdVenta == null && facturaDelCobro == null && deudasFranquicia.TryGetValue(c.IdCliente, out var df) ? df : null;
                cuentaClientes ??= (string.IsNullOrWhiteSpace(deuda?.CuentaCxc) ? null : deuda.CuentaCxc) ?? Cuenta(roles, "CLIENTES");
                var cc = new CuentasCobro(cuentaClientes, Cuenta(roles, "CAJA"), Cuenta(roles, "BANCOS"), Cuenta(roles, "TPV_POR_COBRAR"),
                    Cuenta(roles, "PLATAFORMA_EXTERNA"), Cuenta(roles, "ANTICIPOS_CLIENTES"), Cuenta(roles, "MONEDERO_CLIENTES"),
                    Cuenta(roles, "PUNTOS_CANJEADOS"), Cuenta(roles, "PUNTOS_POR_REDIMIR"));

                // El IVA que este cobro pasa de «por cobrar» a «cobrado».
                var reclasDeVenta = new List<IxriZo.Core.Contabilidad.ReclasificacionIva>();
                // venta is the sale id or, failing that, the invoice id. The totals picked next
                // must match it, sale totals for sales and invoice totals for invoices, or the VAT
                // would be checked against the wrong history.
                int? venta = leido.IdVenta ?? facturaDelCobro;
                var cobradoEnEsta = leido.IdVenta is int ? cobradoAntes : pagadoEnF;
                var ivaEnEsta = leido.IdVenta is int ? reclasAntes : ivaEnF;
                if (facturas != null && venta is int ventaDelCobro)
                {
                    // The base is the sum of charges on the entry's clients lines. IvaQueSeCobra
                    // weighs it against what was paid before and this collection's amount, and the
                    // VAT still pending comes from IvaNoCobradoDeVenta with this document's VAT
                    // history.
                    decimal baseVenta = facturas.Where(p => p.Concepto == conceptoClientes).Sum(p => p.Cargo);
                    foreach (var (tasa, cuentaPendiente, importe) in PolizaCobroClientePlan.IvaQueSeCobra(
                        IvaNoCobradoDeVenta(facturas, ventaDelCobro, ivaEnEsta),
                        baseVenta, cobradoEnEsta.TryGetValue(ventaDelCobro, out var pagadoEnEl) ? pagadoEnEl : 0m, c.Monto))
                        reclasDeVenta.Add(new IxriZo.Core.Contabilidad.ReclasificacionIva(tasa, cuentaPendiente, Cuenta(roles, RolesCuenta.IvaTrasladado(tasa)), importe));
                }
                else if (deuda is not null)
                {
                    // For a franchisee, the debt itself computes the VAT to move, from the
                    // client's collected total, this amount and the VAT already moved per rate.
                    foreach (var (tasa, cuentaPendiente, importe) in deuda.IvaQueSeCobra(
                             cobradoPorFranquicia.TryGetValue(c.IdCliente, out var cobradoF) ? cobradoF : 0m, c.Monto,
                             ivaPorFranquicia.TryGetValue(c.IdCliente, out var ivaF) ? ivaF : null))
                        reclasDeVenta.Add(new IxriZo.Core.Contabilidad.ReclasificacionIva(tasa, cuentaPendiente, Cuenta(roles, RolesCuenta.IvaTrasladado(tasa)), importe));
                }

                // Un cobro sin venta ni factura se reparte como anticipo entre las ventas del cliente con IVA pendiente.
                var aplicaciones = new List<(AplicacionCobroACuenta abono, List<IxriZo.Core.Contabilidad.ReclasificacionIva> reclas)>();
                // Only when advances exist, the collection has no sale, invoice or franchise debt,
                // and its destination moves VAT to collected.
                if (hayAnticipos && leido.IdVenta == null && facturaDelCobro == null && deuda is null
                    && CobroACuentaPlan.PasaIvaACobrado(c.Destino))
                {
                    // Each allocation's VAT triples (rate, pending account, amount) become
                    // reclassifications against the store's VAT-transferred account for that rate.
                    // They are kept per allocation for RegistrarAplicaciones and also added to the
                    // entry's overall list.
                    foreach (var aplicacion in CobroACuentaPlan.Repartir(c.Monto,
                                 VentasPendientesIva(cnn, c, rs.IdRazonSocial, conceptoCliVenta, repartidoEnVista, reclasEnVista, rc, hayCargosIva)))
                    {
                        var reclasAnticipo = aplicacion.Iva.Select(iva => new IxriZo.Core.Contabilidad.ReclasificacionIva(
                            iva.Item1, iva.Item2, Cuenta(roles, RolesCuenta.IvaTrasladado(iva.Item1)), iva.Item3)).ToList();
                        aplicaciones.Add((aplicacion, reclasAnticipo));
                        reclasDeVenta.AddRange(reclasAnticipo);
                    }
                }

                // The points-redemption settings are taken for the collection's year.
                var plan = PolizaCobroClientePlan.Calcular(c, cc, reclasDeVenta, puntosCanje(c.Fecha.Year));
                string folioSql = PolizaCobroClientePlan.Folio(c.IdMovimiento);
                // Si el dinero entró por otra razón social, la póliza se parte en una por cada una con cuentas de partes relacionadas.
                PolizasCruzadas? cruce = null;
                // The split only happens for an entry that will be emitted and whose money came in
                // under another business name; cash-type lines are told apart by EsPartidaDeDinero
                // with the store's roles.
                if (plan.Emite && entroPor is int otra)
                {
                    cruce = IxriZo.Core.Contabilidad.CruceRazonSocial.Partir(plan.Partidas, p => EsPartidaDeDinero(p, roles),
                        new CuentasPartesRelacionadas(Cuenta(roles, "DEUDORES_PARTES_RELACIONADAS"), Cuenta(roles, "ACREEDORES_PARTES_RELACIONADAS")),
                        CuentasDeRazonSocial(cnn, rs.IdRazonSocial), CuentasDeRazonSocial(cnn, otra));
                    // If the split cannot be built, the collection fails with the split's reason
                    // and nothing is registered.
                    if (!cruce.Emite)
                    {
                        r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioSql, c.Fecha, c.Monto, ResultadoRenglon.Fallido, cruce.Motivo, null, 1, leido.IdTienda));
                        continue;
                    }
                }
                if (!plan.Emite)
                {
                    // A zero or negative amount, a collection that is not money, or one whose
                    // destination is the clients account itself is Omitido. Any other refusal is
                    // Fallido, and both use plan.Motivo.
                    bool esNadaQueContar = c.Monto <= 0 || c.NoEsDinero || c.Destino == DestinoCobro.Clientes;
                    r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioSql,
                        c.Fecha, c.Monto, esNadaQueContar ? ResultadoRenglon.Omitido : ResultadoRenglon.Fallido, plan.Motivo, null, 1, leido.IdTienda));
                    continue;
                }
                // For example, a complement from client 15 with reference A7 gives "Complemento de
                // pago de cliente 15 (A7)".
                string nombre = c.Concepto == "ComplementoPago" ? "Complemento de pago" : "Cobro";
                string sufijo = string.IsNullOrWhiteSpace(c.Referencia) ? "" : $" ({c.Referencia.Trim()})";
                string concepto = nombre + " de " + (!string.IsNullOrWhiteSpace(c.Cliente) ? c.Cliente.Trim() : $"cliente {c.IdCliente}") + sufijo;
                // A preview records the row as pending but still falls through to the total
                // updates, so later collections in the same run are planned as if this one were
                // booked.
                if (!escribir)
                {
                    r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioSql, c.Fecha, c.Monto, ResultadoRenglon.PorContabilizar, concepto, null, 1, leido.IdTienda));
                }
                else
                {
                    // With a split, the document book goes under the document's business name, and
                    // the money book under entroPor with its own concept. With allocations,
                    // RegistrarAplicaciones is handed as a callback with this collection and its
                    // allocations.
                    int? idPoliza = RegistrarDocumento("Clientes", "CobroCliente", idMov, folioSql,
                        concepto + rc.EnConcepto(rs.IdRazonSocial, c.Fecha),
                        cruce?.LibroDocumento ?? plan.Partidas, c.Fecha.Date, leido.IdTienda, TipoPoliza.Ingreso,
                        "CobroCliente", r.IdLote, out var folio, rs.IdRazonSocial,
                        cruce is not null ? (cruce.LibroDinero, entroPor!.Value, concepto + rc.EnConcepto(entroPor, c.Fecha) + " — recibido por cuenta de otra razón social") : null,
                        aplicaciones.Count == 0 ? null : (cx, t, i) => RegistrarAplicaciones(cx, t, i, c, aplicaciones));
                    r.Renglones.Add(new RenglonLote("CobroCliente", idMov, folioSql, c.Fecha, c.Monto,
                        idPoliza is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(folio) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                        idPoliza is null ? folio : concepto, idPoliza, 1, leido.IdTienda));
                    // A failed registration skips the total updates, so later collections do not
                    // count this one.
                    if (idPoliza is null) continue;
                }

                // Lo cobrado se suma a lo ya cobrado para los cobros siguientes del mismo periodo.
                if (deuda is not null)
                {
                    // The franchisee's collected total and per-rate VAT grow by this collection
                    // and every reclassification in its list.
                    cobradoPorFranquicia[c.IdCliente] = (cobradoPorFranquicia.TryGetValue(c.IdCliente, out var cobradoAntesF) ? cobradoAntesF : 0m) + c.Monto;
                    if (!ivaPorFranquicia.TryGetValue(c.IdCliente, out var ivaCliente))
                        ivaPorFranquicia[c.IdCliente] = ivaCliente = new Dictionary<decimal, decimal>();
                    foreach (var reclas in reclasDeVenta)
                        ivaCliente[reclas.Tasa] = (ivaCliente.TryGetValue(reclas.Tasa, out var ivaYa) ? ivaYa : 0m) + reclas.Importe;
                }
                foreach (var (aplicada, reclasAplicada) in aplicaciones)
                {
                    // Only allocations of type "Venta" feed the sale totals. Other types only
                    // enter the preview totals.
                    bool esVenta = aplicada.Tipo == "Venta";
                    if (esVenta)
                        cobradoAntes[aplicada.IdVenta] = (cobradoAntes.TryGetValue(aplicada.IdVenta, out var cobradoV) ? cobradoV : 0m) + aplicada.Importe;
                    // While previewing, the allocations also go into the preview totals passed to
                    // VentasPendientesIva.
                    if (!escribir)
                        repartidoEnVista[(aplicada.Tipo, aplicada.IdVenta)] = (repartidoEnVista.TryGetValue((aplicada.Tipo, aplicada.IdVenta), out var repartido) ? repartido : 0m) + aplicada.Importe;
                    foreach (var reclas in reclasAplicada)
                    {
                        if (esVenta)
                            reclasAntes[(aplicada.IdVenta, reclas.Tasa)] = (reclasAntes.TryGetValue((aplicada.IdVenta, reclas.Tasa), out var reclasV) ? reclasV : 0m) + reclas.Importe;
                        if (!escribir)
                            reclasEnVista[(aplicada.Tipo, aplicada.IdVenta, reclas.Tasa)] = (reclasEnVista.TryGetValue((aplicada.Tipo, aplicada.IdVenta, reclas.Tasa), out var reclasVista) ? reclasVista : 0m) + reclas.Importe;
                    }
                }
                if (venta is int ventaCobrada)
                {
                    cobradoEnEsta[ventaCobrada] = (cobradoEnEsta.TryGetValue(ventaCobrada, out var cobradoVenta) ? cobradoVenta : 0m) + c.Monto;
                    foreach (var reclas in reclasDeVenta)
                        ivaEnEsta[(ventaCobrada, reclas.Tasa)] = (ivaEnEsta.TryGetValue((ventaCobrada, reclas.Tasa), out var ivaVenta) ? ivaVenta : 0m) + reclas.Importe;
                }
            }

            // Already-booked collections are grouped per day and store into one YaEstaba row with
            // a daily folio, the summed amount and the count. For example, three collections of
            // 100 at one store on one day give a single row of 300 with count 3.
            foreach ((DateTime inicio, int? tienda, var lote) in ContabilizacionAutomatica.AgruparPorDia(yaAsentados, l => l.Cobro.Fecha, l => l.IdTienda))
                r.Renglones.Add(new RenglonLote("CobroCliente", null, ContabilizacionAutomatica.FolioDia("COB", inicio, tienda), inicio,
                    lote.Sum(l => l.Cobro.Monto), ResultadoRenglon.YaEstaba, $"{lote.Count} cobro(s) ya contabilizado(s).", null, lote.Count, tienda));
}
}
