using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Sentencias y decisiones de la consulta de ventas por cliente.
///
/// El sondeo de columnas, el filtro y el armado de cada sentencia viven
/// aquí; la capa de datos solo ejecuta y mapea.
///
/// Cada pago se reporta con su propia forma de pago, y se marca como
/// crédito cuando esa forma tiene <c>CreditoClientes</c> activo.
/// </summary>
internal static partial class VentasClienteSql
{
    /// <summary>
    /// Qué de la tabla está en esta instalación. Una base de otra sucursal
    /// puede no tener todas las columnas, y una columna faltante tumbaría
    /// toda la consulta.
    /// </summary>
    internal static Esquema Leer(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // Un SELECT literal: una columna por bandera, en el mismo orden en
        // que se leen.
        const string Sondeo = @"
SELECT
  CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas','IdVendedor') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas','Cancelada') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.Pagos','U') IS NOT NULL AND COL_LENGTH('dbo.Pagos','IdVenta') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','Monto') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','Importe') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','IdFormaPago') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','Fecha') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','Referencia') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','Tipo') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Pagos','IdPago') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.FormasPago','CreditoClientes') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_caja','id') IS NOT NULL AND COL_LENGTH('dbo.movimientos_caja','tipo_movimiento') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_caja','monto') IS NOT NULL AND COL_LENGTH('dbo.movimientos_caja','fecha') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_caja','id_documento') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_caja','motivo') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosClientes','Concepto') IS NOT NULL AND COL_LENGTH('dbo.MovimientosClientes','IdVenta') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosClientes','Monto') IS NOT NULL AND COL_LENGTH('dbo.MovimientosClientes','Fecha') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosClientes','IdMovimientoCliente') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Referencia') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.MovimientosClientes','TipoMovimiento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.Facturas','U') IS NOT NULL
        AND COL_LENGTH('dbo.Facturas','IdFactura') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Folio') IS NOT NULL
        AND COL_LENGTH('dbo.Facturas','Fecha') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Facturas','EsFacturaGlobal') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.MovimientosMonedero','U') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosMonedero','IdVenta') IS NOT NULL AND COL_LENGTH('dbo.MovimientosMonedero','Concepto') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosMonedero','Importe') IS NOT NULL AND COL_LENGTH('dbo.MovimientosMonedero','Fecha') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosMonedero','IdMovimiento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.Monederos','U') IS NOT NULL AND COL_LENGTH('dbo.Monederos','Codigo') IS NOT NULL
        AND COL_LENGTH('dbo.MovimientosMonedero','IdMonedero') IS NOT NULL THEN 1 ELSE 0 END";

        // The array length must match the number of CASE columns in the probe; adding a flag means
        // adding a column, growing this array and mapping the new index below, all in the same
        // order.
        var p = new bool[32]; // una columna por bandera, en el mismo orden en que se leen abajo
        using (var cmd = new SqlCommand(Sondeo, cnn, trx))
        using (var rd = cmd.ExecuteReader())
        {
            // A column count that differs from the array means the probe and the mapping drifted
            // apart; failing here beats silently assigning a flag to the wrong property.
            if (rd.FieldCount != p.Length)
            {
                throw new InvalidOperationException(
                    $"VentasClienteSql.Leer: el sondeo devolvió {rd.FieldCount} columnas y se asignan {p.Length}.");
            }
            // El SELECT devuelve exactamente una fila.
            if (rd.Read())
            {
                for (int i = 0; i < p.Length; i++)
                {
                    // Each CASE yields 0 or 1, so anything but 1 reads as absent. If the reader
                    // returns no row, every flag stays false and every optional query is skipped.
                    p[i] = Convert.ToInt32(rd.GetValue(i)) == 1;
                }
            }
        }

        // Indices map one to one onto the probe's columns. For example, p[8] is the Pagos table
        // together with its IdVenta column, and p[16] requires both CreditoClientes and Nombre in
        // FormasPago.
        return new Esquema
        {
            // Ventas
            VentaTienda = p[0],
            VentaCaja = p[1],
            VentaVendedor = p[2],
            VentaCancelada = p[3],

            // Inventario
            MovInv = p[4],
            MovInvPrecio = p[5],
            MovInvFolio = p[6],

            // Artículos del ticket
            DetalleVentas = p[7],

            // Pagos
            Pagos = p[8],
            PagosMonto = p[9],
            PagosImporte = p[10],
            PagosForma = p[11],
            PagosFecha = p[12],
            PagosReferencia = p[13],
            PagosTipo = p[14],
            PagosPk = p[15],
            FormaCredito = p[16],

            // Movimientos de caja
            MovCaja = p[17],
            MovCajaForma = p[18],
            MovCajaMotivo = p[19],

            // Libro de cliente
            Libro = p[20],
            LibroActivo = p[21],
            LibroReferencia = p[22],
            LibroTipo = p[23],
            // Facturas
            Facturas = p[24],
            FacturaSerie = p[25],
            FacturaCancelada = p[26],
            FacturaUuid = p[27],
            FacturaTipoComprobante = p[28],
            FacturaGlobal = p[29],
            // Vías de ligazón venta→CFDI.
            Vias = IxriZo.Cobranza.FacturaVentaLiga.Detectar(cnn, trx),

            // Recargas de monedero
            Vales = p[30],
            MonederoCodigo = p[31],
        };
    }

    /// <summary>Cortes extra de la sentencia, según filtros del reporte y
    /// del esquema. Un solo lugar, para que todas las consultas cuenten
    /// lo mismo.</summary>
    /// <remarks>
    /// Los almacenes se confirman cruzando el movimiento de inventario del
    /// documento, no <c>v.IdTienda</c>. Una venta sin ningún movimiento de
    /// inventario queda fuera solo cuando se pidió un almacén concreto.
    /// </remarks>
    internal static string FiltroExtra(
        Esquema e, int? idCliente, bool incluirPublico, int idClientePublico,
        IReadOnlyCollection<int>? almacenes)
    {
        // The cancellation cut is added only when the column exists. The filter text always starts
        // with " AND", so it can be appended after "WHERE 1=1" in every query.
        string extra = e.VentaCancelada ? " AND ISNULL(v.Cancelada, 0) = 0" : "";
        if (idCliente.HasValue)
        {
            // The value is an int, so embedding it as text cannot inject SQL; the same holds for
            // the warehouse ids joined below.
            extra += $" AND v.IdCliente = {idCliente.Value}";
        }
        if (!incluirPublico)
        {
            // IdCliente nulo o 0 = mostrador.
            extra += " AND ISNULL(v.IdCliente, 0) <> 0";
            // A zero or negative id for the walk-in customer adds no extra cut; the null-or-zero
            // test above already covers the default counter sale.
            if (idClientePublico > 0)
            {
                extra += $" AND v.IdCliente <> {idClientePublico}";
            }
        }
        // An empty or null collection means all warehouses, and no EXISTS clause is added. Without
        // the inventory table the warehouse filter cannot be applied, so it is silently dropped.
        if (almacenes != null && almacenes.Count > 0 && e.MovInv)
        {
            // A sale counts as soon as any one of its inventory movements falls in one of the
            // requested warehouses. For example, almacenes {2,5} yields "IN (2,5)".
            extra += " AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2 "
                   + "WHERE mi2.id_documento = v.IdVenta "
                   + "AND mi2.origen_documento LIKE '%Venta%' "
                   + "AND mi2.id_almacen IN (" + string.Join(",", almacenes) + "))";
        }
        // The same string is shared by every query built from it, so all of them see the same set
        // of sales.
        return extra;
    }

    /// <summary>Encabezado de cada venta: cliente, folio, fecha y total.
    /// Sin cliente con nombre sale como «(Público en general)» y sin folio
    /// se usa el id de la venta.</summary>
    internal static string Ventas(string filtro)
    {
        // The order by Cliente relies on the resolved alias, so every counter sale is grouped
        // under «(Público en general)».
        return $@"
SELECT v.IdVenta,
       ISNULL(v.IdCliente, 0)                                   AS IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(c.Nombre,''))),''),
              N'(Público en general)')                          AS Cliente,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(v.Folio,''))),''),
              CAST(v.IdVenta AS NVARCHAR(20)))                  AS Folio,
       v.Fecha,
       ISNULL(v.Total, 0)                                       AS Total{TipoClienteReporte.SelectComa("c.TipoCliente", "TipoCliente")}
  FROM dbo.Ventas v
  LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
 WHERE 1=1{filtro}
 ORDER BY Cliente, v.Fecha, v.IdVenta";
    }

    /// <summary>Pagos de cada venta, cada uno con su propia forma de pago.
    /// Un pago es crédito cuando su forma tiene <c>CreditoClientes</c>.
    /// Sin fecha propia del pago se usa la de la venta.</summary>
    internal static string? Pagos(Esquema e, string filtro)
    {
        // Without Pagos, or without either amount column, there is nothing to add up, and null
        // tells the caller to skip this source.
        if (!e.Pagos || (!e.PagosMonto && !e.PagosImporte))
            return null;
        // With both columns present, Monto wins and Importe is used only when Monto is null. For
        // example, Monto null and Importe 50 gives 50.
        string monto = e.PagosMonto && e.PagosImporte
            ? "COALESCE(p.Monto, p.Importe, 0)"
            : e.PagosMonto ? "ISNULL(p.Monto, 0)" : "ISNULL(p.Importe, 0)";
        // The credit mark needs both the payment's form id and the CreditoClientes flag; if either
        // is missing, every payment reads as 0, meaning not credit.
        bool conCredito = e.PagosForma && e.FormaCredito;
        string forma = e.PagosForma ? "ISNULL(fp.Nombre, N'(sin forma)')" : "N'(sin forma)'";
        string esCredito = conCredito ? "CASE WHEN ISNULL(fp.CreditoClientes,0) = 1 THEN 1 ELSE 0 END" : "0";
        string join = e.PagosForma ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago" : "";
        string fecha = e.PagosFecha ? "p.Fecha" : "v.Fecha";
        string referencia = e.PagosReferencia ? "ISNULL(LTRIM(RTRIM(p.Referencia)), N'')" : "N''";
        // The type is trimmed and uppercased so that 'pago' and 'Pago ' compare the same as the
        // literal 'PAGO' used when the column is missing.
        string tipo = e.PagosTipo ? "UPPER(LTRIM(RTRIM(ISNULL(p.Tipo, N'Pago'))))" : "N'PAGO'";
        // Secuencia breaks ties on the same date. Without IdPago it is always 0, and rows on the
        // same date stay in server order.
        string secuencia = e.PagosPk ? "CAST(p.IdPago AS BIGINT)" : "CAST(0 AS BIGINT)";
        return $@"
SELECT v.IdVenta,
       {forma}   AS Forma,
       {esCredito} AS EsCredito,
       {fecha}   AS Fecha,
       {monto}   AS Monto,
       {referencia}     AS Referencia,
       {tipo}    AS TipoPago,
       {secuencia}      AS Secuencia
  FROM dbo.Ventas v
  JOIN dbo.Pagos  p ON p.IdVenta = v.IdVenta{join}
 WHERE 1=1{filtro}
 ORDER BY v.IdVenta, {fecha}, {secuencia}";
    }

    /// <summary>Ids de las ventas que pasan el filtro.</summary>
    internal static string VentasDelFiltro(string filtro)
    {
        // The caller must pass a filter built by FiltroExtra with the alias v, because the
        // fragment references v.* columns.
        return "SELECT v.IdVenta FROM dbo.Ventas v WHERE 1=1" + filtro;
    }

    /// <summary>
    /// Conceptos del libro de cliente que no se listan como partidas propias
    /// de la venta porque ese dinero ya viene por otra fuente de la consulta.
    /// </summary>
    internal static readonly string[] ConceptosDeOtraFuente = ["Venta", "VentaContado", "PagoContado", "Pago", "Devolucion", "SaldoInicial"];

    /// <summary>Tipos de movimiento de caja del reembolso por devolución y
    /// del cobro por movimiento de cliente.</summary>
    internal const string TipoDevuelto = "Devuelto";
    /// <summary>
    /// These literals are compared for exact equality against tipo_movimiento, so any change in
    /// spelling or case in the database drops those rows.
    /// </summary>
    internal const string TipoIncremento = "Incremento";

    /// <summary>
    /// Reembolsos por devolución, de caja, a nivel del documento: tipo
    /// Devuelto y origen Devolucion, comparado por igualdad.
    /// </summary>
    internal static string? Reembolsos(Esquema e, string filtro)
    {
        // Only the base flag is checked here; it already proves that id, tipo_movimiento, monto,
        // fecha, id_documento and origen_documento all exist.
        if (!e.MovCaja) return null;
        string forma = e.MovCajaForma ? "ISNULL(fp.Nombre, N'(sin forma)')" : "N'(sin forma)'";
        // This is a LEFT JOIN, so a refund with no payment form or an unknown form is still
        // listed, as «(sin forma)».
        string join = e.MovCajaForma ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago" : "";
        // El crédito del cliente no es un reembolso en efectivo.
        string sinCredito = e.MovCajaForma && e.FormaCredito
            ? " AND ISNULL(fp.CreditoClientes, 0) = 0" : "";
        return $@"
SELECT v.IdVenta,
       {forma}                      AS Forma,
       mc.fecha                         AS Fecha,
       ISNULL(mc.monto, 0)              AS Monto,
       CAST(mc.id AS BIGINT)            AS Secuencia
  FROM dbo.Ventas v
  JOIN dbo.movimientos_caja mc
    ON mc.id_documento = v.IdVenta
   AND mc.tipo_movimiento = N'{TipoDevuelto}'
   AND LTRIM(RTRIM(ISNULL(mc.origen_documento, N''))) = N'Devolucion'{join}
 WHERE 1=1{filtro}{sinCredito}
 ORDER BY v.IdVenta, mc.fecha, mc.id";
    }

    /// <summary>Recargas de monedero ligadas a la venta, con el código del
    /// monedero cuando la base lo guarda.</summary>
    internal static string? Vales(Esquema e, string filtro)
    {
        // The Recarga concept is compared literally, and other wallet movements on the same sale
        // are not included.
        if (!e.Vales) return null; // una base sin monedero no trae renglones de vale
        // The code is resolved only when Monederos.Codigo exists; otherwise it stays an empty
        // string.
        string codigo = e.MonederoCodigo ? "ISNULL(LTRIM(RTRIM(m.Codigo)), N'')" : "N''";
        string join = e.MonederoCodigo ? " LEFT JOIN dbo.Monederos m ON m.IdMonedero = mm.IdMonedero" : "";
        return $@"
SELECT v.IdVenta,
       {codigo}                     AS Codigo,
       mm.Fecha                         AS Fecha,
       ISNULL(mm.Importe, 0)            AS Importe,
       CAST(mm.IdMovimiento AS BIGINT)  AS Secuencia
  FROM dbo.Ventas v
  JOIN dbo.MovimientosMonedero mm
    ON mm.IdVenta = v.IdVenta
   AND mm.Concepto = N'Recarga'{join}
 WHERE 1=1{filtro}
 ORDER BY v.IdVenta, mm.Fecha, mm.IdMovimiento";
    }

    /// <summary>
    /// Cobros por movimiento de caja ligado a la venta: tipo Incremento y
    /// origen MovimientoCliente, comparado por igualdad. Cada renglón se
    /// identifica por su PK (<c>id</c>).
    /// </summary>
    internal static string? PagosMovimientoCliente(Esquema e, string filtro)
    {
        // This requires the same movimientos_caja columns as Reembolsos; both sources are
        // distinguished only by tipo_movimiento and origen_documento.
        if (!e.MovCaja)
            return null;
        string forma = e.MovCajaForma ? "ISNULL(fp.Nombre, N'(sin forma)')" : "N'(sin forma)'";
        string join = e.MovCajaForma
            ? " LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = mc.id_forma_pago"
            : "";
        return $@"
SELECT v.IdVenta,
       {forma}                      AS Forma,
       mc.fecha                         AS Fecha,
       ISNULL(mc.monto, 0)              AS Monto,
       CAST(mc.id AS BIGINT)            AS Secuencia
  FROM dbo.Ventas v
  JOIN dbo.movimientos_caja mc
    ON mc.id_documento = v.IdVenta
   AND mc.tipo_movimiento = N'{TipoIncremento}'
   AND LTRIM(RTRIM(ISNULL(mc.origen_documento, N''))) = N'MovimientoCliente'{join}
 WHERE 1=1{filtro}
 ORDER BY v.IdVenta, mc.fecha, mc.id";
    }

    /// <summary>Partidas del libro de cliente enganchadas a la venta, con la
    /// fecha de la partida y no la del ticket. Se excluyen los conceptos de
    /// <see cref="ConceptosDeOtraFuente"/> y, si la base lo guarda, las
    /// partidas inactivas.</summary>
    internal static string? Libro(Esquema e, string filtro)
    {
        if (!e.Libro)
            return null;
        // When Activo is null the entry counts as active, and only an explicit non-1 value
        // excludes it.
        string activo = e.LibroActivo ? " AND ISNULL(mc.Activo, 1) = 1" : "";
        string referencia = e.LibroReferencia
            ? "ISNULL(LTRIM(RTRIM(mc.Referencia)), N'')"
            : "N''";
        string tipo = e.LibroTipo
            ? "ISNULL(LTRIM(RTRIM(mc.TipoMovimiento)), N'')"
            : "N''";
        // This builds the NOT IN list from the array. For example, "N'Venta', N'VentaContado', …".
        // Adding a concept to the array excludes it here with no other change.
        string no = string.Join(", ", ConceptosDeOtraFuente.Select(c => $"N'{c}'"));
        return $@"
SELECT v.IdVenta,
       LTRIM(RTRIM(mc.Concepto))                AS Concepto,
       {tipo}                               AS TipoMovimiento,
       {referencia}                                AS Referencia,
       mc.Fecha                                 AS Fecha,
       ISNULL(mc.Monto, 0)                      AS Monto,
       CAST(mc.IdMovimientoCliente AS BIGINT)   AS Secuencia
  FROM dbo.Ventas v
  JOIN dbo.MovimientosClientes mc
    ON mc.IdVenta = v.IdVenta{activo}
 WHERE 1=1{filtro}
   AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) <> N''
   AND LTRIM(RTRIM(mc.Concepto)) NOT IN ({no})
 ORDER BY v.IdVenta, mc.Fecha, mc.IdMovimientoCliente";
    }

    /// <summary>
    /// CFDI ligados a cada venta, uno por comprobante, por las vías de
    /// ligazón que la base tenga (<c>Vias</c>). Cada folio va con su serie.
    /// Se marca si el comprobante es nota de crédito y si es factura global.
    /// </summary>
    internal static string? Cfdi(Esquema e, string filtro)
    {
        if (!e.Facturas)
            return null;
        // A null result means the database has no usable sale-to-invoice link path, and then no
        // CFDI can be listed.
        string underliga = IxriZo.Cobranza.FacturaVentaLiga.ClausulaCorrelacionada(e.Vias, "f", "v");
        if (underliga == null)
            return null;
        string serie = e.FacturaSerie ? "ISNULL(f.Serie,'')" : "''";
        // Without a Serie column, nothing is recognised as a credit note by its series.
        string esNota = e.FacturaSerie ? "UPPER(ISNULL(f.Serie,'')) LIKE 'NC%'" : "1 = 0";
        // Nota de crédito: manda el tipo de comprobante «E»; sin tipo
        // capturado, la serie NC.
        string tipoNC = e.FacturaTipoComprobante
            ? "CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(f.TipoComprobante,'')))) = 'E' THEN 1 WHEN LTRIM(RTRIM(ISNULL(f.TipoComprobante,''))) = '' AND " + esNota + " THEN 1 ELSE 0 END"
            : $"CASE WHEN {esNota} THEN 1 ELSE 0 END";
        // Without the EsFacturaGlobal column, every invoice is reported as not global.
        string esGlobal = e.FacturaGlobal
            ? "CASE WHEN ISNULL(f.EsFacturaGlobal,0) = 1 THEN 1 ELSE 0 END"
            : "0";
        // Las canceladas y las de UUID pendiente quedan fuera.
        string cancelada = e.FacturaCancelada ? " AND ISNULL(f.Cancelada,0) = 0" : "";
        // UUIDs starting with PEND- are excluded. An empty or null UUID does not match the
        // pattern, so it stays in.
        string conUuid = e.FacturaUuid ? " AND ISNULL(f.UUID,'') NOT LIKE 'PEND-%'" : "";
        return $@"
SELECT v.IdVenta,
       CONCAT({serie}, CONVERT(NVARCHAR(20), ISNULL(f.Folio, 0))) AS Documento,
       {tipoNC}                      AS EsNc,
       {esGlobal}                    AS EsGlobal,
       f.Fecha                         AS Fecha,
       ISNULL(f.Total, 0)              AS Total,
       CAST(f.IdFactura AS BIGINT)     AS Secuencia
  FROM dbo.Ventas   v
  JOIN dbo.Facturas f ON {underliga}
 WHERE 1=1{filtro}{cancelada}{conUuid}
 ORDER BY v.IdVenta, f.Fecha, f.IdFactura";
    }

    /// <summary>Qué columnas y tablas tiene la base para el reporte.</summary>
    internal sealed class Esquema
    {
        public bool VentaTienda { get; init; }
        public bool VentaCaja { get; init; }
        public bool VentaVendedor { get; init; }
        public bool VentaCancelada { get; init; }
        public bool MovInv { get; init; }
        public bool MovInvPrecio { get; init; }
        public bool MovInvFolio { get; init; }
        public bool DetalleVentas { get; init; }
        public bool Pagos { get; init; }
        public bool PagosMonto { get; init; }
        public bool PagosImporte { get; init; }
        public bool PagosForma { get; init; }
        public bool PagosFecha { get; init; }
        public bool PagosReferencia { get; init; }
        public bool PagosTipo { get; init; }
        public bool PagosPk { get; init; }
        public bool FormaCredito { get; init; }
        public bool MovCaja { get; init; }
        public bool MovCajaForma { get; init; }
        public bool MovCajaMotivo { get; init; }
        public bool Libro { get; init; }
        public bool LibroActivo { get; init; }
        public bool LibroReferencia { get; init; }
        public bool LibroTipo { get; init; }
        public bool Facturas { get; init; }
        public bool FacturaSerie { get; init; }
        public bool FacturaCancelada { get; init; }
        public bool FacturaUuid { get; init; }
        public bool FacturaTipoComprobante { get; init; }
        public bool FacturaGlobal { get; init; }
        public IxriZo.Cobranza.FacturaVentaLiga.Vias Vias { get; init; }
        public bool Vales { get; init; }
        public bool MonederoCodigo { get; init; }

        /// <summary>Columnas de la venta para la barra de filtros; las que la
        /// base no tiene van nulas.</summary>
        public FiltroMovimientosColumnas ColumnasBarra()
        {
            // Date and cashier are always assumed present in Ventas; only store, register and
            // salesperson depend on the probe.
            return new FiltroMovimientosColumnas
            {
                ColFecha = "v.Fecha",
                ColTienda = VentaTienda ? "v.IdTienda" : null,
                ColCaja = VentaCaja ? "v.IdCaja" : null,
                ColCajero = "v.IdUsuario",
                ColVendedor = VentaVendedor ? "v.IdVendedor" : null,
            };
        }
    }
}
