/*
 * Resolves a store's accounts by role and gathers, for a customer payment, the documents that
 * still hold uncollected VAT. Store lookups are cached in dictionaries the caller owns, so each
 * store key is read from the database once per dictionary. VentasPendientesIva loads sales and,
 * when requested, third-party VAT charges up to the payment date. It keeps those that charged the
 * customer and, when legal entities are separated, those linked to the payment's entity. It then
 * adds batched payment and reclassification totals before building one pending record per
 * document.
 */
namespace IxriZo.Contabilidad;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core;
using IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaService
{
    /// <summary>Las cuentas de puntos de la tienda (guardadas en la cach&#233;); los roles sin cuenta se anotan en el resultado.</summary>
    static IxriZo.Core.Contabilidad.CuentasPuntos CuentasPuntosDeTienda(Microsoft.Data.SqlClient.SqlConnection cnn, int? tienda, Dictionary<int, IxriZo.Core.Contabilidad.CuentasPuntos> cache, ContabilizacionAutomaticaService.Resultado r)
    {
        // A null store and store 0 share the cache key 0.
        var tk = tienda ?? 0;
        // A cache hit returns before any database read, so warnings and missing roles are recorded
        // only on the first lookup for each store key.
        if (cache.TryGetValue(tk, out var c)) return c;
        var roles = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda, out var sinAsignacion);
        // Unassigned entries are appended to the warnings only if they are not already there, for
        // example from an earlier store.
        foreach (var ic in sinAsignacion) if (!r.Avisos.Contains(ic)) r.Avisos.Add(ic);
        // Each required role whose account comes back empty is recorded as missing, and the empty
        // string is still passed to the constructor.
        string Rol(string rol)
        {
            var cta = PolizaPeriodoService.Cuenta(roles, rol);
            if (cta.Length == 0) r.RolesFaltantes.Add(rol);
            return cta;
        }
        // The redeemed-points account does not go through Rol, so it is never recorded as missing,
        // and an empty account becomes null.
        c = new IxriZo.Core.Contabilidad.CuentasPuntos(Rol("PUNTOS_POR_REDIMIR"), Rol("PUNTOS_OTORGADOS"), Rol("PUNTOS_CADUCADOS"),
            PolizaPeriodoService.NuloSiVacio(PolizaPeriodoService.Cuenta(roles, "PUNTOS_CANJEADOS")));
        return cache[tk] = c;
    }

    /// <summary>Las ventas (y los otros cargos que llevan IVA de terceros) del cliente hasta la fecha del cobro, con su
    /// cargo al cliente, lo ya cobrado y el IVA no cobrado por tasa y cuenta junto con lo ya reclasificado.</summary>
    static List<IxriZo.Core.Contabilidad.VentaPendienteIva> VentasPendientesIva(Microsoft.Data.SqlClient.SqlConnection cnn, IxriZo.Core.Contabilidad.CobroCliente c0, int? rzCobro0, string conceptoCliVenta, Dictionary<(string tipo, int venta), decimal> repartidoEnVista, Dictionary<(string tipo, int venta, decimal tasa), decimal> reclasEnVista, RazonSocialDeDocumentos rc, bool hayCargosIva)
    {
        // Each entry holds the document type, id, date and deserialized journal lines; sales are
        // added first, then charges, each in date and id order.
        var docs = new List<(string tipo, int id, DateTime fecha, IReadOnlyList<IxriZo.Core.Contabilidad.PartidaIngreso> partidas)>();
        // Runs one query whose type parameter name differs per query; a null stored entry is
        // deserialized from an empty string.
        void Anadir(string sql, string tipoDoc, string colId, string parTipo)
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue(parTipo, tipoDoc);
            cmd.Parameters.AddWithValue("@cli", c0.IdCliente);
            cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = c0.Fecha.Date;   // las del PERIODO (un cobro de años después no las liga), no "las vigentes"
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) docs.Add((tipoDoc, Convert.ToInt32(dr[colId]), Convert.ToDateTime(dr["Fecha"]), IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Deserializar(dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString())));
        }
        // Sales must be uncancelled and have a current journal document of type Venta.
        Anadir("""
            SELECT v.IdVenta AS IdVenta, v.Fecha AS Fecha, pd.Asiento AS Asiento
              FROM dbo.Ventas v
             INNER JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tv AND pd.IdDocumento = v.IdVenta AND pd.Vigente = 1
             WHERE v.IdCliente = @cli AND ISNULL(v.Cancelada, 0) = 0 AND CAST(v.Fecha AS DATE) <= @hasta
             ORDER BY v.Fecha, v.IdVenta
            """, "Venta", "IdVenta", "@tv");
        if (hayCargosIva)   // los otros cargos que llevan IVA de terceros, de clientes (CXC), con documento vigente
            Anadir("""
                SELECT m.IdMovimientoCliente AS IdDoc, m.Fecha AS Fecha, pd.Asiento AS Asiento
                  FROM dbo.CargosTerceroIva ci
                 INNER JOIN dbo.MovimientosClientes m ON m.IdMovimientoCliente = ci.IdMovimiento
                 INNER JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tg AND pd.IdDocumento = m.IdMovimientoCliente AND pd.Vigente = 1
                 WHERE ci.Libro = 'C' AND m.IdCliente = @cli AND ISNULL(m.Activo, 1) = 1 AND CAST(m.Fecha AS DATE) <= @hasta
                 ORDER BY m.Fecha, m.IdMovimientoCliente
                """, "CargoClienteIva", "IdDoc", "@tg");
        // solo los documentos que cargaron al cliente
        docs = docs.Where(v => v.partidas.Any(p => p.Concepto == conceptoCliVenta && p.Cargo > 0m)).ToList();
        if (rc.Rs.Separa(c0.Fecha))   // con razones sociales separadas, el documento se liga al cobro de su raz&#243;n social
            docs = docs.Where(v => rc.DeLiga(cnn, v.tipo, v.id, null) == rzCobro0).ToList();
        // Returning here skips the batched payment queries when no document remains.
        if (docs.Count == 0) return new List<IxriZo.Core.Contabilidad.VentaPendienteIva>();

        // Both totals are keyed by document type as well as id, so a sale and a charge with the
        // same number stay apart.
        var cobrado = new Dictionary<(string tipo, int venta), decimal>();
        var reclasV = new Dictionary<(string tipo, int venta, decimal tasa), decimal>();
        var idsVenta = docs.Where(v => v.tipo == "Venta").Select(v => v.id).ToList();
        // For each payment row, its amount is added to the sale's collected total, and the VAT per
        // rate found in that payment's entry is added to the reclassified total. For example,
        // payments of 300 and 200 give 500.
        if (idsVenta.Count > 0) ContabilizacionAutomaticaService.PorLotes(cnn, idsVenta, CobroACuentaSql.CobradoDeVentas,
            dr => { var k = ("Venta", Convert.ToInt32(dr["IdVenta"])); cobrado[k] = (cobrado.TryGetValue(k, out var g) ? g : 0m) + Convert.ToDecimal(dr["Monto"]);
                    foreach (var (tasa, monto) in ContabilizacionAutomaticaService.IvaCobradoEn(IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Deserializar(dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()))) { var tk = (k.Item1, k.Item2, tasa); reclasV[tk] = (reclasV.TryGetValue(tk, out var rg) ? rg : 0m) + monto; } });
        var idsCargo = docs.Where(v => v.tipo == "CargoClienteIva").Select(v => v.id).ToList();
        // Charges use the distribution query, whose rows also report the document id in the
        // IdVenta column.
        if (idsCargo.Count > 0) ContabilizacionAutomaticaService.PorLotes(cnn, idsCargo, CobroACuentaSql.RepartidoAVentas,
            dr => { var k = ("CargoClienteIva", Convert.ToInt32(dr["IdVenta"])); cobrado[k] = (cobrado.TryGetValue(k, out var g) ? g : 0m) + Convert.ToDecimal(dr["Monto"]);
                    foreach (var (tasa, monto) in ContabilizacionAutomaticaService.IvaCobradoEn(IxriZo.Core.Contabilidad.ContabilizacionAutomatica.Deserializar(dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()))) { var tk = (k.Item1, k.Item2, tasa); reclasV[tk] = (reclasV.TryGetValue(tk, out var rg) ? rg : 0m) + monto; } });
        return docs.Select(v =>
        {
            var (_, id, fecha, partidas) = v;
            // The charge sums only the lines with the customer concept. Collected adds the amount
            // passed in repartidoEnVista, so 500 from the database plus 100 passed in gives 600.
            // VAT lines are those whose concept maps to a rate and that carry a credit, grouped by
            // rate and account. The reclassified amount is looked up by type, id and rate only,
            // then increased by reclasEnVista.
            return new IxriZo.Core.Contabilidad.VentaPendienteIva(id, fecha,
                partidas.Where(p => p.Concepto == conceptoCliVenta).Sum(p => p.Cargo),
                cobrado.GetValueOrDefault((v.tipo, v.id)) + repartidoEnVista.GetValueOrDefault((v.tipo, v.id)),
                partidas.Select(p => (p, tasa: IxriZo.Core.Contabilidad.PolizaIngresosPlan.TasaDeConceptoNoCobrado(p.Concepto)))
                    .Where(x => x.tasa.HasValue && x.p.Abono > 0m)
                    .GroupBy(x => (tasa: x.tasa!.Value, cuenta: x.p.Cuenta))
                    .Select(g => new IxriZo.Core.Contabilidad.IvaNoCobradoVenta(g.Key.tasa, g.Key.cuenta, g.Sum(x => x.p.Abono),
                        reclasV.GetValueOrDefault((v.tipo, v.id, g.Key.tasa)) + reclasEnVista.GetValueOrDefault((v.tipo, v.id, g.Key.tasa)))).ToList(), v.tipo);
        }).ToList();
    }

    /// <summary>Las cuentas por rol de la tienda, le&#237;das una sola vez por tienda.</summary>
    static Dictionary<string, string> RolesDeTienda(Microsoft.Data.SqlClient.SqlConnection cnn, int? tienda, Dictionary<int, Dictionary<string, string>> rolesCache)
    {
        var tk = tienda ?? 0;
        // A null store is cached under key 0, like store 0, and the dictionary returned is the
        // cached instance shared by later calls.
        if (!rolesCache.TryGetValue(tk, out var roles)) rolesCache[tk] = roles = PolizaPeriodoService.LeerCuentasDeTienda(cnn, null, tienda);
        return roles;
    }

    /// <summary>El nombre de la raz&#243;n social entre comillas, o un texto gen&#233;rico si no se conoce.</summary>
    static string NombreRazonSocial(RazonSocialDeDocumentos rc, int? id) =>
        id is { } rz && rc.Rs.NombreDe(rz) is { Length: > 0 } nombre ? "«" + nombre + "»" : "la otra razón social";
}
