using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// SQL de <see cref="PolizaCreditoProveedor"/>; texto puro, testeable sin conexión.
/// </summary>
public static class PolizaCreditoProveedorSql
{
    /// <summary>
    /// Sonda única de esquema: 1/0 por cada tabla o columna opcional.
    /// </summary>
    public const string Sonda = @"
SELECT CASE WHEN OBJECT_ID('dbo.MovimientosProveedores','U') IS NULL OR COL_LENGTH('dbo.MovimientosProveedores','IdCompra') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Activo') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','ImporteBase') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN OBJECT_ID('dbo.NotasCreditoProveedor','U') IS NULL OR OBJECT_ID('dbo.NotasCreditoProveedorAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS N,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','Cancelado') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','Subtotal') IS NULL
              OR COL_LENGTH('dbo.NotasCreditoProveedor','IdMovimientoDevolucion') IS NULL THEN 0 ELSE 1 END AS ND,
       CASE WHEN COL_LENGTH('dbo.DetalleCompras','Ieps') IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS CF,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','CanalCredito') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','IdFormaPagoReintegro') IS NULL THEN 0 ELSE 1 END AS CR,
       CASE WHEN OBJECT_ID('dbo.DevolucionProveedorAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS AP";

    /// <summary>Conceptos de crédito a proveedor.</summary>
    private const string ConceptosDevolucion = "(N'DevolucionMercancia', N'CancelacionDevolucion', N'Descuento', N'Bonificacion')";

    /// <summary>AND ISNULL(A.Activo,1)=1 solo si existe la columna; sin columna nada cambia.</summary>
    private static string Activo(Opciones o, string a) => o.Activo ? $" AND ISNULL({a}.Activo, 1) = 1" : "";

    /// <summary>Desglose del movimiento; sin columnas, NULL tipado.</summary>
    private static string Desglose(Opciones o, string a) => o.Desglose
        ? $"{a}.ImporteBase AS ImporteBase, {a}.ImporteIva AS ImporteIva, {a}.ImporteIeps AS ImporteIeps"
        : "CAST(NULL AS DECIMAL(18,2)) AS ImporteBase, CAST(NULL AS DECIMAL(18,2)) AS ImporteIva, CAST(NULL AS DECIMAL(18,2)) AS ImporteIeps";

    /// <summary>Vigentes: sin cancelada (si existe la columna) y sin desglose-padre (si existe IdMovimientoDevolucion).</summary>
    private static string NotaVigente(Opciones o, string a) =>
        (o.NotaCancelado ? $" AND ISNULL({a}.Cancelado, 0) = 0" : "") +
        (o.NotaDesglose ? $" AND {a}.IdMovimientoDevolucion IS NULL" : "");

    /// <summary>Lista de ids para un IN: solo letras, dígitos, '@', '_', comas y espacios.</summary>
    private static string Ids(string idsCsv) =>
        new string((idsCsv ?? string.Empty).Where(ch => char.IsLetterOrDigit(ch) || ch == '@' || ch == '_' || ch == ',' || char.IsWhiteSpace(ch)).ToArray());

    /// <summary>Descuento y bonificación son rebajas de precio.</summary>
    public static bool EsRebaja(string concepto)
    {
        // A null concept counts as empty, and surrounding spaces are trimmed. The comparison is
        // ordinal and case-sensitive, so "descuento" or "BONIFICACION" is not treated as a price
        // rebate.
        var c = (concepto ?? string.Empty).Trim();
        return c == "Descuento" || c == "Bonificacion";
    }

    /// <summary>Devoluciones de compra en el rango, SIN filtro de canal (el canal viaja en la fila).</summary>
    public static string Devoluciones(Opciones o) => o.Libro ? $@"
SELECT m.IdMovimientoProveedor AS Id, m.IdProveedor AS IdProveedor,
       {(o.Proveedores ? "ISNULL(pr.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))")} AS Proveedor,
       m.IdCompra AS IdCompra, m.Fecha AS Fecha, m.Concepto AS Concepto, ISNULL(m.Monto, 0) AS Monto,
       {(o.Credito ? "m.CanalCredito" : "CAST(NULL AS NVARCHAR(1))")} AS CanalCredito,
       {(o.Credito ? "m.IdFormaPagoReintegro" : "CAST(NULL AS INT)")} AS IdFormaPagoReintegro,
       {Desglose(o, "m")},
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento IN (@tD, @tC, @tR) AND pd.IdDocumento = m.IdMovimientoProveedor AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.MovimientosProveedores m
  {(o.Proveedores ? "LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = m.IdProveedor" : "")}
 WHERE m.Concepto IN {ConceptosDevolucion} AND m.IdCompra IS NOT NULL{Activo(o, "m")}
   AND CAST(m.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY m.Fecha, m.IdMovimientoProveedor" : "";

    /// <summary>Notas de crédito en el rango, vigentes; el signo se decide en la clasificación, no aquí.</summary>
    public static string Notas(Opciones o) => o.Notas ? $@"
SELECT n.IdNotaCredito AS Id, n.IdProveedor AS IdProveedor,
       {(o.Proveedores ? "ISNULL(pr.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))")} AS Proveedor,
       ISNULL(n.Folio, N'') AS Folio, n.Fecha AS Fecha, ISNULL(n.Importe, 0) AS Importe,
       {(o.NotaDesglose ? "n.Subtotal AS Subtotal, n.Iva AS Iva, n.Ieps AS Ieps" : "CAST(NULL AS DECIMAL(18,2)) AS Subtotal, CAST(NULL AS DECIMAL(18,2)) AS Iva, CAST(NULL AS DECIMAL(18,2)) AS Ieps")},
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @tN AND pd.IdDocumento = n.IdNotaCredito AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.NotasCreditoProveedor n
  {(o.Proveedores ? "LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = n.IdProveedor" : "")}
 WHERE CAST(n.Fecha AS DATE) BETWEEN @desde AND @hasta{NotaVigente(o, "n")}
 ORDER BY n.Fecha, n.IdNotaCredito" : "";

    /// <summary>Aplicaciones de esas notas sobre compras, para el saldo por nota. El contexto arma @ids.</summary>
    public static string AplicacionesDeNotas(string idsCsv) => $@"
SELECT a.IdNotaCredito AS IdNota, a.IdDocumento AS IdCompra, SUM(ISNULL(a.ImporteAplicado, 0)) AS Aplicado
  FROM dbo.NotasCreditoProveedorAplicaciones a
 WHERE a.TipoDocumento = N'COMPRA' AND a.IdNotaCredito IN ({Ids(idsCsv)})
 GROUP BY a.IdNotaCredito, a.IdDocumento";

    /// <summary>
    /// Créditos de las compras: devoluciones más aplicaciones de notas de los documentos, SIN tope de rango
    /// (solo desde @inicio), una fila por partida.
    /// </summary>
    public static string CreditosDeCompras(Opciones o, string idsCsv)
    {
        // This branch has no upper date bound, only @inicio, so credits after the reporting range
        // still reduce the purchase. Its column list must match the notes branch in count, order
        // and type, or the UNION ALL fails. A zero ImporteNota and NULL note breakdown mark return
        // rows.
        var devoluciones = o.Libro ? $@"
SELECT 0 AS Clase, m.IdMovimientoProveedor AS Id, m.IdCompra AS IdCompra, m.Fecha AS Fecha, m.Concepto AS Concepto,
       ISNULL(m.Monto, 0) AS Monto, {Desglose(o, "m")},
       CAST(0 AS DECIMAL(18,4)) AS ImporteNota, CAST(NULL AS DECIMAL(18,2)) AS Subtotal, CAST(NULL AS DECIMAL(18,2)) AS Iva, CAST(NULL AS DECIMAL(18,2)) AS Ieps
  FROM dbo.MovimientosProveedores m
 WHERE m.Concepto IN {ConceptosDevolucion} AND m.IdCompra IN ({Ids(idsCsv)}){Activo(o, "m")}
   AND CAST(m.Fecha AS DATE) >= @inicio" : "";
        // Grouping by note, purchase and note date gives one row per note and purchase. Monto is
        // the sum of that note's applications to that purchase. The note's own columns repeat on
        // every grouped row, so MAX just carries them through. The date is cast to DATETIME so its
        // type lines up with m.Fecha in the UNION ALL.
        var notas = o.Notas ? $@"
SELECT 1 AS Clase, n.IdNotaCredito AS Id, a.IdDocumento AS IdCompra, CAST(n.Fecha AS DATETIME) AS Fecha, N'' AS Concepto,
       SUM(ISNULL(a.ImporteAplicado, 0)) AS Monto,
       CAST(NULL AS DECIMAL(18,2)) AS ImporteBase, CAST(NULL AS DECIMAL(18,2)) AS ImporteIva, CAST(NULL AS DECIMAL(18,2)) AS ImporteIeps,
       MAX(ISNULL(n.Importe, 0)) AS ImporteNota,
       {(o.NotaDesglose ? "MAX(n.Subtotal) AS Subtotal, MAX(n.Iva) AS Iva, MAX(n.Ieps) AS Ieps" : "CAST(NULL AS DECIMAL(18,2)) AS Subtotal, CAST(NULL AS DECIMAL(18,2)) AS Iva, CAST(NULL AS DECIMAL(18,2)) AS Ieps")}
  FROM dbo.NotasCreditoProveedorAplicaciones a
 INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = a.IdNotaCredito
 WHERE a.TipoDocumento = N'COMPRA' AND a.IdDocumento IN ({Ids(idsCsv)}){NotaVigente(o, "n")}
   AND CAST(n.Fecha AS DATE) >= @inicio
 GROUP BY n.IdNotaCredito, a.IdDocumento, n.Fecha" : "";
        var sql = devoluciones;
        // The UNION ALL is added only when both branches exist. If neither the movements table nor
        // the notes tables exist, the result is an empty string, and the caller must not run it.
        if (notas.Length > 0) sql = sql.Length > 0 ? sql + "\n UNION ALL\n" + notas : notas;
        return sql;
    }

    /// <summary>Estado de cada compra (tienda y póliza de compra vigente sin contraasiento, con su IVA pendiente). El contexto arma @ids.</summary>
    public static string Compras(string idsCsv, bool tienda) => $@"
SELECT c.IdCompra AS IdCompra, ISNULL(c.Folio, N'') AS Folio, c.Fecha AS Fecha, ISNULL(c.Total, 0) AS Total,
       CAST(ISNULL(c.Cancelada, 0) AS BIT) AS Cancelada, {(tienda ? "c.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       pc.IdPoliza AS IdPolizaCompra,
       (SELECT SUM(d.Cargo - d.Abono) FROM dbo.PolizaPartidas d WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva) AS IvaPendiente,
       (SELECT TOP 1 d.Cuenta FROM dbo.PolizaPartidas d WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva ORDER BY d.IdPartida) AS CuentaPendiente
  FROM dbo.Compras c
 OUTER APPLY (SELECT TOP 1 x.IdPoliza FROM dbo.Polizas x
               WHERE x.Modulo = @mC AND x.Origen = @oC AND x.IdDocumento = c.IdCompra
                 AND {PolizaLibroSql.SinContraAsiento("x")}
               ORDER BY x.IdPoliza DESC) pc
 WHERE c.IdCompra IN ({Ids(idsCsv)})";

    /// <summary>
    /// Cuándo se CANCELÓ la compra: el último movimiento CancelacionCompra ligado
    /// por IdCompra o, si no lo tiene, por su referencia.
    /// </summary>
    private static string FechaCancelacion(string c) =>
        $@"(SELECT MAX(mc.Fecha) FROM dbo.MovimientosProveedores mc
         WHERE mc.Concepto = N'CancelacionCompra'
           AND (mc.IdCompra = {c}.IdCompra
                OR (mc.IdCompra IS NULL AND mc.Referencia = N'Cancelación compra #' + CAST({c}.IdCompra AS NVARCHAR(20)))))";

    /// <summary>Pólizas VIGENTES de devolución o de nota cuya compra quedó cancelada. Clase 0 devolución; 1 nota sin compras vivas ni saldo; 2 el resto de notas.</summary>
    public static string ComprasCanceladasConCredito(Opciones o)
    {
        // Class 0 rows are posted return documents whose movement points to a cancelled purchase.
        // A movement without IdCompra drops out through the inner join. Only documents still in
        // force and entries without a counter-entry are listed.
        var devoluciones = o.Libro ? $@"
SELECT 0 AS Clase, x.IdPoliza AS IdPoliza, ISNULL(pd.Folio, x.Folio) AS Folio, ISNULL(c.Folio, N'') AS FolioCompra,
       {FechaCancelacion("c")} AS FechaCancelacion
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Polizas x ON x.IdPoliza = pd.IdPoliza
 INNER JOIN dbo.MovimientosProveedores m ON m.IdMovimientoProveedor = pd.IdDocumento
 INNER JOIN dbo.Compras c ON c.IdCompra = m.IdCompra
 WHERE pd.TipoDocumento IN (@tD, @tC, @tR) AND pd.Vigente = 1 AND ISNULL(c.Cancelada, 0) = 1
   AND {PolizaLibroSql.SinContraAsiento("x")}" : "";
        // Class 1 needs two things. No application of the note may point to a purchase that is not
        // cancelled, and the unapplied balance must be at most 0.01. For example, Importe 100.00
        // with 99.995 applied leaves 0.005, which is class 1. With 90.00 applied it leaves 10.00,
        // which is class 2. The CROSS APPLY keeps only notes with at least one cancelled purchase
        // and takes the lowest IdCompra among them, so each posted document gives a single row.
        var notas = o.Notas ? $@"
SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM dbo.NotasCreditoProveedorAplicaciones a2
                               INNER JOIN dbo.Compras c2 ON c2.IdCompra = a2.IdDocumento
                              WHERE a2.IdNotaCredito = n.IdNotaCredito AND a2.TipoDocumento = N'COMPRA' AND ISNULL(c2.Cancelada, 0) = 0)
             AND ISNULL(n.Importe, 0) - (SELECT ISNULL(SUM(ISNULL(a3.ImporteAplicado, 0)), 0) FROM dbo.NotasCreditoProveedorAplicaciones a3
                                          WHERE a3.IdNotaCredito = n.IdNotaCredito AND a3.TipoDocumento = N'COMPRA') <= 0.01
            THEN 1 ELSE 2 END AS Clase,
       x.IdPoliza AS IdPoliza, ISNULL(pd.Folio, x.Folio) AS Folio, ISNULL(c.Folio, N'') AS FolioCompra,
       {FechaCancelacion("c")} AS FechaCancelacion
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Polizas x ON x.IdPoliza = pd.IdPoliza
 INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = pd.IdDocumento
 CROSS APPLY (SELECT TOP 1 c1.IdCompra, c1.Folio FROM dbo.NotasCreditoProveedorAplicaciones a1
               INNER JOIN dbo.Compras c1 ON c1.IdCompra = a1.IdDocumento
              WHERE a1.IdNotaCredito = n.IdNotaCredito AND a1.TipoDocumento = N'COMPRA' AND ISNULL(c1.Cancelada, 0) = 1
              ORDER BY c1.IdCompra) c
 WHERE pd.TipoDocumento = @tN AND pd.Vigente = 1
   AND {PolizaLibroSql.SinContraAsiento("x")}" : "";
        var sql = devoluciones;
        // This is the same joining rule as in CreditosDeCompras. Neither branch has its own ORDER
        // BY, so the combined rows come back in no guaranteed order.
        if (notas.Length > 0) sql = sql.Length > 0 ? sql + "\n UNION ALL\n" + notas : notas;
        return sql;
    }

    /// <summary>
    /// Pólizas VIGENTES de NOTA DE CRÉDITO cuya nota se canceló (Cancelado=1).
    /// Sin columna Cancelado no hay nada que revisar.
    /// </summary>
    public static string NotasCanceladasConPoliza(Opciones o)
    {
        // Both the notes tables and the Cancelado column are required. Without either one, an
        // empty string is returned and nothing is checked.
        if (!o.Notas || !o.NotaCancelado) return "";
        // The fallback date is the latest CancelacionNotaCredito movement of the same supplier
        // whose Referencia equals the note's folio. A note with a NULL folio never matches by
        // equality, so it gets a NULL date. Without the movements table the date is always NULL.
        var fechaFallback = o.Libro
            ? @"(SELECT MAX(m.Fecha) FROM dbo.MovimientosProveedores m
          WHERE m.IdProveedor = n.IdProveedor AND m.Concepto = N'CancelacionNotaCredito' AND m.Referencia = n.Folio)"
            : "CAST(NULL AS DATETIME)";
        // La fecha de cancelación de la nota manda si existe la columna; si no, la del movimiento.
        var fecha = o.NotaFechaCancelacion ? "COALESCE(n.FechaCancelacion, " + fechaFallback + ")" : fechaFallback;
        // The outer ISNULL on Cancelado mirrors NotaVigente. A NULL Cancelado counts as not
        // cancelled, so that note is not listed.
        return $@"
SELECT n.IdNotaCredito AS IdNota, ISNULL(n.Folio, N'') AS FolioNota, x.IdPoliza AS IdPoliza, ISNULL(pd.Folio, x.Folio) AS Folio,
       {fecha} AS FechaCancelacion
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Polizas x ON x.IdPoliza = pd.IdPoliza
 INNER JOIN dbo.NotasCreditoProveedor n ON n.IdNotaCredito = pd.IdDocumento
 WHERE pd.TipoDocumento = @tN AND pd.Vigente = 1 AND ISNULL(n.Cancelado, 0) = 1
   AND {PolizaLibroSql.SinContraAsiento("x")}
 ORDER BY n.IdNotaCredito";
    }

    /// <summary>Aplicaciones de saldo a favor sobre compras. El contexto arma @ids.</summary>
    public static string AplicacionesDeCreditos(Opciones o, string idsCsv) => o.Libro && o.Aplicaciones ? $@"
SELECT a.IdAplicacion AS IdAplicacion, a.IdMovimientoProveedor AS IdMovimiento, m.IdCompra AS IdCompraOrigen,
       a.IdDocumento AS IdCompra, ISNULL(a.ImporteAplicado, 0) AS Aplicado, a.Fecha AS Fecha
  FROM dbo.DevolucionProveedorAplicaciones a
 INNER JOIN dbo.MovimientosProveedores m ON m.IdMovimientoProveedor = a.IdMovimientoProveedor
 WHERE a.TipoDocumento = N'COMPRA' AND a.IdDocumento IN ({Ids(idsCsv)})
   AND m.Concepto = N'DevolucionMercancia' AND m.IdCompra IS NOT NULL
   AND m.IdCompra <> a.IdDocumento{Activo(o, "m")}
   AND CAST(a.Fecha AS DATE) >= @inicio
 ORDER BY a.Fecha, a.IdAplicacion" : "";

    /// <summary>Aplicaciones de saldo a favor hechas en el rango, con la marca de si ya tienen póliza vigente.</summary>
    public static string AplicacionesDelRango(Opciones o) => o.Libro && o.Aplicaciones ? $@"
SELECT a.IdAplicacion AS IdAplicacion, a.IdMovimientoProveedor AS IdMovimiento, m.IdCompra AS IdCompraOrigen,
       a.IdDocumento AS IdCompra, ISNULL(a.ImporteAplicado, 0) AS Aplicado, a.Fecha AS Fecha,
       ISNULL(m.Folio, N'') AS FolioDevolucion, m.IdProveedor AS IdProveedor,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @tA AND pd.IdDocumento = a.IdAplicacion AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.DevolucionProveedorAplicaciones a
 INNER JOIN dbo.MovimientosProveedores m ON m.IdMovimientoProveedor = a.IdMovimientoProveedor
 WHERE a.TipoDocumento = N'COMPRA'
   AND m.Concepto = N'DevolucionMercancia' AND m.IdCompra IS NOT NULL
   AND m.IdCompra <> a.IdDocumento{Activo(o, "m")}
   AND CAST(a.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY a.Fecha, a.IdAplicacion" : "";

    /// <summary>Partidas de las compras, para desglose y base de inventario; sin IEPS, cero tipado. El contexto arma @ids.</summary>
    public static string Lineas(Opciones o, string idsCsv) => $@"
SELECT d.IdCompra AS IdCompra, ISNULL(d.IdArticulo, 0) AS IdArticulo, ISNULL(d.Subtotal, 0) AS Subtotal, ISNULL(d.IVA, 0) AS Iva,
       {(o.IepsDetalle ? "ISNULL(d.Ieps, 0)" : "CAST(0 AS DECIMAL(18,4))")} AS Ieps, ISNULL(d.Total, 0) AS Total
  FROM dbo.DetalleCompras d
 WHERE d.IdCompra IN ({Ids(idsCsv)})";

    /// <summary>Flags de qué existe (L libro, A activo, D desglose, N notas con aplicaciones, C Cancelado, ND Subtotal+IdMovimientoDevolucion, I Ieps, P Proveedores, CF fecha de cancelación en la nota, CR canal y forma en los movimientos, AP tabla de aplicaciones de saldo a favor).</summary>
    public readonly record struct Opciones(bool Libro, bool Activo, bool Desglose, bool Notas, bool NotaCancelado, bool NotaDesglose, bool IepsDetalle, bool Proveedores, bool NotaFechaCancelacion = false, bool Credito = false, bool Aplicaciones = false);
}
