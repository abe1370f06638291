using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Contabilidad;

/// <summary>Textos SQL (SQL Server) de las lecturas del periodo: ingresos por
/// línea, cobros, propinas, crédito y costo. El constructor de pólizas del
/// periodo convierte estos resultsets en partidas.</summary>
public static class PolizaPeriodoSql
{
    /// <summary>Resultset de cobros: UNA fila por (venta, forma de pago) con el
    /// importe cobrado. IdFormaPago y FormaPago viajan para el diario y la
    /// leyenda.</summary>
    public static class ColCobros
    {
        public const string IdVenta = "IdVenta";
        public const string IdFormaPago = "IdFormaPago";
        public const string FormaPago = "FormaPago";
        public const string Importe = "Importe";
    }

    /// <summary>Resultset de ingresos: UNA fila por línea de venta, con su marca
    /// de cancelada. La base y el IVA salen de los campos GUARDADOS de la línea;
    /// la facturación se decide aparte con la MISMA regla que usa el módulo
    /// fiscal.</summary>
    public static class ColIngresos
    {
        public const string IdVenta = "IdVenta";
        public const string IdTienda = "IdTienda";
        public const string IdCaja = "IdCaja";
        public const string Folio = "Folio";
        public const string Fecha = "Fecha";
        public const string Cancelada = "Cancelada";
        public const string Facturada = "Facturada";
        public const string BaseLinea = "BaseLinea";
        public const string IvaLinea = "IvaLinea";
        public const string IepsLinea = "IepsLinea";
        public const string DescuentoLinea = "DescuentoLinea";
        /// <summary>Tasa de IVA de la ficha del artículo, tal como viene en la base.</summary>
        public const string TasaIvaArticulo = "TasaIvaArticulo";
        /// <summary>Bandera de exento si la base trae la columna; si no, false.</summary>
        public const string ExentoArticulo = "ExentoArticulo";
    }

    /// <summary>Propinas: una fila por pago de las ventas que tienen propina.
    /// Cada fila lleva su marca en <c>PorForma</c> (PropinaPorForma=1).</summary>
    public static class ColPropinas
    {
        public const string IdVenta = "IdVenta";
        public const string IdFormaPago = "IdFormaPago";
        public const string FormaPago = "FormaPago";
        public const string Monto = "Monto";
        public const string Propina = "Propina";
        public const string PorForma = "PorForma";
    }

    /// <summary>Crédito del CLIENTE en su libro: UNA fila por cargo de venta.
    /// Activo=false conserva la línea para saber qué se omitió.</summary>
    public static class ColCredito
    {
        public const string IdVenta = "IdVenta";
        public const string IdMovimiento = "IdMovimiento";
        public const string Monto = "Monto";
        public const string Activo = "Activo";
    }

    /// <summary>Costo de la venta: UNA fila por línea con la cantidad vendida
    /// multiplicada por el costo unitario guardado. <c>TieneCosto</c> es falso
    /// cuando la línea no trae costo unitario; lo no costeado se REPORTA, no se
    /// inventa como cero.</summary>
    public static class ColCosto
    {
        public const string IdVenta = "IdVenta";
        public const string Folio = "Folio";
        public const string IdAlmacen = "IdAlmacen";
        public const string Costo = "Costo";
        public const string TieneCosto = "TieneCosto";
        public const string ImporteVenta = "ImporteVenta";
    }

    /// <summary>Sonda: indica si <c>dbo.Pagos</c> tiene las columnas
    /// <c>Propina</c> (P) y <c>PropinaPorForma</c> (M).</summary>
    public const string SondaPropinas =
        "SELECT CASE WHEN COL_LENGTH('dbo.Pagos','Propina') IS NULL THEN 0 ELSE 1 END AS P,\r\n       CASE WHEN COL_LENGTH('dbo.Pagos','PropinaPorForma') IS NULL THEN 0 ELSE 1 END AS M";

    /// <summary>Ingresos y facturado NETO de IVA respetando la tienda, LÍNEA POR
    /// LÍNEA.
    ///
    /// La base sale de los campos GUARDADOS de la línea (<c>Subtotal</c>,
    /// <c>IVA</c>, <c>IEPS</c>, <c>Descuento</c>) y la tasa de la ficha del
    /// artículo.
    ///
    /// Una fila por línea de venta. La facturación se decide con
    /// <c>VentaFacturada.Condicion</c>: el MISMO criterio del módulo fiscal.
    /// <c>EXISTS</c> protegido por si alguna liga no existe.</summary>
    public static string Ingresos(EsquemaContable e, bool filtrarTienda)
    {
        // Throws before any SQL is built, since every clause below reads schema flags from e.
        if (e is null) throw new ArgumentNullException(nameof(e));
        // Without an IEPS column the line still carries a typed decimal zero, so readers see the
        // same column set on every schema.
        string ieps = e.DetalleTieneIeps
            ? "ISNULL(d.IEPS, 0)"
            : "CAST(0 AS DECIMAL(18,2))";
        // The store filter is added only when Ventas has IdTienda; otherwise filtrarTienda is
        // ignored and every store is read, and @tienda is not referenced.
        string f = filtrarTienda && e.VentasTieneIdTienda
            ? " AND v.IdTienda = @tienda" : "";

        // One row per DetalleVentas line, so a sale with three lines repeats its header fields
        // three times; totals must be summed per line, not per row of Ventas.
        return $@"
SELECT  v.IdVenta                              AS {ColIngresos.IdVenta},
        ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(20))) AS {ColIngresos.Folio},
        {(e.VentasTieneIdTienda ? "v.IdTienda" : "CAST(NULL AS INT)")} AS {ColIngresos.IdTienda},
        {(e.VentasTieneIdCaja ? "v.IdCaja" : "CAST(NULL AS INT)")} AS {ColIngresos.IdCaja},
        CAST(v.Fecha AS DATE)                  AS {ColIngresos.Fecha},
        CAST(ISNULL(v.Cancelada, 0) AS BIT)    AS {ColIngresos.Cancelada},
        {Facturada(e)}                         AS {ColIngresos.Facturada},
        ISNULL(d.Subtotal, 0)                  AS {ColIngresos.BaseLinea},
        ISNULL(d.IVA, 0)                       AS {ColIngresos.IvaLinea},
        {ieps}                                 AS {ColIngresos.IepsLinea},
        ISNULL(d.Descuento, 0)                 AS {ColIngresos.DescuentoLinea},
        {TasaArticulo(e)}                      AS {ColIngresos.TasaIvaArticulo},
        {ExentoArticulo(e)}                    AS {ColIngresos.ExentoArticulo}
FROM        dbo.Ventas        v
INNER JOIN  dbo.DetalleVentas d ON d.IdVenta   = v.IdVenta
LEFT  JOIN  dbo.Articulos     a ON a.IdArticulo = d.IdArticulo
WHERE   CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta{f}
ORDER BY v.IdVenta";
    }

    /// <summary>Importe de los COBROS, agrupado venta+forma. Excluye los pagos
    /// de cobranza.</summary>
    public static string Cobros(EsquemaContable e, bool filtrarTienda)
    {
        // Same store filter rule as Ingresos: dropped silently when Ventas has no IdTienda.
        string f = filtrarTienda && e.VentasTieneIdTienda
            ? " AND v.IdTienda = @tienda" : "";
        // Cobranza LEGACY por texto (sin columna EsCobranza): "Cobranza cliente".
        string not = e.PagosTieneEsCobranza
            ? " AND ISNULL(p.EsCobranza, 0) = 0"
            : " AND ISNULL(p.Referencia, N'') <> N'Cobranza cliente'";
        // Grouping by venta, forma and name gives one row per sale and payment method even if
        // several payments used the same method; Importe is their sum.
        return $@"
SELECT  p.IdVenta                    AS {ColCobros.IdVenta},
        p.IdFormaPago                AS {ColCobros.IdFormaPago},
        ISNULL(fp.Nombre, '')        AS {ColCobros.FormaPago},
        SUM(ISNULL(p.Monto, 0))      AS {ColCobros.Importe}
FROM        dbo.Pagos      p
INNER JOIN  dbo.Ventas     v  ON v.IdVenta     = p.IdVenta
LEFT  JOIN  dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE   CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta{f}
    AND ISNULL(p.Tipo, 'Pago') = 'Pago'{not}
GROUP BY p.IdVenta, p.IdFormaPago, fp.Nombre
ORDER BY p.IdVenta";
    }

    /// <summary>Propinas: los pagos reales (sin cobranza) de las ventas que
    /// tienen alguna propina. Cada fila lleva su marca (<c>PorForma</c>) cuando
    /// <paramref name="conMarca"/>; si no, la marca es 0. La propina se lee de
    /// <c>Pagos.Propina</c>.</summary>
    public static string Propinas(EsquemaContable e, bool filtrarTienda, bool conMarca)
    {
        string f = filtrarTienda && e.VentasTieneIdTienda
            ? " AND v.IdTienda = @tienda" : "";
        // The collection exclusion must match the one in Cobros, or tips would be counted against
        // payments that Cobros does not include.
        string not = e.PagosTieneEsCobranza
            ? " AND ISNULL(p.EsCobranza, 0) = 0"
            : " AND ISNULL(p.Referencia, N'') <> N'Cobranza cliente'";
        // Without the PropinaPorForma column every row reports 0, so callers cannot tell "no mark"
        // from "column absent" by this value alone.
        string marca = conMarca
            ? "CAST(ISNULL(p.PropinaPorForma, 0) AS INT)" : "CAST(0 AS INT)";
        // Unlike Cobros, rows are not grouped: one row per payment, so a sale paid in two parts
        // yields two rows.
        return $@"
SELECT  p.IdVenta                    AS {ColPropinas.IdVenta},
        p.IdFormaPago                AS {ColPropinas.IdFormaPago},
        ISNULL(fp.Nombre, '')        AS {ColPropinas.FormaPago},
        ISNULL(p.Monto, 0)           AS {ColPropinas.Monto},
        ISNULL(p.Propina, 0)         AS {ColPropinas.Propina},
        {marca} AS {ColPropinas.PorForma}
FROM        dbo.Pagos      p
INNER JOIN  dbo.Ventas     v  ON v.IdVenta     = p.IdVenta
LEFT  JOIN  dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE   CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta{f}
    AND ISNULL(p.Tipo, 'Pago') = 'Pago'{not}
    AND EXISTS (SELECT 1 FROM dbo.Pagos px WHERE px.IdVenta = p.IdVenta AND ISNULL(px.Propina, 0) <> 0)
ORDER BY p.IdVenta";
    }

    /// <summary>Crédito de la venta: los cargos de venta ("Venta") en
    /// <c>MovimientosClientes</c>. <c>Activo</c> sale de la columna del libro si
    /// existe; si no, siempre verdadero. Devuelve "" si el esquema no lleva
    /// crédito en el libro de clientes.</summary>
    public static string Credito(EsquemaContable e, bool filtrarTienda)
    {
        // An empty string means "no query"; callers must check for it before executing.
        if (!e.CreditoEnLibroClientes) return "";

        string f = filtrarTienda && e.VentasTieneIdTienda
            ? " AND v.IdTienda = @tienda" : "";
        // A NULL in Activo counts as active.
        string activo = e.LibroClientesTieneActivo
            ? "CAST(ISNULL(mc.Activo, 1) AS BIT)" : "CAST(1 AS BIT)";

        // Only movements typed 'Cargo' whose Concepto is 'Venta' after trimming spaces qualify;
        // other charges on the same sale are not read.
        return $@"
SELECT  mc.IdVenta                AS {ColCredito.IdVenta},
        mc.IdMovimientoCliente    AS {ColCredito.IdMovimiento},
        ISNULL(mc.Monto, 0)       AS {ColCredito.Monto},
        {activo}                  AS {ColCredito.Activo}
FROM        dbo.MovimientosClientes mc
INNER JOIN  dbo.Ventas              v ON v.IdVenta = mc.IdVenta
WHERE   CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta{f}
    AND mc.TipoMovimiento = N'Cargo'
    AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'Venta'
ORDER BY mc.IdVenta, mc.IdMovimientoCliente";
    }

    /// <summary>Costo de lo vendido: unidades por costo unitario, por línea. El
    /// almacén de la línea solo viaja si el detalle lo tiene. Las ventas
    /// canceladas quedan fuera; sin costo unitario, sin cargo: se reporta y no
    /// se inventa. Devuelve "" si el esquema no lleva el costo en el detalle.</summary>
    public static string Costo(EsquemaContable e, bool filtrarTienda)
    {
        // An empty string means the schema has no cost on the detail and no cost query should run.
        if (!e.DetalleTieneCosto) return "";

        string idAlmacen = e.DetalleTieneAlmacen
            ? "d.IdAlmacen"
            : "CAST(NULL AS INT)";
        string f = filtrarTienda && e.VentasTieneIdTienda ? " AND v.IdTienda = @tienda" : "";
        // A NULL CostoUnitario yields Costo 0 but TieneCosto=0, so an uncosted line is
        // distinguishable from a line that really cost zero.
        return $@"
SELECT  v.IdVenta                                       AS {ColCosto.IdVenta},
        ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(20))) AS {ColCosto.Folio},
        {idAlmacen}                                           AS {ColCosto.IdAlmacen},
        ISNULL(d.CostoUnitario, 0) * ISNULL(d.Cantidad, 0) AS {ColCosto.Costo},
        CAST(CASE WHEN d.CostoUnitario IS NULL THEN 0 ELSE 1 END AS BIT) AS {ColCosto.TieneCosto},
        ISNULL(d.Subtotal, 0)                           AS {ColCosto.ImporteVenta}
FROM        dbo.Ventas        v
INNER JOIN  dbo.DetalleVentas d ON d.IdVenta = v.IdVenta
WHERE   CAST(v.Fecha AS DATE) BETWEEN @desde AND @hasta{f}
    AND ISNULL(v.Cancelada, 0) = 0
ORDER BY v.IdVenta";
    }

    /// <summary>La venta figura como facturada: si el esquema de facturación
    /// tiene alguna liga, se usa el criterio del módulo fiscal; si no, las ligas
    /// por <c>Facturas</c> y <c>FacturasVentas</c> que existan.</summary>
    private static string Facturada(EsquemaContable e)
    {
        // When the fiscal billing schema has at least one link, its condition is the only rule
        // used and the direct links below are ignored.
        if (e.Facturacion is { } f && f.AlgunaLiga)
            return $"CAST(CASE WHEN {VentaFacturada.Condicion(f, "v", true)} THEN 1 ELSE 0 END AS BIT)";
        // Fallback de compatibilidad: ligas directas por IdVenta.
        var ligas = new List<string>();
        if (e.ExisteFacturas && e.FacturasTieneIdVenta)
            ligas.Add("EXISTS (SELECT 1 FROM dbo.Facturas f WHERE f.IdVenta = v.IdVenta)");
        if (e.ExisteFacturasVentas)
            ligas.Add("EXISTS (SELECT 1 FROM dbo.FacturasVentas fv WHERE fv.IdVenta = v.IdVenta)");
        // With neither table linked, every sale reads as not invoiced.
        return ligas.Count == 0
            ? "CAST(0 AS BIT)" // Sin ligas de facturación: dato ausente.
            : $"CAST(CASE WHEN {string.Join(" OR ", ligas)} THEN 1 ELSE 0 END AS BIT)";
    }

    /// <summary>Tasa del artículo desde la columna sondeada en la base, como
    /// DECIMAL(9,4); sin columna, NULL.</summary>
    public static string TasaArticulo(EsquemaContable e)
    {
        // The column name comes from the schema probe and is inserted into the SQL text as is.
        var c = e.ColumnaTasaIvaArticulo;
        return string.IsNullOrWhiteSpace(c) ? "CAST(NULL AS DECIMAL(9,4))"
            : $"CAST(a.{c} AS DECIMAL(9,4))";
    }

    /// <summary>
    /// Without an Exento column every article reads as not exempt; a NULL value also reads as not
    /// exempt.
    /// </summary>
    public static string ExentoArticulo(EsquemaContable e) =>
        e.ArticuloTieneExento ? "CAST(ISNULL(a.Exento, 0) AS BIT)" : "CAST(0 AS BIT)";
}
