/*
 * Helpers for automatically posting a period's documents: per-store account lookups, reads of
 * advance-payment (anticipo) documents and receipts, and the reading of one batch of warehouse
 * transfers. Every lookup takes its state by ref and memoizes into that state's caches, so a
 * store's accounts or a document are read from the database once per run. The account lookups also
 * merge configuration warnings into the shared result without duplicates and record missing roles.
 * The converters map DBNull to null and empty account strings to null, so callers test a single
 * absent case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Config;
using IxriZo.Core;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Contabilización automática de los documentos de un periodo: cada documento se asienta en
/// su póliza, se omite con su motivo o se informa como ya contabilizado.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Captures the digits that follow a '#', e.g. "venta #123" yields group 1 = "123".
    /// </summary>
    private static readonly Regex IdEnTexto = new(@"#(\d+)", RegexOptions.Compiled);

    // Helpers chicos y puros.
    internal static string Cuenta(Dictionary<string, string> roles, string rol) { var v = PolizaPeriodoService.Cuenta(roles, rol); return v is { Length: > 0 } ? v : null; }
    internal static string NormalizarCuenta(string v) { return v.Length != 0 ? v : null; }

    internal static string DeConcepto(string v) { return v.Length > 0 ? v : null; }

    /// <summary>
    /// Maps one kardex row; a null IdArticulo becomes 0 while the other optional ids stay null, and
    /// a null Folio is read as "" before trimming.
    /// </summary>
    private static PiezaKardex LeerPiezaKardex(SqlDataReader dr) => new(Convert.ToInt64(dr["Id"]), Convert.ToDateTime(dr["Fecha"]),
        (dr["Folio"]?.ToString() ?? "").Trim(), Int(dr["IdVenta"]), Int(dr["IdArticulo"]) ?? 0, Int(dr["IdCompuesto"]),
        Convert.ToDecimal(dr["Cantidad"]), Int(dr["IdAlmacen"]), Int(dr["IdCaja"]), Int(dr["IdTienda"]));
    internal static decimal? Decimal(object v) => v == null || v == DBNull.Value ? null : Convert.ToDecimal(v);

    // Cuentas de ingresos de la tienda y la del monedero de clientes.
    private static (CuentasIngresos Cuentas, string CuentaContrapartida) CuentasDeIngresos(int? tienda, ref EstadoMonedero estado)
    {
        // A null store shares cache key 0, so "no store" and store 0 use one cached entry.
        int k = tienda ?? 0;
        if (estado.cache.TryGetValue(k, out var ya)) { return ya; }
        var m = PolizaPeriodoService.LeerCuentasDeTienda(estado.cnn, null, tienda, out var sinConfigurar);
        // A warning about unconfigured accounts is appended only if absent, since several stores
        // can report the same one.
        foreach (var s in sinConfigurar) { if (!estado.r.Avisos.Contains(s)) { estado.r.Avisos.Add(s); } }
        var posibles = new List<string>();
        // No tax rates are requested for ordinary income; the list of possible accounts is filled
        // but not read here.
        ya = (PolizaPeriodoService.CuentasIngresosDesde(m, Array.Empty<decimal>(), Array.Empty<decimal>(), posibles), PolizaPeriodoService.Cuenta(m, "MONEDERO_CLIENTES"));
        // The missing role is noted only on the first read of a store key, because later calls
        // return from the cache.
        if (ya.Item2.Length == 0) { estado.r.RolesFaltantes.Add("MONEDERO_CLIENTES"); }
        estado.cache[k] = ya;
        return ya;
    }
    internal static bool? LeerBool(object v) => v == null || v == DBNull.Value ? null : Convert.ToBoolean(v);

    /// <summary>
    /// Only a value of exactly 1 counts as true; 0, 2 or any other integer gives false.
    /// </summary>
    private static bool Bit(int i, ref EstadoLector estado) { return estado.rd.GetInt32(i) == 1; }
    internal static string CuentaSinDefectoOVacia(string v) { return v.Length != 0 ? v : null; }

    // Folio de la póliza de inventario de un almacén y día. El de la apertura lleva
    // su propio folio.
    private static string FolioInventario(DateTime dia, int alm, ref EstadoInventario estado)
        => estado.apertura ? PolizaInventarioPlan.FolioDiaApertura(dia, alm) : PolizaInventarioPlan.FolioDia(dia, alm);

    /// <summary>
    /// A missing key counts as zero, so sums over sparse dictionaries need no existence check.
    /// </summary>
    internal static decimal Dic<TK>(Dictionary<TK, decimal> d, TK k) { return d.TryGetValue(k, out var v) ? v : 0m; }
    internal static decimal? Dec(object v) { return v == null || v == DBNull.Value ? null : Convert.ToDecimal(v); }

    // Cuentas de inventario de la tienda (inventarios, mermas, diferencias y saldos iniciales).
    private static CuentasInventario CuentasDeInventario(int? tienda, ref EstadoInventario estado)
    {
        // Same cache key rule as the income lookup: a null store becomes 0.
        int k = tienda ?? 0;
        if (estado.cache.TryGetValue(k, out var ya)) { return ya; }
        var m = PolizaPeriodoService.LeerCuentasDeTienda(estado.cnn, null, tienda, out var sinConfigurar);
        foreach (var s in sinConfigurar) { if (!estado.r.Avisos.Contains(s)) { estado.r.Avisos.Add(s); } }
        // Empty role values become null; the normal-shrinkage seals come from the state, not from
        // the store configuration.
        ya = new CuentasInventario(RolONulo(PolizaPeriodoService.Cuenta(m, "INVENTARIOS")), RolONulo(PolizaPeriodoService.Cuenta(m, "MERMAS")),
            RolONulo(PolizaPeriodoService.Cuenta(m, "DIFERENCIAS_INVENTARIO")), RolONulo(PolizaPeriodoService.Cuenta(m, "MERMAS_NORMALES")),
            estado.sellosNormales, RolONulo(PolizaPeriodoService.Cuenta(m, "SALDOS_INICIALES")));
        // Only INVENTARIOS is reported as missing; the other inventory roles may stay null without
        // a note.
        if (ya.Inventarios == null) { estado.r.RolesFaltantes.Add("INVENTARIOS"); }
        estado.cache[k] = ya;
        return ya;
    }
    internal static string RolONulo(string v) { return v.Length != 0 ? v : null; }

    // Cuentas de ingresos de la tienda para los anticipos (tasas 16 % y 8 %) y la de anticipos de clientes.
    private static (CuentasIngresos Cuentas, string CuentaContrapartida) CuentasDeAnticipos(int? tienda, ref EstadoAnticipos estado)
    {
        int k = tienda ?? 0;
        if (estado.cache.TryGetValue(k, out var ya)) { return ya; }
        var m = PolizaPeriodoService.LeerCuentasDeTienda(estado.cnn, null, tienda, out var sinConfigurar);
        foreach (var s in sinConfigurar) { if (!estado.r.Avisos.Contains(s)) { estado.r.Avisos.Add(s); } }
        var posibles = new List<string>();
        // Advance-payment income is split by the 16 % and 8 % rates, so accounts for both rates
        // are requested.
        ya = (PolizaPeriodoService.CuentasIngresosDesde(m, new[] { 0.16m, 0.08m }, Array.Empty<decimal>(), posibles), PolizaPeriodoService.Cuenta(m, "ANTICIPOS_CLIENTES"));
        if (ya.Item2.Length == 0) { estado.r.RolesFaltantes.Add("ANTICIPOS_CLIENTES"); }
        estado.cache[k] = ya;
        return ya;
    }

    // Total, IVA y tasas del pedido o de la nota de lavandería del anticipo.
    private static DocumentoAnticipo DocumentoDeAnticipo(string sello, int doc, ref EstadoAnticipos estado)
    {
        // Keyed by seal and document, so an order and a laundry note with the same number are
        // cached apart.
        if (estado.docCache.TryGetValue((sello, doc), out var ya)) { return ya; }
        // Any seal other than "AnticipoPedido" is read as a laundry note.
        var sql = sello == "AnticipoPedido" ? ContabilizacionAutomaticaSql.DocumentoPedido(estado.o) : ContabilizacionAutomaticaSql.DocumentoLavanderia(estado.o);
        // A null result is cached as well, both when no query is available and when the document
        // is not found, so the lookup is not repeated.
        ya = null;
        if (sql.Length > 0)
        {
            using var cmd = new SqlCommand(sql, estado.cnn);
            cmd.Parameters.AddWithValue("@doc", doc);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                var texto = dr["Tasas"] != DBNull.Value ? dr["Tasas"].ToString() ?? "" : "";
                // Rates arrive as a semicolon list; each part parses with invariant culture, an
                // unparsable part becomes 0, and values above 1 are taken as percentages, e.g.
                // "16;0.08" gives 0.16 and 0.08, while 1 itself stays 1.
                var tasas = texto.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m)
                    .Select(v => v > 1m ? v / 100m : v)
                    .ToList();
                ya = new DocumentoAnticipo(Convert.ToDecimal(dr["Total"]), Convert.ToDecimal(dr["Iva"]), tasas);
            }
        }
        estado.docCache[(sello, doc)] = ya;
        return ya;
    }

    // Recibos de anticipo ya contabilizados del documento: importe y el IVA de su asiento.
    private static List<(decimal, decimal, decimal)> RecibosDeAnticipo(string sello, int doc, ref EstadoAnticipos estado)
    {
        // An empty list is cached too, meaning the document has no posted receipts.
        if (estado.recibosCache.TryGetValue((sello, doc), out var ya)) { return ya; }
        ya = new List<(decimal, decimal, decimal)>();
        // Only current postings of type AnticipoCliente whose cash movement points at this seal
        // and document are counted.
        using (var cmd = new SqlCommand(@"
SELECT pd.IdDocumento AS IdMov, ISNULL(pd.Importe, 0) AS Importe, pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_caja mc ON mc.id = pd.IdDocumento
 WHERE pd.TipoDocumento = N'AnticipoCliente' AND pd.Vigente = 1
   AND mc.origen_documento = @sello AND mc.id_documento = @doc", estado.cnn))
        {
            cmd.Parameters.AddWithValue("@sello", sello);
            cmd.Parameters.AddWithValue("@doc", doc);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A null Asiento is deserialized from an empty string; each tuple holds the posted
                // amount, then the two values IvaDelAsiento extracts.
                var iva = PolizaAnticipoPlan.IvaDelAsiento(ContabilizacionAutomatica.Deserializar(dr["Asiento"] == DBNull.Value ? "" : dr["Asiento"].ToString()));
                ya.Add((Convert.ToDecimal(dr["Importe"]), iva.Item1, iva.Item2));
            }
        }
        estado.recibosCache[(sello, doc)] = ya;
        return ya;
    }

    // ¿La venta del documento ya está en el libro?
    private static bool VentaEnLibro(string sello, int doc, ref EstadoAnticipos estado)
    {
        // Not cached, so each call queries again; with no query available the sale is taken as not
        // in the book.
        var sql = ContabilizacionAutomaticaSql.VentaDelDocumentoEnLibro(estado.o);
        if (sql.Length == 0) { return false; }
        using var cmd = new SqlCommand(sql, estado.cnn);
        cmd.Parameters.AddWithValue("@doc", doc);
        cmd.Parameters.AddWithValue("@tipo", sello == "AnticipoPedido" ? "PEDIDO" : "LAVANDERIA");
        // A null scalar counts as 0, so true needs at least one matching sale.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    // Cuentas de ingresos de la tienda y la de clientes.
    private static (CuentasIngresos Cuentas, string CuentaContrapartida) CuentasDeClientes(int? tienda, ref EstadoClientes estado)
    {
        int k = tienda ?? 0;
        if (estado.cache.TryGetValue(k, out var ya)) { return ya; }
        var m = PolizaPeriodoService.LeerCuentasDeTienda(estado.cnn, null, tienda, out var sinConfigurar);
        foreach (var s in sinConfigurar) { if (!estado.r.Avisos.Contains(s)) { estado.r.Avisos.Add(s); } }
        var posibles = new List<string>();
        // Same flow as the other account lookups, with CLIENTES as the counter account.
        ya = (PolizaPeriodoService.CuentasIngresosDesde(m, Array.Empty<decimal>(), Array.Empty<decimal>(), posibles), PolizaPeriodoService.Cuenta(m, "CLIENTES"));
        if (ya.Item2.Length == 0) { estado.r.RolesFaltantes.Add("CLIENTES"); }
        estado.cache[k] = ya;
        return ya;
    }

    internal static string Sin(Dictionary<string, string> m, string rol) { return m.TryGetValue(rol, out var v) ? v : ""; }
    internal static string Nulo(string v) { return v.Length != 0 ? v : null; }

    // Lee una tanda de traspasos entre almacenes (o pérdidas de traspaso) del periodo.
    private static void ContabilizarTanda(string sql, bool perdida, ref EstadoTraspasosAlmacen estado)
    {
        // The batch is only read and queued into estado.leidos, not posted here; the 300-second
        // timeout allows long period queries.
        using var cmd = new SqlCommand(sql, estado.cnn) { CommandTimeout = 300 };
        // One query serves both transfers and transfer losses; @t selects the document type
        // checked for an existing posting, and @to the origin-side type.
        cmd.Parameters.AddWithValue("@t", perdida ? "PerdidaTraspaso" : "TraspasoAlmacen");
        cmd.Parameters.AddWithValue("@to", "TraspasoAlmacenOrigen");
        Rango(cmd, estado.desde, estado.hasta);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // A row without an exit id sets the last constructor flag to true.
            long? sal = dr["IdSalida"] == DBNull.Value ? null : Convert.ToInt64(dr["IdSalida"]);
            var t = new TraspasoAlmacenContable(Convert.ToInt64(dr["Id"]), dr["Folio"]?.ToString() ?? "", Convert.ToDateTime(dr["Fecha"]),
                Convert.ToInt32(dr["IdAlmacenOrigen"]), Int(dr["IdTiendaOrigen"]), Convert.ToInt32(dr["IdAlmacenDestino"]), Int(dr["IdTiendaDestino"]),
                Convert.ToDecimal(dr["Cantidad"]), Dec(dr["CostoPromedio"]), Dec(dr["CostoUltimo"]), false, perdida, sal == null);
            // Queued together with the exit id and the two flags that tell whether the transfer
            // and its origin side are already posted.
            estado.leidos.Add((t, sal, Convert.ToBoolean(dr["Ya"]), Convert.ToBoolean(dr["YaOrigen"])));
        }
    }
}
