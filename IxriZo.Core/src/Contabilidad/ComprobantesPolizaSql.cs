using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Reporte de CFDI por póliza. Devuelve, por cada póliza registrada del periodo,
/// los CFDI de los documentos que la originaron, con su RFC y el monto a comprobar.
///
/// UUID — el del XML de origen (Facturas.UUID / Compras.UUID_CFDI / Gastos.Uuid /
/// PagosProveedores.UUID / NotasCreditoProveedor.UUID / PagosCFDI.UUID /
/// PolizaComprobantesImportados.Uuid).
///
/// MONTO — el total del comprobante:
///
///   Compra                 : Compras.Total, o Compras.TotalMoneda con su moneda y tipo de cambio (CompraMoneda)
///   Gasto                  : Gastos.Total
///   PagoProveedor          : PagosProveedores.Monto
///   PagoProveedor ligado a compra: el total de cada compra pagada, igual que Compra
///   NotaCreditoProveedor   : NotasCreditoProveedor.Importe, o ImporteMoneda con su moneda (NotaMoneda)
///   Venta / Factura        : Facturas.Total
///   CobroCliente (REP)     : PagosCFDI.Monto
///   Importado              : PolizaComprobantesImportados.MontoTotal
///
/// BASE: se parte de las pólizas registradas del periodo y se llega al CFDI por
/// el documento ligado. Cada fuente es opcional según <see cref="Opcionales"/>.
/// </summary>
public static class ComprobantesPolizaSql
{
    /// <summary>
    /// Flags with defaults keep older callers compiling; each one only adds a branch or a column
    /// that the schema in use must have.
    /// </summary>
    public readonly record struct Opcionales(bool Liga, bool LigaVigente, bool RazonSocial,
        bool Facturas, bool FacturaIdVenta, bool FacturasVentas, bool FacturaCancelada, bool FacturaEstatus, bool FacturaTipo,
        bool Compras, bool Gastos, bool Pagos, bool PagoMoneda, bool PagoTipoCambio,
        PolizaPagoProveedorSql.Opcionales? PagosCompras, bool NotasProveedor,
        bool CobrosRep = false, bool CobroRepMoneda = false, bool CobroRepTipoCambio = false,
        bool CompraMoneda = false, bool NotaMoneda = false, bool Importados = false);

    public static string Armar(Opcionales o)
    {
        // The razón social filter is added to the pz CTE, so it limits every source, imported
        // receipts included.
        var razon = PolizaLibroSql.FiltroRazon("p", o.RazonSocial);

        // Documentos de origen de la póliza: Compra, Gasto y PagoProveedor por
        // el IdDocumento de la propia póliza.
        var predDoc = new List<string>
        {
            @"SELECT pz.IdPoliza, pz.Origen AS Tipo, pz.IdDocumento
      FROM pz
     WHERE pz.IdDocumento IS NOT NULL
       AND (   (pz.Modulo = N'Compras'     AND pz.Origen = N'Compra')
            OR (pz.Modulo = N'Gastos'      AND pz.Origen = N'Gasto')
            OR (pz.Modulo = N'Proveedores' AND pz.Origen = N'PagoProveedor'))",
        };
        // LIGA — documentos enlazados a las pólizas del periodo en PolizaDocumentos.
        if (o.Liga)
        {
            // CobroCliente enters the list only with CobrosRep, so REP links are not carried into
            // doc when that source is off.
            predDoc.Add(@"SELECT pd.IdPoliza, pd.TipoDocumento AS Tipo, pd.IdDocumento
      FROM dbo.PolizaDocumentos pd
     INNER JOIN pz ON pz.IdPoliza = pd.IdPoliza
     WHERE pd.TipoDocumento IN (N'Venta', N'FacturaDirecta', N'NotaCreditoCliente', N'Compra', N'Gasto',
                                N'PagoProveedor', N'NotaCreditoProveedor'" +
                                (o.CobrosRep ? ", N'CobroCliente'" : "") + ")" +
                                // Con LigaVigente solo entran los enlaces vigentes.
                                (o.LigaVigente ? " AND pd.Vigente = 1" : ""));
        }

        // Each entry is one SELECT branch of the cfdi CTE; the order only decides the UNION ALL
        // order, the final ORDER BY fixes the output.
        var partes = new List<string>();

        // ── Ventas y Facturas → Facturas ──
        if (o.Facturas)
        {
            // Sin cliente, el RFC es el genérico de público en general.
            var rfcFactura = "CASE WHEN f.IdCliente IS NULL THEN N'XAXX010101000' ELSE LTRIM(RTRIM(c.RFC)) END";
            // Both cancellation filters apply to the sale branches only; FacturaDirecta and
            // NotaCreditoCliente rows are never filtered by Cancelada, Estatus or TipoComprobante.
            var filtrosFactura = (o.FacturaCancelada ? " AND ISNULL(f.Cancelada, 0) = 0" : "")
                // Vigencia REAL: en SQL la cancelación puede venir en `Cancelada` o
                // solo en `Estatus` (facturas CANCELADO sin la bandera).
                + (o.FacturaEstatus ? " AND ISNULL(f.Estatus, N'') NOT LIKE N'Cancel%'" : "");
            // A null TipoComprobante counts as income ('I'), so old invoices without the field
            // stay in the sale branches.
            var filtroTipoF = o.FacturaTipo ? " AND ISNULL(f.TipoComprobante, 'I') = 'I'" : "";
            var selFactura = $"SELECT d.IdPoliza, f.UUID AS Uuid, {rfcFactura} AS Rfc, CAST(f.Total AS DECIMAL(19,4)) AS Monto, CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio";
            // Venta → por Facturas.IdVenta y por FacturasVentas.
            if (o.FacturaIdVenta)
            {
                partes.Add(selFactura + @"
  FROM doc d
 INNER JOIN dbo.Facturas f ON f.IdVenta = d.IdDocumento
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 WHERE d.Tipo = N'Venta'" + filtrosFactura + filtroTipoF);
            }
            if (o.FacturasVentas)
            {
                partes.Add(selFactura + @"
  FROM doc d
 INNER JOIN dbo.FacturasVentas fv ON fv.IdVenta = d.IdDocumento
 INNER JOIN dbo.Facturas f ON f.IdFactura = fv.IdFactura
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 WHERE d.Tipo = N'Venta'" + filtrosFactura + filtroTipoF);
            }
            // FacturaDirecta / NotaCreditoCliente (Tipo en doc) → por IdFactura.
            partes.Add(selFactura + @"
  FROM doc d
 INNER JOIN dbo.Facturas f ON f.IdFactura = d.IdDocumento
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
 WHERE d.Tipo IN (N'FacturaDirecta', N'NotaCreditoCliente')");
        }

        // ── Compras y Gastos → Compras / Gastos ──
        var compraMon = o.CompraMoneda
            ? "CAST(ISNULL(k.TotalMoneda, k.Total) AS DECIMAL(19,4))" : "CAST(k.Total AS DECIMAL(19,4))";
        // Currency and rate are filled only when TotalMoneda has a value, so they always travel
        // with the amount actually shown; a purchase in local currency keeps both NULL.
        var compraMoneda = o.CompraMoneda
            ? "CAST(CASE WHEN k.TotalMoneda IS NULL THEN NULL ELSE LTRIM(RTRIM(k.Moneda)) END AS NVARCHAR(3)) AS Moneda, CAST(CASE WHEN k.TotalMoneda IS NULL THEN NULL ELSE k.TipoCambio END AS DECIMAL(19,6)) AS TipoCambio"
            : "CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio";
        if (o.Compras)
        {
            // RFC comes through a LEFT JOIN, so a purchase whose supplier is missing still
            // appears, with a NULL RFC.
            partes.Add($@"SELECT d.IdPoliza, k.UUID_CFDI AS Uuid, LTRIM(RTRIM(pr.RFC)) AS Rfc, {compraMon} AS Monto, {compraMoneda}
  FROM doc d
 INNER JOIN dbo.Compras k ON k.IdCompra = d.IdDocumento
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = k.IdProveedor
 WHERE d.Tipo = N'Compra'");
        }
        if (o.Gastos)
        {
            partes.Add(@"SELECT d.IdPoliza, g.Uuid AS Uuid, LTRIM(RTRIM(pr.RFC)) AS Rfc, CAST(g.Total AS DECIMAL(19,4)) AS Monto, CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio
  FROM doc d
 INNER JOIN dbo.Gastos g ON g.IdGasto = d.IdDocumento
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = g.IdProveedor
 WHERE d.Tipo = N'Gasto'");
        }

        // ── Pagos a proveedor → PagosProveedores ──
        if (o.Pagos)
        {
            var pagoMoneda = o.PagoMoneda ? "CAST(LTRIM(RTRIM(pp.Moneda)) AS NVARCHAR(3))" : "CAST(NULL AS NVARCHAR(3))";
            var pagoTipoCambio = o.PagoTipoCambio ? "CAST(pp.TipoCambio AS DECIMAL(19,6))" : "CAST(NULL AS DECIMAL(19,6))";
            // Unlike purchases and notes, the payment currency and rate do not depend on a foreign
            // amount: each flag shows the column as it is stored.
            partes.Add($@"SELECT d.IdPoliza, pp.UUID AS Uuid, LTRIM(RTRIM(pr.RFC)) AS Rfc, CAST(pp.Monto AS DECIMAL(19,4)) AS Monto,
       {pagoMoneda} AS Moneda, {pagoTipoCambio} AS TipoCambio
  FROM doc d
 INNER JOIN dbo.PagosProveedores pp ON pp.IdPagoProveedor = d.IdDocumento
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = pp.IdProveedor
 WHERE d.Tipo = N'PagoProveedor'");
        }

        // ── Pagos a proveedor ligados a compras: el CFDI de cada compra pagada ──
        if (o.PagosCompras is { } poco)
        {
            // Paid purchases are listed only when Compras is also on, since they reuse compraMon
            // and compraMoneda and the purchase columns that option assumes.
            if (o.Compras)
            {
                // Compras enlazadas a cada pago.
                var qcp = PolizaPagoProveedorSql.QueCompraPago(poco);
                partes.Add($@"SELECT d.IdPoliza, k.UUID_CFDI AS Uuid, LTRIM(RTRIM(pr.RFC)) AS Rfc, {compraMon} AS Monto, {compraMoneda}
  FROM doc d
 INNER JOIN ({qcp}) ap ON ap.IdPagoProveedor = d.IdDocumento
 INNER JOIN dbo.Compras k ON k.IdCompra = ap.IdCompra
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = k.IdProveedor
 WHERE d.Tipo = N'PagoProveedor'");
            }
        }

        // ── Notas de crédito de proveedor → NotasCreditoProveedor ──
        if (o.NotasProveedor)
        {
            // With NotaMoneda the amount falls back to Importe when ImporteMoneda is NULL, with
            // currency and rate left NULL, the same rule as purchases.
            partes.Add(@"SELECT d.IdPoliza, n.UUID AS Uuid, LTRIM(RTRIM(pr.RFC)) AS Rfc, " +
                (o.NotaMoneda
                    ? @"CAST(ISNULL(n.ImporteMoneda, n.Importe) AS DECIMAL(19,4)) AS Monto, CAST(CASE WHEN n.ImporteMoneda IS NULL THEN NULL ELSE LTRIM(RTRIM(n.Moneda)) END AS NVARCHAR(3)) AS Moneda, CAST(CASE WHEN n.ImporteMoneda IS NULL THEN NULL ELSE n.TipoCambio END AS DECIMAL(19,6)) AS TipoCambio"
                    : @"CAST(n.Importe AS DECIMAL(19,4)) AS Monto, CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio") + @"
  FROM doc d
 INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = d.IdDocumento
  LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = n.IdProveedor
 WHERE d.Tipo = N'NotaCreditoProveedor'");
        }

        // ── Cobros de cliente con complemento (REP) → PagosCFDI ──
        // Movimientos de cliente tipo CobroCliente con IdPago; llegan solo por la
        // liga en PolizaDocumentos, por eso se exige Liga.
        if (o.CobrosRep && o.Liga)
        {
            // El tipo de cambio se toma de la primera parcialidad del REP (por Orden).
            var repMonC = o.CobroRepMoneda ? "CAST(LTRIM(RTRIM(pc.Moneda)) AS NVARCHAR(3))" : "CAST(NULL AS NVARCHAR(3))";
            // TOP 1 by Orden takes the rate of the lowest-ordered parcialidad; a REP with no
            // PagosCFDIPago rows yields a NULL rate.
            var repTCC = o.CobroRepTipoCambio ? "CAST((SELECT TOP 1 pn.TipoCambio FROM dbo.PagosCFDIPago pn WHERE pn.IdPagoCFDI = pc.IdPagoCFDI ORDER BY pn.Orden) AS DECIMAL(19,6))" : "CAST(NULL AS DECIMAL(19,6))";
            partes.Add($@"SELECT d.IdPoliza, pc.UUID AS Uuid, LTRIM(RTRIM(c.RFC)) AS Rfc, CAST(pc.Monto AS DECIMAL(19,4)) AS Monto,
       {repMonC} AS Moneda, {repTCC} AS TipoCambio
  FROM doc d
 INNER JOIN dbo.MovimientosClientes m ON m.IdMovimientoCliente = d.IdDocumento
 INNER JOIN dbo.PagosCFDI pc ON pc.IdPagoCFDI = m.IdPago
  LEFT JOIN dbo.Clientes c ON c.IdCliente = m.IdCliente
 WHERE d.Tipo = N'CobroCliente' AND m.IdPago IS NOT NULL");
        }

        // ── Comprobantes importados → PolizaComprobantesImportados ──
        if (o.Importados)
        {
            // Imported receipts hang straight off pz rather than doc, so they need no document
            // link; a blank RFC becomes NULL and a missing total becomes 0.
            partes.Add(@"SELECT ci.IdPoliza, ci.Uuid, NULLIF(LTRIM(RTRIM(ci.Rfc)), N'') AS Rfc,
       CAST(ISNULL(ci.MontoTotal, 0) AS DECIMAL(19,4)) AS Monto, CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio
  FROM dbo.PolizaComprobantesImportados ci
 INNER JOIN pz ON pz.IdPoliza = ci.IdPoliza");
        }

        // With every source turned off, a typed query with no rows keeps the caller's column set
        // stable instead of building an empty UNION ALL.
        if (partes.Count == 0)
            return "SELECT CAST(NULL AS INT) AS IdPoliza, CAST(NULL AS NVARCHAR(50)) AS Uuid, CAST(NULL AS NVARCHAR(20)) AS Rfc, CAST(0 AS DECIMAL(19,4)) AS Monto, CAST(NULL AS NVARCHAR(3)) AS Moneda, CAST(NULL AS DECIMAL(19,6)) AS TipoCambio WHERE 1 = 0";

        // Every branch in partes yields the same six columns with identical casts (INT poliza,
        // DECIMAL(19,4) amount, NVARCHAR(3) currency, DECIMAL(19,6) rate), because UNION ALL takes
        // its types from all branches; a new source must repeat that shape and order.
        return $@"
WITH pz AS (
    SELECT p.IdPoliza, p.Modulo, p.Origen, p.IdDocumento
      FROM dbo.Polizas p
     WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta
       AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'{razon}
),
doc AS (
    {string.Join("\n    UNION\n    ", predDoc)}
),
cfdi AS (
{string.Join("\n UNION ALL\n", partes)}
)
SELECT IdPoliza, LTRIM(RTRIM(Uuid)) AS Uuid, Rfc, Monto, Moneda, TipoCambio
  FROM cfdi
 WHERE NULLIF(LTRIM(RTRIM(Uuid)), N'') IS NOT NULL
 ORDER BY IdPoliza, Uuid";
    }
}
