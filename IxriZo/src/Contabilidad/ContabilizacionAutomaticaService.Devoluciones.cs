/*
 * Posts accounting entries for customer returns whose movements fall between desde and hasta,
 * covering both returns tied to a sale ticket and returns without one. One connection is opened
 * for the whole run and disposed in finally, even on the early returns. The flags on the probe
 * result o decide which optional queries run. Everything about the affected sales is loaded in
 * batches through PorLotes: their returned pieces, header data, sold lines, components, the money
 * given back and the account ledger. Each return is then walked in date order and checked. A
 * return that cannot be posted gets a warning through Avisar, and the rest go to
 * AsentarDevolucion. Returns that already carry a current policy are collected and reported as one
 * batch row per day and store.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Core.Contabilidad;
using IxriZo.Cajas;
using IxriZo.Helpers;
using static IxriZo.Core.Ventas.PrecioAlCliente;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// ingresoListo and costoListo hold sale ids to treat as already booked, in addition to the
    /// flags read from the database. escribir is only passed on to Avisar and AsentarDevolucion.
    /// </summary>
    static void DevolucionesDeVentas(DateTime desde, DateTime hasta, DateTime? inicioVentas,
        bool escribir, Resultado r, RazonSocialDeDocumentos rc,
        HashSet<int> ingresoListo, HashSet<int> costoListo)
    {
        SqlConnection cnn = SqlConnectionFactory.OpenNew();
        try
        {
        // When the probe reports returns as unavailable, the method ends without reporting
        // anything.
        var o = SondearDevoluciones(cnn);
        if (!o.Disponible)
            return;

        var piezas = new List<PiezaKardex>();
        // Only pieces whose movements fall in the range are read here. They decide which sales are
        // examined and whether the no-ticket path runs.
        using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.DevolucionesPiezas(o), cnn))
        {
            cmd.CommandTimeout = 120;
            Rango(cmd, desde, hasta);
            using (SqlDataReader rd = cmd.ExecuteReader())
                while (rd.Read())
                    piezas.Add(LeerPiezaKardex(rd));
        }
        if (piezas.Count == 0)
            return;

        // A piece whose sale id is missing, zero or negative is a return without ticket. The
        // no-ticket query further down runs only when at least one such piece exists.
        bool hayDevServicio = piezas.Any(p => !p.IdVenta.HasValue || p.IdVenta.Value <= 0);
        List<int> idVentas = piezas.Where(p => p.IdVenta.HasValue && p.IdVenta.Value > 0)
            .Select(p => p.IdVenta.Value).Distinct().ToList();
        var todas = new List<PiezaKardex>();
        // This reads every returned piece of those sales, not just the ones in range, so earlier
        // returns of the same sale are grouped too. The main loop filters by date later.
        PorLotes(cnn, idVentas, l => ContabilizacionAutomaticaSql.DevolucionesPiezasDeVentas(o, l),
            rd => todas.Add(LeerPiezaKardex(rd)));
        // Pieces are grouped per sale and then by folio. Pieces without a folio are grouped by day
        // as "@yyyyMMdd", so two unfoliated pieces of sale 7 on the same day form one return. Each
        // sale's list is sorted by start date, then by first movement id.
        Dictionary<int, List<DevolucionLeida>> porVenta = todas.Where(p => p.IdVenta is > 0).GroupBy(p => p.IdVenta!.Value)
            .ToDictionary(g => g.Key, g => g.GroupBy(p => p.Folio.Length > 0 ? p.Folio
                : "@" + p.Fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
                .Select(f => new DevolucionLeida(g.Key, f.First().Folio, f.OrderBy(x => x.Id).ToList()))
                .OrderBy(x => x.Inicio).ThenBy(x => x.IdPrimero).ToList());

        DevolucionLeida? DevolucionDelDia(int idVenta, DateTime fecha) =>
            porVenta.TryGetValue(idVenta, out List<DevolucionLeida>? devoluciones)
                ? devoluciones.FirstOrDefault(x => x.Inicio == fecha) : null;

        // This holds header data for each sale touched by a return. A sale missing from it is
        // treated later as deleted from the database.
        var venta = new Dictionary<int, (string Folio, DateTime Inicio, bool Cancelada,
            int? IdTienda, int? IdCaja, bool IngresoListo, bool CostoListo)>();
        PorLotes(cnn, idVentas, l => ContabilizacionAutomaticaSql.VentasDevueltas(o, l), rd => LeerVentaDevuelta(rd, venta), cmd =>
        {
            cmd.Parameters.AddWithValue("@ti", "Venta");
            cmd.Parameters.AddWithValue("@tc", "VentaCosto");
        });

        var esq = PolizaPeriodoService.LeerEsquema(cnn);
        var catalogo = PolizaPeriodoService.LeerTasasConocidas(cnn, esq);
        var tasasIva = new SortedSet<decimal>();
        var tasasIeps = new SortedSet<decimal>();
        var renglones = new Dictionary<int, List<RenglonVendido>>();
        var sinTasa = new HashSet<int>();
        // Sales whose tax matches no rate in the catalog land in sinTasa and are refused later.
        // Every IVA and IEPS rate seen is added to the two sets, which are later handed to
        // CuentasDeDevolucion.
        PorLotes(cnn, idVentas, l => ConsultaRenglonesVenta(o, esq, l),
            rd => LeerRenglonVendido(rd, catalogo, sinTasa, tasasIva, tasasIeps, renglones));

        // These collections describe returns without ticket and are keyed by IdPrimero, the lowest
        // movement id of the return.
        var devolucionesSinTicket = new List<DevolucionLeida>();
        var rendiblesDevolucion = new Dictionary<long, List<RenglonVendido>>();
        var problemasDevolucion = new Dictionary<long, string>();
        var sinPrecioPieza = new HashSet<long>();
        if (hayDevServicio)
        {
            var lecturas = new List<(PiezaKardex P, PiezaSinTicket Sin)>();
            using (var cmd = new SqlCommand(ContabilizacionAutomaticaSql.RenglonesSinTicket(o), cnn))
            {
                cmd.CommandTimeout = 120;
                Rango(cmd, desde, hasta);
                using (SqlDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        PiezaKardex p = LeerPiezaKardex(rd);
                        // D turns a NULL price or cost into null, and RenglonSinTicket receives
                        // that null.
                        lecturas.Add((p, new PiezaSinTicket(p.IdArticulo, p.Cantidad,
                            D(rd["PrecioVenta"]), D(rd["CostoPromedio"]), D(rd["CostoUltimo"]))));
                    }
            }
            // Pieces with a folio are grouped by folio. Unlike the sale-linked grouping, each
            // unfoliated piece becomes its own return, keyed by "@" plus its id.
            foreach (IGrouping<string, (PiezaKardex P, PiezaSinTicket Sin)> g in lecturas
                .GroupBy(f => f.P.Folio.Length > 0 ? f.P.Folio : "@" + f.P.Id.ToString(CultureInfo.InvariantCulture)))
            {
                var dev = new DevolucionLeida(0, g.First().P.Folio,
                    g.Select(f => f.P).OrderBy(x => x.Id).ToList());
                devolucionesSinTicket.Add(dev);
                var piezasSoloPrecio = new List<RenglonVendido>();
                // A return with no folio is marked as a problem from the start, but its pieces are
                // still read so that rates and missing prices are recorded.
                string? qMotivoSoloPrecio = dev.Folio.Length == 0
                    ? "su renglón del kardex no trae folio, así que su dinero no se puede reconocer" : null;
                // Because of ??=, the first reason found is the one kept. A piece that fails is
                // skipped, but the remaining pieces are still processed.
                foreach ((PiezaKardex P, PiezaSinTicket Sin) f in g)
                {
                    // Missing prices are recorded before the compound and unreadable checks, so
                    // even skipped pieces count.
                    if (f.Sin.PrecioUnitario == null) sinPrecioPieza.Add(dev.IdPrimero);
                    if (f.P.IdCompuesto is not null)
                    {
                        qMotivoSoloPrecio ??= "regresó un artículo compuesto por piezas y no se sabe " +
                            "cuánto vale cada una";
                        continue;
                    }
                    ArticuloSnapshot art = ArticuloCache.Obtener(f.P.IdArticulo);
                    if (!art.Leido)
                    {
                        qMotivoSoloPrecio ??= $"no se pudo leer el artículo {f.P.IdArticulo} para saber su tasa";
                        continue;
                    }
                    // An article with no IVA rate in its schema uses 0. IEPS is 0 when the article
                    // has none.
                    var tasas = TasasDelArticulo(true, true, art.ObjetoImp,
                        art.TasaIvaEsquema ?? 0m, art.IepsEsCuota,
                        art.TieneIeps ? art.IepsTasaOCuota : 0m);
                    RenglonVendido renglon = PolizaDevolucionVentaPlan.RenglonSinTicket(f.Sin, tasas, art.Exento,
                        catalogo, out string? motivo);
                    if (motivo != null) { qMotivoSoloPrecio ??= motivo; continue; }
                    foreach (ImpuestoTrasladado i in renglon.Iva) tasasIva.Add(i.Tasa);
                    foreach (ImpuestoTrasladado i in renglon.Ieps) tasasIeps.Add(i.Tasa);
                    piezasSoloPrecio.Add(renglon);
                }
                // The list is stored even when a problem was found, and it may be empty.
                rendiblesDevolucion[dev.IdPrimero] = piezasSoloPrecio;
                // Every path that skips a piece leaves a reason here. So a return without a
                // problem entry has one priced line for each of its pieces.
                if (qMotivoSoloPrecio != null) problemasDevolucion[dev.IdPrimero] = qMotivoSoloPrecio;
            }
        }

        var componentes = new Dictionary<int, List<ComponenteVendido>>();
        if (o.Compuesto)
            PorLotes(cnn, idVentas, ContabilizacionAutomaticaSql.ComponentesVendidos, rd => LeerComponenteVendido(rd, componentes));

        // These lookups are what AgregarReintegro needs to classify each cash movement.
        var flags = FormasPagoFlags.Catalogo().ToDictionary(f => f.Id, f => f);
        var bancos = PolizaPeriodoService.CuentasBancariasContables(cnn);
        var metodoPuntos = ContabilidadPuntosConfig.Lector();
        var factorCanje = ContabilidadPuntosConfig.LectorCanje();
        // El dinero de cada devolución (caja, abono a cuenta o vale) y el libro de la cuenta de
        // sus ventas, con los lectores de .LecturaDevoluciones.
        DevolucionLeida? DeVenta(SqlDataReader rd) => DevolucionDeVenta(porVenta, Convert.ToInt32(rd["IdVenta"]), Convert.ToDateTime(rd["Fecha"]));
        // Each money source is queried only when its flag on o is set. Amounts are rounded to two
        // decimals before being added; Math.Round on decimal rounds to even, so 35.125 becomes
        // 35.12.
        if (o.CajaMovs)
            PorLotes(cnn, idVentas, ContabilizacionAutomaticaSql.ReintegrosCaja,
                rd => AgregarReintegro(DeVenta(rd), rd, flags, bancos, metodoPuntos, factorCanje));
        if (o.Cuenta)
            PorLotes(cnn, idVentas, l => ContabilizacionAutomaticaSql.ReintegrosCuenta(o, l),
                rd => AgregarAbonoACuenta(DeVenta(rd), Math.Round(Convert.ToDecimal(rd["Monto"]), 2)));
        if (o.Monedero)
            PorLotes(cnn, idVentas, ContabilizacionAutomaticaSql.ReintegrosVale,
                rd => AgregarVale(DeVenta(rd), Math.Round(Convert.ToDecimal(rd["Monto"]), 2)));
        var libro = new Dictionary<int, List<MovimientoCuentaVenta>>();
        if (o.Cuenta)
            PorLotes(cnn, idVentas, l => ContabilizacionAutomaticaSql.LibroDeVentas(o, l), rd => LeerMovimientoLibro(rd, libro));

        // Only no-ticket returns with a positive id that fits in int can be matched to money rows.
        // An oversized id is left out here and fails in its loop below.
        Dictionary<int, DevolucionLeida> porClave = devolucionesSinTicket
            .Where(x => x.IdPrimero > 0 && x.IdPrimero <= int.MaxValue)
            .ToDictionary(x => (int)x.IdPrimero);
        if (porClave.Count > 0)
        {
            var cs2 = porClave.Keys.ToList();
            if (o.CajaMovs)
                PorLotes(cnn, cs2, ContabilizacionAutomaticaSql.ReintegrosCajaSinTicket,
                    rd => AgregarReintegro(DevolucionPorClave(porClave, rd), rd, flags, bancos, metodoPuntos, factorCanje));
            // The account and voucher queries for returns without ticket depend on their own
            // flags, CuentaDevolucion and MonederoDevolucion. The cash query reuses CajaMovs.
            if (o.Cuenta && o.CuentaDevolucion)
                PorLotes(cnn, cs2, l => ContabilizacionAutomaticaSql.ReintegrosCuentaSinTicket(o, l),
                    rd => AgregarAbonoACuenta(DevolucionPorClave(porClave, rd), Math.Round(Convert.ToDecimal(rd["Monto"]), 2)));
            if (o.MonederoDevolucion)
                PorLotes(cnn, cs2, ContabilizacionAutomaticaSql.ReintegrosValeSinTicket,
                    rd => AgregarVale(DevolucionPorClave(porClave, rd), Math.Round(Convert.ToDecimal(rd["Monto"]), 2)));
        }

        var asentadasRepo = new HashSet<int>();
        // This collects ids of inventory movements that already have a current (Vigente = 1)
        // "DevolucionVenta" policy. Dates are compared as DATE, so both end days count in full.
        // These returns are reported as already posted instead of being posted again.
        using (var cmd = new SqlCommand(@"
SELECT pd.IdDocumento AS IdDocumento, pd.IdPoliza AS IdPoliza
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_inventario mi ON mi.id = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
   AND CAST(mi.fecha AS DATE) BETWEEN @desde AND @hasta", cnn))
        {
            cmd.Parameters.AddWithValue("@t", "DevolucionVenta");
            Rango(cmd, desde, hasta);
            using (SqlDataReader rd = cmd.ExecuteReader())
                while (rd.Read())
                    asentadasRepo.Add(Convert.ToInt32(rd["IdDocumento"]));
        }

        // These period ranges are what Clasificar compares a sale's date against, one set for
        // income and one for cost.
        var rangosIngresos = LeerRangosDePeriodo(cnn, "Ingresos", "PeriodoVentas");
        var rangosCosto = LeerRangosDePeriodo(cnn, "Costo", "PeriodoCosto");
        var cache = new Dictionary<int, (CuentasIngresos Ing, CuentasCosto Cos)>();

        (CuentasIngresos Ing, CuentasCosto Cos) CuentasDeTienda(int? idTienda)
        {
            // Returns with no store share key 0 in the cache. The cache and the rate sets
            // collected above are handed to CuentasDeDevolucion when a store is not yet cached.
            int clave = idTienda ?? 0;
            if (!cache.TryGetValue(clave, out (CuentasIngresos Ing, CuentasCosto Cos) cuentas))
                cuentas = CuentasDeDevolucion(idTienda, cache, cnn, r, tasasIva, tasasIeps);
            return cuentas;
        }

        // This collects returns skipped because a policy already exists, for the summary at the
        // end.
        var yaAsentadas = new List<DevolucionLeida>();
        // Only returns whose start date lies within desde..hasta are taken. They are ordered by
        // date, then by id, so warnings and postings follow that order.
        foreach (DevolucionLeida dev in porVenta.Values.SelectMany(x => x)
            .Where(x => x.Inicio >= desde.Date && x.Inicio <= hasta.Date)
            .OrderBy(x => x.Inicio).ThenBy(x => x.IdPrimero))
        {
            // salio is the total money given back, rounded after summing. It is tested below
            // against the returns account.
            decimal salio = Math.Round(dev.Reintegros.Sum(c => c.Importe), 2);
            // Store and register come from the first piece and fall back to the sale's own values.
            int? tiendaK = dev.Piezas[0].IdTienda;
            // The movement id is stored as int in the policy book, so a larger id cannot be
            // posted.
            if (dev.IdPrimero > int.MaxValue)
            {
                Avisar(r, escribir, dev.IdPrimero, null, null, null, ResultadoRenglon.Fallido,
                    "El número del movimiento no cabe en el libro de pólizas; captúrela a mano.",
                    "Devolución " + dev.FolioVisible);
                continue;
            }
            int movimiento = (int)dev.IdPrimero;
            // The already-posted test runs before the sale lookup, so a posted return is still
            // summarized even if its sale is gone.
            if (asentadasRepo.Contains(movimiento))
            {
                yaAsentadas.Add(dev);
                continue;
            }
            if (!venta.TryGetValue(dev.IdVenta, out var vi))
            {
                Avisar(r, escribir, dev.IdPrimero, null, null, null,
                    ResultadoRenglon.Fallido,
                    $"El ticket {dev.IdVenta} de esta devolución ya no está en la base: no se sabe qué "
                    + "se le cobró. Capture su póliza a mano.", "Devolución " + dev.FolioVisible);
                continue;
            }
            int? idTienda = tiendaK ?? vi.IdTienda;
            int? idCaja = dev.Piezas[0].IdCaja ?? vi.IdCaja;
            // Both classifications use the sale's start date, not the return's. A sale counts as
            // booked when its stored flag is set or its id is in the set passed in.
            EstadoContable periodo = ContabilizacionAutomatica.Clasificar(vi.Inicio, false,
                vi.IngresoListo || ingresoListo.Contains(dev.IdVenta), inicioVentas, rangosIngresos);
            EstadoContable periodoCosto = ContabilizacionAutomatica.Clasificar(vi.Inicio, false,
                vi.CostoListo || costoListo.Contains(dev.IdVenta), inicioVentas, rangosCosto);
            (AccionDevolucion acciones, bool costoInverso) = PolizaDevolucionVentaPlan.Decidir(vi.Cancelada,
                periodo, periodoCosto);
            // For a cancelled sale nothing is posted, and the row is reported as YaEstaba rather
            // than as a failure.
            if (acciones == AccionDevolucion.VentaCancelada)
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.YaEstaba,
                    $"El ticket {vi.Folio} se canceló: su cancelación revierte lo que quedó de "
                    + "la venta (y resta lo que ya se devolvió), así que esta devolución no se "
                    + "asienta aparte.", "Devolución " + dev.FolioVisible);
                continue;
            }
            if (acciones == AccionDevolucion.EsperaSuVenta)
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.Fallido,
                    $"Su venta (ticket {vi.Folio}, del {vi.Inicio:dd/MM/yyyy}) todavía no está "
                    + "contabilizada: la devolución revertiría un ingreso que el libro no tiene. "
                    + "Contabilice ese día y vuelva a correr éste.", "Devolución " + dev.FolioVisible);
                continue;
            }
            // These problems come from the money readers above and block the posting.
            if (dev.Problemas.Count > 0)
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.Fallido,
                    "La devolución tiene " + string.Join(", ", dev.Problemas)
                    + ": no se sabe si salió del cajón o del banco. Capture su póliza a mano.",
                    "Devolución " + dev.FolioVisible);
                continue;
            }
            if (sinTasa.Contains(dev.IdVenta))
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.Fallido,
                    $"El ticket {vi.Folio} trae un impuesto que ninguna tasa del catálogo explica: no se "
                    + "sabe a qué tasa devolverlo. Capture su póliza a mano.", "Devolución " + dev.FolioVisible);
                continue;
            }
            // The legal entity is resolved from the sale's own register and store, not the
            // fallback values in idTienda and idCaja. Its warnings are added to r.Avisos even when
            // it resolves.
            var rs = rc.DeVenta(cnn, dev.IdVenta, vi.IdCaja, vi.IdTienda,
                vi.Inicio, null);
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (!rs.Resuelta)
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.Fallido,
                    rs.Error!, "Devolución " + dev.FolioVisible);
                continue;
            }
            List<int?> almacenes = dev.Piezas.Select(p => p.IdAlmacen).Distinct().ToList();
            (CuentasIngresos Ing, CuentasCosto Cos) cuentas = CuentasDeTienda(idTienda);
            // The returns account is required only when money went out. A return with salio of 0
            // can be posted without it.
            if (salio != 0m && cuentas.Ing.Ventas.Length == 0)
            {
                Avisar(r, escribir, dev.IdPrimero, idTienda, null, null, ResultadoRenglon.Fallido,
                    "Falta capturar la cuenta de Devoluciones y notas de crédito sobre ventas " +
                    "(rol DEVOLUCIONES_VENTAS): la devolución no se asienta contra Ventas ni contra " +
                    "Descuentos, porque mezclarlas no dejaría saber cuánto se devolvió.", "Devolución " + dev.FolioVisible);
                continue;
            }
            // A sale with no sold lines or components read gets an empty list.
            List<RenglonVendido> vendidos = renglones.TryGetValue(dev.IdVenta, out List<RenglonVendido>? v)
                ? v : [];
            List<ComponenteVendido> comps = componentes.TryGetValue(dev.IdVenta, out List<ComponenteVendido>? c)
                ? c : [];
            // A warehouse is passed only when all pieces share one: {3,3} gives 3, {3,5} gives
            // null. The open account credit comes from the sale's ledger as of the return date and
            // is 0 without a ledger.
            DevolucionVentaContable d = new(movimiento, dev.FolioVisible,
                dev.IdVenta, vi.Folio, dev.Inicio.Date, idTienda, idCaja,
                [.. dev.Piezas.Select(p => new PiezaDevuelta(p.IdArticulo, p.IdCompuesto, p.Cantidad))],
                vendidos, comps, dev.Reintegros,
                almacenes.Count == 1 ? almacenes[0] : null,
                libro.TryGetValue(dev.IdVenta, out List<MovimientoCuentaVenta>? lb)
                    ? PolizaDevolucionVentaPlan.CreditoVivo(lb, dev.Inicio) : 0m);
            // costoInverso from Decidir goes in along with the warning text about the sale's cost
            // not being in the book.
            AsentarDevolucion(r, rc, escribir, dev, movimiento, idTienda, d, cuentas, costoInverso,
                $"Devolución {dev.FolioVisible}: el costo de su venta (ticket {vi.Folio}) no está en el libro, así que el costo de lo "
                + "devuelto tampoco regresa al inventario en su póliza.",
                rs, "Devolución " + dev.FolioVisible + " del ticket " + vi.Folio);
        }

        // Returns without ticket go through the same guards, but with no sale. The legal entity
        // comes from the register, the account credit is 0, there are no components, costoInverso
        // is fixed to true and no cost warning is passed.
        foreach (DevolucionLeida dev in devolucionesSinTicket
            .Where(x => x.Inicio >= desde.Date && x.Inicio <= hasta.Date)
            .OrderBy(x => x.Inicio).ThenBy(x => x.IdPrimero))
        {
            int? tienda = dev.Piezas[0].IdTienda;
            int? caja = dev.Piezas[0].IdCaja;
            if (dev.IdPrimero > int.MaxValue)
            {
                Avisar(r, escribir, dev.IdPrimero, null, null, null, ResultadoRenglon.Fallido,
                    "El número del movimiento no cabe en el libro de pólizas; captúrela a mano.",
                    "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            int movimiento = (int)dev.IdPrimero;
            if (asentadasRepo.Contains(movimiento))
            {
                yaAsentadas.Add(dev);
                continue;
            }
            // Reasons recorded while pricing the pieces are checked before the money problems.
            if (problemasDevolucion.TryGetValue(dev.IdPrimero, out string? motivo))
            {
                Avisar(r, escribir, dev.IdPrimero, tienda, null, null, ResultadoRenglon.Fallido,
                    "Devolución sin ticket: " + motivo + ". Capture su póliza a mano.",
                    "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            if (dev.Problemas.Count > 0)
            {
                Avisar(r, escribir, dev.IdPrimero, tienda, null, null, ResultadoRenglon.Fallido,
                    "La devolución tiene " + string.Join(", ", dev.Problemas)
                    + ": no se sabe si salió del cajón o del banco. Capture su póliza a mano.",
                    "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            List<RenglonVendido> rendibles = rendiblesDevolucion.TryGetValue(dev.IdPrimero, out List<RenglonVendido>? p)
                ? p : [];
            decimal inventario = Math.Round(rendibles.Sum(x => x.Total), 2);
            // With no refund rows, a return fails when its priced lines total more than 0, or when
            // any piece had no price. A return with zero total and all prices known goes on with
            // no money.
            if (dev.Reintegros.Count == 0 && (inventario > 0 || sinPrecioPieza.Contains(dev.IdPrimero)))
            {
                Avisar(r, escribir, dev.IdPrimero, tienda, null, null, ResultadoRenglon.Fallido,
                    "Devolución sin ticket: ningún dinero quedó ligado a ella (se registró antes " +
                    "de que la devolución ligara su dinero, o no se le regresó nada al cliente). Si " +
                    "se le regresó dinero, capture su póliza a mano.", "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            // Without a sale, the legal entity is resolved from the return's own register, store
            // and date.
            var r2 = rc.DeCaja(caja, tienda, dev.Inicio);
            RazonSocialDeDocumentos.Avisar(r.Avisos, r2);
            if (!r2.Resuelta)
            {
                Avisar(r, escribir, dev.IdPrimero, tienda, null, null, ResultadoRenglon.Fallido,
                    r2.Error!, "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            decimal salio = Math.Round(dev.Reintegros.Sum(c => c.Importe), 2);
            List<int?> almacenes = dev.Piezas.Select(x => x.IdAlmacen).Distinct().ToList();
            (CuentasIngresos Ing, CuentasCosto Cos) s = CuentasDeTienda(tienda);
            if (salio != 0m && s.Ing.Ventas.Length == 0)
            {
                Avisar(r, escribir, dev.IdPrimero, tienda, null, null, ResultadoRenglon.Fallido,
                    "Falta capturar la cuenta de Devoluciones y notas de crédito sobre ventas " +
                    "(rol DEVOLUCIONES_VENTAS): la devolución no se asienta contra Ventas ni contra " +
                    "Descuentos, porque mezclarlas no dejaría saber cuánto se devolvió.", "Devolución sin ticket " + dev.FolioVisible);
                continue;
            }
            // Returned pieces are rebuilt from the priced lines. Reaching this point means no
            // piece was skipped, so every piece is represented.
            DevolucionVentaContable d = new(movimiento, dev.FolioVisible,
                0, "", dev.Inicio.Date, tienda, caja,
                [.. rendibles.Select(x => new PiezaDevuelta(x.IdArticulo, null, x.Cantidad))],
                rendibles, new List<ComponenteVendido>(), dev.Reintegros,
                almacenes.Count == 1 ? almacenes[0] : null, 0m);
            AsentarDevolucion(r, rc, escribir, dev, movimiento, tienda, d, s, true, null, r2,
                "Devolución " + dev.FolioVisible + " sin ticket");
        }

        // Returns that were already posted are grouped by day and by the store of their first
        // piece. Each group gets one Contabilizado row with folio "DEV", its count, and the sum of
        // each return's rounded refund.
        foreach ((DateTime dia, int? tienda, IReadOnlyList<DevolucionLeida> grupo) in
            ContabilizacionAutomatica.AgruparPorDia(yaAsentadas, x => x.Inicio, x => x.Piezas[0].IdTienda))
        {
            r.Renglones.Add(new RenglonLote("DevolucionVenta", null,
                ContabilizacionAutomatica.FolioDia("DEV", dia, tienda), dia,
                grupo.Sum(x => Math.Round(x.Reintegros.Sum(c => c.Importe), 2)),
                ResultadoRenglon.Contabilizado, $"{grupo.Count} devolución(es) ya contabilizada(s).",
                null, grupo.Count, tienda));
        }
        }
        finally { cnn.Dispose(); }

        // D maps NULL or DBNull to null and any other value to decimal. It is used for the price
        // and cost columns of returns without ticket.
        decimal? D(object n) => n is null || n is DBNull ? null : Convert.ToDecimal(n);
    }
}
