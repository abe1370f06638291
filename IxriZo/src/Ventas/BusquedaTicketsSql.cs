using System;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Fiscal;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Consultas de búsqueda de tickets: la de reimpresión (búsqueda de ventas) y las de
    /// facturación (un ticket o varios). Cada filtro se agrega solo si quien llama lo pide, y
    /// quien llama agrega el parámetro que el filtro nombra:
    /// <c>@FechaDesde</c>, <c>@FechaHasta</c>, <c>@Folio</c>, <c>@IdTienda</c>, <c>@IdCaja</c>,
    /// <c>@Cajero</c>, <c>@IdVenta</c>. Las ventas van con alias <c>v</c>.
    /// </summary>
    internal static class BusquedaTicketsSql
    {
        /// <summary>
        /// Candado de tiendas de la cuenta en sesión (franquicia) sobre <c>v.IdTienda</c>, listo para
        /// agregarse al WHERE (" AND ..."); vacío si la cuenta no está restringida. Una cuenta
        /// restringida en una base sin <c>Ventas.IdTienda</c> no ve ventas.
        /// </summary>
        internal static string CandadoDeLaSesion(SqlConnection cnn)
        {
            if (Columna(cnn, "Ventas", "IdTienda"))
                return ReporteFiltros.FiltroTiendaCandado("v.IdTienda");
            return ReporteFiltros.HayCandadoDeFranquicia() ? " AND 1=0" : string.Empty;
        }

        /// <summary>Las vías de liga venta–factura que tiene la base.</summary>
        internal static EsquemaFacturacion DetectarFacturacion(SqlConnection cnn)
            => CFDI.VentaFacturadaService.Detectar(cnn);

        /// <summary>Si la venta guarda su pedido de origen (Ventas.DocumentoOrigenId/TipoDocumentoOrigen y Pedidos).</summary>
        internal static bool TraeOrigenPedido(SqlConnection cnn)
        {
            var o = FolioVentaBusquedaSql.Detectar(cnn);
            return o.Columnas && o.Pedidos;
        }

        /// <summary>
        /// Búsqueda de ventas para reimprimir: canceladas y vigentes, con su estado
        /// («Cancelada», «Por cancelar» si espera en la cola de cancelación, o «Activa»).
        /// </summary>
        /// <param name="filtroFolio">Cláusula de folio ya armada (<see cref="FolioVentaBusquedaSql.Clausula"/>) o null.</param>
        internal static string Reimprimir(bool fechaDesde, bool fechaHasta, string? filtroFolio,
            bool tienda, bool caja, bool cajero, string candado, bool hayCancelacionPendiente)
        {
            string porCancelar = hayCancelacionPendiente
                ? " WHEN EXISTS (SELECT 1 FROM dbo.CancelacionVentaPendiente cvp WHERE cvp.IdVenta = v.IdVenta AND cvp.Estado = N'Pendiente') THEN N'Por cancelar'"
                : string.Empty;
            return $@"
SELECT v.IdVenta,
       v.Folio,
       v.Fecha,
       v.Hora,
       ISNULL(c.Nombre, N'PÚBLICO EN GENERAL')  AS Cliente,
       ISNULL(t.Nombre, N'')                     AS Tienda,
       ISNULL(u.Nombre, N'')                     AS Cajero,
       ISNULL(v.Subtotal, 0)                     AS Subtotal,
       ISNULL(v.Descuento, 0)                    AS Descuento,
       ISNULL(v.IVA, 0)                          AS IVA,
       ISNULL(v.Total, 0)                        AS Total,
       CASE WHEN ISNULL(v.Cancelada, 0) = 1 THEN N'Cancelada'{porCancelar} ELSE N'Activa' END AS Estado
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = v.IdTienda
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario
WHERE 1 = 1{Fechas(fechaDesde, fechaHasta)}{Y(filtroFolio)}{(tienda ? " AND v.IdTienda = @IdTienda" : "")}{(caja ? " AND v.IdCaja = @IdCaja" : "")}{(cajero ? " AND (u.Nombre LIKE @Cajero OR u.Usuario LIKE @Cajero)" : "")}{candado}
ORDER BY v.Fecha DESC, v.Hora DESC, v.IdVenta DESC;";
        }

        /// <summary>Tickets vigentes para una factura de varios tickets (o la global).</summary>
        internal static string FacturarVarios(EsquemaFacturacion e, bool fechaDesde, bool fechaHasta,
            string? filtroFolio, bool soloPendientes, string candado)
            => Facturables(string.Empty, string.Empty, e,
                Fechas(fechaDesde, fechaHasta) + Y(filtroFolio) + Pendientes(e, soloPendientes) + candado);

        /// <summary>
        /// Tickets vigentes para facturar uno: por su id (<c>@IdVenta</c>, sin más filtros) o por
        /// fechas, folio, caja y pendientes. Con el pedido de origen, trae su folio (<c>Pedido</c>).
        /// </summary>
        internal static string FacturarUnTicket(bool origenPedido, EsquemaFacturacion e, bool fechaDesde,
            bool fechaHasta, string? filtroFolio, bool soloPendientes, string candado, bool soloEstaCaja, bool porIdVenta)
        {
            string colPedido = origenPedido ? ",\n       p.Folio AS Pedido" : string.Empty;
            string joinPedido = origenPedido
                ? "\nLEFT JOIN dbo.Pedidos p ON p.IdPedido = v.DocumentoOrigenId AND UPPER(LTRIM(RTRIM(ISNULL(v.TipoDocumentoOrigen, N'')))) = N'PEDIDO'"
                : string.Empty;
            string filtros = porIdVenta
                ? " AND v.IdVenta = @IdVenta" + candado
                : Fechas(fechaDesde, fechaHasta) + Y(filtroFolio) + (soloEstaCaja ? " AND v.IdCaja = @IdCaja" : "")
                  + Pendientes(e, soloPendientes) + candado;
            return Facturables(colPedido, joinPedido, e, filtros);
        }

        /// <summary>Los ids de las ventas vigentes con ese folio exacto (<c>@Folio</c>); hasta dos, para saber si es único.</summary>
        internal static string IdPorFolioExacto(string candado) => $@"
SELECT TOP 2 v.IdVenta
FROM dbo.Ventas v
WHERE v.Folio = @Folio AND ISNULL(v.Cancelada, 0) = 0{candado};";

        private static string Facturables(string colExtra, string joinExtra, EsquemaFacturacion e, string filtros)
        {
            // «Parcial»: renglones del ticket ya facturados en partidas, en una factura viva.
            string parcial = e.TablaPartidas
                ? "EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle vd INNER JOIN dbo.Facturas fd ON fd.IdFactura = vd.IdFactura"
                  + " WHERE vd.IdVenta = v.IdVenta" + (e.FacturaCancelada ? " AND ISNULL(fd.Cancelada, 0) = 0" : "") + ")"
                : "1 = 0";
            return $@"
SELECT v.IdVenta,
       v.IdCliente,
       v.Folio,
       v.Fecha,
       v.Hora,
       ISNULL(c.Nombre, N'PÚBLICO EN GENERAL')  AS Cliente,
       ISNULL(v.Subtotal, 0)                     AS Subtotal,
       ISNULL(v.IVA, 0)                          AS IVA,
       ISNULL(v.Total, 0)                        AS Total,
       CASE WHEN {VentaFacturada.Condicion(e, "v", true)} THEN N'Facturado'
            WHEN {parcial} THEN N'Parcial'
            ELSE N'Pendiente' END               AS EstatusFactura{colExtra}
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente{joinExtra}
WHERE ISNULL(v.Cancelada, 0) = 0{filtros}
ORDER BY v.Fecha DESC, v.Hora DESC, v.IdVenta DESC;";
        }

        private static string Fechas(bool desde, bool hasta)
            => (desde ? " AND v.Fecha >= @FechaDesde" : "") + (hasta ? " AND v.Fecha < DATEADD(DAY, 1, @FechaHasta)" : "");

        private static string Y(string? clausula) => string.IsNullOrWhiteSpace(clausula) ? "" : " AND " + clausula;

        private static string Pendientes(EsquemaFacturacion e, bool soloPendientes)
            => soloPendientes ? " AND " + VentaFacturada.CondicionNoFacturado(e, "v", true) : "";

        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
