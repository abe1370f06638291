/*
 * Builds the monthly VAT position of a fiscal year and period. Calcular checks the range against
 * the year, reads the account tree and opens one connection. It then feeds IvaDelMes.Construir
 * three inputs: posted entries on VAT accounts from Partidas, a trial balance without closing
 * entries, and expenses with creditable VAT still pending from GastosPendientes. Both queries
 * adapt to the schema at run time: Tabla and Col probe for tables and columns, and absent ones
 * drop the matching join, filter or expression. Accounts are chosen by their grouping code through
 * IvaDelMes.ConceptoDe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Capa delgada de ADO.NET sobre el IVA del corte mensual. La política vive en
/// <see cref="IvaDelMes"/>.
/// </summary>
public static class ContabilidadIvaService
{
    public static EstadoIvaMes Calcular(int ejercicio, DateTime desde, DateTime hasta, int? idRazonSocial)
    {
        // When RangoFueraDelEjercicio returns a non-empty array, that array goes to
        // IvaDelMes.SinDatos and no connection is opened.
        var fuera = ContabilidadService.RangoFueraDelEjercicio(ejercicio, desde, hasta);
        if (fuera.Length > 0) return IvaDelMes.SinDatos(fuera);

        var arbol = ContabilidadService.LeerArbol(true);
        // This one connection serves GastosPendientes, ArmarBalanza and Partidas in turn and is
        // disposed when Calcular returns.
        using var cnn = SqlConnectionFactory.OpenNew("Calcular");
        var gastos = GastosPendientes(cnn, hasta, idRazonSocial, arbol);
        var balanza = ContabilidadService.ArmarBalanza(cnn, null, ejercicio, desde, hasta,
            CierreEnBalanza.Excluir, idRazonSocial);
        return IvaDelMes.Construir(Partidas(cnn, desde, hasta, idRazonSocial, arbol), balanza,
            arbol, desde, hasta, gastos);
    }

    /// <summary>
    /// Collects the codes of accounts whose grouping code maps to any concept other than Ignorada.
    /// Codes are trimmed and deduplicated case-insensitively, so each one is bound once as a
    /// parameter.
    /// </summary>
    static List<string> CuentasIva(ArbolCuentas arbol) => arbol.Cuentas
        .Where(c => IvaDelMes.ConceptoDe(c.CodigoAgrupador) != ConceptoIva.Ignorada)
        .Select(c => c.Codigo.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    internal static List<PartidaIva> Partidas(SqlConnection cnn, DateTime desde, DateTime hasta,
        int? idRazonSocial, ArbolCuentas arbol)
    {
        var L = new List<PartidaIva>();
        var cuentasIva = CuentasIva(arbol);
        // An empty IN list would be a T-SQL syntax error, so with no VAT accounts the method
        // returns an empty list without querying.
        if (cuentasIva.Count == 0) return L;

        // Each Col call is a separate round trip to the server. A missing Modulo drops the closing
        // filter, and a missing Origen makes EsReverso a constant 0.
        bool hayModulo = Col(cnn, "Polizas", "Modulo"), hayOrigen = Col(cnn, "Polizas", "Origen");
        string filtroRazon = PolizaLibroSql.FiltroRazon("p", Col(cnn, "Polizas", "IdRazonSocial"));
        // El cierre materializa utilidad del ejercicio, no IVA: nunca entra.
        string filtroCierre = hayModulo ? " AND ISNULL(p.Modulo, N'') <> N'Cierre'" : "";
        // Cuentas IVA inyectadas como parámetros @c0..@cn: mismo criterio que la balanza.
        var inList = string.Join(", ", cuentasIva.Select((_, i) => "@c" + i));
        using var cmd = new SqlCommand($@"
SELECT p.IdPoliza, ISNULL(p.Folio, N'') AS Folio, p.Fecha, d.Cuenta,
       ISNULL(d.Cargo, 0) AS Cargo, ISNULL(d.Abono, 0) AS Abono,
       {(hayOrigen ? IvaDelMes.EsOrigenReversoSql("p") : "0")} AS EsReverso
  FROM dbo.PolizaPartidas d
 INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND d.Cuenta IN ({inList}){filtroCierre}{filtroRazon}
 ORDER BY p.Fecha, p.IdPoliza", cnn);
        // Both bounds are sent as DATE and compared against CAST(p.Fecha AS DATE), so entries with
        // a time of day on the last date still fall inside the range.
        cmd.Parameters.Add("@desde", System.Data.SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
        for (int i = 0; i < cuentasIva.Count; i++)
            cmd.Parameters.Add("@c" + i, System.Data.SqlDbType.NVarChar, 150).Value = cuentasIva[i];
        // @rz is added only when FiltroRazon returned a fragment; a null idRazonSocial is sent as
        // DBNull.
        if (filtroRazon.Length > 0)
            cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            L.Add(new PartidaIva(Convert.ToInt32(rd["IdPoliza"]), rd["Folio"]?.ToString() ?? "",
                Convert.ToDateTime(rd["Fecha"]), rd["Cuenta"]?.ToString() ?? "",
                Convert.ToDecimal(rd["Cargo"]), Convert.ToDecimal(rd["Abono"]),
                Convert.ToInt32(rd["EsReverso"]) == 1));
        return L;
    }

    internal static List<GastoIvaPendiente> GastosPendientes(SqlConnection cnn, DateTime hasta,
        int? idRazonSocial, ArbolCuentas arbol)
    {
        var L = new List<GastoIvaPendiente>();
        // Cuentas de IVA acreditable.
        var cuentas = arbol.Cuentas
            .Where(c => IvaDelMes.ConceptoDe(c.CodigoAgrupador) == ConceptoIva.Acreditable)
            .Select(c => c.Codigo.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Returns an empty list when there are no creditable VAT accounts or when any required
        // table or column is missing, because the join and filters below depend on all of them.
        if (cuentas.Count == 0 || !Tabla(cnn, "Gastos") || !Col(cnn, "Gastos", "EsCredito")
            || !Col(cnn, "Polizas", "Origen") || !Col(cnn, "Polizas", "IdDocumento")
            || !Col(cnn, "Polizas", "Modulo")) return L;

        string filtroRazon = PolizaLibroSql.FiltroRazon("p", Col(cnn, "Polizas", "IdRazonSocial"));

        bool hayActivo = Col(cnn, "Gastos", "Activo");
        bool hayProv = Col(cnn, "Gastos", "IdProveedor") && Tabla(cnn, "Proveedores");
        bool hayIvaRet = Col(cnn, "Gastos", "IvaRetenido");
        string retenciones = GastoPorPagar.RetencionesSql("g", hayIvaRet,
            Col(cnn, "Gastos", "IsrRetenido"), Col(cnn, "Gastos", "LocalRetenido"));
        var inList = string.Join(", ", cuentas.Select((_, i) => "@c" + i));

        // Lo pagado al corte: aplicaciones de pagos a proveedores sobre el gasto, sin los pagos cancelados.
        bool tablaPagos = Tabla(cnn, "PagosProveedores") && Tabla(cnn, "PagosProveedoresAplicaciones");
        // Pagado is the sum of supplier payment applications to this expense, with type GASTO, up
        // to the cutoff date. Cancelled payments are left out when the Cancelado column exists,
        // and the amount is zero when the payment tables are absent.
        string pagado = tablaPagos
            ? $@"ISNULL((SELECT SUM(a.ImporteAplicado)
                  FROM dbo.PagosProveedoresAplicaciones a
                 INNER JOIN dbo.PagosProveedores pp ON pp.IdPagoProveedor = a.IdPagoProveedor
                 WHERE a.TipoDocumento = N'GASTO' AND a.IdDocumento = g.IdGasto
                   AND CAST(pp.Fecha AS DATE) <= @hasta{(Col(cnn, "PagosProveedores", "Cancelado") ? " AND ISNULL(pp.Cancelado, 0) = 0" : "")}), 0)"
            : "CAST(0 AS DECIMAL(18,4))";

        // Las notas de crédito aplicadas a la deuda rebajan el total y el IVA acreditable del gasto.
        bool notas = Tabla(cnn, "GastosNotasCredito");
        // NotaDeudaRet and NotaDeuda sum a column or expression over active credit notes aimed at
        // the debt and dated up to the cutoff. They fall back to a zero literal when the needed
        // table or column is absent.
        bool retNotas = notas && Col(cnn, "GastosNotasCredito", "IvaRetenido");
        // Retenciones de las notas aplicadas a la deuda.
        string NotaDeudaRet(string expr) => retNotas
            ? "ISNULL((SELECT SUM(" + expr + ") FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto"
            + " AND n.Activo = 1 AND n.Destino = N'Deuda' AND CAST(n.Fecha AS DATE) <= @hasta), 0)"
            : "CAST(0 AS DECIMAL(18,2))";
        string NotaDeuda(string col) => notas
            ? "ISNULL((SELECT SUM(n." + col + ") FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto"
              + " AND n.Activo = 1 AND n.Destino = N'Deuda' AND CAST(n.Fecha AS DATE) <= @hasta), 0)"
            : "CAST(0 AS DECIMAL(18,2))";
        // Each row is one expense, either on credit or with withheld VAT. Its Iva is the net debit
        // on creditable VAT accounts of the registered expense entries without a counter-entry.
        // HAVING keeps only positive balances, and the CROSS APPLY computes Pagado only for credit
        // expenses.
        using var cmd = new SqlCommand($@"
SELECT g.IdGasto, ISNULL(g.Folio, N'G-' + CAST(g.IdGasto AS NVARCHAR(20))) AS Folio, g.Fecha,
       {(hayProv ? "ISNULL(pr.Nombre, N'')" : "N''")} AS Proveedor, ISNULL(g.Total, 0) AS Total,
       CAST(ISNULL(g.EsCredito, 0) AS BIT) AS EsCredito,
       SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0)) AS Iva,
       pg.Pagado AS Pagado, {NotaDeuda("Total")} AS NotasTotal, {NotaDeuda("Iva")} AS NotasIva,
       {NotaDeudaRet("n.IvaRetenido")} AS NotasIvaRet, {NotaDeudaRet("n.IvaRetenido + n.IsrRetenido + n.LocalRetenido")} AS NotasRet,
       MAX({(hayIvaRet ? "ISNULL(g.IvaRetenido, 0)" : "CAST(0 AS DECIMAL(18,2))")}) AS IvaRet,
       MAX({(retenciones.Length > 0 ? retenciones : "CAST(0 AS DECIMAL(18,2))")}) AS Retenciones
  FROM dbo.Gastos g
 CROSS APPLY (SELECT CASE WHEN ISNULL(g.EsCredito, 0) = 1 THEN {pagado} ELSE 0 END AS Pagado) pg
 INNER JOIN dbo.Polizas p ON p.Modulo = N'Gastos' AND p.Origen = N'Gasto' AND p.IdDocumento = g.IdGasto
 INNER JOIN dbo.PolizaPartidas d ON d.IdPoliza = p.IdPoliza AND d.Cuenta IN ({inList})
 {(hayProv ? "LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = g.IdProveedor" : "")}
 WHERE (ISNULL(g.EsCredito, 0) = 1{(hayIvaRet ? " OR ISNULL(g.IvaRetenido, 0) > 0" : "")})
   {(hayActivo ? "AND ISNULL(g.Activo, 1) = 1" : "")}
   AND CAST(g.Fecha AS DATE) <= @hasta
   AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND {PolizaLibroSql.SinContraAsiento("p")}{filtroRazon}
 GROUP BY g.IdGasto, g.Folio, g.Fecha, {(hayProv ? "pr.Nombre, " : "")}g.Total, g.EsCredito, pg.Pagado
HAVING SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0)) > 0
 ORDER BY g.Fecha, g.IdGasto", cnn);
        cmd.Parameters.Add("@hasta", System.Data.SqlDbType.Date).Value = hasta.Date;
        for (int i = 0; i < cuentas.Count; i++)
            cmd.Parameters.Add("@c" + i, System.Data.SqlDbType.NVarChar, 150).Value = cuentas[i];
        if (filtroRazon.Length > 0)
            cmd.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Las notas de crédito aplicadas a la deuda rebajan el total y el IVA.
            decimal total = Convert.ToDecimal(rd["Total"]) - Convert.ToDecimal(rd["NotasTotal"]);
            decimal iva = Math.Round(Convert.ToDecimal(rd["Iva"]) - Convert.ToDecimal(rd["NotasIva"]), 2);
            if (total <= 0 || iva <= 0) continue;   // liquidado por nota de crédito: fuera
            bool esCredito = Convert.ToBoolean(rd["EsCredito"]);
            // IVA retenido neto de las notas a la deuda, nunca mayor que el IVA.
            decimal ivaRet = Math.Min(iva, Math.Max(0m, Convert.ToDecimal(rd["IvaRet"]) - Convert.ToDecimal(rd["NotasIvaRet"])));
            // Retenciones del registro (IVA/ISR/locales), netas de las de las notas a la deuda.
            decimal retencionesNetas = Math.Max(0m, Convert.ToDecimal(rd["Retenciones"]) - Convert.ToDecimal(rd["NotasRet"]));
            // For credit expenses, the VAT net of withholding and the total net of retentions go
            // to IvaPendienteTrasPagos with the amount paid. The withheld VAT is then added back
            // in full, so it stays pending whatever was paid. Rows that are not on credit keep
            // their net VAT.
            if (esCredito)   // se descuenta lo ya pagado
                iva = IvaDelMes.IvaPendienteTrasPagos(
                    iva - ivaRet, total - retencionesNetas, Convert.ToDecimal(rd["Pagado"]))
                    + ivaRet;
            if (iva <= 0) continue;
            // The last argument is !esCredito, so it is true for rows that entered only through
            // withheld VAT.
            L.Add(new GastoIvaPendiente(Convert.ToInt32(rd["IdGasto"]), rd["Folio"]?.ToString() ?? "",
                Convert.ToDateTime(rd["Fecha"]), rd["Proveedor"]?.ToString() ?? "", total, iva, !esCredito));
        }
        return L;
    }

    static bool Tabla(SqlConnection cnn, string tabla)
    {
        // OBJECT_ID with type 'U' looks only for a user table in the dbo schema; a null scalar is
        // read as 0.
        using var cmd = new SqlCommand($"SELECT CASE WHEN OBJECT_ID(N'dbo.{tabla}', N'U') IS NULL THEN 0 ELSE 1 END", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
    static bool Col(SqlConnection cnn, string tabla, string columna)
    {
        // COL_LENGTH yields NULL when either the table or the column does not exist, so both cases
        // return false.
        using var cmd = new SqlCommand($"SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','{columna}') IS NULL THEN 0 ELSE 1 END", cnn);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
