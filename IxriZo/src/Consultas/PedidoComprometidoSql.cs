namespace IxriZo.Consultas
{
    /// <summary>
    /// Pedido comprometido: pedido levantado y todavía sin cobrar.
    ///
    /// <para>Lo comprometido —sin cobrar y sin un estatus final— son los únicos pedidos que
    /// aparecen aquí; el cobrado ya es venta y se lee solo de <c>Ventas</c>.</para>
    ///
    /// <para>Una venta que nació de un pedido puede, además, contarse con el instante de ese pedido
    /// (<see cref="JoinPedidoOrigen"/>, <see cref="FechaVenta"/>).</para>
    /// </summary>
    public static class PedidoComprometidoSql
    {
        // ── Leyenda: la que ven todos los reportes al incluir los pedidos ──────────────────
        public const string Leyenda =
            "«Comprometido» son pedidos levantados y todavía SIN cobrar: no suman a la venta, " +
            "porque ese dinero aún no entra a la caja. El pedido ya cobrado no aparece ahí — desde " +
            "que se cobra cuenta como venta, igual que una nota de mostrador.";

        /// <summary>
        /// Lo que esta base sabe de <c>Pedidos</c>: qué columnas tiene y cuál es el detalle
        /// (<c>DetailPedidos</c>/<c>DetallePedidos</c>/<c>PedidosDetalle</c>). Si falta algo,
        /// <see cref="Disponible"/> queda en <c>false</c> y <see cref="Motivo"/> dice por qué.
        /// </summary>
        public sealed class Contexto
        {
            public bool   Disponible           { get; init; }
            public string Motivo               { get; init; } = "";
            public string TablaDetalle         { get; init; } = "DetailPedidos";
            public bool   TieneEstatus         { get; init; }
            public bool   TieneTienda          { get; init; }
            public bool   TieneCaja            { get; init; }
            public bool   TieneCliente         { get; init; }
            public bool   TieneUsuario         { get; init; }
            public bool   TieneVendedor        { get; init; }
            public bool   TieneHora            { get; init; }
            public bool   TieneTotalLinea      { get; init; }
            public bool   TieneSubLinea        { get; init; }
            public bool   TienePrecioLinea     { get; init; }
            // Para «fechado por pedido»: la venta guarda su documento de origen.
            public bool   PuedeFecharPorPedido { get; init; }
        }

        /// <summary>Tabla de renglones del pedido, en el orden de preferencia.</summary>
        private static readonly string[] TablasDetalle =
        {
            "DetailPedidos",
            "DetallePedidos",
            "PedidosDetalle",
        };

        public static Contexto Resolver(Microsoft.Data.SqlClient.SqlConnection cnn)
        {
            if (!ReporteFiltros.TablaExiste(cnn, "Pedidos"))
                return new Contexto { Disponible = false, Motivo = "esta base no tiene el módulo de pedidos" };

            // The first table in TablasDetalle order that exists wins, so if a base has two of
            // them, DetailPedidos is preferred over DetallePedidos.
            var tablaDetalle = TablasDetalle.FirstOrDefault(
                t => ReporteFiltros.TablaExiste(cnn, t));
            if (tablaDetalle == null)
                return new Contexto { Disponible = false, Motivo = "esta base no tiene el detalle de los pedidos" };

            // V414: hasta que corre, «Vendida» no existe y no hay manera de distinguir el pedido
            // cobrado del pendiente. En una base sin migrar se pintaría todo el pendiente y se
            // contaría doble contra lo que trae Ventas: el reporte declina por completo y avisa.
            if (!ReporteFiltros.ColExiste(cnn, "Pedidos", "Vendida"))
                return new Contexto { Disponible = false, Motivo =
                    "esta base todavía no distingue el pedido cobrado del pendiente (falta la migración V414)" };

            // Only after Pedidos, a detail table and Vendida are all confirmed does any optional
            // column get probed; each flag is then checked on its own and missing ones only
            // degrade the branch.
            return new Contexto
            {
                Disponible         = true,
                TablaDetalle       = tablaDetalle,
                TieneEstatus       = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdEstatusPedido")
                                  && ReporteFiltros.TablaExiste(cnn, "EstatusPedido"),
                TieneTienda        = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdTienda"),
                TieneCaja          = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdCaja"),
                TieneCliente       = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdCliente"),
                TieneUsuario       = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdUsuario"),
                TieneVendedor      = ReporteFiltros.ColExiste(cnn, "Pedidos", "IdVendedor"),
                TieneHora          = ReporteFiltros.ColExiste(cnn, "Pedidos", "Hora"),
                TieneTotalLinea    = ReporteFiltros.ColExiste(cnn, tablaDetalle, "Total"),
                TieneSubLinea      = ReporteFiltros.ColExiste(cnn, tablaDetalle, "Subtotal"),
                TienePrecioLinea   = ReporteFiltros.ColExiste(cnn, tablaDetalle, "PrecioUnitario"),
                // «Fechado por pedido» liga la venta con su pedido por el documento de origen.
                PuedeFecharPorPedido = ReporteFiltros.ColExiste(cnn, "Ventas", "DocumentoOrigenId")
                                    && ReporteFiltros.ColExiste(cnn, "Ventas", "TipoDocumentoOrigen"),
            };
        }

        /// <summary>¿Hay algún pedido en esta base?</summary>
        public static bool HayPedidos(Microsoft.Data.SqlClient.SqlConnection cnn, Contexto ctx)
        {
            // If the probe query fails for any reason, the answer is false, so a report simply
            // omits the pending branch.
            if (!ctx.Disponible) return false;
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 1 FROM dbo.Pedidos", cnn);
                // TOP 1 1 yields null when Pedidos is empty, which is the only no-orders signal
                // here.
                return cmd.ExecuteScalar() != null;
            }
            catch { return false; }
        }

        // ── El tiempo del pedido ────────────────────────────────────────────────────────────

        /// <summary>
        /// El instante del pedido: <c>Fecha</c> con su <c>Hora</c>. Sin hora queda en medianoche,
        /// igual que la venta.
        /// </summary>
        public static string InstantePedido(Contexto ctx, string aliasPedido)
        {
            // Without Hora the instant is midnight of Fecha, e.g. Fecha 2 → day 2 00:00.
            if (!ctx.TieneHora)
                return $"CAST({aliasPedido}.Fecha AS datetime)";
            // Adding two datetimes sums their offsets from the base date, so Fecha + Hora 14:30
            // gives that day at 14:30; a NULL Hora counts as midnight.
            return $"(CAST({aliasPedido}.Fecha AS datetime) + CAST(ISNULL({aliasPedido}.Hora, '00:00:00') AS datetime))";
        }

        /// <summary>
        /// La unión con el pedido origen de una venta, por su documento de origen. Una venta sin
        /// pedido no encuentra nada y se queda con su fecha propia.
        /// </summary>
        public static string JoinPedidoOrigen(Contexto ctx, string aliasVenta, string aliasPedido = "po") =>
            !ctx.Disponible || !ctx.PuedeFecharPorPedido
                ? ""
                : $@"
    LEFT JOIN dbo.Pedidos {aliasPedido}
           ON {aliasPedido}.IdPedido = {aliasVenta}.DocumentoOrigenId
          AND UPPER(ISNULL({aliasVenta}.TipoDocumentoOrigen,'')) = 'PEDIDO'";

        /// <summary>
        /// La fecha con la que cuenta una venta en los reportes: la de su pedido cuando lo hay y se
        /// pidió fechar por pedido; si no, la de la venta.
        /// </summary>
        public static string FechaVenta(Contexto ctx, string aliasVenta, bool porPedido, string aliasPedido = "po") =>
            porPedido && ctx.Disponible && ctx.PuedeFecharPorPedido
                ? $"COALESCE({InstantePedido(ctx, aliasPedido)}, {aliasVenta}.Fecha)"
                : $"{aliasVenta}.Fecha";

        /// <summary>Leyenda que avisa que los totales dejan de cuadrar contra el corte de caja.</summary>
        public static string LeyendaFecha(bool porPedido) =>
            porPedido
                ? "fechado por la fecha del PEDIDO: lo que nació de un pedido cuenta el día en que se levantó, no el día en que se cobró — este total NO cuadra contra el corte de caja"
                : "";

        // ── ¿Se puede UBICAR un pedido bajo el corte elegido? ───────────────────────────────
        //
        // Un pedido comprometido no tiene almacén (no ha salido de ningún inventario), así que no
        // se puede ubicar en un corte o filtro por almacén. Tampoco se le cuelga caja u hora si la
        // base no las guarda. En esos casos se omite y se AVISA por medio del motivo.
        public static bool PuedeUbicar(Contexto ctx, IReadOnlyCollection<string> eje,
                                       bool hayFiltroAlmacen, out string motivo)
        {
            // The out value must be assigned on every path; an unavailable context returns with an
            // empty reason because Motivo from Resolver already explains it.
            motivo = "";
            if (!ctx.Disponible) return false;

            // Primero la tienda: sin ella no se puede aplicar el candado de franquicia.
            if (!ctx.TieneTienda)
            {
                motivo = "los pedidos comprometidos no se pintan: esta base no registra la tienda del pedido, y sin ella no se puede aplicar el candado de franquicia";
                return false;
            }

            // The Almacen check comes before the hour and box checks, so when several apply, the
            // message blames the warehouse.
            if (eje.Contains("Almacen") || hayFiltroAlmacen)
            {
                motivo = "los pedidos comprometidos no se pintan al cortar o filtrar por almacén: un pedido todavía no ha salido de ningún almacén";
                return false;
            }

            if (eje.Contains("Hora") && !ctx.TieneHora)
            {
                motivo = "los pedidos comprometidos no se pintan al cortar por hora: esta base no guarda la hora del pedido";
                return false;
            }

            if (eje.Contains("Caja") && !ctx.TieneCaja)
            {
                motivo = "los pedidos comprometidos no se pintan al cortar por caja: esta base no guarda la caja del pedido";
                return false;
            }

            return true;
        }

        // ── El predicado de «comprometido» ───────────────────────────────────────────────────

        /// <summary>
        /// Sin cobrar y sin un estatus final. La señal del cobro es <c>Vendida = 1</c>; filtrar solo
        /// por estatus no basta para saber si el pedido ya se cobró.
        /// </summary>
        public static string PredicadoComprometido(Contexto ctx, string aliasPedido)
        {
            // The predicate is pasted verbatim into SQL, so aliasPedido must be a valid SQL alias.
            var a = aliasPedido;

            // Todo lo que sea distinto de Vendida = 1 —NULL o 0— es pendiente.
            var s = $"ISNULL({a}.Vendida,0) = 0";
            // An order with no status row, or a NULL IdEstatusPedido, finds no final status and
            // stays committed.
            if (ctx.TieneEstatus)
                s += $@" AND NOT EXISTS (SELECT 1 FROM dbo.EstatusPedido ep
                                              WHERE ep.IdEstatusPedido = {a}.IdEstatusPedido
                                                AND ISNULL(ep.EsFinal,0) = 1)";
            return s;
        }

        /// <summary>
        /// La rama de pedidos comprometidos, lista para pegarse como un <c>UNION ALL</c> más.
        ///
        /// <para>Devuelve las mismas columnas que una rama de <c>Ventas</c>, con <c>Origen = 3</c> y
        /// el instante del pedido como <c>FechaEje</c>. El <c>minutosCorte</c> corre ese instante
        /// hacia atrás igual que el de la venta.</para>
        /// </summary>
        public static string Rama(Contexto ctx, string filtro, int minutosCorte)
        {
            // An empty string lets callers always concatenate the branch into their UNION without
            // checking Disponible.
            if (!ctx.Disponible) return "";

            // The filter is appended right after the date conditions, so it must be empty or start
            // with " AND ".
            var where   = filtro + " AND " + PredicadoComprometido(ctx, "p");
            var instant = InstantePedido(ctx, "p");
            // The cut shift uses the same sign as sales: with minutosCorte 120, an order at 01:30
            // lands on the previous day's 23:30 bucket.
            var eje     = minutosCorte > 0 ? $"DATEADD(MINUTE, -{minutosCorte}, {instant})" : instant;

            // El total del renglón: del dato más fiel al más pobre, y cero si no hay ninguno.
            var lineTotal = Coalesce(ctx.TieneTotalLinea ? "NULLIF(d.Total,0)" : null,
                ctx.TieneSubLinea ? "NULLIF(d.Subtotal,0)" : null,
                ctx.TienePrecioLinea ? "NULLIF(ISNULL(d.Cantidad,0) * ISNULL(d.PrecioUnitario,0), 0)" : null);
            // The subtotal never falls back to Total: with no Subtotal and no PrecioUnitario it is
            // 0 even when Total exists.
            var lineSub   = Coalesce(ctx.TieneSubLinea ? "NULLIF(d.Subtotal,0)" : null,
                ctx.TienePrecioLinea ? "NULLIF(ISNULL(d.Cantidad,0) * ISNULL(d.PrecioUnitario,0), 0)" : null);

            // The column list, order and types must match the Ventas branches exactly or the UNION
            // ALL fails; the Hora column uses the unshifted instant, while FechaEje and the date
            // range use the shifted one.
            return $@"
    UNION ALL
    SELECT 3 AS Origen,
           p.IdPedido                                       AS IdVenta,
           {(ctx.TieneCliente ? "p.IdCliente" : "CAST(NULL AS int)")} AS IdCliente,
           {eje}                                       AS FechaEje,
           DATEPART(HOUR, {instant})                       AS Hora,
           {(ctx.TieneTienda ? "p.IdTienda" : "CAST(NULL AS int)")}   AS IdTienda,
           {(ctx.TieneCaja ? "p.IdCaja" : "CAST(NULL AS int)")}       AS IdCaja,
           CAST(NULL AS int)                                AS IdAlmacen,
           -- El pedido pendiente no tiene todavía quién lo cobró ni quién lo vendió: con el corte
           -- por cajero o por vendedor cae en «(sin cajero)». La rama TIENE que traer las columnas
           -- igual —una UNION con distinto número de columnas no compila— y salir en su renglón
           -- aparte es lo correcto: atribuirle el vendedor del pedido diría que ya vendió.
           CAST(NULL AS int)                                AS IdCajero,
           CAST(NULL AS int)                                AS IdVendedor,
           d.IdArticulo                                     AS IdArticulo,
           CAST(ISNULL(d.Cantidad,0) AS decimal(18,4))      AS Cantidad,
           CAST({lineSub} AS decimal(18,2))                     AS Subtotal,
           CAST(0 AS decimal(18,2))                         AS SubGravado,
           CAST(0 AS decimal(18,2))                         AS Descuento,
           CAST(0 AS decimal(18,2))                         AS IVA,
           CAST(0 AS decimal(18,2))                         AS IEPS,
           CAST({lineTotal} AS decimal(18,2))                 AS Total,
           CAST(0 AS decimal(18,2))                         AS Costo,
           0                                                AS SinCongelar,
           0                                                AS SinTicket
      FROM dbo.Pedidos p
      JOIN dbo.{ctx.TablaDetalle} d ON d.IdPedido = p.IdPedido
     WHERE {eje} >= @Desde AND {eje} < DATEADD(DAY,1,@Hasta){where}";
        }

        /// <summary>Las expresiones presentes, en orden, con cero al final.</summary>
        private static string Coalesce(params string?[] partes)
        {
            // Null parts are dropped so a missing column never reaches SQL; zeros from NULLIF fall
            // through to the next candidate, e.g. Total 0, Subtotal 50 → 50.
            var lista = partes.Where(p => p != null).Select(p => p!).ToList();
            lista.Add("0");
            // With no parts, the list holds only "0", so the result is plain 0 rather than
            // COALESCE(0), which SQL Server rejects with a single argument.
            return lista.Count > 1 ? "COALESCE(" + string.Join(", ", lista) + ")" : "0";
        }
    }
}
