/*
 * Posts accounting entries for customer credit notes issued between desde and hasta, and records
 * what happened to each note in the Resultado r. Notes that already have a current link in
 * PolizaDocumentos are counted and skipped. Each of the others is traced either to its sale
 * tickets or to a direct invoice. Sale, line, component, merchandise, ledger and payment data are
 * then loaded in batches into dictionaries that the ContextoNotasCredito fills through its
 * callbacks, and the main loop reads those dictionaries afterwards. Each note is then posted,
 * omitted or failed. When escribir is false the loop only reports what it would post.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Inventario;
using IxriZo.CFDI;
using IxriZo.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// The four HashSet&lt;int&gt; parameters hold sale ids (ingresoListo, costoListo) and
    /// direct-invoice ids (facturaListo, facturaCostoListo) whose income or cost counts as already
    /// booked, even when the stored flags say otherwise. inicioVentas and inicioFacturas are the
    /// start dates passed to the classification and direct-invoice checks.
    /// </summary>
    private static void NotasCreditoDeClientes(DateTime desde, DateTime hasta, DateTime? inicioVentas, bool escribir, Resultado r, RazonSocialDeDocumentos rc, HashSet<int> ingresoListo, HashSet<int> costoListo, DateTime? inicioFacturas, HashSet<int> facturaListo, HashSet<int> facturaCostoListo)
    {
        // This single connection serves every query and every call below, and it is disposed when
        // the method returns.
        using var cnn = SqlConnectionFactory.OpenNew();
        // When the probe reports the notes source as not available, the method returns without
        // adding any row to r.
        var o = SondearNotas(cnn);
        if (!o.Disponible) return;

        // IdVenta and IdOrigen are read as nullable ints, and a non-positive value is treated like
        // null further down.
        var notas = new List<(int IdFactura, string Serie, string Folio, int IdCliente, DateTime Fecha,
                              decimal Total, int? IdVenta, int? IdTienda, bool Cancelada, int? IdOrigen)>();
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.NotasCredito(o), cnn)
            { CommandTimeout = 120 })
        {
            // Rango binds the desde/hasta bounds that the notes query uses.
            Rango(cmd, desde, hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                notas.Add((Convert.ToInt32(rd["IdFactura"]), rd["Serie"]?.ToString()?.Trim() ?? "",
                           rd["Folio"]?.ToString()?.Trim() ?? "", Convert.ToInt32(rd["IdCliente"]),
                           Convert.ToDateTime(rd["Fecha"]), Convert.ToDecimal(rd["Total"]), Int(rd["IdVenta"]),
                           Int(rd["IdTienda"]), Convert.ToBoolean(rd["Cancelada"]), Int(rd["IdOrigen"])));
        }
        // An empty result returns early, so neither the link query nor any batch query runs.
        if (notas.Count == 0) return;

        // Ids of notes that already have a current póliza link; the main loop counts these in
        // yaHechas instead of posting them again.
        var ligas = new HashSet<int>();
        using (var cmd = new SqlCommand(@"
SELECT pd.IdDocumento AS IdDocumento FROM dbo.PolizaDocumentos pd WHERE pd.TipoDocumento = @t AND pd.Vigente = 1", cnn))
        {
            cmd.Parameters.AddWithValue("@t", "NotaCreditoCliente");
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ligas.Add(Convert.ToInt32(rd["IdDocumento"]));
        }

        // Each note gets an entry, possibly an empty list. A positive IdVenta gives exactly one
        // ticket. Otherwise, the sales of its origin invoice are used, with non-positive and
        // repeated ids removed. An empty list later selects the direct-invoice path.
        var ticketsDe = new Dictionary<int, List<int>>();
        foreach (var n in notas)
        {
            var ids = new List<int>();
            if (n.IdVenta is { } v && v > 0) ids.Add(v);
            else if (n.IdOrigen is { } f && f > 0)
                ids.AddRange(VentaFacturadaService.VentasDeFactura(cnn, null, f).Where(x => x > 0).Distinct());
            ticketsDe[n.IdFactura] = ids;
        }

        // The union of every note's tickets, so that each sale is loaded only once, however many
        // notes share it.
        var tickets = ticketsDe.Values.SelectMany(x => x).Distinct().ToList();
        // Origin invoices of notes without a positive IdVenta are the candidates for the
        // direct-invoice path; only those that LeerFacturasOrigen returns are used later.
        var facturasDeNota = notas.Where(x => x.IdVenta is null or <= 0 && x.IdOrigen is not null).Select(x => x.IdOrigen!.Value).Distinct().ToList();
        var facturaDirecta = LeerFacturasOrigen(cnn, facturasDeNota);
        var mercFacturaDirecta = LeerMercanciaDeNotasDeFacturas(cnn, facturaDirecta.Keys.ToList());
        // Client payments are read only when at least one direct invoice was found; otherwise the
        // lookup is an empty dictionary.
        var abonosFD = facturaDirecta.Count > 0
            ? LeerAbonosDeFacturas(cnn, o, notas.Select(x => x.IdCliente).Distinct().ToList()) : new();
        var od = SondearDevoluciones(cnn);

        // The fields are filled from IdCaja, IngresoEnLibro and CostoEnLibro in that order into
        // idCfdi, aCredito and noCobrado, so those three names do not describe their contents.
        var venta = new Dictionary<int, (string Folio, DateTime Fecha, bool Cancelada, int? Tienda, int? idCfdi, bool aCredito, bool noCobrado)>();
        var renglones = new Dictionary<int, List<RenglonVendido>>();
        var componentes = new Dictionary<int, List<ComponenteVendido>>();
        var libro = new Dictionary<int, List<MovimientoCuentaVenta>>();
        var mercancia = new Dictionary<int, List<(int IdMovimiento, PiezaDevuelta Pieza, int? Tienda)>>();
        var esq = PolizaPeriodoService.LeerEsquema(cnn);
        // Las ventas, renglones, componentes, mercancía, libro y abonos de las notas los lee el
        // contexto de las notas de crédito (.ContextosPorFlujo), con el SQL de IxriZo.Core.
        var abono = new Dictionary<int, (decimal Abonado, DateTime Ultimo)>();
        var leer = new ContextoNotasCredito { cnn = cnn, r = r, od = od, o = o, esq = esq, venta = venta, renglones = renglones,
            componentes = componentes, mercancia = mercancia, libro = libro, abono = abono };
        // With no tickets, every ticket-keyed dictionary stays empty and only direct-invoice notes
        // can proceed.
        if (tickets.Count > 0)
        {
            // La caja de la venta va en el lugar que DeVenta lee como caja.
            PorLotes(cnn, tickets, l => ContabilizacionAutomaticaSql.VentasDevueltas(od, l),
                rd => venta[Convert.ToInt32(rd["IdVenta"])] = (rd["Folio"]?.ToString()?.Trim() ?? "",
                    Convert.ToDateTime(rd["Fecha"]), Convert.ToBoolean(rd["Cancelada"]),
                    Int(rd["IdTienda"]), Int(rd["IdCaja"]), Convert.ToBoolean(rd["IngresoEnLibro"]),
                    Convert.ToBoolean(rd["CostoEnLibro"])),
                cmd => { cmd.Parameters.AddWithValue("@ti", "Venta"); cmd.Parameters.AddWithValue("@tc", "VentaCosto"); });
            // Lines, components and merchandise are loaded only when the returns probe is
            // available, and components and merchandise also depend on their own probe flags.
            if (od.Disponible)
            {
                PorLotes(cnn, tickets, leer.SqlRenglones, leer.LeerRenglon);
                if (od.Compuesto)
                    PorLotes(cnn, tickets, ContabilizacionAutomaticaSql.ComponentesVendidos, leer.LeerComponente);
                if (o.ObservacionesKardex)
                    PorLotes(cnn, tickets, leer.SqlMercancia, leer.LeerMercancia);
            }
            if (od.Cuenta)
                PorLotes(cnn, tickets, leer.SqlLibro, leer.LeerLibro);
        }

        // Payments are fetched by client, but the loop reads the abono dictionary by note id,
        // giving the amount credited and the latest date.
        if (o.ObservacionesCuenta)
            PorLotes(cnn, notas.Select(x => x.IdCliente).ToList(), leer.SqlAbonos, leer.LeerAbono);

        // Period ranges used by Clasificar to tell whether a sale's income and cost fall in a
        // period that is open for posting.
        var rangosIngreso = LeerRangosDePeriodo(cnn, "Ingresos", "PeriodoVentas");
        var rangosCosto = LeerRangosDePeriodo(cnn, "Costo", "PeriodoCosto");

        var impuestos = new Dictionary<int, (IReadOnlyList<ImpuestoTrasladado> Iva, IReadOnlyList<ImpuestoTrasladado> Ieps, string Aviso)>();
        var tasasIva = new SortedSet<decimal>();
        var tasasIeps = new SortedSet<decimal>();
        var clasesIva = new Dictionary<int, IReadOnlyList<BaseClaseIva>>();

        // Cancelled notes are skipped here and get no impuestos entry. This is only safe because
        // the loop leaves cancelled notes before the impuestos lookup.
        foreach (var n in notas.Where(x => !x.Cancelada))
        {
            // When the stamped XML cannot be read, the note keeps empty tax lists and a warning.
            // The non-empty Aviso later makes the note fail instead of being split at no rate.
            var comp = CfdiRepresentacionImpresa.Leer(CFDIService.LeerXmlTimbradoFactura(n.IdFactura));
            if (comp is not null) clasesIva[n.IdFactura] = ClasificacionIvaVenta.DelComprobante(comp);
            var deNota = comp is null
                ? ((IReadOnlyList<ImpuestoTrasladado>)Array.Empty<ImpuestoTrasladado>(),
                   (IReadOnlyList<ImpuestoTrasladado>)Array.Empty<ImpuestoTrasladado>(),
                   (string)"No se encontró el XML timbrado de la nota: no se sabe a qué tasa partirla. Capture su póliza a mano.")
                : PolizaNotaCreditoClientePlan.ImpuestosDelComprobante(comp, "la nota");
            impuestos[n.IdFactura] = deNota;
            // The rates are gathered across all notes and handed to ctxNotas, which receives them
            // when the context is created before any account lookup.
            foreach (var it in deNota.Item1) tasasIva.Add(it.Tasa);
            foreach (var it in deNota.Item2) tasasIeps.Add(it.Tasa);
        }

        // Accounts per store, shared by every note in the loop so that each store is resolved
        // once.
        var cache = new Dictionary<int, (CuentasIngresos Ingresos, CuentasCosto Costo)>();
        // Las cuentas de cada tienda (con las de devoluciones en lugar de las de ventas) las lee
        // el contexto de las notas de crédito.
        var ctxNotas = new ContextoNotasCredito { cnn = cnn, r = r, cache = cache, tasasIva = tasasIva, tasasIeps = tasasIeps };
        (CuentasIngresos Ingresos, CuentasCosto Costo) ObtenerCuentas(SqlConnection c, Dictionary<int, (CuentasIngresos, CuentasCosto)> cc, int? t) => ctxNotas.Cuentas(t);
        int yaHechas = 0;
        foreach (var n in notas)
        {
            string folioNota = (n.Serie + n.Folio).Trim();
            decimal abonado = abono.TryGetValue(n.IdFactura, out var ab) ? ab.Abonado : 0m;
            // The link check comes before the cancellation check, so a note that was cancelled
            // after being posted counts as already done rather than omitted.
            if (ligas.Contains(n.IdFactura))
            { yaHechas++; continue; }
            if (n.Cancelada)
            { r.Anotar(ResultadoRenglon.Omitido, "La nota se canceló antes de contabilizarse: no hay nada que asentar.", detalle: folioNota); continue; }
            // The moment is the last payment date when a payment exists, otherwise the note date;
            // it limits which payments reduce the live credit below.
            var momento = abono.TryGetValue(n.IdFactura, out var a2) ? a2.Ultimo : n.Fecha;
            var ids = ticketsDe[n.IdFactura];
            string serie, folio;
            ResolucionRazonSocial rs;
            int? tienda;
            decimal notaTotal;
            List<TicketDeNota> tickt;
            // Starts true and can only be turned off, so one ticket without booked cost removes
            // cost from the whole note.
            bool ConCosto = true;
            if (ids.Count == 0)
            {
                // Factura directa: la nota es de una factura que no pasó por punto de venta; la de origen va por
                // la liga entre FACTURAS y no tiene ticket que la amarre.
                if (n.IdOrigen is not { } idOrigen || !facturaDirecta.TryGetValue(idOrigen, out var origen))
                { r.Anotar(ResultadoRenglon.Fallido, "La nota no es de un ticket ni de una factura directa (o su factura de origen no se encontró): capture su póliza a mano.", detalle: folioNota); continue; }
                if (origen.Cancelada)
                { r.Anotar(ResultadoRenglon.Omitido, $"La factura directa {origen.Folio} se canceló: su cancelación revierte lo que quedó en el libro.", detalle: folioNota); continue; }
                // An origin invoice with no stored entry that was not posted in this run fails the
                // note. The message depends on whether the invoice date is on or after
                // inicioFacturas, which tells apart a day still to be posted from an invoice
                // automatic posting never handles.
                if (origen.Asiento.Length == 0 && !facturaListo.Contains(origen.IdFactura))
                {
                    bool ejec = inicioFacturas is { } fec && origen.Fecha.Date >= fec.Date;
                    r.Anotar(ResultadoRenglon.Fallido, ejec
                        ? $"Su factura directa {origen.Folio} todavía no está contabilizada: la nota revertiría un ingreso que el libro no tiene. Contabilice ese día y vuelva a correr éste."
                        : $"La nota es de la factura directa {origen.Folio}, que la contabilización automática no asienta (es anterior a la fecha de inicio de «Facturas directas», o ésta no se ha capturado): capture la póliza de la nota a mano, como la de su factura.", detalle: folioNota);
                    continue;
                }
                folio = origen.Folio; serie = $"de la factura directa {origen.Folio}"; ConCosto = origen.ConCosto || facturaCostoListo.Contains(origen.IdFactura);
                // The legal entity comes from the invoice's link and falls back to the principal
                // one.
                rs = new ResolucionRazonSocial(rc.DeLiga(cnn, "FacturaDirecta", origen.IdFactura) ?? rc.Rs.Principal, null, null);
                tienda = n.IdTienda;
                // The amount to reverse is the credit recorded in the invoice's stored entry minus
                // the payments applied up to the moment chosen above.
                decimal creditoFacturado = PolizaFacturaDirectaPlan.CreditoDe(ContabilizacionAutomatica.Deserializar(origen.Asiento));
                notaTotal = PolizaFacturaDirectaPlan.CreditoVivo(creditoFacturado, abonosFD.TryGetValue(origen.IdFactura, out var ab1) ? ab1 : null, momento);
                var merc = mercFacturaDirecta.TryGetValue(n.IdFactura, out var m) ? m : new List<(int IdArticulo, decimal Cantidad, int? IdAlmacen)>();
                // A warehouse is set only when every merchandise row shares it; rows from
                // warehouses 3 and 5, for example, give null.
                tickt = merc.Count == 0 ? new List<TicketDeNota>() : new()
                {
                    new(origen.IdFactura, origen.Folio, merc.Select(x => new PiezaDevuelta(x.IdArticulo, null, x.Cantidad)).ToList(),
                        PolizaFacturaDirectaPlan.RenglonesDeCosto(origen.Salidas), Array.Empty<ComponenteVendido>(),
                        merc.Select(x => x.IdAlmacen).Distinct().Count() == 1 ? merc[0].IdAlmacen : null)
                };
            }
            else
            {
                // Any ticket missing from the loaded sales fails the whole note, which also makes
                // the venta[x] lookups below safe.
                if (ids.Any(x => !venta.ContainsKey(x)))
                { r.Anotar(ResultadoRenglon.Fallido, "Un ticket de la factura de origen ya no está en la base: capture su póliza a mano.", detalle: folioNota); continue; }
                // Una nota de crédito puede abarcar varios tickets: basta que uno deba esperar para que la nota
                // espere; si no, basta que uno se haya cancelado para que no haya nada que asentar.
                var accion = AccionDevolucion.Asentar;
                // EsperaSuVenta outranks VentaCancelada, which outranks Asentar, whatever order
                // the tickets come in. For example, one cancelled ticket and one still unposted
                // ticket give EsperaSuVenta.
                foreach (var x in ids)
                {
                    var v2 = venta[x];
                    // The booked flag combines the stored ledger flag with this run's set, so a
                    // sale posted earlier in the same run counts as booked.
                    var ec = ContabilizacionAutomatica.Clasificar(v2.Fecha, false, v2.aCredito || ingresoListo.Contains(x), inicioVentas, rangosIngreso);
                    var ed = ContabilizacionAutomatica.Clasificar(v2.Fecha, false, v2.noCobrado || costoListo.Contains(x), inicioVentas, rangosCosto);
                    var (acc, conCosto) = PolizaDevolucionVentaPlan.Decidir(v2.Cancelada, ec, ed);
                    if (acc == AccionDevolucion.EsperaSuVenta)
                        accion = acc;
                    else if (acc == AccionDevolucion.VentaCancelada && accion == AccionDevolucion.Asentar)
                        accion = acc;
                    ConCosto &= conCosto;
                }
                folio = string.Join(", ", ids.Select(x => venta[x].Folio));
                serie = $"del ticket {folio}";
                if (accion == AccionDevolucion.EsperaSuVenta)
                {
                    r.Anotar(ResultadoRenglon.Fallido, $"Su venta (ticket {folio}) todavía no está contabilizada: la nota revertiría un ingreso que el libro no tiene. Contabilice ese día y vuelva a correr éste.", detalle: folioNota);
                    continue;
                }
                if (accion == AccionDevolucion.VentaCancelada)
                {
                    r.Anotar(ResultadoRenglon.Omitido, $"El ticket {folio} se canceló: su cancelación revierte lo que quedó de la venta.", detalle: folioNota);
                    continue;
                }
                // The legal entity and fallback store are taken from the first ticket only.
                var v = venta[ids[0]];
                rs = rc.DeVenta(cnn, ids[0], v.idCfdi, v.Tienda, v.Fecha);
                tienda = n.IdTienda ?? v.Tienda;
                // This is n.Total taken once, however many tickets the note spans.
                notaTotal = n.Total;
                // Merchandise is keyed by note id and grouped by movement. Each movement id is
                // then used to look up a sale in venta, renglones and componentes. A missing sale
                // gives an empty folio or empty lists rather than an error.
                tickt = mercancia.TryGetValue(n.IdFactura, out var sal) ? sal.GroupBy(x => x.IdMovimiento)
                    .Select(g => new TicketDeNota(g.Key, venta.TryGetValue(g.Key, out var vt) ? vt.Folio : "",
                        g.Select(x => x.Pieza).ToList(),
                        renglones.TryGetValue(g.First().IdMovimiento, out var rv) ? rv : new List<RenglonVendido>(),
                        componentes.TryGetValue(g.First().IdMovimiento, out var cv) ? cv : new List<ComponenteVendido>(),
                        g.Select(x => x.Tienda).Distinct().Count() == 1 ? g.First().Tienda : null)).ToList()
                    : new();
            }
            var imp = impuestos[n.IdFactura];
            // A non-empty Aviso is the missing-XML warning or one returned by
            // ImpuestosDelComprobante, and either one stops the note.
            if (imp.Aviso.Length > 0)
            { r.Anotar(ResultadoRenglon.Fallido, imp.Aviso, detalle: folioNota); continue; }
            // Legal-entity warnings are recorded even when the resolution then fails.
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta)
            { r.Anotar(ResultadoRenglon.Fallido, rs.Error!, detalle: folioNota); continue; }
            var ctas = ObtenerCuentas(cnn, cache, tienda);
            // A nonzero payment needs the Ventas account, which for notes holds the returns
            // account, so the note fails instead of posting without it.
            if (abonado != 0 && ctas.Ingresos.Ventas.Length == 0)
            { r.Anotar(ResultadoRenglon.Fallido, "Falta capturar la cuenta de Devoluciones y notas de crédito sobre ventas (rol DEVOLUCIONES_VENTAS): la nota no se asienta contra Ventas ni contra Descuentos.", tienda: tienda); continue; }
            var plan = PolizaNotaCreditoClientePlan.Construir(new NotaCreditoClienteContable(n.IdFactura, folioNota,
                n.Fecha.Date, tienda, folio, n.Total, imp.Iva, imp.Ieps, abonado, notaTotal, tickt,
                clasesIva.TryGetValue(n.IdFactura, out var cls) ? cls : null), ctas.Ingresos, ctas.Costo);
            // Repeated warnings from several notes are added only once.
            foreach (var av in plan.Avisos)
                if (!r.Avisos.Contains(av)) r.Avisos.Add(av);
            if (!plan.Emite)
            {
                // O el comprobante era el de una devolución que ya asentó su propia póliza, o no había nada
                // que revertir: se despacha sin movimiento.
                bool esDuplicada = plan.Motivo == "La nota no abonó la cuenta del cliente ni regresó mercancía: es el comprobante fiscal de una devolución que ya asentó su propia póliza (o de algo que ya se había regresado). No lleva póliza."
                                   || plan.Motivo == "La devolución no regresó dinero ni costo: no hay nada que asentar.";
                r.Anotar(esDuplicada ? ResultadoRenglon.Omitido : ResultadoRenglon.Fallido, plan.Motivo, tienda: tienda);
                continue;
            }
            var doc = plan.Ingreso;
            // Si el costo de la venta original no está en el libro, la póliza asienta solo el dinero y se avisa
            // de que el costo de lo que regresó no vuelve al inventario.
            var costoNOta = ConCosto ? plan.Costo : Array.Empty<PartidaIngreso>();
            // The warning is raised only when the plan actually produced cost entries that are
            // being dropped.
            if (!ConCosto && plan.Costo.Count > 0)
                r.Avisos.Add($"Nota de crédito {folioNota}: el costo de su venta ({(ids.Count == 0 ? "factura directa" : "ticket")} {folio}) " +
                    "no está en el libro, así que el costo de lo que regresó con ella tampoco vuelve al inventario en su póliza.");
            // This check also covers a plan whose income part is empty and whose cost was dropped
            // because ConCosto was false.
            if (doc.Count == 0 && costoNOta.Count == 0)
            { r.Anotar(ResultadoRenglon.Omitido, "La devolución no regresó dinero ni costo: no hay nada que asentar.", tienda: tienda); continue; }
            // The two parts are combined into one entry, while each part is still linked
            // separately under its own document type below.
            var suma = ContabilizacionAutomatica.Sumar(new[] { doc, costoNOta });
            // The entity suffix depends on the legal entity and the note date, which keeps folios
            // apart between entities.
            var folioPoliza = PolizaNotaCreditoClientePlan.Folio(n.Serie, n.Folio) + rc.Sufijo(rs.IdRazonSocial, n.Fecha);
            var concepto = $"Nota de crédito {folioNota} {serie}{(tienda is { } nn ? $", tienda {nn}" : "")}" + rc.EnConcepto(rs.IdRazonSocial, n.Fecha);
            // In a dry run the note is only reported as pending, and nothing is linked, so a later
            // run with escribir set will post it.
            if (!escribir)
            { r.Anotar(ResultadoRenglon.PorContabilizar, concepto, tienda: tienda, origen: folioPoliza); continue; }
            // A null result fails the note with the returned mark as its message; otherwise
            // YaEstaba on the mark tells an existing póliza apart from a new one.
            var p = RegistrarConLigas("NotaCreditoCliente", n.IdFactura, folioPoliza, concepto, suma,
                "NotaCreditoCliente", doc, "NotaCreditoClienteCosto", costoNOta, n.Fecha.Date, tienda,
                TipoPoliza.Diario, r.IdLote, out var marca, rs.IdRazonSocial);
            r.Anotar(p is null ? ResultadoRenglon.Fallido : PolizaLibro.YaEstaba(marca) ? ResultadoRenglon.YaEstaba : ResultadoRenglon.Contabilizado,
                p is null ? marca : concepto, tienda: tienda, origen: folioPoliza, idPoliza: p);
        }

        // Notes skipped through existing links are reported as a single summary row carrying their
        // count, not one row per note.
        if (yaHechas > 0)
            r.Renglones.Add(new RenglonLote("NotaCreditoCliente", null, "NC", hasta, 0m,
                ResultadoRenglon.YaEstaba, $"{yaHechas} nota(s) de crédito ya contabilizada(s).", null, yaHechas, null));
    }
}
