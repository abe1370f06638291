/*
 * Builds the SQL that reads direct invoices, meaning income invoices that did not come from a
 * sale, along with their cash collections, and declares the probe and flag record for transfers
 * between warehouses. EsFacturaDirecta and FacturaCancelada return WHERE fragments over an alias
 * chosen by the caller. FacturasDirectas and the other builders of the partial class embed those
 * fragments, so every query that asks whether an invoice is direct or cancelled filters the same
 * way. Each builder reads flags that a schema probe filled into OpcionesFacturasDirectas. A
 * missing column is replaced by a typed constant. When the governing flag is off the builder
 * returns "", and the caller must not run that text.
 */
namespace IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaSql {
    /// <summary>Sonda de traspasos entre almacenes: transferencias con kárdex, costos
    /// congelados, tienda del almacén, merma, cantidad devuelta y fecha de recepción.</summary>
    public const string SondaTraspasosAlmacen = @"
SELECT CASE WHEN OBJECT_ID('dbo.Transferencias','U') IS NULL OR OBJECT_ID('dbo.movimientos_inventario','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','folio') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NULL
              OR COL_LENGTH('dbo.Transferencias','Folio') IS NULL OR COL_LENGTH('dbo.Transferencias','IdTransferencia') IS NULL
              OR COL_LENGTH('dbo.Transferencias','IdAlmacenOrigen') IS NULL
              OR COL_LENGTH('dbo.Transferencias','IdAlmacenDestino') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN COL_LENGTH('dbo.movimientos_inventario','CostoPromedioSnap') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','CostoUltimoSnap') IS NULL THEN 0 ELSE 1 END AS CS,
       CASE WHEN OBJECT_ID('dbo.Almacenes','U') IS NULL OR COL_LENGTH('dbo.Almacenes','IdTienda') IS NULL THEN 0 ELSE 1 END AS TA,
       CASE WHEN OBJECT_ID('dbo.DetalleTransferencias','U') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','IdTransferencia') IS NULL
              OR COL_LENGTH('dbo.DetalleTransferencias','IdArticulo') IS NULL
              OR COL_LENGTH('dbo.Transferencias','Estatus') IS NULL THEN 0 ELSE 1 END AS ME,
       CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadDevuelta') IS NULL THEN 0 ELSE 1 END AS DV,
       CASE WHEN COL_LENGTH('dbo.Transferencias','FechaRecepcion') IS NULL THEN 0 ELSE 1 END AS FR";

    /// <summary>Banderas de la sonda de traspasos entre almacenes.</summary>
    public readonly record struct OpcionesTraspasoAlmacen(bool Disponible, bool Costos, bool TiendaAlmacen,
        bool Merma, bool Devuelta, bool FechaRecepcion);

    /// <summary>Filtro de facturas de ingreso que no provienen de una venta: ni ligadas a
    /// venta, ni globales, ni puente, ni con documento de origen «VENTA».</summary>
    public static string EsFacturaDirecta(OpcionesFacturasDirectas o, string a)
    {
        // Without a TipoComprobante column only the series decides: a trimmed, upper-cased series
        // that does not start with NC counts as income. With the column, type 'I' is accepted
        // outright, and a blank type falls back to the same series test. A row typed 'E' is
        // therefore excluded even when its series is not NC. The test is the inverse of
        // EsNotaCredito's.
        string tipo = o.TipoComprobante
            ? $"({a}.TipoComprobante = 'I' OR (LTRIM(ISNULL({a}.TipoComprobante, '')) = '' AND UPPER(LTRIM(ISNULL({a}.Serie, ''))) NOT LIKE 'NC%'))"
            : "UPPER(LTRIM(ISNULL(" + a + ".Serie, ''))) NOT LIKE 'NC%'";
        // Each exclusion is appended only when the probe found its column or table. When a column
        // is missing, that criterion is simply not applied and the set grows. Example: with alias
        // "f" and only IdVenta on, the result ends "NOT LIKE 'NC%' AND ISNULL(f.IdVenta, 0) <= 0".
        // The result has no leading AND, so callers place it right after WHERE or after an AND of
        // their own.
        return tipo
             + (o.IdVenta ? " AND ISNULL(" + a + ".IdVenta, 0) <= 0" : "")
             + (o.Global ? " AND ISNULL(CAST(" + a + ".EsFacturaGlobal AS INT), 0) = 0" : "")
             + (o.Puente ? " AND NOT EXISTS (SELECT 1 FROM dbo.FacturasVentas fv WHERE fv.IdFactura = " + a + ".IdFactura AND fv.IdVenta > 0)" : "")
             + (o.Origen ? $" AND NOT (UPPER(ISNULL({a}.TipoDocumentoOrigen, '')) = 'VENTA' AND ISNULL({a}.DocumentoOrigenId, 0) > 0)" : "");
    }

    /// <summary>
    /// Returns a boolean expression with a top-level OR and no enclosing parentheses. Callers put
    /// it inside CASE WHEN or inside parentheses before adding it to an AND chain, so the OR covers
    /// only the two cancellation tests. Status text containing "cancel" anywhere marks the invoice
    /// as cancelled, even when the Cancelada column is absent.
    /// </summary>
    private static string FacturaCancelada(OpcionesFacturasDirectas o, string a)
        => (o.Cancelada ? "ISNULL(" + a + ".Cancelada, 0) = 1 OR " : "") + "ISNULL(" + a + ".Estatus, N'') LIKE N'%cancel%'";

    /// <summary>Facturas directas del periodo, timbradas o no.</summary>
    public static string FacturasDirectas(OpcionesFacturasDirectas o)
    {
        // An empty result means there is no invoice table to read; the caller must treat "" as
        // "skip", not as SQL.
        if (!o.Disponible) return "";
        // Ya marks invoices that already have a vigente PolizaDocumentos link of type @t, so they
        // are not posted twice. Timbrada is 1 only for a non-blank UUID that does not start with
        // PEND-. Rows are ordered by date and then by id, so the same period always comes back in
        // the same order.
        return $"""

SELECT f.IdFactura AS IdFactura, ISNULL(f.Serie, N'') AS Serie, CAST(f.Folio AS NVARCHAR(30)) AS Folio, f.IdCliente AS IdCliente,
       f.Fecha AS Fecha, ISNULL(f.Total, 0) AS Total,
       {(o.IdTienda ? "f.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       CAST(CASE WHEN {FacturaCancelada(o, "f")} THEN 1 ELSE 0 END AS BIT) AS Cancelada,
       CAST(CASE WHEN LTRIM(ISNULL(f.UUID, N'')) <> N'' AND f.UUID NOT LIKE N'PEND-%' THEN 1 ELSE 0 END AS BIT) AS Timbrada,
       {(o.MetodoPago ? "ISNULL(f.MetodoPago, N'')" : "CAST(N'' AS NVARCHAR(10))")} AS MetodoPago,
       {(o.FormaPago ? "ISNULL(f.FormaPago, N'')" : "CAST(N'' AS NVARCHAR(10))")} AS FormaPago,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = f.IdFactura AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.Facturas f
 WHERE {EsFacturaDirecta(o, "f")}
   AND CAST(f.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY f.Fecha, f.IdFactura
""";
    }

    /// <summary>Cobros en caja de las facturas directas dadas, agrupados por forma de pago,
    /// tienda y caja cuando la base los tiene.</summary>
    public static string CajaDeFacturas(OpcionesFacturasDirectas o, string facturas)
    {
        // Without the cash-movement table there is nothing to collect, so the builder returns "".
        if (!o.Caja) return "";
        // Each optional dimension is either the real column or a typed NULL. This keeps the result
        // with the same aliases and types whatever the schema holds.
        string forma = o.CajaForma ? "mc.id_forma_pago" : "CAST(NULL AS INT)";
        string tienda = o.CajaTienda ? "mc.id_tienda" : "CAST(NULL AS INT)";
        string caja = o.CajaCaja ? "mc.id_caja" : "CAST(NULL AS INT)";
        // GROUP BY may list only real columns, so only the entries starting with "mc." are kept
        // and the NULL constants are dropped. Example: with only CajaForma on, the result is
        // "mc.id_documento, mc.id_forma_pago". The tienda and caja constants stay in the SELECT,
        // which SQL Server accepts without grouping. mc.id_documento is always present, so there
        // is one row per invoice for each combination of the present dimensions.
        string grupo = string.Join(", ", new[] { "mc.id_documento", forma, tienda, caja }.Where(x => x.StartsWith("mc.", StringComparison.Ordinal)));
        // Sums the amounts of 'Incremento' movements with origin FacturaDirecta for the invoice
        // ids given in the list. The list text goes into IN (...) unchanged.
        return $"""

SELECT mc.id_documento AS IdFactura, {forma} AS IdFormaPago, {tienda} AS IdTienda, {caja} AS IdCaja, SUM(ISNULL(mc.monto, 0)) AS Monto
  FROM dbo.movimientos_caja mc
 WHERE mc.origen_documento = N'FacturaDirecta' AND mc.tipo_movimiento = N'Incremento' AND mc.id_documento IN ({facturas})
 GROUP BY {grupo}
""";
    }
}
