namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Consultas del cuadre que empata las devoluciones a proveedor con sus cancelaciones, el inventario y la caja.
    /// </summary>
    public static class ParDevolucionProveedorSql
    {
        /// <summary>
        /// Presencia de la tabla <c>MovimientosProveedores</c> y de las columnas que requieren los cuadres
        /// (<c>Hay</c>), y de la columna opcional <c>Activo</c> (<c>A</c>).
        /// </summary>
        public const string Sonda = @"
SELECT CASE WHEN OBJECT_ID('dbo.MovimientosProveedores','U') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto')      IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Folio')         IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','CanalCredito')  IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Referencia')    IS NULL
            THEN 0 ELSE 1 END AS Hay,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Activo') IS NULL THEN 0 ELSE 1 END AS A";

        /// <summary>
        /// Sonda del KARDEX: presencia de las columnas con las que se identifica el documento de origen de un
        /// movimiento de inventario.
        /// </summary>
        public const string SondaKardex = @"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','id_documento')     IS NULL
              OR COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NULL
            THEN 0 ELSE 1 END AS Hay";

        /// <summary>
        /// Sonda del MOVIMIENTO DE CAJA: presencia de las columnas con las que se identifica el documento de origen
        /// de un movimiento de caja.
        /// </summary>
        public const string SondaCaja = @"
SELECT CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NULL
              OR COL_LENGTH('dbo.movimientos_caja','id_documento')     IS NULL
              OR COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NULL
            THEN 0 ELSE 1 END AS Hay";

        /// <summary>
        /// EL CUADRE de la compra: lo cancelado contra lo devuelto, por compra. Con kardex, además, el exceso de
        /// cancelaciones de inventario sobre las entradas de cada artículo de la compra.
        /// </summary>
        public static string CuadreCompra(bool conActivo, bool conKardex)
        {
            // When the Activo column is missing the filter is left out entirely; when it exists, a
            // NULL Activo counts as active.
            string act(string a) => conActivo ? " AND ISNULL(" + a + ".Activo, 1) = 1" : "";
            string kx = conKardex
                ? @"
, kx AS (
    SELECT mi.id_documento AS IdCompra, mi.id_articulo AS IdArticulo,
           SUM(CASE WHEN mi.origen_documento = @origenCancel AND mi.tipo_movimiento IN ('C','D','P','E','I') THEN mi.cantidad
                    ELSE 0 END)
         - SUM(CASE WHEN mi.origen_documento = @origen AND mi.tipo_movimiento NOT IN ('C','D','P','E','I') THEN mi.cantidad
                    ELSE 0 END) AS Exceso
      FROM dbo.movimientos_inventario mi
     WHERE mi.origen_documento IN (@origen, @origenCancel) AND mi.id_documento IS NOT NULL
     GROUP BY mi.id_documento, mi.id_articulo
), kxs AS (
    SELECT IdCompra, SUM(CASE WHEN Exceso > 0 THEN Exceso ELSE 0 END) AS Exceso,
           SUM(CASE WHEN Exceso > 0 THEN 1 ELSE 0 END) AS Articulos
      FROM kx GROUP BY IdCompra
)"
                : "";
            // Without the kardex the same two columns are returned as zeros, so the result shape
            // does not depend on conKardex.
            string selKx = conKardex
                ? "CAST(ISNULL(k.Exceso, 0) AS DECIMAL(18,4)) AS ExcesoKardex, ISNULL(k.Articulos, 0) AS ArticulosConExceso"
                : "CAST(0 AS DECIMAL(18,4)) AS ExcesoKardex, 0 AS ArticulosConExceso";
            // LEFT JOIN keeps purchases that have no inventory rows; their excess then reads as
            // zero.
            string joinKx = conKardex ? "  LEFT JOIN kxs k ON k.IdCompra = c.IdCompra" : "";
            // Only purchases with cancelled money above returned money, or, with the kardex, a
            // positive item excess, are listed; a purchase that balances does not appear.
            return $@"
WITH lib AS (
    SELECT m.IdCompra,
           SUM(CASE WHEN m.Concepto = @dev  THEN ISNULL(m.Monto, 0) ELSE 0 END) AS Devuelto,
           SUM(CASE WHEN m.Concepto = @canc THEN ISNULL(m.Monto, 0) ELSE 0 END) AS Cancelado,
           SUM(CASE WHEN m.Concepto = @dev  THEN 1 ELSE 0 END) AS Devoluciones,
           SUM(CASE WHEN m.Concepto = @canc THEN 1 ELSE 0 END) AS Cancelaciones
      FROM dbo.MovimientosProveedores m
     WHERE m.Concepto IN (@dev, @canc) AND m.IdCompra IS NOT NULL{act("m")}
     GROUP BY m.IdCompra
){kx}
SELECT c.IdCompra, ISNULL(cp.Folio, N'') AS FolioCompra,
       CAST(l.Devuelto AS DECIMAL(18,2)) AS Devuelto, CAST(l.Cancelado AS DECIMAL(18,2)) AS Cancelado,
       l.Devoluciones, l.Cancelaciones,
       {selKx}
  FROM (SELECT IdCompra FROM lib) c
  JOIN lib l ON l.IdCompra = c.IdCompra
  LEFT JOIN dbo.Compras cp ON cp.IdCompra = c.IdCompra
{joinKx}
 WHERE l.Cancelado > l.Devuelto{(conKardex ? " OR ISNULL(k.Exceso, 0) > 0" : "")}
 ORDER BY c.IdCompra";
        }

        /// <summary>
        /// EL CUADRE DEL MOVIMIENTO DE CAJA: por cada devolución con folio, el neto de caja ligado a ella
        /// (incrementos menos retiros), si su folio fue cancelado y el neto esperado según su canal.
        /// </summary>
        public static string CuadreCaja(bool conActivo)
        {
            // A cash movement is tied to a return by the return's own movement id, and only rows
            // with origin @origen count.
            string act(string a) => conActivo ? " AND ISNULL(" + a + ".Activo, 1) = 1" : "";
            // Expected cash net is the return amount only for the @letraD channel when its folio
            // was not cancelled; every other case expects zero. Folios are trimmed on both sides
            // before they are compared.
            return $@"
WITH dev AS (
    SELECT d.IdMovimientoProveedor AS Id, LTRIM(RTRIM(d.Folio)) AS Folio,
           CAST(ISNULL(d.Monto, 0) AS DECIMAL(18,2)) AS Monto,
           UPPER(LTRIM(RTRIM(ISNULL(d.CanalCredito, N'')))) AS Canal
      FROM dbo.MovimientosProveedores d
     WHERE d.Concepto = @dev AND ISNULL(d.Folio, N'') <> N''{act("d")}
), canc AS (
    SELECT DISTINCT LTRIM(RTRIM(m.Referencia)) AS Folio
      FROM dbo.MovimientosProveedores m
     WHERE m.Concepto = @canc AND ISNULL(m.Referencia, N'') <> N''{act("m")}
), caja AS (
    SELECT mc.id_documento AS Doc,
           SUM(CASE WHEN mc.tipo_movimiento = N'Incremento' THEN ISNULL(mc.monto, 0)
                    WHEN mc.tipo_movimiento = N'Retiro'     THEN -ISNULL(mc.monto, 0)
                    ELSE 0 END) AS Neto,
           COUNT(*) AS Renglones
      FROM dbo.movimientos_caja mc
     WHERE mc.origen_documento = @origen AND mc.id_documento IS NOT NULL
     GROUP BY mc.id_documento
)
SELECT v.Folio, v.Canal, v.Monto, v.Id,
       CAST(ISNULL(c.Neto, 0) AS DECIMAL(18,2)) AS NetoCaja, ISNULL(c.Renglones, 0) AS Renglones,
       CAST(CASE WHEN x.Folio IS NOT NULL THEN 1 ELSE 0 END AS BIT) AS Cancelada,
       CAST(CASE WHEN v.Canal <> @letraD THEN 0
                 WHEN x.Folio IS NOT NULL THEN 0
                 ELSE v.Monto END AS DECIMAL(18,2)) AS NetoEsperado
  FROM dev v
  LEFT JOIN caja c ON c.Doc = v.Id
  LEFT JOIN canc x ON x.Folio = v.Folio
 ORDER BY v.Folio";
        }

        /// <summary>
        /// EL CUADRE del par de CRÉDITO: por cada devolución con folio, el neto de los movimientos ligados por su
        /// referencia (cargos menos abonos), cuántos son cancelaciones y cuántos genéricos, y el neto esperado según
        /// su canal.
        /// </summary>
        public static string Cuadre(bool conActivo)
        {
            // Here linked rows are matched by trimmed Referencia equal to the return's folio, not
            // by id.
            string act(string a) => conActivo ? " AND ISNULL(" + a + ".Activo, 1) = 1" : "";
            // Any TipoMovimiento other than Cargo counts as a credit, so NetoGrupo is the linked
            // net minus the return amount. The expected value is zero for channel @letraD or when
            // a cancellation exists, and minus the amount otherwise.
            return $@"
WITH dev AS (
    SELECT d.IdMovimientoProveedor AS Id, d.IdProveedor, LTRIM(RTRIM(d.Folio)) AS Folio,
           CAST(ISNULL(d.Monto, 0) AS DECIMAL(18,2)) AS Monto,
           UPPER(LTRIM(RTRIM(ISNULL(d.CanalCredito, N'')))) AS Canal,
           CAST(d.Fecha AS DATE) AS Fecha
      FROM dbo.MovimientosProveedores d
     WHERE d.Concepto = @dev AND ISNULL(d.Folio, N'') <> N''{act("d")}
), lig AS (
    SELECT v.Folio,
           SUM(CASE WHEN m.TipoMovimiento = 'Cargo' THEN ISNULL(m.Monto,0) ELSE -ISNULL(m.Monto,0) END) AS Neto,
           SUM(CASE WHEN m.Concepto = @canc THEN 1 ELSE 0 END) AS Cancelaciones,
           SUM(CASE WHEN m.Concepto IN (@oc, @oa) THEN 1 ELSE 0 END) AS Genericos,
           COUNT(*) AS Renglones
      FROM dev v
      JOIN dbo.MovimientosProveedores m
        ON LTRIM(RTRIM(m.Referencia)) = v.Folio
       AND m.Concepto IN (@oc, @oa, @canc, @sfe, @sfr){act("m")}
     GROUP BY v.Folio
)
SELECT v.Folio, v.Canal, v.Monto, v.Fecha, v.IdProveedor,
       ISNULL(g.Neto, 0) AS NetoLigado, ISNULL(g.Cancelaciones, 0) AS Cancelaciones,
       ISNULL(g.Genericos, 0) AS Genericos, ISNULL(g.Renglones, 0) AS Renglones,
       CAST(-v.Monto + ISNULL(g.Neto, 0) AS DECIMAL(18,2)) AS NetoGrupo,
       CAST(CASE WHEN v.Canal = @letraD THEN 0
                 WHEN ISNULL(g.Cancelaciones, 0) > 0 THEN 0
                 ELSE -v.Monto END AS DECIMAL(18,2)) AS NetoEsperado
  FROM dev v
  LEFT JOIN lig g ON g.Folio = v.Folio
 ORDER BY v.Folio";
        }
    }
}
