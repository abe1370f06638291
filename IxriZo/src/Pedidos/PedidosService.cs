using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Pedidos;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Pedidos;

/// <summary>
/// Operaciones de BD de la capa de pedidos a domicilio. Los catálogos (estatus y motivos) vienen de
/// SQL, no de enums hardcodeados: el negocio puede agregar los que necesite sin tocar código. Las
/// reglas de negocio (qué hace entregar/devolver/cerrar un pedido) están en <c>IxriZo.Core.Pedidos</c>
/// y se aplican aquí de forma atómica.
/// </summary>
public static class PedidosService
{
    /// <summary>Estatus de arranque (id fijo del catálogo sembrado): "Pendiente de asignar" → "Asignado".</summary>
    public const int EstatusPendiente = 1;
    public const int EstatusAsignado = 2;

    /// <summary>
    /// Config de la caja que decide si un pedido se puede entregar parcialmente (dejando lo que no se
    /// pudo entregar faltando). Por defecto SÍ, porque es cómo se entregan los domicilios en este
    /// negocio; las cajas que no acepten parciales lo apagan con esta clave.
    /// </summary>
    public const string ClavePermiteParcial = "PEDIDOS_ENTREGA_PARCIAL";

    /// <summary>
    /// Config que decide si el repartidor puede devolver el dinero en el domicilio cuando lo que
    /// entregó vale menos que lo que se pagó. Por defecto NO: en esta caja la devolución se hace en
    /// mostrador contra el ticket. Se deja la puerta abierta —y sin tocar código— por si otra caja de
    /// la misma empresa sí opera así.
    /// </summary>
    public const string ClaveRepartidorDevuelve = "PEDIDOS_REPARTIDOR_DEVUELVE";

    /// <summary>
    /// Lee la config de entrega parcial de la caja actual.
    /// </summary>
    /// <remarks>
    /// Si no se puede leer, devuelve SÍ a propósito: es la operación que tiene más sentido en un
    /// domicilio, y devolver NO por un fallo momentáneo le quitaría al repartidor la única forma
    /// honesta de cerrar un pedido cuando algo no cupo en la camioneta. Lo que no se puede entregar
    /// nunca queda "entregado": queda faltando y se le cobra por lo entregado.
    /// </remarks>
    public static bool PermiteEntregaParcial()
    {
        try
        {
            // The value is trimmed first. Missing, blank or whitespace-only all count as
            // "allowed", and only FALSE, 0 or NO, in any case, turn partial delivery off.
            string v = (new ConfigService().Get(ClavePermiteParcial) ?? "").Trim();
            if (v.Length == 0) return true;
            return !v.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("0", StringComparison.Ordinal)
                && !v.Equals("NO", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.PermiteEntregaParcial", ex);
            return true;
        }
    }

    /// <summary>
    /// Decide cómo cierra un pedido al marcarlo como entregado, a partir de lo capturado en
    /// <c>CantidadEntregada</c>. Delega en <see cref="EntregaPedidoPlan"/>
    /// con las líneas del pedido y la config vigente.
    /// </summary>
    public static PlanEntrega PlanearEntrega(int idPedido, int? idMotivoNoEntrega = null)
        => EntregaPedidoPlan.Calcular(
            ObtenerLineas(idPedido),
            idMotivoNoEntrega,
            PermiteEntregaParcial());

    /// <summary>
    /// Si el repartidor tiene permitido devolver el dinero en el domicilio cuando la entrega quedó
    /// por debajo de lo pagado. Lee la config de la caja actual; ante cualquier fallo devuelve FALSE,
    /// porque ahí el riesgo va al otro lado: un repartidor que se cree facultado para devolver efectivo
    /// y no lo está cuadra mal y nadie sabe por qué.
    /// </summary>
    public static bool RepartidorPuedeDevolver()
    {
        try
        {
            // Only TRUE, 1, SI or SÍ, in any case, turn it on. Any other text, including blank,
            // leaves it off.
            string v = (new ConfigService().Get(ClaveRepartidorDevuelve) ?? "").Trim();
            if (v.Length == 0) return false;
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v.Equals("1", StringComparison.Ordinal)
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.RepartidorPuedeDevolver", ex);
            return false;
        }
    }

    /// <summary>
    /// Calcula cuánto sobró cobrado cuando lo que se entregó cerró por debajo de lo que se pagó:
    /// el total del pedido contra el importe de lo entregado, solo si el pedido está cobrado y la
    /// entrega es parcial.
    /// </summary>
    public static DevolucionPendiente CalcularDevolucionPendiente(int idPedido)
    {
        try
        {
            if (!EstaCobradoPublico(idPedido))
                return new DevolucionPendiente(false, 0m, null, false,
                    "El pedido no está cobrado: no hay nada que devolver.");

            // With no reason given for non-delivery, the plan is computed only from the captured
            // quantities and the partial-delivery setting.
            PlanEntrega plan = PlanearEntrega(idPedido);
            // An invalid plan is handled like a non-partial one: nothing is reported to refund.
            if (!plan.Valido || plan.Cierre != CierreEntrega.Parcial)
                return new DevolucionPendiente(false, 0m, null, false,
                    "La entrega no es parcial: no sobra dinero cobrado.");

            // El total del pedido y la venta que lo cobró.
            decimal cobrado = 0m;
            int? idVenta = null;
            using (var cnn = SqlConnectionFactory.OpenNew(nameof(CalcularDevolucionPendiente)))
            using (var cmd = new SqlCommand(@"
SELECT ISNULL(p.Total,0),
       (SELECT TOP 1 pr.IdVenta FROM dbo.PedidoRepartidor pr
         WHERE pr.IdPedido = p.IdPedido AND pr.IdVenta IS NOT NULL
         ORDER BY pr.IdPedidoRepartidor DESC)
  FROM dbo.Pedidos p WHERE p.IdPedido = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idPedido);
                using (var dr = cmd.ExecuteReader())
                {
                    // If the order does not exist, the amount paid stays at 0, so the difference
                    // is never positive.
                    if (dr.Read())
                    {
                        cobrado = dr.GetDecimal(0);
                        // If no assignment links a sale, IdVenta stays null. The amount is still
                        // calculated from the total.
                        if (!dr.IsDBNull(1)) idVenta = dr.GetInt32(1);
                    }
                }
            }

            // Worked example: if the order was paid at 500.00 and the delivered lines add up to
            // 380.50 under the plan, the amount to refund is 119.50. A zero or negative difference
            // means the delivery covers the payment, so nothing is returned.
            decimal devolver = EntregaPedidoPlan.Redondear(cobrado - plan.ImporteCobrar);
            if (devolver <= 0m)
                return new DevolucionPendiente(false, 0m, idVenta, false,
                    "Lo entregado cubre lo pagado.");

            bool elHace = RepartidorPuedeDevolver();
            return new DevolucionPendiente(true, devolver, idVenta, elHace, elHace
                ? $"Se pagaron ${cobrado:N2} y se entregaron ${plan.ImporteCobrar:N2}: hay que " +
                  $"devolverle ${devolver:N2} al cliente."
                : $"Se pagaron ${cobrado:N2} y se entregaron ${plan.ImporteCobrar:N2}. Quedan " +
                  $"${devolver:N2} POR DEVOLVER EN MOSTRADOR — esta caja no permite que el " +
                  "repartidor devuelva en el domicilio.");
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.CalcularDevolucionPendiente", ex);
            return new DevolucionPendiente(false, 0m, null, false,
                "No se pudo calcular lo que hay que devolver. Revíselo en mostrador contra el ticket.");
        }
    }

    /// <summary>“¿Está cobrado?” público (sin transacción): la misma consulta que <see cref="EstaCobrado"/>.</summary>
    private static bool EstaCobradoPublico(int idPedido)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(EstaCobradoPublico));
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Pedidos
                          WHERE IdPedido = @id AND ISNULL(Vendida, 0) = 1)
             OR EXISTS (SELECT 1 FROM dbo.PedidoRepartidor
                         WHERE IdPedido = @id AND IdVenta IS NOT NULL)
            THEN 1 ELSE 0 END", cnn);
        cmd.Parameters.AddWithValue("@id", idPedido);
        // A null result from ExecuteScalar counts as 0, meaning not paid.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    // ---------- catálogos ----------

    /// <summary>
    /// Sondea el esquema de pedidos: que existan <c>dbo.PedidoRepartidor</c>, <c>dbo.EstatusPedido</c>
    /// y la columna <c>Pedidos.IdEstatusPedido</c>.
    /// </summary>
    internal static ResultadoSonda SondearEsquema()
        => SondaEsquema.Preguntar("PedidosService", @"
SELECT CASE WHEN OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL
             AND OBJECT_ID('dbo.EstatusPedido','U')    IS NOT NULL
             AND COL_LENGTH('dbo.Pedidos','IdEstatusPedido') IS NOT NULL
            THEN 1 ELSE 0 END");

    /// <summary>
    /// Si el esquema de pedidos está disponible según <see cref="SondearEsquema"/>. Sirve
    /// de puerta antes de mostrar la pantalla.
    /// </summary>
    public static bool EsquemaDisponible()
        => SondearEsquema().Disponible;

    /// <summary>
    /// Los repartidores: usuarios con <c>EsRepartidor=1</c> y activos. Trae también la caja del
    /// repartidor si la columna existe, para mostrarla como referencia.
    /// </summary>
    public static List<RepartidorInfo> ObtenerRepartidores()
    {
        var lista = new List<RepartidorInfo>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerRepartidores));
            // Without the EsRepartidor column, the list comes back empty before the other columns
            // are looked up.
            if (!ColumnaExiste(cnn, null, "Usuarios", "EsRepartidor"))
                return lista; // sin repartidores todavía = lista vacía (no es error: se siembra/crea)

            bool hayCaja = ColumnaExiste(cnn, null, "Usuarios", "IdCaja");
            string selCaja = hayCaja ? "u.IdCaja" : "CAST(NULL AS INT)";
            string joinCaja = hayCaja ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = u.IdCaja" : "";
            // The cashier's name comes from Descripcion when Cajas has that column, and from
            // Nombre otherwise.
            string selNomCaja = hayCaja ? $"ISNULL({ExprNombreCaja(cnn)}, '')" : "''";

            using var cmd = new SqlCommand($@"
SELECT u.IdUsuario, ISNULL(u.Nombre, u.Usuario) AS Nombre, {selCaja} AS IdCaja, {selNomCaja} AS Caja
  FROM dbo.Usuarios u
  {joinCaja}
 WHERE ISNULL(u.EsRepartidor, 0) = 1 AND ISNULL(u.Activo, 1) = 1
 ORDER BY ISNULL(u.Nombre, u.Usuario)", cnn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new RepartidorInfo(
                    dr.GetInt32(0),
                    dr.GetString(1),
                    dr.IsDBNull(2) ? (int?)null : dr.GetInt32(2),
                    dr.GetString(3)));
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerRepartidores", ex);
        }
        return lista;
    }

    /// <summary>
    /// Catálogo de estatus del pedido, en el orden de operación (Pendiente → Asignado → Ruta → ... →
    /// cierres). Devuelve las banderas completas para resolver consecuencias sin hardcodear ids.
    /// </summary>
    public static List<EstatusPedidoInfo> ObtenerEstatus(bool soloActivos = true)
    {
        var lista = new List<EstatusPedidoInfo>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerEstatus));
            using var cmd = new SqlCommand(@"
SELECT IdEstatusPedido, Nombre, Orden, EsFinal, EsEntregado, EsRechazado, EsParcial, DesdeRuta
  FROM dbo.EstatusPedido
 " + (soloActivos ? "WHERE ISNULL(Activo,1) = 1" : "") + @"
 ORDER BY Orden, IdEstatusPedido", cnn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new EstatusPedidoInfo(
                    dr.GetInt32(0), dr.GetString(1), dr.GetInt32(2),
                    dr.GetBoolean(3), dr.GetBoolean(4), dr.GetBoolean(5),
                    dr.GetBoolean(6), dr.GetBoolean(7)));
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerEstatus", ex);
        }
        return lista;
    }

    /// <summary>Motivos estándar de no-entrega (catálogo).</summary>
    public static List<MotivoNoEntregaInfo> ObtenerMotivos()
    {
        var lista = new List<MotivoNoEntregaInfo>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerMotivos));
            using var cmd = new SqlCommand(@"
SELECT IdMotivoNoEntrega, Nombre FROM dbo.MotivosNoEntrega
 WHERE ISNULL(Activo,1) = 1 ORDER BY Orden, Nombre", cnn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new MotivoNoEntregaInfo(dr.GetInt32(0), dr.GetString(1)));
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerMotivos", ex);
        }
        return lista;
    }

    /// <summary>
    /// Domicilio de referencia de un cliente, para precargar los campos de entrega sin que el
    /// usuario tenga que retecleárselo: primero lo que tenga capturado específicamente PARA LA
    /// ENTREGA (<c>EntregaDireccion</c>/<c>EntregaTelefono</c> y la marca <c>EntregaMismoQueFiscal</c>),
    /// y si no, el domicilio fiscal `dbo.Clientes.Direccion`. Las columnas de entrega que no
    /// existan se omiten.
    /// </summary>
    public static DomicilioEntrega ObtenerDomicilioCliente(int idCliente)
    {
        // Ids of 0 or below skip the database and return the same empty address used when the
        // customer does not exist.
        if (idCliente <= 0) return new DomicilioEntrega("", "", "", "");
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerDomicilioCliente));
            bool hayDirEntrega    = ColumnaExiste(cnn, null, "Clientes", "EntregaDireccion");
            bool hayMarcaIgual    = ColumnaExiste(cnn, null, "Clientes", "EntregaMismoQueFiscal");
            bool hayTelEntrega    = ColumnaExiste(cnn, null, "Clientes", "EntregaTelefono");
            bool hayRefEntrega    = ColumnaExiste(cnn, null, "Clientes", "EntregaReferencias");
            // Resolución de dirección/teléfono con prioridad "domicilio de entrega propio → fiscal":
            string dirExpr = hayDirEntrega
                ? (hayMarcaIgual
                    ? "CASE WHEN ISNULL(c.EntregaMismoQueFiscal,0) = 1 THEN ISNULL(c.Direccion,'') " +
                      "ELSE ISNULL(NULLIF(LTRIM(RTRIM(c.EntregaDireccion)),''), ISNULL(c.Direccion,'')) END"
                    : "ISNULL(NULLIF(LTRIM(RTRIM(c.EntregaDireccion)),''), ISNULL(c.Direccion,''))")
                : "ISNULL(c.Direccion,'')";
            string telExpr = hayTelEntrega
                ? "ISNULL(NULLIF(LTRIM(RTRIM(c.EntregaTelefono)),''), ISNULL(c.Telefono,''))"
                : "ISNULL(c.Telefono,'')";
            string refExpr = hayRefEntrega ? "ISNULL(c.EntregaReferencias,'')" : "''";

            using var cmd = new SqlCommand($@"
SELECT ISNULL(c.Nombre,'') AS Contacto, {telExpr} AS Telefono,
       {dirExpr} AS Direccion, {refExpr} AS Referencia
  FROM dbo.Clientes c WHERE c.IdCliente = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                return new DomicilioEntrega(
                    dr.GetString(0), dr.GetString(1), dr.GetString(2), dr.GetString(3));
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerDomicilioCliente", ex);
        }
        return new DomicilioEntrega("", "", "", "");
    }

    // ---------- pedidos ----------

    /// <summary>
    /// Pedidos en el rango <paramref name="desde"/>–<paramref name="hasta"/> con su estatus, repartidor
    /// activo y totales. El repartidor "activo" es la asignación vigente de
    /// <c>dbo.PedidoRepartidor</c> (<c>Activo=1</c>).
    /// </summary>
    public static List<PedidoResumen> ObtenerPedidos(
        DateTime desde, DateTime hasta, int? idEstatus = null, int? idRepartidor = null,
        bool soloSinCobrar = false, bool soloSinRepartidor = false)
    {
        var lista = new List<PedidoResumen>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerPedidos));
            string? candT = ReporteFiltros.FiltroTiendaCandado("p.IdTienda", null);
            var where = new List<string>
            {
                "p.Fecha >= @desde", "p.Fecha < DATEADD(DAY, 1, @hasta)"
            };
            // The store lock filter may arrive with a leading "AND". The clauses are joined with "
            // AND ", so that prefix is removed to avoid a doubled "AND AND".
            if (!string.IsNullOrWhiteSpace(candT)) where.Add(
                candT.TrimStart().StartsWith("AND") ? candT.TrimStart()[3..].Trim() : candT);
            // A NULL status counts as 1 ("Pending"), the same as in the SELECT. Filtering by
            // pending therefore also matches orders that never got a status.
            if (idEstatus is { } e0 && e0 > 0) where.Add("ISNULL(p.IdEstatusPedido,1) = @est");
            if (idRepartidor is { } r0 && r0 > 0) where.Add("pr.IdUsuario = @rep");
            if (soloSinCobrar) where.Add("ISNULL(p.Vendida,0) = 0");
            // Because of the LEFT JOIN on the active assignment, a NULL here means the order has
            // no assignment with Activo = 1. Inactive assignments do not count.
            if (soloSinRepartidor) where.Add("pr.IdPedidoRepartidor IS NULL");

            using var cmd = new SqlCommand($@"
SELECT p.IdPedido, p.Folio, p.Fecha, p.IdCliente, ISNULL(c.Nombre,'') AS Cliente,
       p.Total, ISNULL(p.Vendida,0) AS Vendida,
       ISNULL(p.IdEstatusPedido,1) AS IdEstatus,
       ISNULL(ep.Nombre,'Pendiente') AS Estatus, ISNULL(ep.EsFinal,0) AS EsFinal,
       pr.IdUsuario AS IdRepartidor, ISNULL(ur.Nombre, ISNULL(ur.Usuario,'')) AS Repartidor,
       ISNULL(p.EntregaDireccion,'') AS Dir, ISNULL(p.EntregaContacto,'') AS Cto,
       ISNULL(p.EntregaTelefono,'')  AS Tel, p.FechaEntregaPrometida
  FROM dbo.Pedidos p
  LEFT JOIN dbo.Clientes      c  ON c.IdCliente = p.IdCliente
  LEFT JOIN dbo.EstatusPedido ep ON ep.IdEstatusPedido = p.IdEstatusPedido
  LEFT JOIN dbo.PedidoRepartidor pr ON pr.IdPedido = p.IdPedido AND pr.Activo = 1
  LEFT JOIN dbo.Usuarios      ur ON ur.IdUsuario = pr.IdUsuario
 WHERE {string.Join(" AND ", where)}
 ORDER BY p.Fecha DESC, p.IdPedido DESC", cnn);
            // Both parameters go in as Date, with the time dropped. A time-of-day in the arguments
            // therefore never shifts the range.
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
            if (idEstatus is { } e1 && e1 > 0) cmd.Parameters.AddWithValue("@est", e1);
            if (idRepartidor is { } r1 && r1 > 0) cmd.Parameters.AddWithValue("@rep", r1);

            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new PedidoResumen(
                    dr.GetInt32(0), dr.GetString(1), dr.GetDateTime(2),
                    dr.IsDBNull(3) ? (int?)null : dr.GetInt32(3),
                    dr.GetString(4), dr.GetDecimal(5),
                    dr.GetBoolean(6), dr.GetInt32(7), dr.GetString(8), dr.GetBoolean(9),
                    dr.IsDBNull(10) ? (int?)null : dr.GetInt32(10), dr.GetString(11),
                    dr.GetString(12), dr.GetString(13), dr.GetString(14),
                    dr.IsDBNull(15) ? (DateTime?)null : dr.GetDateTime(15)));
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerPedidos", ex);
        }
        return lista;
    }

    /// <summary>
    /// Líneas de un pedido desde la tabla de detalle vigente. Soporta
    /// <c>CantidadEntregada</c> para entregas con cantidad variable; si esa columna no existe aún, la
    /// lee como NULL y el módulo trabaja igual.
    /// </summary>
    public static List<LineaPedido> ObtenerLineas(int idPedido)
    {
        var lista = new List<LineaPedido>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerLineas));
            string tabla = ResolverTablaDetalle(cnn, null);
            // Without any detail table, the order is read as having no lines. The delivery plan
            // then receives an empty list.
            if (tabla.Length == 0) return lista;

            bool hayEntregada = ColumnaExiste(cnn, null, tabla, "CantidadEntregada");
            bool hayDescProp  = ColumnaExiste(cnn, null, tabla, "DescuentoPropio");
            // The NULL is cast to DECIMAL so that the column has a numeric type. The reader then
            // treats it as "no delivered quantity captured".
            string selEntregada = hayEntregada ? "d.CantidadEntregada" : "CAST(NULL AS DECIMAL(18,4))";
            // When DescuentoPropio has a value it wins. Otherwise the general discount is used,
            // and 0 if neither exists.
            string selDescProp  = hayDescProp
                ? "ISNULL(d.DescuentoPropio, ISNULL(d.Descuento,0))"
                : "ISNULL(d.Descuento,0)";

            using var cmd = new SqlCommand($@"
SELECT d.{PkDetalle(tabla)} AS IdDetalle, d.IdArticulo,
       ISNULL(a.Nombre, ISNULL(a.Descripcion, CAST(d.IdArticulo AS NVARCHAR(20)))) AS Descripcion,
       d.Cantidad, d.PrecioUnitario, {selDescProp} AS Descuento, {selEntregada} AS CantidadEntregada
  FROM dbo.[{tabla}] d
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
 WHERE d.IdPedido = @id
 ORDER BY d.Linea", cnn);
            cmd.Parameters.AddWithValue("@id", idPedido);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new LineaPedido(
                    dr.GetInt32(0), dr.GetInt32(1), dr.GetString(2),
                    dr.GetDecimal(3), dr.GetDecimal(4), dr.GetDecimal(5),
                    dr.IsDBNull(6) ? (decimal?)null : dr.GetDecimal(6)));
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.ObtenerLineas", ex);
        }
        return lista;
    }

    // ---------- operaciones ----------

    /// <summary>
    /// Asigna un pedido a un repartidor: cierra la asignación vigente anterior (si la hay), abre una
    /// nueva, pone el estatus en "Asignado" y suma el evento al historial — todo en una
    /// transacción. No toca el inventario ni el CFDI.
    /// </summary>
    public static void Asignar(int idPedido, int idUsuarioRepartidor, int? idUsuarioAsigna, string? nota = null)
    {
        if (idPedido <= 0) throw new ArgumentException("Pedido no válido.");
        if (idUsuarioRepartidor <= 0)
            throw new ArgumentException("Hay que elegir un repartidor.");

        using var cnn = SqlConnectionFactory.OpenNew(nameof(Asignar));
        using var trx = cnn.BeginTransaction();
        try
        {
            // Un pedido cerrado (entregado, no entregado o cancelado) ya no se reasigna: su cadena
            // de estatus terminó y volver a mandarlo a ruta confundiría al repartidor y deja una
            // entrega duplicada. Se revisa antes de cerrar nada, así no se pierde la asignación
            // vigente.
            using (var cmdFinal = new SqlCommand(
                @"
SELECT ISNULL(ep.EsFinal,0)
  FROM dbo.Pedidos p LEFT JOIN dbo.EstatusPedido ep ON ep.IdEstatusPedido = p.IdEstatusPedido
 WHERE p.IdPedido = @id", cnn, trx))
            {
                cmdFinal.Parameters.AddWithValue("@id", idPedido);
                // ExecuteScalar returns null only when there is no row for the order. A NULL
                // status becomes 0 through ISNULL and lets the reassignment go ahead.
                object? esFinal = cmdFinal.ExecuteScalar();
                if (esFinal is null)
                    throw new InvalidOperationException("El pedido no existe.");
                if (Convert.ToBoolean(esFinal))
                    throw new InvalidOperationException(
                        "El pedido ya está cerrado (entregado o cancelado): no se puede reasignar.");
            }

            // Cerrar la asignación vigente (si hay).
            using (var cmdCerrar = new SqlCommand(
                @"UPDATE dbo.PedidoRepartidor SET Activo = 0 WHERE IdPedido = @id AND Activo = 1", cnn, trx))
            {
                cmdCerrar.Parameters.AddWithValue("@id", idPedido);
                cmdCerrar.ExecuteNonQuery();
            }

            // Abrir la nueva asignación.
            using (var cmdInsert = new SqlCommand(@"
INSERT INTO dbo.PedidoRepartidor
    (IdPedido, IdUsuario, IdEstatusPedido, FechaAsignacion, IdUsuarioAsigna, Nota, Activo)
VALUES (@id, @rep, @est, @fecha, @quien, @nota, 1)", cnn, trx))
            {
                cmdInsert.Parameters.AddWithValue("@id", idPedido);
                cmdInsert.Parameters.AddWithValue("@rep", idUsuarioRepartidor);
                cmdInsert.Parameters.AddWithValue("@est", EstatusAsignado);
                cmdInsert.Parameters.AddWithValue("@fecha", HorarioSistema.Ahora());
                cmdInsert.Parameters.AddWithValue("@quien", (object?)idUsuarioAsigna ?? DBNull.Value);
                cmdInsert.Parameters.AddWithValue("@nota", (object?)nota ?? DBNull.Value);
                cmdInsert.ExecuteNonQuery();
            }

            // Estatus del pedido + historial.
            FijarEstatusEnTrx(cnn, trx, idPedido, EstatusAsignado, null, nota, idUsuarioAsigna);

            trx.Commit();
        }
        catch
        {
            // The rollback is best-effort. If it fails on a connection that is already broken, the
            // original exception is still rethrown, not the rollback error.
            try { trx.Rollback(); } catch { /* best-effort */ }
            throw;
        }
    }

    /// <summary>Quita la asignación vigente y deja el pedido en "Pendiente de asignar" (reversa de Asignar).</summary>
    public static void Desasignar(int idPedido, int? idUsuario, string? nota = null)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Desasignar));
        using var trx = cnn.BeginTransaction();
        try
        {
            // The assignment is deactivated before the status changes. As a result,
            // FijarEstatusEnTrx finds no active assignment, and only dbo.Pedidos and the history
            // record the return to pending.
            using (var cmdCerrar = new SqlCommand(
                @"UPDATE dbo.PedidoRepartidor SET Activo = 0 WHERE IdPedido = @id AND Activo = 1", cnn, trx))
            {
                cmdCerrar.Parameters.AddWithValue("@id", idPedido);
                cmdCerrar.ExecuteNonQuery();
            }

            FijarEstatusEnTrx(cnn, trx, idPedido, EstatusPendiente, null, nota, idUsuario);

            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { /* best-effort */ }
            throw;
        }
    }

    /// <summary>
    /// Cambia el estatus del pedido desde la pantalla. Si el estatus <c>EsRechazado</c> se exige un
    /// motivo del catálogo, y se registra sobre la asignación vigente. Si
    /// <c>EsEntregado</c>, el pedido tiene que estar cobrado.
    /// </summary>
    public static void CambiarEstatus(int idPedido, int idEstatus, int? idMotivoNoEntrega, string? nota,
        int? idUsuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(CambiarEstatus));
        using var trx = cnn.BeginTransaction();
        try
        {
            bool esRechazado, esEntregado;
            using (var cmdEst = new SqlCommand(
                @"SELECT ISNULL(EsRechazado,0), ISNULL(EsEntregado,0) FROM dbo.EstatusPedido WHERE IdEstatusPedido = @e", cnn, trx))
            {
                cmdEst.Parameters.AddWithValue("@e", idEstatus);
                using var dr = cmdEst.ExecuteReader();
                // A status missing from the catalog throws before anything is written. The
                // transaction rolls back with no changes.
                if (!dr.Read()) throw new InvalidOperationException("Ese estatus no existe en el catálogo.");
                esRechazado = dr.GetBoolean(0);
                esEntregado = dr.GetBoolean(1);
            }
            // Reasons with id 0 or negative count as missing, just like null.
            if (esRechazado && (idMotivoNoEntrega is null || idMotivoNoEntrega <= 0))
                throw new InvalidOperationException(
                    "Falta el motivo. Un pedido que no se entregó y no dice por qué no se puede accionar: " +
                    "no se sabe si fue el domicilio, el horario o el cliente.");

            // The paid check runs inside the same transaction, so it sees what this transaction
            // has already written. If the check fails to read, EstaCobrado allows the change to go
            // ahead.
            if (esEntregado && !EstaCobrado(cnn, trx, idPedido))
            {
                // Marcar "entregado" sin cobrar no se permite: primero se cobra (al contado o a
                // crédito), así queda el ticket y, en su caso, la deuda.
                throw new InvalidOperationException(
                    "Este pedido todavía NO está cobrado, así que no se puede marcar como entregado.\n\n" +
                    "Cóbrelo primero con «Cobrar pedido» (o que el repartidor lo cobre al entregar). " +
                    "Si el cliente se lo lleva fiado, cóbrelo con la forma de pago a crédito: así queda " +
                    "el ticket y la deuda en su estado de cuenta.");
            }

            FijarEstatusEnTrx(cnn, trx, idPedido, idEstatus, idMotivoNoEntrega, nota, idUsuario);
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { /* best-effort */ }
            throw;
        }
    }

    /// <summary>
    /// Actualiza el domicilio/contacto del pedido y la fecha prometida de entrega. No toca el total.
    /// </summary>
    public static void ActualizarEntrega(int idPedido, string? contacto, string? telefono,
        string? direccion, string? referencia, DateTime? fechaPrometida)
    {
        using var cnn = SqlConnectionFactory.OpenNew(nameof(ActualizarEntrega));
        using var cmd = new SqlCommand(@"
UPDATE dbo.Pedidos
   SET EntregaContacto = @cto, EntregaTelefono = @tel,
       EntregaDireccion = @dir, EntregaReferencia = @ref,
       FechaEntregaPrometida = @fp
 WHERE IdPedido = @id", cnn);
        cmd.Parameters.AddWithValue("@id", idPedido);
        cmd.Parameters.AddWithValue("@cto", (object?)contacto ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tel", (object?)telefono ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dir", (object?)direccion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ref", (object?)referencia ?? DBNull.Value);
        // The type is set explicitly as DateTime, because AddWithValue cannot infer a type from
        // DBNull when no promised date is given.
        cmd.Parameters.Add("@fp", SqlDbType.DateTime).Value = (object?)fechaPrometida ?? DBNull.Value;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Para que el POS, tras cobrar un pedido, marque el pedido como <c>Vendida=1</c>, ligue la venta a
    /// la asignación vigente y, si se pasa un estatus de cierre, lo lleve a ese estatus.
    /// </summary>
    /// <remarks>Sin estatus de cierre el pedido se registra como pagado por adelantado y conserva su
    /// estatus actual.</remarks>
    public static void MarcarVendidoEnTrx(SqlTransaction trx, int idPedido, int idVenta, int? idEstatusCierre = null)
    {
        // The transaction belongs to the caller. This method neither commits nor rolls back, and
        // it relies on trx.Connection being open.
        var cnn = trx.Connection;
        // Any value of idEstatusCierre closes the order. Without it, only Vendida is set and the
        // sale is linked, and the current status is kept.
        bool cierra = idEstatusCierre is int;

        // 1) Vendida. El candado de columna evita reventar en instalaciones que no traen la
        //    columna todavía.
        using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.Pedidos','Vendida') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.Pedidos
       SET Vendida = 1,
           IdEstatusPedido = CASE WHEN @cierra = 1 THEN @est ELSE IdEstatusPedido END
     WHERE IdPedido = @id', N'@id INT, @est INT, @cierra INT', @id = @id, @est = @est, @cierra = @cierra", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idPedido);
            cmd.Parameters.AddWithValue("@est", (object?)idEstatusCierre ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cierra", cierra ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL
    UPDATE dbo.PedidoRepartidor
       SET IdVenta = @venta,
           IdEstatusPedido = CASE WHEN @cierra = 1 THEN @est ELSE IdEstatusPedido END,
           FechaCierre     = CASE WHEN @cierra = 1 THEN @fecha ELSE FechaCierre END
     WHERE IdPedido = @id AND Activo = 1", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idPedido);
            cmd.Parameters.AddWithValue("@venta", idVenta);
            cmd.Parameters.AddWithValue("@est", (object?)idEstatusCierre ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cierra", cierra ? 1 : 0);
            cmd.Parameters.AddWithValue("@fecha", HorarioSistema.Ahora());
            cmd.ExecuteNonQuery();
        }

        // 2) Historial. Sin cierre el evento es el cobro por adelantado, no la entrega, para
        //    que se puedan distinguir ambos casos.
        int estatus = idEstatusCierre ?? EstatusActual(cnn, trx, idPedido);
        RegistrarHistorial(cnn, trx, idPedido, estatus, null,
            cierra ? $"Entregado y cobrado con la venta {idVenta}."
                   : $"PAGADO POR ADELANTADO con la venta {idVenta}. Falta entregarlo.",
            null);
    }

    /// <summary>
    /// Deshace el vínculo pedido→venta cuando la venta se CANCELA: que el pedido deje de contar
    /// como cobrado, quite la venta de su entrega y se registre en el historial.
    /// </summary>
    /// <returns>Cuántos pedidos se liberaron.</returns>
    public static int LiberarPorVentaCanceladaEnTx(
        SqlTransaction trx, int idVenta, int idPedidoOrigen, string folio, int? idUsuario)
    {
        var cnn = trx.Connection;
        var ids = new HashSet<int>();
        // The source order is added even when the sale cannot be traced through PedidoRepartidor,
        // for example when that table or its IdVenta column is missing. The HashSet drops
        // duplicates if the trace finds the same order again.
        if (idPedidoOrigen > 0) ids.Add(idPedidoOrigen);

        bool hayTrazo;
        using (var cmd = new SqlCommand(
            @"SELECT CASE WHEN OBJECT_ID('dbo.PedidoRepartidor','U') IS NOT NULL AND COL_LENGTH('dbo.PedidoRepartidor','IdVenta') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx))
            hayTrazo = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

        if (hayTrazo)
        {
            using var cmd = new SqlCommand(
                "SELECT DISTINCT IdPedido FROM dbo.PedidoRepartidor WHERE IdVenta = @v", cnn, trx);
            cmd.Parameters.AddWithValue("@v", idVenta);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) ids.Add(dr.GetInt32(0));
        }
        // With no orders linked to the sale, the method returns 0 without touching anything. The
        // caller's transaction stays as it was.
        if (ids.Count == 0) return 0;

        bool hayVendida;
        using (var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH('dbo.Pedidos','Vendida') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            hayVendida = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

        int liberados = 0;
        foreach (int id in ids)
        {
            // Solo se libera si ESTA venta era el vínculo: si el pedido ya se cobró con otra
            // venta, cancelar esta no lo reabre.
            if (hayTrazo)
            {
                using var c = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.PedidoRepartidor pr
 WHERE pr.IdPedido = @p AND pr.IdVenta IS NOT NULL AND pr.IdVenta <> @v", cnn, trx);
                c.Parameters.AddWithValue("@p", id);
                c.Parameters.AddWithValue("@v", idVenta);
                // If any assignment of this order points to a different sale, that sale is the one
                // that collected the order. Cancelling the current sale must not reopen the order,
                // so it is skipped without counting.
                if (Convert.ToInt32(c.ExecuteScalar() ?? 0) > 0) continue;
            }

            // The count of changed rows decides whether a history entry is written. An order that
            // was already unpaid and had no link to this sale does not count as released and adds
            // nothing to the history.
            int cambios = 0;
            if (hayVendida)
            {
                using var c = new SqlCommand(
                    "UPDATE dbo.Pedidos SET Vendida = 0 WHERE IdPedido = @p AND ISNULL(Vendida, 0) = 1",
                    cnn, trx);
                c.Parameters.AddWithValue("@p", id);
                cambios += c.ExecuteNonQuery();
            }
            if (hayTrazo)
            {
                using var c = new SqlCommand(
                    "UPDATE dbo.PedidoRepartidor SET IdVenta = NULL WHERE IdPedido = @p AND IdVenta = @v",
                    cnn, trx);
                c.Parameters.AddWithValue("@p", id);
                c.Parameters.AddWithValue("@v", idVenta);
                cambios += c.ExecuteNonQuery();
            }
            if (cambios > 0)
            {
                RegistrarHistorial(cnn, trx, id, EstatusActual(cnn, trx, id), null,
                    $"Se canceló la venta {folio}: el pedido vuelve a estar POR COBRAR " +
                    "(sus anticipos se pueden aplicar otra vez).", idUsuario);
                liberados++;
            }
        }
        return liberados;
    }

    /// <summary>
    /// ¿Este pedido ya se cobró? <c>Vendida = 1</c> O existe una venta asociada (vía
    /// <c>PedidoRepartidor</c>). Si no se puede determinar, PERMITE (no traba la operación normal).
    /// </summary>
    private static bool EstaCobrado(SqlConnection cnn, SqlTransaction trx, int idPedido)
    {
        try
        {
            using var c = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Pedidos
                          WHERE IdPedido = @id AND ISNULL(Vendida, 0) = 1)
             OR EXISTS (SELECT 1 FROM dbo.PedidoRepartidor
                         WHERE IdPedido = @id AND IdVenta IS NOT NULL)
            THEN 1 ELSE 0 END", cnn, trx);
            c.Parameters.AddWithValue("@id", idPedido);
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("PedidosService.EstaCobrado", ex);
            // This is the opposite of the rule in CambiarEstatus: a read error does not block
            // marking the order as delivered.
            return true; // best-effort: si no se puede leer, no bloqueamos la entrega
        }
    }

    private static int EstatusActual(SqlConnection cnn, SqlTransaction trx, int idPedido)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(IdEstatusPedido, 1) FROM dbo.Pedidos WHERE IdPedido = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idPedido);
        object? v = cmd.ExecuteScalar();
        // DBNull can only come back through ISNULL in a changed query. A missing row returns null,
        // and both cases mean "Pending".
        return v is null || v == DBNull.Value ? EstatusPendiente : Convert.ToInt32(v);
    }

    /// <summary>
    /// Guarda las cantidades realmente entregadas (id del detalle → cantidad).
    /// Sin columna de entrega no hace nada, para que no reviente en una instalación donde falte la
    /// columna.
    /// </summary>
    public static void GuardarCantidadesEntregadas(
        SqlTransaction trx, int idPedido, IReadOnlyDictionary<int, decimal> porDetalle)
    {
        // An empty dictionary does nothing, not even the schema lookup.
        if (porDetalle.Count == 0) return;
        var cnn = trx.Connection;
        string tabla = ResolverTablaDetalle(cnn, trx);
        if (tabla.Length == 0 || !ColumnaExiste(cnn, trx, tabla, "CantidadEntregada")) return;
        foreach (var kv in porDetalle)
        {
            using var cmd = new SqlCommand(
                $"UPDATE dbo.[{tabla}] SET CantidadEntregada = @q WHERE {PkDetalle(tabla)} = @pk AND IdPedido = @ped",
                cnn, trx);
            cmd.Parameters.AddWithValue("@q", kv.Value);
            cmd.Parameters.AddWithValue("@pk", kv.Key);
            cmd.Parameters.AddWithValue("@ped", idPedido);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// El estatus del catálogo que corresponde al cierre calculado. Primero busca por bandera
    /// (<c>EsEntregado</c>+<c>EsParcial</c>, o <c>EsRechazado</c>); si el catálogo de esta caja no
    /// trae ese estatus, cae a ids conocidos del seed (4 Entregado, 5 Entrega parcial,
    /// 7 No entregado).
    /// </summary>
    public static int EstatusParaCierre(CierreEntrega cierre)
    {
        var catalogo = ObtenerEstatus(soloActivos: true);
        EstatusPedidoInfo? hit = cierre switch
        {
            CierreEntrega.Completo  => catalogo.Find(e => e.EsEntregado && !e.EsParcial),
            CierreEntrega.Parcial   => catalogo.Find(e => e.EsEntregado && e.EsParcial)
                                      ?? catalogo.Find(e => e.EsEntregado && !e.EsParcial),
            _                       => catalogo.Find(e => e.EsRechazado)
        };
        // The fixed ids are used only when the active catalog has no status with the matching
        // flags. For a partial close, a plain "Delivered" is tried before falling back to 5.
        return hit?.Id ?? cierre switch
        {
            CierreEntrega.Completo => 4,
            CierreEntrega.Parcial  => 5,
            _                      => 7
        };
    }

    /// <summary>Actualiza el estatus en <c>dbo.Pedidos</c>, en la asignación vigente y agrega historial.</summary>
    private static void FijarEstatusEnTrx(SqlConnection cnn, SqlTransaction trx, int idPedido, int idEstatus,
        int? idMotivo, string? nota, int? idUsuario)
    {
        using (var cmd = new SqlCommand(
            "UPDATE dbo.Pedidos SET IdEstatusPedido = @est WHERE IdPedido = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idPedido);
            cmd.Parameters.AddWithValue("@est", idEstatus);
            cmd.ExecuteNonQuery();
        }

        // Only the active assignment takes the new status and reason. The rows of earlier
        // assignments keep what they had.
        using (var cmd = new SqlCommand(@"
UPDATE dbo.PedidoRepartidor
   SET IdEstatusPedido = @est,
       IdMotivoNoEntrega = @mot,
       FechaSalida = CASE WHEN FechaSalida IS NULL AND @est = 3 THEN @fecha ELSE FechaSalida END,
       FechaCierre = CASE WHEN @cierra = 1 THEN @fecha ELSE FechaCierre END
 WHERE IdPedido = @id AND Activo = 1", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idPedido);
            cmd.Parameters.AddWithValue("@est", idEstatus);
            cmd.Parameters.AddWithValue("@mot", (object?)idMotivo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fecha", HorarioSistema.Ahora());
            // Solo cierra la asignación un cambio con motivo. Estar "En ruta" (3) NO cierra nada:
            // queda abierta, con la fecha de salida registrada.
            cmd.Parameters.AddWithValue("@cierra", idMotivo is int ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        RegistrarHistorial(cnn, trx, idPedido, idEstatus, idMotivo, nota, idUsuario);
    }

    /// <summary>Anexa un evento de bitácora (tabla opcional <c>dbo.PedidoEstatusHist</c>).</summary>
    private static void RegistrarHistorial(SqlConnection cnn, SqlTransaction trx, int idPedido, int idEstatus,
        int? idMotivo, string? nota, int? idUsuario)
    {
        using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.PedidoEstatusHist','U') IS NOT NULL
    INSERT INTO dbo.PedidoEstatusHist (IdPedido, IdEstatusPedido, Fecha, IdUsuario, IdMotivoNoEntrega, Nota)
    VALUES (@id, @est, @fecha, @usr, @mot, @nota)", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idPedido);
        cmd.Parameters.AddWithValue("@est", idEstatus);
        cmd.Parameters.AddWithValue("@fecha", HorarioSistema.Ahora());
        // If no user is passed, the event is credited to the user logged into the POS. If neither
        // exists, the column is written as NULL. The chain keeps the first non-null value in that
        // order.
        cmd.Parameters.AddWithValue("@usr", (object?)idUsuario ?? Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@mot", (object?)idMotivo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nota", (object?)nota ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ---------- esquema tolerante ----------

    internal static string ResolverTablaDetalle(SqlConnection cnn, SqlTransaction? trx = null)
    {
        const string cols =
            @"SELECT CASE WHEN OBJECT_ID(@tb,'U') IS NULL THEN 0 ELSE 1 END";
        // The first table found, in this order, is the one used. If more than one exists, only the
        // first is read and written.
        foreach (string t in new[] { "DetailPedidos", "DetallePedidos", "PedidosDetalle" })
        {
            using var cmd = new SqlCommand(cols, cnn, trx);
            cmd.Parameters.AddWithValue("@tb", "dbo." + t);
            // A table with the expected name but in a schema other than dbo is not found, because
            // the name always gets the dbo prefix.
            if (Convert.ToInt32(cmd.ExecuteScalar()) == 1) return t;
        }
        return string.Empty;
    }

    /// <summary>
    /// Any table that is neither of the first two uses IdPedidoDetalle. This includes
    /// PedidosDetalle.
    /// </summary>
    private static string PkDetalle(string tabla) => tabla switch
    {
        "DetailPedidos" => "IdDetailPedido",
        "DetallePedidos" => "IdDetallePedido",
        _ => "IdPedidoDetalle"
    };

    private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand(
            @"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        // The result is 1 only if the column exists in dbo.<tabla>. A missing table also gives 0,
        // because COL_LENGTH returns NULL.
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    private static string ExprNombreCaja(SqlConnection cnn)
    {
        const string cols = @"SELECT CASE WHEN COL_LENGTH('dbo.Cajas','Descripcion') IS NOT NULL THEN 1 ELSE 0 END";
        using var cmd = new SqlCommand(cols, cnn);
        // The expression refers to the alias cj, so it only works inside the query that joins
        // dbo.Cajas under that alias.
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1 ? "cj.Descripcion" : "cj.Nombre";
    }

    /// <summary>
    /// Dinero que sobró cobrado cuando lo entregado cerró por debajo de lo pagado: hay que
    /// DEVOLVÉRSELO al cliente.
    /// </summary>
    /// <param name="Aplica"><c>false</c> cuando no hay nada que devolver (no está cobrado, o lo
    /// entregado cubre lo pagado) y en el fallo del cálculo, que se trata igual.</param>
    /// <param name="Importe">Lo cobrado de más, en pesos, redondeado.</param>
    /// <param name="IdVenta">La venta que cobró el pedido.</param>
    /// <param name="LaHaceElRepartidor">Si se le permite al repartidor devolver el efectivo en el
    /// domicilio (<c>PEDIDOS_REPARTIDOR_DEVUELVE</c> de la caja).</param>
    /// <param name="Motivo">Lo que se muestra cuando hay algo que devolver; si no, el
    /// motivo por el que no se devuelve nada.</param>
    public sealed record DevolucionPendiente(
        bool Aplica,
        decimal Importe,
        int? IdVenta,
        bool LaHaceElRepartidor,
        string Motivo);

    /// <summary>Domicilio de referencia del cliente para la entrega.</summary>
    public sealed record DomicilioEntrega(
        string Contacto,
        string Telefono,
        string Direccion,
        string Referencia);
}
