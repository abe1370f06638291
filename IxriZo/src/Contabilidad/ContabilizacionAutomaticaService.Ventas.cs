/*
 * Posts the sales of a date range, grouping them into one income policy and one cost policy per
 * legal entity, day and store. Documents and cost lines are read once. Current income and cost
 * links and sales period ranges then sort each document into already posted, cancelled, covered by
 * a period, or pending. Pending documents need a resolved entity. For each group, the day's plan
 * is registered together with each sale's own serialized entry for its link. When the registration
 * does not fail, the sale ids go into ingresoListo or costoListo so later flows in the same run
 * treat them as posted. The skipped documents end as summary rows.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Las ventas del periodo: una póliza de ingresos y una de costo por día, tienda y razón social,
    /// cada venta ligada con su propio asiento (los cobros, devoluciones y notas lo leen). Las ya
    /// contabilizadas, las canceladas sin póliza y las que cubrió una póliza de periodo quedan como
    /// renglones informativos. Las que sí se asientan se anotan en <paramref name="ingresoListo"/> y
    /// <paramref name="costoListo"/> para los flujos que siguen en la misma corrida.
    /// </summary>
    private static void Ventas(DateTime desde, DateTime hasta, DateTime inicio, bool escribir, Resultado r,
        RazonSocialDeDocumentos rc, HashSet<int> ingresoListo, HashSet<int> costoListo)
    {
        using var cnn = SqlConnectionFactory.OpenNew("Ventas");
        var esq = PolizaPeriodoService.LeerEsquema(cnn);
        // The documents come with the VAT and IEPS rates they use and are read with the PROPINAS
        // start date.
        var docs = PolizaPeriodoService.LeerDocumentos(cnn, esq, desde, hasta, null, r.Avisos,
            out var tasasIva, out var tasasIeps, FechasInicioContables.Leer("PROPINAS"));
        // With no documents in the range, the flow adds no rows at all.
        if (docs.Count == 0) return;
        // Cost lines are read only when the schema keeps a unit cost per line; otherwise every
        // sale goes without a cost policy.
        var lineas = esq.DetalleTieneCosto ? PolizaPeriodoService.LeerCosto(cnn, esq, desde, hasta, null) : new List<LineaCosto>();
        if (!esq.DetalleTieneCosto)
            r.Avisos.Add("Esta base no congela el costo por línea (falta DetalleVentas.CostoUnitario): las ventas no llevan póliza de costo.");

        // Ids of sales with a current link of the given type, limited to the range.
        HashSet<int> Ligadas(string tipo)
        {
            var ids = new HashSet<int>();
            using var cmd = new SqlCommand(ContabilizacionAutomaticaSql.LigasVigentesDeVentas, cnn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@t", tipo);
            Rango(cmd, desde, hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ids.Add(Convert.ToInt32(rd["IdDocumento"]));
            return ids;
        }
        var ingresoYa = Ligadas(ContabilizacionAutomatica.TipoVenta);
        var costoYa = Ligadas(ContabilizacionAutomatica.TipoVentaCosto);
        var rangos = LeerRangosDePeriodo(cnn, "Ingresos", "PeriodoVentas");

        var yaAsentadas = new List<DocumentoIngreso>();
        var canceladas = new List<DocumentoIngreso>();
        var cubiertas = new List<DocumentoIngreso>();
        var pendientes = new List<(DocumentoIngreso Doc, int? Rs)>();
        // States other than the four listed get no row at all.
        foreach (var d in docs)
        {
            switch (ContabilizacionAutomatica.Clasificar(d.Fecha, d.Cancelada, ingresoYa.Contains(d.IdDocumento), inicio, rangos))
            {
                case EstadoContable.YaContabilizado: yaAsentadas.Add(d); continue;
                case EstadoContable.CanceladoSinContabilizar: canceladas.Add(d); continue;
                case EstadoContable.CubiertoPorPeriodo: cubiertas.Add(d); continue;
                case EstadoContable.Pendiente: break;
                default: continue;
            }
            // A sale whose legal entity cannot be resolved fails on its own row with its collected
            // amount, and it stays out of every group.
            var rs = rc.DeVenta(cnn, d.IdDocumento, d.IdCaja, d.IdTienda, d.Fecha);
            RazonSocialDeDocumentos.Avisar(r.Avisos, rs);
            if (rs.Resuelta) pendientes.Add((d, rs.IdRazonSocial));
            else r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoVenta, d.IdDocumento, d.Folio, d.Fecha.Date,
                Cobrado(d), ResultadoRenglon.Fallido, rs.Error!, null, 1, d.IdTienda));
        }

        var roles = new Dictionary<int, Dictionary<string, string>>();
        // A lookup returns an empty sequence for a sale with no cost lines, so such a sale is left
        // out of the cost policy.
        var costoPorVenta = lineas.ToLookup(l => l.IdDocumento);
        // Una póliza por razón social, día y tienda: dos razones sociales nunca comparten póliza.
        foreach (var g in pendientes.GroupBy(x => x.Rs))
        foreach (var dia in ContabilizacionAutomatica.AgruparPorDia(g, x => x.Doc.Fecha, x => x.Doc.IdTienda))
        {
            var mapa = RolesDeTienda(cnn, dia.TiendaId, roles);
            var faltan = new List<string>();
            var cuentas = PolizaPeriodoService.CuentasIngresosDesde(mapa, tasasIva, tasasIeps, faltan);
            var ventas = dia.Items.Select(x => x.Doc).ToList();
            string sufijo = rc.Sufijo(g.Key, dia.Dia), enConcepto = rc.EnConcepto(g.Key, dia.Dia);
            string tienda = dia.TiendaId is int t ? $", tienda {t}" : "";
            var plan = PolizaIngresosPlan.Construir(ventas, cuentas);
            foreach (var rol in faltan) r.RolesFaltantes.Add(rol);
            // When the plan emits nothing, the whole day group fails on one row that totals the
            // collected amounts and counts the sales.
            if (!plan.Emite)
            {
                r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoVenta, null,
                    ContabilizacionAutomatica.FolioDia("VTA", dia.Dia, dia.TiendaId) + sufijo, dia.Dia,
                    ventas.Sum(Cobrado), ResultadoRenglon.Fallido, plan.Motivo, null, ventas.Count, dia.TiendaId));
                continue;
            }
            // Cada venta se liga con su propio asiento.
            var detalle = ventas.Select(v =>
            {
                // Each sale's own entry uses the day's accounts. Its amount and serialized entry
                // are what its link keeps for the collections, returns and notes that read it
                // later.
                var propio = PolizaIngresosPlan.Construir(new[] { v }, cuentas).Partidas;
                return (v.IdDocumento, v.Folio, ContabilizacionAutomatica.Importe(propio), ContabilizacionAutomatica.Serializar(propio));
            }).ToList();
            // Success is judged by the last row RegistrarGrupo adds. If it adds no row or the last
            // row failed, the sales are not marked as ready.
            int antes = r.Renglones.Count;
            RegistrarGrupo(r, escribir, ContabilizacionAutomatica.TipoVenta, "Ingresos", ContabilizacionAutomatica.OrigenVentasDia,
                TipoPoliza.Ingreso, ContabilizacionAutomatica.FolioDia("VTA", dia.Dia, dia.TiendaId) + sufijo,
                $"Ventas del {dia.Dia:dd/MM/yyyy}{tienda} ({ventas.Count} venta(s))" + enConcepto,
                plan.Partidas, dia.Dia, dia.TiendaId, detalle, () => { }, g.Key);
            if (r.Renglones.Count > antes && r.Renglones[^1].Resultado != ResultadoRenglon.Fallido)
                ingresoListo.UnionWith(ventas.Select(v => v.IdDocumento));

            // El costo de lo vendido, de las ventas que aún no tienen el suyo.
            var conCosto = ventas.Where(v => !costoYa.Contains(v.IdDocumento) && costoPorVenta[v.IdDocumento].Any()).ToList();
            // Only sales with no cost link yet and at least one cost line enter the cost policy.
            if (conCosto.Count == 0) continue;
            var cuentasCosto = PolizaPeriodoService.CuentasCostoDesde(mapa, faltan);
            foreach (var rol in faltan) r.RolesFaltantes.Add(rol);
            var costo = PolizaCostoPlan.Construir(conCosto.SelectMany(v => costoPorVenta[v.IdDocumento]), cuentasCosto);
            string folioCosto = ContabilizacionAutomatica.FolioDia("CVT", dia.Dia, dia.TiendaId) + sufijo;
            if (!costo.Emite)
            {
                r.Renglones.Add(new RenglonLote(ContabilizacionAutomatica.TipoVentaCosto, null, folioCosto, dia.Dia, 0m,
                    ResultadoRenglon.Fallido, costo.Motivo, null, conCosto.Count, dia.TiendaId));
                continue;
            }
            // Lines without a frozen cost still let the policy post, but they leave a warning for
            // that day and store.
            if (costo.LineasSinCosto > 0)
                r.Avisos.Add($"Costo de ventas del {dia.Dia:dd/MM/yyyy}{tienda}: {costo.LineasSinCosto} línea(s) sin costo congelado; " +
                    "la utilidad de ese día saldrá inflada por esa diferencia.");
            var detalleCosto = conCosto.Select(v =>
            {
                var propio = PolizaCostoPlan.Construir(costoPorVenta[v.IdDocumento], cuentasCosto).Partidas;
                return (v.IdDocumento, v.Folio, ContabilizacionAutomatica.Importe(propio), ContabilizacionAutomatica.Serializar(propio));
            }).ToList();
            antes = r.Renglones.Count;
            RegistrarGrupo(r, escribir, ContabilizacionAutomatica.TipoVentaCosto, "Costo", ContabilizacionAutomatica.OrigenCostoVentasDia,
                TipoPoliza.Diario, folioCosto, $"Costo de las ventas del {dia.Dia:dd/MM/yyyy}{tienda}" + enConcepto,
                costo.Partidas, dia.Dia, dia.TiendaId, detalleCosto, () => { }, g.Key);
            // Costs are marked as ready under the same last-row check as the income.
            if (r.Renglones.Count > antes && r.Renglones[^1].Resultado != ResultadoRenglon.Fallido)
                costoListo.UnionWith(conCosto.Select(v => v.IdDocumento));
        }

        // The already-posted, cancelled and period-covered sales each end as summary rows through
        // Resumir, with the VTA folio prefix.
        Resumir(r, yaAsentadas, ContabilizacionAutomatica.TipoVenta, "VTA", ResultadoRenglon.YaEstaba,
            n => $"{n} venta(s) ya contabilizada(s).");
        Resumir(r, canceladas, ContabilizacionAutomatica.TipoVenta, "VTA", ResultadoRenglon.Omitido,
            n => $"{n} venta(s) cancelada(s) antes de contabilizarse: no hay nada que asentar.");
        Resumir(r, cubiertas, ContabilizacionAutomatica.TipoVenta, "VTA", ResultadoRenglon.Omitido,
            n => $"{n} venta(s) dentro de una póliza de periodo: ya están en el libro.");
    }
}
