using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Datos;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Índices de rendimiento que la aplicación define y mantiene sobre su propia base. El catálogo
    /// <see cref="Catalogo"/> es la fuente de los índices; <see cref="IndiceCubriente"/> planea cada
    /// uno y compone su DDL. <see cref="ConstruirTodosBestEffort"/> los construye fuera de las
    /// migraciones y omite, registrándolos, los que fallan.
    /// </summary>
    public static class IndicesRendimiento
    {
        /// <summary>
        /// These names must match entries in Catalogo exactly, because Buscar compares names with
        /// ordinal equality and throws for any name it does not find.
        /// </summary>
        public const string IndiceVentasFecha = "IX_Ventas_Fecha";
        public const string IndiceAuditLogEntidad = "IX_AuditLog_Entidad";
        public const string IndiceArticulosCodigoBarras = "IX_Articulos_CodigoBarras";

        /// <summary>Tiempo máximo de construcción por índice (el primero puede tardar minutos).</summary>
        private const int SegundosConstruccion = 3600;

        /// <summary>Espera mínima por bloqueos cuando el servidor construye con baja prioridad. Una
        /// espera pedida mayor o la indefinida (-1) se respetan.</summary>
        private const int EsperaConBajaPrioridadMs = 90_000;

        /// <summary>
        /// Condición SQL que verifica que la tabla tenga todas las columnas clave e incluidas del
        /// índice. Los nombres salen de las cadenas de columnas del catálogo, no del usuario.
        /// </summary>
        public static string GuardDeColumnas(Definicion d) =>
            string.Join(" AND ", (d.KeyCols + (d.Include.Length > 0 ? "," + d.Include : ""))
                .Split(',')
                .Select(static c => c.Trim())
                .Where(static c => c.Length > 0)
                .Select(c => $"COL_LENGTH('dbo.{d.Tabla}','{c}') IS NOT NULL"));

        /// <summary>Entrada del catálogo por nombre.</summary>
        public static Definicion Buscar(string nombre)
        {
            // The first entry whose name matches exactly, including case, wins. A duplicate name
            // later in the catalog is never reached.
            int i = Array.FindIndex(Catalogo, d => d.Nombre == nombre);
            return i >= 0 ? Catalogo[i]
                : throw new ArgumentException($"'{nombre}' no está en el catálogo de índices.", nameof(nombre));
        }

        /// <summary>
        /// Crea un índice del catálogo por nombre si su plan lo pide (mismas compuertas que
        /// <see cref="ConstruirTodosBestEffort"/>).
        /// </summary>
        public static void CrearBestEffort(string nombre) => CrearBestEffort(Buscar(nombre));

        /// <summary>Construye los índices del catálogo que su plan pide; los que fallan se omiten
        /// y se registran.</summary>
        public static void ConstruirTodosBestEffort()
        {
            foreach (Definicion d in Catalogo)
            {
                // Each index is tried on its own, so one failing build or schema read is logged
                // and the loop goes on with the rest.
                try { CrearBestEffort(d); }
                catch (Exception ex) { AppLogger.Debug($"[Índices] {d.Nombre} omitido (se creará luego): {ex.Message}"); }
            }
        }

        /// <summary>
        /// Abre una conexión de esquema, lee los hechos de la tabla y construye el índice solo si
        /// el plan lo deja pendiente.
        /// </summary>
        public static void CrearBestEffort(Definicion d)
        {
            // This is a fresh connection with no transaction open, so the schema reads pass null
            // for the transaction.
            using var cn = SqlConnectionFactory.OpenNewParaEsquema();
            HechosIndice h = LeerHechos(cn, null, d);
            PlanIndice plan = Planear(d, h);
            if (!plan.HayQueConstruir) return;      // el plan no pide construirlo
            // Passing -1 asks for an unlimited lock wait. Construir keeps -1 as is, even when the
            // server builds with low priority.
            Construir(cn, d, plan, h, -1);
        }

        /// <summary>Hechos de esquema para el plan del catálogo; se puede pasar la transacción en
        /// curso de la conexión.</summary>
        public static HechosIndice LeerHechos(SqlConnection cn, SqlTransaction? tx, Definicion d)
        {
            // The schema is always dbo. Every query below resolves the table through OBJECT_ID of
            // this string, so a missing table yields NULL and therefore no rows.
            string t = $"dbo.{d.Tabla}";

            var cols = new List<ColumnaTabla>();
            using (SqlCommand cmd = Comando(cn, tx, @"
SELECT c.name, ISNULL(TYPE_NAME(c.system_type_id), N''), c.max_length, c.is_computed
  FROM sys.columns c
 WHERE c.object_id = OBJECT_ID(@t)
 ORDER BY c.column_id"))
            {
                // A command on a connection with an open transaction must carry that transaction,
                // which is why every command goes through Comando with tx.
                cmd.Parameters.AddWithValue("@t", t);
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        cols.Add(new ColumnaTabla(r.GetString(0), r.GetString(1), r.GetInt16(2), r.GetBoolean(3)));
            }

            var clave = new List<string>();
            // index_id 1 is the clustered index. key_ordinal > 0 leaves out included columns, so
            // only the clustered key is read, in key order.
            using (SqlCommand cmd = Comando(cn, tx, @"
SELECT col.name
  FROM sys.index_columns ic
  JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
 WHERE ic.object_id = OBJECT_ID(@t) AND ic.index_id = 1 AND ic.key_ordinal > 0
 ORDER BY ic.key_ordinal"))
            {
                cmd.Parameters.AddWithValue("@t", t);
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) clave.Add(r.GetString(0));
            }

            // El índice existente se lee por su nombre de catálogo.
            IndiceActual? actual = null;
            // Rows are ordered with key columns first and included columns after, so each list
            // fills in its final order.
            using (SqlCommand cmd = Comando(cn, tx, @"
SELECT i.type, i.is_unique, i.has_filter, i.is_disabled,
       col.name, ic.key_ordinal, ic.is_included_column, ic.is_descending_key
  FROM sys.indexes i
  LEFT JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
  LEFT JOIN sys.columns col ON col.object_id = ic.object_id AND col.column_id = ic.column_id
 WHERE i.object_id = OBJECT_ID(@t) AND i.name = @n
 ORDER BY ic.is_included_column, ic.key_ordinal, ic.index_column_id"))
            {
                cmd.Parameters.AddWithValue("@t", t);
                cmd.Parameters.AddWithValue("@n", d.Nombre);
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    bool existe = false, cluster = false, unico = false, filtrado = false, deshabilitado = false, descendente = false;
                    var claves = new List<(int ord, string nombre)>();
                    var inc = new List<string>();
                    while (r.Read())
                    {
                        // The index-level flags repeat on every row, so overwriting them on each
                        // pass leaves the same values.
                        existe = true;
                        cluster = Convert.ToInt32(r.GetValue(0)) == 1;
                        unico = r.GetBoolean(1);
                        filtrado = r.GetBoolean(2);
                        deshabilitado = r.GetBoolean(3);
                        // An index with no rows in sys.index_columns still produces one row with
                        // NULL column data. existe is already set to true by then, so the index
                        // counts as present with empty lists.
                        if (r.IsDBNull(4)) continue;                     // fila del LEFT JOIN sin columnas
                        string nombre = r.GetString(4);
                        // A NULL included flag is treated as a key column.
                        if (!r.IsDBNull(6) && r.GetBoolean(6)) inc.Add(nombre);
                        else
                        {
                            claves.Add((Convert.ToInt32(r.GetValue(5)), nombre));
                            // A single descending key column marks the whole index as descending.
                            if (!r.IsDBNull(7) && r.GetBoolean(7)) descendente = true;
                        }
                    }
                    if (existe)
                    {
                        claves.Sort((a, b) => a.ord.CompareTo(b.ord));   // ya vienen ordenadas; defensa barata
                        actual = new IndiceActual(claves.ConvertAll(c => c.nombre), inc, cluster, descendente, unico, filtrado, deshabilitado);
                    }
                }
            }

            long filas;
            // index_id 0 or 1 counts rows once, from either the heap or the clustered index, never
            // once per nonclustered index. With no partitions, SUM is NULL and the result is -1,
            // which also happens when the table does not exist.
            using (SqlCommand cmd = Comando(cn, tx, "SELECT ISNULL(SUM(p.rows), -1) FROM sys.partitions p WHERE p.object_id = OBJECT_ID(@t) AND p.index_id IN (0, 1)"))
            {
                cmd.Parameters.AddWithValue("@t", t);
                filas = Convert.ToInt64(cmd.ExecuteScalar() ?? -1L);
            }

            int engine; string bd, servidor;
            using (SqlCommand cmd = Comando(cn, tx, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT), DB_NAME(), ISNULL(CAST(@@SERVERNAME AS NVARCHAR(128)), N'')"))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                // A SELECT without FROM always returns exactly one row, so the single Read needs
                // no check.
                r.Read();
                engine = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                bd = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                // The SQL already applies ISNULL to the server name, so this column is never NULL
                // and is read without a DBNull check.
                servidor = r.GetString(2);
            }

            return new HechosIndice(cols, clave, actual, filas, engine, bd, servidor);
        }

        /// <summary>Plan para una definición dada la lectura del esquema.</summary>
        public static PlanIndice Planear(Definicion d, HechosIndice h) =>
            IndiceCubriente.Planear(
                IndiceCubriente.Lista(d.KeyCols), IndiceCubriente.Lista(d.Include), IndiceCubriente.Lista(d.IncluyeSiExisten),
                d.Filtro.Length > 0, h.Columnas, h.ClaveAgrupada, h.Actual);

        /// <summary>Compone y ejecuta el DDL con las opciones del motor. <paramref name="lockTimeoutMs"/>
        /// se aplica a la sesión con <c>SET LOCK_TIMEOUT</c>; con baja prioridad, una espera finita
        /// menor que el tope se amplía al tope.</summary>
        internal static void Construir(SqlConnection cn, Definicion d, PlanIndice plan, HechosIndice h, int lockTimeoutMs)
        {
            OpcionesServidor opts = IndiceCubriente.Opciones(h.EngineEdition);
            // The DDL is built from the plan's final key and included lists, not from the raw
            // catalog strings, so optional columns that are missing have already been dropped.
            string ddl = IndiceCubriente.Ddl("dbo." + d.Tabla, d.Nombre, plan.Clave, plan.Incluidas, d.Filtro, plan.Reemplaza, opts);

            // Con baja prioridad la espera finita se amplía hasta el tope; la indefinida (-1) se respeta.
            int lowPriMs = opts.BajaPrioridad && lockTimeoutMs >= 0 && lockTimeoutMs < EsperaConBajaPrioridadMs
                ? EsperaConBajaPrioridadMs : lockTimeoutMs;

            // Both settings stay on this session and cover the DDL sent next on the same
            // connection. DEADLOCK_PRIORITY LOW makes the build the chosen victim in a deadlock.
            // The wait is widened only for a finite request below 90000 ms. For example, 5000
            // becomes 90000, while 120000 and -1 stay unchanged.
            using (var cmd = new SqlCommand($"SET DEADLOCK_PRIORITY LOW; SET LOCK_TIMEOUT {lowPriMs};", cn))
                cmd.ExecuteNonQuery();
            AppLogger.Info($"[Índices] {h.Base}: {ddl}  — {opts.Motivo}");
            // The build gets 3600 s, separate from the 60 s given to the metadata queries.
            using var cmdCrear = new SqlCommand(ddl, cn) { CommandTimeout = SegundosConstruccion };
            cmdCrear.ExecuteNonQuery();
        }

        /// <summary>
        /// Abre una conexión clonada y verifica, comparando <c>DB_NAME()</c> y <c>@@SERVERNAME</c>,
        /// que apunte a la misma base que la conexión original. Si algo falla se libera; si abre, el
        /// llamador la dispone.
        /// </summary>
        internal static SqlConnection AbrirGemela(SqlConnection c, SqlTransaction? tx)
        {
            // The clone opens its own session, so the SET options and locks taken for a build on
            // it do not apply to the session of c.
            var g = (SqlConnection)((ICloneable)c).Clone();
            try
            {
                g.Open();
                string destino, abierto;
                // The expected target is read on the original connection inside its current
                // transaction, and the clone is read without one. Both produce "database|server".
                using (SqlCommand cmd = Comando(c, tx, "SELECT DB_NAME() + N'|' + ISNULL(CAST(@@SERVERNAME AS NVARCHAR(128)), N'')"))
                    destino = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
                using (SqlCommand cmd = Comando(g, null, "SELECT DB_NAME() + N'|' + ISNULL(CAST(@@SERVERNAME AS NVARCHAR(128)), N'')"))
                    abierto = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
                // The comparison ignores case, so names that differ only in case count as the same
                // target.
                if (!string.Equals(destino, abierto, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"La conexión para construir el índice abrió «{abierto}» y la migración corre en «{destino}»: no se construye nada.");
                return g;
            }
            catch
            {
                // Every failure disposes the clone, including a failed Open and a target mismatch,
                // so the caller only ever owns a connection that opened on the right database.
                g.Dispose();
                throw;
            }
        }

        /// <summary>
        /// El <c>LOCK_TIMEOUT</c> de la sesión (-1 si el servidor no devuelve valor).
        /// </summary>
        internal static int LeerLockTimeout(SqlConnection c, SqlTransaction? tx)
        {
            using SqlCommand cmd = Comando(c, tx, "SELECT @@LOCK_TIMEOUT");
            // A null scalar becomes -1, which is the same value SQL Server uses for an unlimited
            // wait.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? -1);
        }

        /// <summary>
        /// Metadata queries have a 60 s limit. The long limit is set only on the CREATE command.
        /// </summary>
        private static SqlCommand Comando(SqlConnection cn, SqlTransaction? tx, string sql) =>
            new(sql, cn, tx) { CommandTimeout = 60 };

        /// <summary>
        /// Índices del catálogo. <c>Include</c> lista las columnas incluidas, <c>Filtro</c> el
        /// predicado del índice filtrado (vacío si no lo hay) e <c>IncluyeSiExisten</c> las columnas
        /// que se incluyen solo si la tabla las tiene.
        /// </summary>
        public static readonly Definicion[] Catalogo =
        [
            new("DetalleVentas", "IX_DetalleVentas_IdVenta", "IdVenta",
                "IdArticulo,Cantidad,PrecioUnitario,Descuento,Subtotal,IVA,Total", ""),
            new("movimientos_inventario", "IX_movinv_doc_origen", "id_documento,origen_documento",
                "tipo_movimiento,id_articulo,id_almacen,cantidad", ""),
            new("MovimientosClientes", "IX_MovClientes_IdCliente", "IdCliente",
                "Activo,Fecha,IdVenta,TipoMovimiento,Monto,Referencia,Concepto", ""),
            new("Pagos", "IX_Pagos_IdVenta", "IdVenta",
                "IdFormaPago,Monto,Tipo,Fecha", ""),
            new("Facturas", "IX_Facturas_IdVenta", "IdVenta",
                "", "IdVenta IS NOT NULL"),
            new("Ventas", "IX_Ventas_IdTienda_Fecha", "IdTienda,Fecha",
                "Cancelada,Total,IdCliente,IdFormaPago", ""),
            new("DetalleVentas", "IX_DetalleVentas_IdArticulo", "IdArticulo",
                "", ""),
            new("movimientos_inventario", "IX_movinv_art_alm_fecha", "id_articulo,id_almacen,fecha",
                "tipo_movimiento,cantidad,existencia_nueva", ""),
            new("DetailCotizaciones", "IX_DetailCotizaciones_IdCotiza", "IdCotizacion",
                "", ""),
            new("DetailPedidos", "IX_DetailPedidos_IdPedido", "IdPedido",
                "", ""),
            new("DetalleCompras", "IX_DetalleCompras_IdCompra", "IdCompra",
                "", ""),
            new("Compras", "IX_Compras_IdProveedor_Fecha", "IdProveedor,Fecha",
                "", ""),
            new("MovimientosProveedores", "IX_MovProveedores_IdProveedor", "IdProveedor",
                "", ""),
            new("Cotizaciones", "IX_Cotizaciones_IdCliente", "IdCliente",
                "Fecha,Estado,Vendida,Total", ""),
            // Única fila con columnas que se incluyen solo si la tabla las tiene.
            new("Ventas", "IX_Ventas_Fecha", "Fecha",
                "Cancelada,IdTienda",
                "", "Folio,Hora,IdCliente,Subtotal,Descuento,IVA,Total,IdCaja,IdUsuario,DocumentoOrigenId,TipoDocumentoOrigen,Facturado,IdVenta"),
            new("AuditLog", "IX_AuditLog_Entidad", "EntidadTipo,EntidadId,Fecha",
                "Accion", ""),
            new("Articulos", "IX_Articulos_CodigoBarras", "CodigoBarras",
                "", "CodigoBarras IS NOT NULL"),
        ];

        /// <summary>
        /// Definición de un índice del catálogo.
        /// </summary>
        public readonly record struct Definicion(
            string Tabla, string Nombre, string KeyCols, string Include, string Filtro,
            string IncluyeSiExisten = "");

        /// <summary>
        /// Hechos del esquema que el plan evalúa: columnas reales de la tabla, clave del índice
        /// agrupado, estado actual del índice, filas aproximadas y el entorno (edición del motor,
        /// base y servidor).
        /// </summary>
        public sealed record HechosIndice(
            IReadOnlyList<ColumnaTabla> Columnas, IReadOnlyList<string> ClaveAgrupada,
            IndiceActual? Actual, long Filas, int EngineEdition, string Base, string Servidor);
    }
}
