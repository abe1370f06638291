/*
 * Tracks how much of each purchase order has been received, row by row, and backs those amounts
 * with a ledger table of Recepcion, Cierre, Reversa and Reapertura rows. LeerOrden is the shared
 * read: it loads the header, the detail rows in line order and the received total per article, and
 * it can lock the header and detail rows. Read paths (Pendientes, Abiertas, Evaluar) open their
 * own connection, while their En variants use the caller's. Write paths (AplicarEnTx,
 * RevertirCompraEnTx, CancelarOCerrarEnTx) run inside the caller's transaction: they lock the
 * order, get a plan from Core.Compras.RecepcionOrdenCompra, insert ledger rows, rewrite
 * CantidadRecibida per row through the same Core split, and set the header status. Two static
 * caches are shared across the whole process: the detected key column of the detail table, and
 * whether the ledger table exists.
 */
using System;
using System.Linq;

namespace IxriZo.Compras
{
    /// <summary>
    /// Trae recibido y pendiente de órdenes de compra.
    ///
    /// En persistencia, porque `CompraArticulos` sigue quedando una sola vez por
    /// artículo y todo lo demás lee esta tabla por renglón del detalle; sumar para llegar
    /// al renglón no tenía regreso posible entre dos filas parecidas.
    /// </summary>
    public static class RecepcionOrdenCompraService
    {
        /// <summary>Tabla que lleva la recepción acumulada por renglón del detalle.</summary>
        public const string TablaLibro = "OrdenesCompraRecepciones";

        /// <summary>Llave del detalle por renglón: la llave primaria o la identidad del detalle; no se asume que se llame "Id".</summary>
        private static string _llaveDetalle;

        /// <summary>Lee el detalle con su recibido. Sin candado `Columnas` no sabe qué desmarcaron, y guardar así borraría la orden.</summary>
        public static OrdenLeida LeerOrden(Microsoft.Data.SqlClient.SqlConnection cnn,
                                           Microsoft.Data.SqlClient.SqlTransaction tx,
                                           int idOrdenCompra, bool conCandado)
        {
            // Reads in three steps on the caller's connection and transaction: the header, then
            // the detail rows, then the received quantity per article. With conCandado the header
            // is read under UPDLOCK, HOLDLOCK and the details under UPDLOCK, so those rows stay
            // held until the caller's transaction ends. AplicarEnTx and RevertirCompraEnTx pass
            // true; the read-only paths pass false.
            string folio, estatus, proveedor;
            int idProveedor;
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT ISNULL(oc.Folio, N''), ISNULL(oc.Estatus, N''), ISNULL(oc.IdProveedor, 0), ISNULL(p.Nombre, N'')
FROM dbo.OrdenesCompra oc" + (conCandado ? " WITH (UPDLOCK, HOLDLOCK)" : "") + @"
LEFT JOIN dbo.Proveedores p ON p.IdProveedor = oc.IdProveedor
WHERE oc.IdOrdenCompra = @id", cnn, tx))
            {
                a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrdenCompra;
                using (var r = a.ExecuteReader())
                {
                    // An order id with no header row yields null, not an exception. Each caller
                    // here checks for it: PendientesEn returns an empty result, RevertirCompraEnTx
                    // skips the order, and EvaluarEn and AplicarEnTx throw their own message.
                    if (!r.Read())
                    {
                        return null;
                    }
                    folio = Convert.ToString(r.GetValue(0)) ?? "";
                    estatus = Convert.ToString(r.GetValue(1)) ?? "";
                    // IdProveedor is wrapped in ISNULL in the query, so a header without a
                    // supplier comes back as 0 rather than DBNull.
                    idProveedor = Convert.ToInt32(r.GetValue(2));
                    proveedor = Convert.ToString(r.GetValue(3)) ?? "";
                }
            }

            var renglones = new System.Collections.Generic.List<RenglonOrden>();
            // The column name from LlaveDetalle has already been checked to be a plain identifier
            // before it is pasted between brackets here. Rows are sorted by Linea, with null as 0,
            // and then by that key, so rows sharing a Linea keep a fixed order. The code below
            // relies on that order when it reads RepartirPorLinea results by index.
            var llave = LlaveDetalle(cnn, tx);
            using (var c = new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT d.[{llave}], ISNULL(d.Linea, 0), d.IdArticulo, ISNULL(d.Clave, N''), ISNULL(d.Nombre, N''),
       ISNULL(d.CantidadSolicitada, 0), ISNULL(d.CantidadRecibida, 0), ISNULL(d.PrecioUnitario, 0)
FROM dbo.OrdenesCompraDetalle d{(conCandado ? " WITH (UPDLOCK)" : "")}
WHERE d.IdOrdenCompra = @id
ORDER BY ISNULL(d.Linea, 0), d.[{llave}]", cnn, tx))
            {
                c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrdenCompra;
                using (var x = c.ExecuteReader())
                {
                    while (x.Read())
                    {
                        // Each detail row becomes a RenglonOrden. Llave holds the detected key's
                        // value, and EscribirRecibidoPorRenglon later uses it to update exactly
                        // this row.
                        renglones.Add(new RenglonOrden
                        {
                            Llave = Convert.ToInt32(x.GetValue(0)),
                            Linea = Convert.ToInt32(x.GetValue(1)),
                            IdArticulo = Convert.ToInt32(x.GetValue(2)),
                            Clave = Convert.ToString(x.GetValue(3)) ?? "",
                            Nombre = Convert.ToString(x.GetValue(4)) ?? "",
                            Solicitada = Convert.ToDecimal(x.GetValue(5)),
                            Recibida = Convert.ToDecimal(x.GetValue(6)),
                            PrecioUnitario = Convert.ToDecimal(x.GetValue(7))
                        });
                    }
                }
            }

            // Recibido is keyed by IdArticulo, not by row, so two rows of the same article share
            // one total.
            var recibido = new System.Collections.Generic.Dictionary<int, decimal>();
            // When the ledger table exists, the per-article total is the SumaRecibidoSql aggregate
            // over this order's ledger rows. Cierre and Reapertura rows, which InsertarAsiento
            // writes with a null article, are dropped by the IS NOT NULL filter.
            if (LibroDisponible(cnn, tx))
            {
                using (var c = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT r.IdArticulo, ISNULL(" + Core.Compras.RecepcionOrdenCompra.SumaRecibidoSql("r") + @", 0)
FROM dbo.OrdenesCompraRecepciones r
WHERE r.IdOrdenCompra = @id AND r.IdArticulo IS NOT NULL
GROUP BY r.IdArticulo", cnn, tx))
                {
                    c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrdenCompra;
                    using (var x = c.ExecuteReader())
                    {
                        while (x.Read())
                        {
                            recibido[Convert.ToInt32(x.GetValue(0))] = Convert.ToDecimal(x.GetValue(1));
                        }
                    }
                }
            }
            else
            {
                // Without the ledger, each article's total is the sum of CantidadRecibida across
                // its rows. For example, rows of article 7 holding 3 and 4 give Recibido[7] = 7.
                // TryGetValue leaves previo at 0 for the first row of each article.
                foreach (var g in renglones)
                {
                    recibido.TryGetValue(g.IdArticulo, out var previo);
                    recibido[g.IdArticulo] = previo + g.Recibida;
                }
            }
            return new OrdenLeida
            {
                IdOrdenCompra = idOrdenCompra,
                Folio = folio,
                Estatus = estatus,
                IdProveedor = idProveedor,
                Proveedor = proveedor,
                Renglones = renglones,
                Recibido = recibido
            };
        }

        /// <summary>Lo que falta de una orden: por artículo, una sola línea — como se le hablaría al cliente.</summary>
        public static (OrdenLeida Orden, System.Collections.Generic.IReadOnlyList<LineaPendiente> Lineas) Pendientes(int idOrdenCompra)
        {
            // Opens a named connection without a transaction and disposes it once PendientesEn
            // returns; the read takes no locks.
            using (var cnn = Helpers.SqlConnectionFactory.OpenNew("Pendientes"))
            {
                return PendientesEn(cnn, null, idOrdenCompra);
            }
        }

        /// <inheritdoc cref="Pendientes"/>
        public static (OrdenLeida Orden, System.Collections.Generic.IReadOnlyList<LineaPendiente> Lineas) PendientesEn(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx, int idOrdenCompra)
        {
            var orden = LeerOrden(cnn, tx, idOrdenCompra, false);
            if (orden == null)
            {
                // An unknown order gives (null, empty list), so callers must check Orden before
                // using it.
                return (null, Array.Empty<LineaPendiente>());
            }
            // Lineas maps Renglones in the same order, so position k in repartido matches
            // orden.Renglones[k] in the loop below.
            var lineas = orden.Lineas;
            var repartido = Core.Compras.RecepcionOrdenCompra.RepartirPorLinea(lineas, orden.Recibido);
            var salida = new System.Collections.Generic.List<LineaPendiente>();
            var vistos = new System.Collections.Generic.HashSet<int>();
            // Produces one output line per article, placed where its first row appears. vistos.Add
            // returns false for later rows of the same article, and rows with IdArticulo 0 or less
            // are skipped.
            for (var i = 0; i < orden.Renglones.Count; i++)
            {
                var r = orden.Renglones[i];
                if (r.IdArticulo <= 0 || !vistos.Add(r.IdArticulo))
                {
                    continue;
                }
                // Collects the positions of every row that carries this article, in detail order.
                var renglonesDel = Enumerable.Range(0, orden.Renglones.Count)
                    .Where(k => orden.Renglones[k].IdArticulo == r.IdArticulo).ToList();
                // The ordered quantity sums all rows of the article, counting negatives as 0; the
                // received amount is the article's Recibido total, also floored at 0. Example:
                // rows ordering 10 and 6 with 12 received give solicitada 16, recibida 12 and
                // pendiente 4 after Redondear. An article at or above its ordered total is left
                // out.
                var solicitada = renglonesDel.Sum(k => Math.Max(0m, orden.Renglones[k].Solicitada));
                var recibida = orden.Recibido.TryGetValue(r.IdArticulo, out var rec)
                    ? Math.Max(0m, rec)
                    : 0m;
                var pendiente = Core.Compras.RecepcionOrdenCompra.Redondear(solicitada - recibida);
                if (pendiente <= 0m)
                {
                    continue;
                }
                // Precio del renglón más al fondo: ahí se está comprando lo que falta.
                var idxFondo = renglonesDel
                    .FirstOrDefault(k => repartido[k] < Math.Max(0m, orden.Renglones[k].Solicitada), renglonesDel[0]);
                // The price comes from the first row, in detail order, whose split share is still
                // below its own ordered quantity. If the split of 12 were 10 and 2, the second row
                // is the one short and supplies the price. When no row is short, FirstOrDefault
                // falls back to the article's first row.
                salida.Add(new LineaPendiente(
                    r.IdArticulo, r.Clave, r.Nombre, solicitada, recibida, pendiente,
                    orden.Renglones[idxFondo].PrecioUnitario));
            }
            // Returns the order together with its lines, so callers get the header data without a
            // second read.
            return (orden, salida);
        }

        /// <summary>
        /// Órdenes abiertas en una sola consulta, con lo que les falta por recibir.
        /// </summary>
        public static System.Data.DataTable Abiertas(int? idProveedor, string estatus)
        {
            // The warehouse restriction comes from ReporteFiltros.FiltroAlmacenCandado as a raw
            // SQL fragment on oc.IdAlmacen. AbiertasEn appends candadoAlmacen as-is after its
            // other conditions, so any fragment passed there must bring its own leading AND.
            using (var cnn = Helpers.SqlConnectionFactory.OpenNew("Abiertas"))
            {
                return AbiertasEn(cnn, null, idProveedor, estatus,
                    Consultas.ReporteFiltros.FiltroAlmacenCandado("oc.IdAlmacen"));
            }
        }

        /// <inheritdoc cref="Abiertas(int?, string)"/>
        public static System.Data.DataTable AbiertasEn(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx,
            int? idProveedor, string estatus, string candadoAlmacen)
        {
            // The status filter applies only when the normalized status exists and EstaAbierta
            // accepts it. Any other value, including null, falls back to every order that matches
            // CondicionAbiertaSql. The supplier filter applies only for an id above 0.
            var e = Core.Compras.RecepcionOrdenCompra.Normalizar(estatus);
            var conEstatus = e != null && Core.Compras.RecepcionOrdenCompra.EstaAbierta(e);
            var conProveedor = idProveedor.HasValue && idProveedor.Value > 0;
            // PorRecibir adds, per detail row, CantidadSolicitada minus CantidadRecibida, counting
            // only positive differences, so an over-received row does not lower another row's
            // pending amount. Example: rows (10 ordered, 4 received) and (5, 8) give 6 + 0 = 6.
            // This column reads the detail columns, not the ledger. Newest order ids come first.
            using (var a = new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT oc.IdOrdenCompra, oc.Folio, oc.Fecha,
       ISNULL(p.Nombre, N'') AS Proveedor, ISNULL(a.Nombre, N'') AS Almacen, oc.Estatus,
       CAST(ISNULL((SELECT SUM(CASE WHEN ISNULL(d.CantidadSolicitada, 0) - ISNULL(d.CantidadRecibida, 0) > 0
                                    THEN ISNULL(d.CantidadSolicitada, 0) - ISNULL(d.CantidadRecibida, 0) ELSE 0 END)
                      FROM dbo.OrdenesCompraDetalle d WHERE d.IdOrdenCompra = oc.IdOrdenCompra), 0) AS DECIMAL(18,4)) AS PorRecibir
FROM dbo.OrdenesCompra oc
LEFT JOIN dbo.Proveedores p ON p.IdProveedor = oc.IdProveedor
LEFT JOIN dbo.Almacenes   a ON a.IdAlmacen   = oc.IdAlmacen
WHERE {Core.Compras.RecepcionOrdenCompra.CondicionAbiertaSql("oc")}{(conEstatus ? " AND oc.Estatus = @est" : "")}{(conProveedor ? " AND oc.IdProveedor = @prov" : "")}{candadoAlmacen ?? ""}
ORDER BY oc.IdOrdenCompra DESC", cnn, tx))
            {
                // Each parameter is added only when its condition also put its placeholder into
                // the SQL text, so the two always agree.
                if (conEstatus)
                {
                    a.Parameters.Add("@est", System.Data.SqlDbType.NVarChar, 20).Value = e;
                }
                if (conProveedor)
                {
                    a.Parameters.Add("@prov", System.Data.SqlDbType.Int).Value = idProveedor.Value;
                }
                // The adapter fills the table on the given connection and transaction, with the
                // columns named in the SELECT.
                var t = new System.Data.DataTable();
                using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter(a))
                {
                    da.Fill(t);
                }
                return t;
            }
        }

        /// <summary>Simulacro de una compra contra sus órdenes, para pedir decisión antes de guardar.</summary>
        public static System.Collections.Generic.IReadOnlyList<(OrdenLeida Orden, Core.Compras.RecepcionOrdenCompra.PlanRecepcion Plan)> Evaluar(
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.Dictionary<int, decimal>> recibidoPorOrden)
        {
            // Null or empty input returns before any connection is opened.
            if (recibidoPorOrden == null || recibidoPorOrden.Count == 0)
            {
                return Array.Empty<(OrdenLeida, Core.Compras.RecepcionOrdenCompra.PlanRecepcion)>();
            }
            using (var cnn = Helpers.SqlConnectionFactory.OpenNew("Evaluar"))
            {
                return EvaluarEn(cnn, null, recibidoPorOrden);
            }
        }

        /// <inheritdoc cref="Evaluar"/>
        public static System.Collections.Generic.IReadOnlyList<(OrdenLeida Orden, Core.Compras.RecepcionOrdenCompra.PlanRecepcion Plan)> EvaluarEn(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction tx,
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.Dictionary<int, decimal>> recibidoPorOrden)
        {
            var salida = new System.Collections.Generic.List<(OrdenLeida, Core.Compras.RecepcionOrdenCompra.PlanRecepcion)>();
            // The same guard, for callers that pass their own connection.
            if (recibidoPorOrden == null || recibidoPorOrden.Count == 0)
            {
                return salida;
            }
            // Si no hay libro es esta base, que no se haya actualizado todavía: Planear
            // sobre un Recibido vacío daría "ninguna orden se ve completa" y dejaría pasar
            // compras hacia órdenes intocadas. Mejor no dejar guardar.
            ExigirLibro(cnn, tx);
            // ExigirLibro runs first, so a database without the ledger refuses the simulation
            // instead of planning. Orders are planned in ascending id order, each read without
            // locks and planned with Decision.SinDecidir. An order deleted since capture throws
            // rather than being dropped. Each order id maps to this purchase's quantities, which
            // Planear reads next to orden.Recibido.
            foreach (var idOrden in recibidoPorOrden.Keys.OrderBy(k => k))
            {
                var orden = LeerOrden(cnn, tx, idOrden, false)
                    ?? throw new System.InvalidOperationException($"La orden de compra #{idOrden} ya no existe.");
                salida.Add((orden, Core.Compras.RecepcionOrdenCompra.Planear(
                    orden.Estatus, orden.Lineas, orden.Recibido, recibidoPorOrden[idOrden],
                    Core.Compras.RecepcionOrdenCompra.Decision.SinDecidir)));
            }
            return salida;
        }

        /// <summary>Faltante de una compra según el simulacro, con el nombre del artículo para mostrarlo.</summary>
        public static System.Collections.Generic.IReadOnlyList<Core.Compras.RecepcionOrdenCompra.Faltante> Faltantes(
            OrdenLeida orden, Core.Compras.RecepcionOrdenCompra.PlanRecepcion plan)
        {
            // Maps plan.Faltantes to display items, replacing each article id with
            // NombreArticulo's text. The quantities pass through exactly as the plan computed
            // them.
            return plan.Faltantes.Select(a =>
                new Core.Compras.RecepcionOrdenCompra.Faltante(orden.NombreArticulo(a.IdArticulo), a.Solicitada, a.RecibidoDespues, a.Pendiente)).ToList();
        }

        /// <summary>
        /// Aplica la recepción de una compra a sus órdenes, dentro de la transacción en que
        /// se está guardando: si algo falla, se cae también la compra.
        ///
        /// Lo que queda firme es UN movimiento en el libro por cada renglón de la orden que
        /// cambia —cantidad real por artículo en vez de la cantidad sumada que movía el de
        /// antes— y el encabezado al estatus que toque según lo que se decidió.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ResultadoOrden> AplicarEnTx(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction tx,
            int idCompra,
            System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.Dictionary<int, decimal>> recibidoPorOrden,
            System.Collections.Generic.IReadOnlyDictionary<int, Core.Compras.RecepcionOrdenCompra.Decision> decisiones,
            int? idUsuario, int? idTienda, int? idCaja)
        {
            // Works only inside the caller's transaction and never commits or rolls back. Any
            // exception leaves the rollback to the caller, which also undoes ledger rows already
            // inserted for earlier orders in this loop.
            var hechas = new System.Collections.Generic.List<ResultadoOrden>();
            if (recibidoPorOrden == null || recibidoPorOrden.Count == 0)
            {
                return hechas;
            }
            // Runs before any order is read, so a database without the ledger fails the whole
            // save.
            ExigirLibro(cnn, tx);
            // Orders are handled in ascending id order, so every call of this method takes row
            // locks on several orders in the same sequence.
            foreach (var idOrden in recibidoPorOrden.Keys.OrderBy(k => k))
            {
                var recibido = recibidoPorOrden[idOrden];
                // An order whose quantities are null, or all zero or negative, is skipped without
                // being read or locked.
                if (recibido == null || recibido.Values.All(v => v <= 0m))
                {
                    continue;
                }
                // Read with locks: the header and detail rows stay held until the caller commits,
                // so the Estatus and Recibido the plan uses cannot change under it.
                var orden = LeerOrden(cnn, tx, idOrden, true)
                    ?? throw new System.InvalidOperationException(
                        $"La orden de compra #{idOrden} ya no existe: se borró mientras se capturaba la compra.");
                // A missing entry, or a null decisiones map, means SinDecidir. Planear may then
                // report FaltaDecision, which is handled further down.
                var decision = decisiones != null && decisiones.TryGetValue(idOrden, out var d)
                    ? d : Core.Compras.RecepcionOrdenCompra.Decision.SinDecidir;
                var plan = Core.Compras.RecepcionOrdenCompra.Planear(
                    orden.Estatus, orden.Lineas, orden.Recibido, recibido, decision);
                // The check order matters. An involved order that cannot receive aborts the save
                // with the plan's Motivo; an uninvolved one is skipped. Only after that is
                // FaltaDecision checked, so an order this purchase does not touch never blocks the
                // save for lacking a decision.
                if (plan.Involucrada && !plan.SePuedeRecibir)
                {
                    // No se llega: el que elige guardar-de-todos-modos aquí es el cliente.
                    throw new System.InvalidOperationException(
                        $"La orden {orden.Folio}: {plan.Motivo} Quite sus renglones de la compra y vuelva a guardar.");
                }
                if (!plan.Involucrada)
                {
                    continue;
                }
                if (plan.FaltaDecision)
                {
                    // Cambió entre el simulacro y el guardado: lo que mandó el diálogo
                    // no sabe de la decisión. Mejor parar que asentar a espaldas de nadie.
                    throw new System.InvalidOperationException(
                        $"La orden {orden.Folio} cambió en otra terminal mientras se capturaba la compra: con esta compra ya no queda completa. Vuelva a guardar para decidir si se espera el resto o se cierra la orden.");
                }
                // Writes one Recepcion ledger row per entry of plan.Recepciones, all tagged with
                // idCompra and the same before and after status. RevertirCompraEnTx later finds
                // these rows by IdCompra.
                var estatusNuevo = plan.EstatusNuevo;
                foreach (var ar in plan.Recepciones)
                {
                    InsertarAsiento(cnn, tx, idOrden, ar.IdArticulo, idCompra, "Recepcion",
                        ar.Cantidad, orden.Estatus, estatusNuevo, idUsuario, idTienda, idCaja, null);
                }
                // A Cierre row has no article and quantity 0. It is what the marcas count in
                // RevertirCompraEnTx reads to learn that this purchase closed the order.
                if (plan.AsientaCierre)
                {
                    InsertarAsiento(cnn, tx, idOrden, null, idCompra, "Cierre",
                        0m, orden.Estatus, estatusNuevo, idUsuario, idTienda, idCaja,
                        "Cerrada al recibir: lo que faltaba ya no se espera");
                }
                // The per-row rewrite uses each article's RecibidoDespues from the plan.
                // ToDictionary throws if plan.Articulos lists the same article twice.
                EscribirRecibidoPorRenglon(cnn, tx, orden,
                    plan.Articulos.ToDictionary(a => a.IdArticulo, a => a.RecibidoDespues));
                // Passes true, so FechaRecepcion gets the system time; this is the only path that
                // sets it.
                ActualizarEncabezado(cnn, tx, idOrden, estatusNuevo, true);
                hechas.Add(new ResultadoOrden
                {
                    IdOrdenCompra = idOrden,
                    Folio = orden.Folio,
                    EstatusAnterior = orden.Estatus,
                    EstatusNuevo = estatusNuevo
                });
            }
            // Lists only the orders actually written, in ascending id order.
            return hechas;
        }
        /// <summary>
        /// Revierte la recepción que una compra declaró contra sus órdenes, en la misma
        /// transacción de la cancelación: asienta las reversas en el libro, reescribe lo recibido por
        /// renglón y devuelve el encabezado al estatus anterior asentado a la orden.
        ///
        /// Cruza órdenes porque una compra puede haber recibido en varias a la vez; por eso lo
        /// primero que se hace con cada una es BLOQUEARLA en fila: que por otra terminal la estén
        /// recibiendo o cancelando mientras esta la revierte.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ResultadoOrden> RevertirCompraEnTx(
            Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx,
            int idCompra, int? idUsuario, int? idTienda, int? idCaja, string motivo)
        {
            // Returns an empty list for an id of 0 or less, or when the ledger table is absent,
            // since then no rows are tagged with this purchase.
            var revertidas = new System.Collections.Generic.List<ResultadoOrden>();
            if (idCompra <= 0 || !LibroDisponible(cnn, tx))
            {
                return revertidas;
            }
            var idOrdenes = new System.Collections.Generic.List<int>();
            // Orders are found through the ledger's IdCompra and come back ascending, so locks are
            // taken in the same order AplicarEnTx uses.
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT DISTINCT IdOrdenCompra FROM dbo.OrdenesCompraRecepciones WHERE IdCompra = @c ORDER BY IdOrdenCompra", cnn, tx))
            {
                a.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = idCompra;
                using (var r = a.ExecuteReader())
                {
                    while (r.Read())
                    {
                        idOrdenes.Add(Convert.ToInt32(r.GetValue(0)));
                    }
                }
            }
            // This text goes on every Reversa and Reapertura row: the caller's trimmed motivo, or
            // a default naming the purchase id when motivo is blank.
            var msgReversa = string.IsNullOrWhiteSpace(motivo) ? $"Cancelación de la compra #{idCompra}" : motivo.Trim();
            foreach (var idOrden in idOrdenes)
            {
                // Locked read. An order deleted since then is skipped silently, unlike in
                // AplicarEnTx, which throws.
                var orden = LeerOrden(cnn, tx, idOrden, true);
                if (orden == null)
                {
                    continue;
                }
                // Lo que esta compra asentó en esta orden: es lo que hay que reversar.
                var recibidoPorEsta = new System.Collections.Generic.Dictionary<int, decimal>();
                // Uses the same SumaRecibidoSql aggregate as LeerOrden, but restricted to ledger
                // rows carrying this IdCompra, giving per article what this purchase contributed
                // to this order.
                using (var a = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT r.IdArticulo, ISNULL(" + Core.Compras.RecepcionOrdenCompra.SumaRecibidoSql("r") + @", 0)
FROM dbo.OrdenesCompraRecepciones r
WHERE r.IdOrdenCompra = @id AND r.IdCompra = @c AND r.IdArticulo IS NOT NULL
GROUP BY r.IdArticulo", cnn, tx))
                {
                    a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                    a.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = idCompra;
                    using (var r = a.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            recibidoPorEsta[Convert.ToInt32(r.GetValue(0))] = Convert.ToDecimal(r.GetValue(1));
                        }
                    }
                }
                // Las marcas de esta orden: sin esto la máquina no sabría que el cierre se
                // deshace al revertir (y la orden se quedaría en Cerrada sin lo que faltaba).
                int marcas = 0, marcasDeEsta = 0;
                // marcas is the order-wide count from SumaCierresSql. marcasDeEsta is this
                // purchase's Cierre rows minus its Reapertura rows: one Cierre and no Reapertura
                // give 1, and a Cierre later offset by a Reapertura gives 0. ISNULL keeps both at
                // 0 for an order with no ledger rows, and r.Read finds a row because an aggregate
                // without GROUP BY always returns one.
                using (var a = new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT ISNULL({Core.Compras.RecepcionOrdenCompra.SumaCierresSql("r")}, 0),
       ISNULL(SUM(CASE WHEN r.IdCompra = @c AND r.Tipo = N'Cierre' THEN 1
                       WHEN r.IdCompra = @c AND r.Tipo = N'Reapertura' THEN -1 ELSE 0 END), 0)
FROM dbo.OrdenesCompraRecepciones r
WHERE r.IdOrdenCompra = @id", cnn, tx))
                {
                    a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                    a.Parameters.Add("@c", System.Data.SqlDbType.Int).Value = idCompra;
                    using (var r = a.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            marcas = Convert.ToInt32(r.GetValue(0));
                            marcasDeEsta = Convert.ToInt32(r.GetValue(1));
                        }
                    }
                }
                // El estatus de antes: lo asentó la primera recepción registrada en la orden.
                string estatusAntes = null;
                // Takes the earliest Recepcion row by IdRecepcion, from any purchase.
                // ExecuteScalar gives null when there is none, and the as string cast turns that,
                // or a DBNull, into null, which PlanearReversa receives unchanged.
                using (var a = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 EstatusAnterior FROM dbo.OrdenesCompraRecepciones
WHERE IdOrdenCompra = @id AND Tipo = N'Recepcion'
ORDER BY IdRecepcion", cnn, tx))
                {
                    a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                    estatusAntes = a.ExecuteScalar() as string;
                }
                // The plan is built from the locked current state, this purchase's contribution
                // and the two counts. When HayAlgo is false, nothing is written for this order.
                var plan = Core.Compras.RecepcionOrdenCompra.PlanearReversa(
                    orden.Estatus, orden.Lineas, orden.Recibido, recibidoPorEsta,
                    marcas, marcasDeEsta, estatusAntes);
                if (!plan.HayAlgo)
                {
                    continue;
                }
                // Writes one Reversa row per planned reversal, tagged with this IdCompra. Every
                // row in this pass records the same before and after status.
                foreach (var rv in plan.Reversas)
                {
                    InsertarAsiento(cnn, tx, idOrden, rv.IdArticulo, idCompra, "Reversa",
                        rv.Cantidad, orden.Estatus, plan.EstatusNuevo, idUsuario, idTienda, idCaja, msgReversa);
                }
                // A Reapertura row has no article and counts as -1 in marcasDeEsta on any later
                // pass, offsetting this purchase's Cierre.
                if (plan.Reabre)
                {
                    InsertarAsiento(cnn, tx, idOrden, null, idCompra, "Reapertura",
                        0m, orden.Estatus, plan.EstatusNuevo, idUsuario, idTienda, idCaja, msgReversa);
                }
                // Lo recibido tras las reversas: lo de las demás compras (que no se tocan) más
                // lo de esta orden que no se alcanzó a reversar.
                var recibido = orden.Recibido.ToDictionary(kv => kv.Key, kv => kv.Value);
                // Each reversed quantity is subtracted from a copy of the per-article totals. For
                // example, article 7 at 10 with a reversal of 4 leaves 6; articles not reversed
                // keep their totals.
                foreach (var rv in plan.Reversas)
                {
                    recibido.TryGetValue(rv.IdArticulo, out var antes);
                    recibido[rv.IdArticulo] = antes - rv.Cantidad;
                }
                // The per-row rewrite goes through the same Core split that AplicarEnTx uses, so
                // the rows get the split those totals produce.
                EscribirRecibidoPorRenglon(cnn, tx, orden, recibido);
                // The header is touched only when the plan changes the status, and FechaRecepcion
                // is left as it was.
                if (plan.CambiaEstatus)
                {
                    ActualizarEncabezado(cnn, tx, idOrden, plan.EstatusNuevo, false);
                }
                revertidas.Add(new ResultadoOrden
                {
                    IdOrdenCompra = idOrden,
                    Folio = orden.Folio,
                    EstatusAnterior = orden.Estatus,
                    EstatusNuevo = plan.EstatusNuevo
                });
            }
            return revertidas;
        }

        /// <summary>
        /// Cancela una orden desde su propia lista, o la cierra en Cerrada.
        ///
        /// Reusa la misma máquina de estatus con la que se recibe y se cierra al comprar
        /// (Core.Compras.RecepcionOrdenCompra): cancelar una que se está recibiendo por otra
        /// terminal es justo el cruce que el UPDLOCK/HOLDLOCK evita ahí.
        ///
        /// No toca las compras que ya recibieron contra ella por renglón.
        /// </summary>
        public static ResultadoOrden CancelarOCerrar(int idOrdenCompra, string motivo)
        {
            // Opens an unnamed connection and its own transaction, taking the user, shop and till
            // ids from Program.
            using (var cnn = Helpers.SqlConnectionFactory.OpenNew())
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    var r = CancelarOCerrarEnTx(cnn, tx, idOrdenCompra, Program.UsuarioActual?.IdUsuario, Program.IdTienda, Program.IdCaja, motivo);
                    tx.Commit();
                    return r;
                }
                catch
                {
                    // A failing Rollback is logged at debug level and swallowed, so throw rethrows
                    // the original exception rather than the rollback error.
                    try { tx.Rollback(); } catch (Exception ex) { Helpers.AppLogger.Debug("[RecepcionOrdenCompra] " + ex.Message); }
                    throw;
                }
            }
        }

        /// <inheritdoc cref="CancelarOCerrar"/>
        public static ResultadoOrden CancelarOCerrarEnTx(Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction tx, int idOrdenCompra, int? idUsuario, int? idTienda, int? idCaja, string motivo)
        {
            // Reads only the header, under UPDLOCK, HOLDLOCK, and throws when the order is gone.
            // Detail rows are neither read, locked nor changed.
            string folio, estatus;
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT ISNULL(Folio, N''), ISNULL(Estatus, N'') FROM dbo.OrdenesCompra WITH (UPDLOCK, HOLDLOCK) WHERE IdOrdenCompra = @id", cnn, tx))
            {
                a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrdenCompra;
                using (var r = a.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        throw new System.InvalidOperationException("La orden de compra ya no existe.");
                    }
                    folio = Convert.ToString(r.GetValue(0)) ?? "";
                    estatus = Convert.ToString(r.GetValue(1)) ?? "";
                }
            }
            // AlCancelarDesdeLista decides from the current status alone. When it refuses, its
            // Motivo becomes the exception text and nothing is written.
            var accion = Core.Compras.RecepcionOrdenCompra.AlCancelarDesdeLista(estatus);
            if (!accion.Procede)
            {
                throw new System.InvalidOperationException(accion.Motivo);
            }
            // Only a closing writes a ledger row, with no article and no purchase id, and with a
            // default text when motivo is blank. ExigirLibro is called only on this branch, so a
            // plain cancel still works without the ledger.
            if (accion.AsientaCierre)
            {
                ExigirLibro(cnn, tx); // un cierre sin su rastro sería el mismo hueco que el del cierre al comprar
                InsertarAsiento(cnn, tx, idOrdenCompra, null, null, "Cierre",
                    0m, estatus, accion.EstatusNuevo, idUsuario, idTienda, idCaja,
                    string.IsNullOrWhiteSpace(motivo) ? "Cerrada desde la lista de órdenes: lo que faltaba ya no se espera" : motivo.Trim());
            }
            // Sets the new status and FechaModificacion, but not FechaRecepcion.
            ActualizarEncabezado(cnn, tx, idOrdenCompra, accion.EstatusNuevo, false);
            return new ResultadoOrden
            {
                IdOrdenCompra = idOrdenCompra,
                Folio = folio,
                EstatusAnterior = estatus,
                EstatusNuevo = accion.EstatusNuevo
            };
        }

        /// <summary>Un renglón del detalle con su recibido, en el orden en que la orden los trajo.</summary>
        public sealed class RenglonOrden
        {
            /// <summary>
            /// Value of the column LlaveDetalle detected; it is used to update this exact row.
            /// </summary>
            public int Llave { get; init; }
            /// <summary>
            /// Becomes 0 when the column is null; it is the first sort key of the detail read.
            /// </summary>
            public int Linea { get; init; }
            public int IdArticulo { get; init; }
            public string Clave { get; init; } = "";
            public string Nombre { get; init; } = "";
            public decimal Solicitada { get; init; }
            /// <summary>
            /// The stored CantidadRecibida as read. EscribirRecibidoPorRenglon compares it with the
            /// new split to skip rows that did not change.
            /// </summary>
            public decimal Recibida { get; init; }
            public decimal PrecioUnitario { get; init; }
        }

        /// <summary>Orden leída para recibirla, con sus renglones y lo recibido por artículo.</summary>
        public sealed class OrdenLeida
        {
            public int IdOrdenCompra { get; init; }
            public string Folio { get; init; } = "";
            public string Estatus { get; init; } = "";
            public int IdProveedor { get; init; }
            public string Proveedor { get; init; } = "";
            public System.Collections.Generic.IReadOnlyList<RenglonOrden> Renglones { get; init; } = Array.Empty<RenglonOrden>();
            /// <summary>
            /// Per-article total, taken from the ledger when it exists, otherwise summed from the
            /// rows.
            /// </summary>
            public System.Collections.Generic.IReadOnlyDictionary<int, decimal> Recibido { get; init; } = new System.Collections.Generic.Dictionary<int, decimal>();

            /// <summary>
            /// Projects each row into a LineaOrden of key, article and ordered quantity, in
            /// Renglones order, building a new list on every access. The code here reads
            /// RepartirPorLinea's result by these same positions.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<Core.Compras.RecepcionOrdenCompra.LineaOrden> Lineas =>
                Renglones.Select(r => new Core.Compras.RecepcionOrdenCompra.LineaOrden(r.Llave, r.IdArticulo, r.Solicitada)).ToList();

            /// <summary>
            /// Uses the first row of the article; with no such row it returns "artículo #id". With
            /// a clave the text is clave, a space and nombre, trimmed, so " AB1 " and "Tornillo"
            /// give "AB1 Tornillo". A blank clave gives the name alone.
            /// </summary>
            public string NombreArticulo(int idArticulo)
            {
                var r = Renglones.FirstOrDefault(x => x.IdArticulo == idArticulo);
                if (r == null)
                {
                    return $"artículo #{idArticulo}";
                }
                return string.IsNullOrWhiteSpace(r.Clave) ? r.Nombre : (r.Clave.Trim() + " " + r.Nombre).Trim();
            }
        }

        /// <summary>
        /// Outcome of one order in a write path, with the status before and after. Texto builds the
        /// notice from Folio and EstatusNuevo.
        /// </summary>
        public sealed class ResultadoOrden
        {
            public int IdOrdenCompra { get; init; }
            public string Folio { get; init; } = "";
            public string EstatusAnterior { get; init; } = "";
            public string EstatusNuevo { get; init; } = "";
            /// <summary>Una línea para el aviso posterior a guardar.</summary>
            public string Texto => Core.Compras.RecepcionOrdenCompra.TextoResultado(Folio, EstatusNuevo);
        }

        /// <summary>
        /// One line per article from PendientesEn. Solicitada and Recibida are floored totals
        /// across the article's rows, and PrecioUnitario comes from the row chosen there.
        /// </summary>
        public sealed record LineaPendiente(int IdArticulo, string Clave, string Nombre, decimal Solicitada, decimal Recibida, decimal Pendiente, decimal PrecioUnitario);

        /// <summary>
        /// Static flag shared by every connection in the process; only LibroDisponible writes it.
        /// </summary>
        private static bool _libroDisponible;
        public static bool LibroDisponible(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx)
        {
            // Si ya se confirmó, no se vuelve a consultar.
            if (_libroDisponible) return true;
            // OBJECT_ID with type U looks for a user table by that name. A false result is stored,
            // but the check above short-circuits only on true, so later calls query again until
            // the table exists.
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.OrdenesCompraRecepciones', N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
            {
                _libroDisponible = Convert.ToInt32(a.ExecuteScalar()) == 1;
                return _libroDisponible;
            }
        }

        /// <summary>Para los caminos que NO tienen un aviso que enseñar al cliente: aquí el libro
        /// es indispensable, no un extra.</summary>
        private static void ExigirLibro(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx)
        {
            // Turns a missing ledger into an exception with instructions. Evaluar, AplicarEnTx and
            // the closing branch of CancelarOCerrarEnTx use it, whereas LeerOrden falls back to
            // the detail rows and RevertirCompraEnTx returns an empty list.
            if (!LibroDisponible(cnn, tx))
            {
                throw new System.InvalidOperationException(
                    "Esta base todavía no tiene el libro de recepciones de órdenes de compra (actualización 1.9.320.62). Cierre y vuelva a abrir el sistema, o corra Verificar/Reparar tablas, y vuelva a intentarlo.");
            }
        }

        /// <summary>
        /// Finds the detail table's per-row key column once per process and keeps it in
        /// _llaveDetalle.
        /// </summary>
        private static string LlaveDetalle(Microsoft.Data.SqlClient.SqlConnection cnn,
                                           Microsoft.Data.SqlClient.SqlTransaction tx)
        {
            if (_llaveDetalle != null)
            {
                return _llaveDetalle;
            }
            // Prefers the primary key when it has exactly one key column (priority 1), otherwise
            // an identity column (priority 2), and TOP 1 with ORDER BY takes the best match. A
            // composite primary key with no identity column yields no row.
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 x.nombre FROM (
    SELECT 1 AS prioridad, col.name AS nombre
      FROM sys.indexes i
      JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal = 1
      JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
     WHERE i.object_id = OBJECT_ID(N'dbo.OrdenesCompraDetalle') AND i.is_primary_key = 1
       AND (SELECT COUNT(*) FROM sys.index_columns k
             WHERE k.object_id = i.object_id AND k.index_id = i.index_id AND k.key_ordinal > 0) = 1
    UNION ALL
    SELECT 2, name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.OrdenesCompraDetalle') AND is_identity = 1
) x ORDER BY x.prioridad", cnn, tx))
            {
                var nombre = a.ExecuteScalar() as string;
                // Because the name is pasted into SQL between brackets, it must be non-empty, must
                // not start with a digit, and may hold only ASCII letters, digits and underscores.
                // Otherwise, or when nothing was found, this throws and nothing is cached, so the
                // next call looks again.
                if (string.IsNullOrWhiteSpace(nombre) || char.IsDigit(nombre[0])
                    || !nombre.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                {
                    throw new System.InvalidOperationException(
                        "El detalle de las órdenes de compra no tiene una llave por renglón: no se puede llevar lo recibido por renglón.");
                }
                _llaveDetalle = nombre;
                return nombre;
            }
        }

        /// <summary>
        /// Un renglón de la tabla del libro: QUÉ se asentó, QUÉ estatus había y CUÁL quedó.
        /// </summary>
        private static void InsertarAsiento(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx,
            int idOrden, int? idArticulo, int? idCompra, string tipo, decimal cantidad,
            string estatusAnterior, string estatusNuevo,
            int? idUsuario, int? idTienda, int? idCaja, string observaciones)
        {
            // Writes one ledger row per call. Fecha is the SQL expression returned by
            // HorarioSistema.SqlAhora, concatenated into the statement so it is evaluated as part
            // of the INSERT.
            using (var a = new Microsoft.Data.SqlClient.SqlCommand(@"
INSERT INTO dbo.OrdenesCompraRecepciones
    (IdOrdenCompra, IdArticulo, IdCompra, Tipo, Cantidad, EstatusAnterior, EstatusNuevo, Fecha, IdUsuario, IdTienda, IdCaja, Observaciones)
VALUES
    (@oc, @art, @compra, @tipo, @cant, @ant, @nue, " + Configuracion.HorarioSistema.SqlAhora() + @", @usu, @tie, @caj, @obs)", cnn, tx))
            {
                a.Parameters.Add("@oc", System.Data.SqlDbType.Int).Value = idOrden;
                a.Parameters.Add("@art", System.Data.SqlDbType.Int).Value = (object)idArticulo ?? DBNull.Value;
                a.Parameters.Add("@compra", System.Data.SqlDbType.Int).Value = (object)idCompra ?? DBNull.Value;
                a.Parameters.Add("@tipo", System.Data.SqlDbType.NVarChar, 12).Value = tipo;
                // The quantity goes out as decimal(18,4) after Redondear.
                a.Parameters.Add("@cant", System.Data.SqlDbType.Decimal).Precision = 18;
                a.Parameters["@cant"].Scale = 4;
                a.Parameters["@cant"].Value = Core.Compras.RecepcionOrdenCompra.Redondear(cantidad);
                // Statuses and observations are trimmed and cut to 20 and 300 characters; a null
                // value is written as NULL.
                a.Parameters.Add("@ant", System.Data.SqlDbType.NVarChar, 20).Value = (object)Recortar(estatusAnterior, 20) ?? DBNull.Value;
                a.Parameters.Add("@nue", System.Data.SqlDbType.NVarChar, 20).Value = (object)Recortar(estatusNuevo, 20) ?? DBNull.Value;
                // Ids of 0 or less become NULL: with idUsuario 0, idUsuario > 0 is false, the
                // conditional gives null, and the coalesce writes DBNull. A null id also compares
                // false.
                a.Parameters.Add("@usu", System.Data.SqlDbType.Int).Value = (object)(idUsuario > 0 ? idUsuario : null) ?? DBNull.Value;
                a.Parameters.Add("@tie", System.Data.SqlDbType.Int).Value = (object)(idTienda > 0 ? idTienda : null) ?? DBNull.Value;
                a.Parameters.Add("@caj", System.Data.SqlDbType.Int).Value = (object)(idCaja > 0 ? idCaja : null) ?? DBNull.Value;
                a.Parameters.Add("@obs", System.Data.SqlDbType.NVarChar, 300).Value = (object)Recortar(observaciones, 300) ?? DBNull.Value;
                a.ExecuteNonQuery();
            }
        }

        /// <summary>Reescribe lo recibido por renglón siguiendo la regla de la actualización.</summary>
        private static void EscribirRecibidoPorRenglon(Microsoft.Data.SqlClient.SqlConnection cnn,
                                                       Microsoft.Data.SqlClient.SqlTransaction tx,
                                                       OrdenLeida orden,
                                                       System.Collections.Generic.IReadOnlyDictionary<int, decimal> recibido)
        {
            // recibido is per article; RepartirPorLinea turns it into per-row quantities indexed
            // like orden.Renglones.
            var llave = LlaveDetalle(cnn, tx);
            // El reparto por renglón se pone desde .Core, que es con qué también cuentan
            // los avisos y el simulacro: este camino no define su propia idea de reparto.
            var repartido = Core.Compras.RecepcionOrdenCompra.RepartirPorLinea(orden.Lineas, recibido);
            for (var i = 0; i < orden.Renglones.Count; i++)
            {
                var q = repartido[i];
                // An exact decimal comparison with the value read earlier; rows whose quantity did
                // not change get no UPDATE.
                if (orden.Renglones[i].Recibida == q)
                {
                    continue; // sin cambio, no se escribe
                }
                // The key column is the validated name from LlaveDetalle, placed in brackets, and
                // @k is the row's Llave.
                using (var a = new Microsoft.Data.SqlClient.SqlCommand(
                    "UPDATE dbo.OrdenesCompraDetalle SET CantidadRecibida = @q WHERE [" + llave + "] = @k", cnn, tx))
                {
                    a.Parameters.Add("@q", System.Data.SqlDbType.Decimal).Precision = 18;
                    a.Parameters["@q"].Scale = 4;
                    a.Parameters["@q"].Value = q;
                    a.Parameters.Add("@k", System.Data.SqlDbType.Int).Value = orden.Renglones[i].Llave;
                    a.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Always sets FechaModificacion. FechaRecepcion is set only when conFechaRecepcion is
        /// true, which only AplicarEnTx passes. The status goes out as nvarchar(20).
        /// </summary>
        private static void ActualizarEncabezado(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction tx,
            int idOrden, string estatus, bool conFechaRecepcion)
        {
            using (var a = new Microsoft.Data.SqlClient.SqlCommand($@"
UPDATE dbo.OrdenesCompra
   SET Estatus = @e{(conFechaRecepcion ? ", FechaRecepcion = " + Configuracion.HorarioSistema.SqlAhora() : "")},
       FechaModificacion = {Configuracion.HorarioSistema.SqlAhora()}
 WHERE IdOrdenCompra = @id", cnn, tx))
            {
                a.Parameters.Add("@e", System.Data.SqlDbType.NVarChar, 20).Value = estatus;
                a.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idOrden;
                a.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Null stays null. Otherwise the text is trimmed, then cut: a 25-character status keeps
        /// its first 20 characters, and a blank string becomes empty, which is written as an empty
        /// value, not NULL.
        /// </summary>
        private static string Recortar(string texto, int largo)
        {
            if (texto == null)
            {
                return null;
            }
            var t = texto.Trim();
            return t.Length > largo ? t.Substring(0, largo) : t;
        }
    }
}
