using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Caché centralizada de los datos del artículo que mandan en la venta: IVA,
    /// TasaIEPS, ObjetoImp, casillas y banderas.
    ///
    ///   - Un producto sin esquema se queda exactamente con sus propios campos (COALESCE):
    ///     invariable con respecto a no usar esquemas.
    ///   - Cada lectura fresca sella la entrada y, pasada la vigencia, se REVALIDA por
    ///     una sola lectura barata de versión (firma de la fila + esquema + composición)
    ///     que descarta la entrada solo si cambió; si la fila ya no existe, desaparece
    ///     del caché. La revalidación corre por lote (una sola consulta).
    ///   - Los datos derivados construidos sobre el artículo (recetas, agrupaciones,
    ///     unidades) se invalidan con el artículo.
    /// </summary>
    public static class ArticuloCache
    {
        private sealed class Entrada
        {
            public ArticuloSnapshot Snap = new();
            public string? Version;
            /// <summary>Último instante en que los datos quedaron confirmados con la base.</summary>
            public long ValidadoTicks;
            /// <summary>Último instante en que alguien leyó esta entrada.</summary>
            public long UsadoTicks;
        }

        private static readonly ConcurrentDictionary<int, Entrada> _cache = new();
        private static readonly ConcurrentDictionary<string, bool> _col =
            new(StringComparer.OrdinalIgnoreCase);
        // Protege la publicación conjunta del SQL, el join y la expresión de versión.
        private static readonly object _sqlLock = new();

        private static volatile string? _sql;
        private static volatile string? _versionExpr;
        private static volatile string _join = string.Empty;
        private static long _generacion;

        /// <summary>
        /// Se incrementa en cada invalidación que deja los derivados de artículos
        /// desfasados (recetas, agrupaciones, unidades).
        /// </summary>
        public static long Generacion => System.Threading.Interlocked.Read(ref _generacion);

        /// <summary>IVA normalizado para sellar en una línea de venta. Si el producto
        /// está exento, la tasa es 0%. Ante un error devuelve null.</summary>
        public static decimal? TasaIvaParaSellar(int idArticulo)
        {
            try
            {
                var a = Obtener(idArticulo);
                if (a.Exento) return 0m;
                return a.TasaIvaEsquema;
            }
            catch { return null; }
        }

        /// <summary>Datos del artículo. Se cachea por id; invalidar con Invalidar/Limpiar.</summary>
        public static ArticuloSnapshot Obtener(int idArticulo)
        {
            if (idArticulo <= 0) return new ArticuloSnapshot();

            var ahora = DateTime.UtcNow;
            var seg = SegundosVigencia;
            _cache.TryGetValue(idArticulo, out var cur);
            // Vigencia: la entrada se revalida contra la base (una lectura de version,
            // sin leer los datos) al vencer su ventana.
            if (cur != null && !IxriZo.Core.Articulos.FrescuraCatalogo.Vigente(ahora, Validado(cur), seg))
            {
                // One expired entry triggers revalidation of every expired entry in a single
                // version query. The entry is then looked up again, since it may have been evicted
                // or discarded.
                RevalidarVencidos(seg);
                _cache.TryGetValue(idArticulo, out cur);
            }
            if (cur != null)
            {
                System.Threading.Volatile.Write(ref cur.UsadoTicks, ahora.Ticks);
                return cur.Snap;
            }

            // GetOrAdd may run Cargar on more than one thread for the same id; only one result is
            // stored. UsadoTicks is not set inside Cargar, so it is stamped here.
            var e = _cache.GetOrAdd(idArticulo, Cargar);
            // GetOrAdd puede devolver una entrada creada por otro hilo hace instantes:
            // conviene renovar su uso también en ese caso.
            System.Threading.Volatile.Write(ref e.UsadoTicks, ahora.Ticks);
            return e.Snap;
        }

        /// <summary>
        /// Precarga en lote (un solo SELECT) lo que aún no está en caché, para que la
        /// captura de líneas y el sellado no hagan una consulta por línea.
        /// </summary>
        public static void Precargar(IEnumerable<int> ids)
        {
            if (ids == null) return;
            // Ids already cached are skipped, and at most 1000 are sent per call. Ids beyond that
            // are left to load one by one on first Obtener.
            var distintos = ids.Where(id => id > 0 && !_cache.ContainsKey(id)).Distinct().Take(1000).ToList();
            if (distintos.Count == 0) return;
            var ahora = DateTime.UtcNow.Ticks;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Precargar");
                var sql = BuildSql(cnn);
                // BuildSql arma "SELECT <campos> FROM ... WHERE a.IdArticulo = @id". El lote
                // reutiliza la misma lista de campos y el mismo JOIN, traduciendo el WHERE
                // por comparación de id a pertenencia en conjunto (solo ids enteros).
                var select = sql.IndexOf("SELECT ", StringComparison.Ordinal);
                // The batch is built by text surgery on the single-row SQL. If the WHERE text ever
                // changes, preloading silently stops rather than running a query without a filter.
                if (select < 0 || !sql.Contains("WHERE a.IdArticulo = @id", StringComparison.Ordinal)) return;
                var cols = sql.Substring(select + "SELECT ".Length);
                var enIds = string.Join(",", distintos);
                // The batch adds IdArticuloLote ahead of the same column list and turns the
                // equality into IN. The ids are positive ints from the list, so only digits and
                // commas enter the SQL.
                var loteSql = sql.Substring(0, select)
                    + "SELECT a.IdArticulo AS IdArticuloLote, " + cols
                        .Replace("WHERE a.IdArticulo = @id", "WHERE a.IdArticulo IN (" + enIds + ")");

                using var cmd = new SqlCommand(loteSql, cnn);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    var idArt = Convert.ToInt32(dr["IdArticuloLote"]);
                    var snap = Mapear(idArt, dr);
                    // El lote no trae componentes: los kits se siguen cargando uno por
                    // uno (Cargar trae sus componentes).
                    if (snap.EsCompuesto) continue;
                    string? version = dr["VersionFila"] == DBNull.Value ? null : dr["VersionFila"].ToString();
                    // TryAdd never replaces an entry another thread loaded meanwhile.
                    _cache.TryAdd(idArt, new Entrada { Snap = snap, Version = version, ValidadoTicks = ahora, UsadoTicks = ahora });
                }
            }
            catch (Exception ex) { AppLogger.Debug("[ArticuloCache.Precargar] " + ex.Message); }
        }

        /// <summary>
        /// Vigencia de los datos cacheados del artículo. Moverla es seguro: antes de
        /// revalidar, la lectura barata de versión confirma o descarta contra la base.
        /// </summary>
        public static int SegundosVigencia => FrescuraCatalogoConfig.SegundosVentana;

        // Los instantes de las entradas viven en ticks: se leen y escriben con la
        // lectura atómica (Volatile) porque varios hilos pueden renovar el uso en
        // paralelo con la lectura de la venta.
        private static DateTime Validado(Entrada e) =>
            new(System.Threading.Volatile.Read(ref e.ValidadoTicks), DateTimeKind.Utc);
        private static DateTime Usado(Entrada e) =>
            new(System.Threading.Volatile.Read(ref e.UsadoTicks), DateTimeKind.Utc);

        // Lote de revalidación: SOLO entran las entradas que ya superan su vigencia;
        // una sola consulta de versión las confirma o descarta, todas juntas.
        private static readonly object _frescuraLock = new();
        private static void RevalidarVencidos(int segundos)
        {
            try
            {
                // A single lock keeps two expired lookups from sending duplicate version queries
                // and racing on the same entries.
                lock (_frescuraLock)
                {
                    var ahora = DateTime.UtcNow;
                    // La clasificación (desalojar o revalidar) se decide en el núcleo
                    // a partir de los instantes de validación y de uso de cada entrada.
                    IxriZo.Core.Articulos.LoteRevalidacion lote;
                    {
                        var clasificacion = new List<IxriZo.Core.Articulos.EntradaCacheArticulo>();
                        foreach (var kv in _cache)
                            clasificacion.Add(new IxriZo.Core.Articulos.EntradaCacheArticulo(kv.Key, Validado(kv.Value), Usado(kv.Value)));
                        lote = IxriZo.Core.Articulos.FrescuraCatalogo.ElegirLote(clasificacion, ahora, segundos, tope: 300);
                    }
                    foreach (var id in lote.Desalojar)
                    {
                        _cache.TryRemove(id, out _);
                        UnidadesArticulo.Invalidar(id);
                    }
                    // Evictions drop only the entry and its units, not recipes or groupings, but
                    // still bump the generation so derived data is rebuilt.
                    if (lote.Desalojar.Count > 0) System.Threading.Interlocked.Increment(ref _generacion);
                    if (lote.Revalidar.Count == 0) return;
                    bool loteFallido = false;
                    var versiones = new Dictionary<int, string?>();
                    // If the version query fails, loteFallido is passed to Decidir together with
                    // an empty map, which decides how to treat each entry.
                    try { versiones = LeerVersiones(lote.Revalidar); }
                    catch (Exception ex)
                    {
                        loteFallido = true;
                        AppLogger.Debug("[ArticuloCache.Revalidar] " + ex.Message);
                    }
                    bool huboCambio = false;
                    foreach (var id in lote.Revalidar)
                    {
                        // An entry may already be gone because another path invalidated it after
                        // the batch was chosen; it is skipped.
                        if (!_cache.TryGetValue(id, out var e)) continue;
                        // Decisión en el núcleo puro: recargar o confirmar la entrada.
                        bool trajoFila = versiones.TryGetValue(id, out var nueva);
                        var r = IxriZo.Core.Articulos.FrescuraCatalogo.Decidir(e.Version, trajoFila, nueva, loteFallido);
                        if (r.Recargar)
                        {
                            _cache.TryRemove(id, out _);
                            InvalidarDependientes(id);
                            huboCambio = true;
                            AppLogger.Debug($"[ArticuloCache] {id}: {r.Motivo}");
                        }
                        else
                        {
                            // A confirmed entry only moves its validation stamp forward; its data
                            // and version stay as they were.
                            System.Threading.Volatile.Write(ref e.ValidadoTicks, ahora.Ticks);
                        }
                    }
                    if (huboCambio) System.Threading.Interlocked.Increment(ref _generacion);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[ArticuloCache.RevalidarVencidos] " + ex.Message); }
        }

        /// <summary>
        /// Versiones actuales de un lote de artículos: "fila|esquema|composición".
        /// Incluye la fila del esquema de impuesto y los COMPONENTES del kit, así que el
        /// cambio de un esquema o de la composición también descarta la caché.
        /// </summary>
        internal static Dictionary<int, string?> LeerVersiones(IReadOnlyList<int> ids)
        {
            var r = new Dictionary<int, string?>();
            using var cnn = SqlConnectionFactory.OpenNew("LeerVersiones");
            // This call makes sure _versionExpr and _join are published. Without it, SqlVersiones
            // could interpolate a null expression before any Obtener has run.
            BuildSql(cnn); // asegura las expresiones (versión + join de esquema) aunque no haya corrido Obtener
            using var cmd = new SqlCommand(SqlVersiones(string.Join(",",
                ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)))), cnn);
            cmd.CommandTimeout = 10; // una revalidación es una lectura de firmas: nunca debe colgar la captura
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) r[Convert.ToInt32(dr[0])] = dr[1] == DBNull.Value ? string.Empty : dr[1].ToString() ?? string.Empty;
            return r;
        }

        private static string SqlVersiones(string enIds) =>
            // enIds solo lleva enteros formateados con cultura invariante.
            $"SELECT a.IdArticulo, {_versionExpr} AS VersionFila FROM dbo.Articulos a {_join} WHERE a.IdArticulo IN ({enIds})";

        /// <summary>
        /// Lo que cuelga del artículo se invalida con él (recetas, agrupaciones de
        /// existencia, unidades traspasables).
        /// </summary>
        private static void InvalidarDependientes(int idArticulo)
        {
            UnidadesArticulo.Invalidar(idArticulo);
            // Agrupaciones y recetas: NO uno por uno sino las de TODO el catálogo
            // derivado, de una sola vez.
            ArticuloAgrupacionRepo.Invalidar();
            IxriZo.Inventario.CostoSnapshotService.RefrescarRecetas();
        }

        /// <summary>
        /// Si la casilla «ya incluye impuestos» del artículo en caché no es la que viene
        /// con el precio, el artículo se invalida para volver a leerlo.
        /// No-op si la entrada no existe o no fue leída.
        /// </summary>
        public static void ConfirmarCasillaPrecio(int idArticulo, bool casillaLeida)
        {
            if (idArticulo <= 0 || !_cache.TryGetValue(idArticulo, out var entrada)) return;
            // Unread entries, meaning missing rows or failed loads, are never invalidated here.
            // Otherwise every price read would force a new database query for them.
            if (!entrada.Snap.Leido || entrada.Snap.PrecioIncluyeImpuesto == casillaLeida) return;
            AppLogger.Debug($"[ArticuloCache] {idArticulo}: la casilla «ya incluye impuestos» de la memoria ({entrada.Snap.PrecioIncluyeImpuesto}) " +
                            $"no es la que viene con el precio ({casillaLeida}): se vuelve a leer.");
            Invalidar(idArticulo);
        }

        /// <summary>Invalida el cache de un artículo (ej. tras cambiarlo en Artículos u Opciones).</summary>
        public static void Invalidar(int idArticulo)
        {
            _cache.TryRemove(idArticulo, out _);
            // Lo que cuelga del artículo se invalida con él: recetas, agrupaciones
            // de existencia y unidades traspasables.
            InvalidarDependientes(idArticulo);
            System.Threading.Interlocked.Increment(ref _generacion);
        }

        public static void Limpiar()
        {
            _cache.Clear();
            // Column-existence flags are dropped together with the SQL, so the next BuildSql
            // probes the schema again.
            _col.Clear();
            // _sql is cleared before _versionExpr and _join. A concurrent BuildSql that sees _sql
            // as null rebuilds all three under the lock.
            _sql = null;
            _versionExpr = null;
            _join = string.Empty;
            UnidadesArticulo.Limpiar();
            ArticuloAgrupacionRepo.Invalidar();
            IxriZo.Inventario.CostoSnapshotService.RefrescarRecetas();
            System.Threading.Interlocked.Increment(ref _generacion);
        }

        private static Entrada Cargar(int idArticulo)
        {
            var ahora = DateTime.UtcNow.Ticks;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Cargar");
                // La versión sale del MISMO SELECT que los datos: así un dato viejo no
                // queda rotulado con versión nueva.
                ArticuloSnapshot? snap;
                string? version;
                using (var cmd = new SqlCommand(BuildSql(cnn), cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idArticulo);
                    using var dr = cmd.ExecuteReader();
                    if (!dr.Read())
                        return new Entrada { Snap = new ArticuloSnapshot { IdArticulo = idArticulo }, ValidadoTicks = ahora };
                    snap = Mapear(idArticulo, dr);
                    version = dr["VersionFila"] == DBNull.Value ? null : dr["VersionFila"].ToString();
                }
                // Clonar runs only after the reader is disposed, because CargarComponentes needs
                // the same connection for a new command.
                if (snap.EsCompuesto)
                    snap = Clonar(snap, CargarComponentes(cnn, idArticulo));
                // The version comes from the same reader row as the data. A concurrent edit
                // therefore cannot leave fresh data stamped with an old version, or old data with
                // a new one.
                return new Entrada { Snap = snap, Version = version, ValidadoTicks = ahora };
            }
            catch (Exception ex) { AppLogger.Debug("[ArticuloCache] " + ex.Message); return new Entrada { Snap = new ArticuloSnapshot { IdArticulo = idArticulo }, ValidadoTicks = ahora }; }
        }

        // Componentes de un kit: fuente ArticulosCompuestos. La cantidad tolera la
        // ausencia de la columna (versiones sin la extensión de kits exactos), igual
        // que el resto de las lecturas de este fichero.
        private static List<ComponenteArticulo> CargarComponentes(SqlConnection cnn, int idArticulo)
        {
            var lista = new List<ComponenteArticulo>();
            try
            {
                if (!Tabla(cnn, "ArticulosCompuestos")) return lista;
                // Without a Cantidad column each component counts as 1. A NULL or unconvertible
                // quantity also becomes 1 below.
                string cantE = Col(cnn, "ArticulosCompuestos", "Cantidad") ? "TRY_CONVERT(decimal(18,6), Cantidad)" : "1";
                using var cmd = new SqlCommand(
                    "SELECT IdArticuloComponente, " + cantE + " AS Cantidad FROM dbo.ArticulosCompuestos WHERE IdArticuloCompuesto = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                    lista.Add(new ComponenteArticulo
                    {
                        IdArticuloComponente = dr["IdArticuloComponente"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdArticuloComponente"]),
                        Cantidad = dr["Cantidad"] == DBNull.Value ? 1 : Convert.ToDecimal(dr["Cantidad"]),
                    });
            }
            catch (Exception ex) { AppLogger.Debug("[ArticuloCache] componentes: " + ex.Message); }
            return lista;
        }

        // Copia con componentes: los snapshots se comparten (caché del lote), así que el
        // cableado de kit NUNCA muta uno cacheado para otro id.
        private static ArticuloSnapshot Clonar(ArticuloSnapshot s, IReadOnlyList<ComponenteArticulo> comps) => new()
        {
            IdArticulo = s.IdArticulo,
            Leido = s.Leido,
            EnBaja = s.EnBaja,
            ObjetoImp = s.ObjetoImp,
            TasaIvaEsquema = s.TasaIvaEsquema,
            Exento = s.Exento,
            PrecioIncluyeImpuesto = s.PrecioIncluyeImpuesto,
            TieneIeps = s.TieneIeps,
            IepsEsCuota = s.IepsEsCuota,
            IepsTasaOCuota = s.IepsTasaOCuota,
            EsPesable = s.EsPesable,
            RequiereReceta = s.RequiereReceta,
            ManejaTallas = s.ManejaTallas,
            ManejaInventario = s.ManejaInventario,
            PermiteVentaSinExistencia = s.PermiteVentaSinExistencia,
            PrecioSiempreLibre = s.PrecioSiempreLibre,
            ManejaPrecioMinimo = s.ManejaPrecioMinimo,
            PrecioMinimo = s.PrecioMinimo,
            PrecioMaximo = s.PrecioMaximo,
            DescuentoMaximo = s.DescuentoMaximo,
            NoPermiteDescuento = s.NoPermiteDescuento,
            FactorPuntos = s.FactorPuntos,
            NoDaPuntos = s.NoDaPuntos,
            CostoActual = s.CostoActual,
            ManejaUnidadAuxiliar = s.ManejaUnidadAuxiliar,
            UnidadAuxiliar = s.UnidadAuxiliar,
            FactorConversion = s.FactorConversion,
            ManejaTara = s.ManejaTara,
            TaraDefault = s.TaraDefault,
            ManejeLote = s.ManejeLote,
            ManejeCaducidad = s.ManejeCaducidad,
            EsTelaPorRollo = s.EsTelaPorRollo,
            RelacionCompraVenta = s.RelacionCompraVenta,
            StockMinimo = s.StockMinimo,
            StockMaximo = s.StockMaximo,
            EsCompuesto = s.EsCompuesto,
            EsProductoTerminado = s.EsProductoTerminado,
            Componentes = comps,
        };

        private static ArticuloSnapshot Mapear(int id, SqlDataReader dr)
        {
            // ObjetoImp puede venir de un esquema y la TasaIvaEsquema también: todo se normaliza por su cuenta.
            var objImp = Str(dr, "ObjetoImp");
            decimal? tasaIva = dr["TasaIvaEsquema"] == DBNull.Value ? (decimal?)null : Norm(Convert.ToDecimal(dr["TasaIvaEsquema"]));
            // IEPS: puede venir por tasa o por cuota. En cuota, el motor recibe el
            // importe por mercancía y NO lo normaliza.
            decimal tasaIeps = Dec(dr, "TasaIeps");
            string tf = Str(dr, "IepsTf") ?? string.Empty;
            decimal cuota = Dec(dr, "IepsCuota");
            bool cuotaTf = tf.Trim().ToUpperInvariant().StartsWith("CUOTA");
            bool iepsEsCuota; bool tieneIeps; decimal iepsValor;
            // Cuota wins when it is positive and either the type-factor text starts with "CUOTA"
            // or there is no positive rate. Example: TasaIeps 0.08 with IepsCuota 1.5 and IepsTf
            // "Cuota" gives a cuota of 1.5, not normalized.
            if (cuota > 0 && (cuotaTf || tasaIeps <= 0)) { iepsEsCuota = true; tieneIeps = true; iepsValor = cuota; }
            else if (tasaIeps > 0) { iepsEsCuota = false; tieneIeps = true; iepsValor = Norm(tasaIeps); }
            else if (cuota > 0)    { iepsEsCuota = true; tieneIeps = true; iepsValor = cuota; }
            else                   { iepsEsCuota = false; tieneIeps = false; iepsValor = 0m; }
            decimal factorConv = Dec(dr, "FactorConversion");
            // A factor or ratio of 0, negative or missing becomes 1, so later divisions and
            // multiplications never use 0.
            if (factorConv <= 0) factorConv = 1m;
            decimal relacion = Dec(dr, "RelacionCompraVenta");
            if (relacion <= 0) relacion = 1m;
            string unAux = Str(dr, "UnidadAuxiliar");
            if (string.IsNullOrWhiteSpace(unAux)) unAux = "Auxiliar";
            return new ArticuloSnapshot
            {
                IdArticulo = id,
                Leido = true,
                EnBaja = Bit(dr, "EnBaja"),
                ObjetoImp = objImp,
                TasaIvaEsquema = tasaIva,
                Exento = Bit(dr, "Exento"),
                PrecioIncluyeImpuesto = Bit(dr, "PrecioInc"),
                TieneIeps = tieneIeps,
                IepsEsCuota = iepsEsCuota,
                IepsTasaOCuota = iepsValor,
                EsPesable = Bit(dr, "EsPesable"),
                RequiereReceta = Bit(dr, "RequiereReceta"),
                ManejaTallas = Bit(dr, "ManejaTallas"),
                // NULL en bases viejas = true (default); un 0 explícito = false.
                ManejaInventario = BoolDefaultTrue(dr["ManejaInv"]),
                PermiteVentaSinExistencia = Bit(dr, "PermiteVentaSinExistencia"),
                PrecioSiempreLibre = Bit(dr, "PrecioSiempreLibre"),
                ManejaPrecioMinimo = Bit(dr, "ManejaPrecioMinimo"),
                PrecioMinimo = Dec(dr, "PrecioMinimo"), PrecioMaximo = Dec(dr, "PrecioMaximo"),
                DescuentoMaximo = Math.Clamp(Dec(dr, "DescuentoMaximo"), 0m, 100m), NoPermiteDescuento = Bit(dr, "NoPermiteDescuento"),
                FactorPuntos = dr["FactorPuntos"] == DBNull.Value || Convert.ToDecimal(dr["FactorPuntos"]) <= 0 ? null : Convert.ToDecimal(dr["FactorPuntos"]),
                NoDaPuntos = Bit(dr, "NoDaPuntos"),
                CostoActual = Dec(dr, "CostoActual"),
                ManejaUnidadAuxiliar = Bit(dr, "ManejaUnidadAuxiliar"),
                UnidadAuxiliar = unAux,
                FactorConversion = factorConv,
                ManejaTara = Bit(dr, "ManejaTara"),
                TaraDefault = Dec(dr, "TaraDefault"),
                ManejeLote = Bit(dr, "ManejeLote"),
                ManejeCaducidad = Bit(dr, "ManejeCaducidad"),
                EsTelaPorRollo = Bit(dr, "EsTelaPorRollo"),
                RelacionCompraVenta = relacion,
                StockMinimo = Dec(dr, "StockMinimo"),
                StockMaximo = Dec(dr, "StockMaximo"),
                EsCompuesto = Bit(dr, "EsCompuesto"),
                EsProductoTerminado = Bit(dr, "EsProductoTerminado"),
            };
        }

        // Bandera default-true: NULL/DBNull → true. Un entero vale por sí mismo
        // (0 → false); cualquier otro texto es true solo si dice "TRUE".
        private static bool BoolDefaultTrue(object? v)
        {
            if (v == null || v == DBNull.Value) return true;
            if (v is bool b0) return b0;
            // Integers count by value: "2" is true and "0" is false. Any other text is true only
            // if it reads "TRUE" in any case, so "yes" is false.
            if (int.TryParse(v.ToString(), out int i)) return i != 0;
            return string.Equals(v.ToString(), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        // Construye el SELECT una vez por proceso. Solo se incluyen las columnas que existan.
        private static string BuildSql(SqlConnection cnn)
        {
            // Devuelve la expresión de la columna si existe en la base, o "NULL" si no:
            // así el SQL es válido aunque la base sea una versión vieja sin esas columnas.
            string CA(string c) => Col(cnn, "Articulos", c) ? $"a.[{c}]" : "NULL";
            // Bit con 1 = true. Para una columna que no existe ponemos el default INVARIANTE 0.
            // Número puro: precio mínimo/máximo, factor de puntos y descuento máximo.
            string Bool(string c, string def) => Col(cnn, "Articulos", c) ? $"CASE WHEN ISNULL(a.[{c}],0)=1 THEN 1 ELSE 0 END" : def;
            string Num(string c) => Col(cnn, "Articulos", c) ? $"TRY_CONVERT(decimal(18,6), a.[{c}])" : "NULL";
            var sql = _sql;
            // El mapa compuesto no es una simple publicación atómica: además del SQL
            // hay que publicar el join y la expresión de versión. Esta llave compartida
            // impide que una lectura vea un contrato a medio preparar.
            if (sql != null) return sql;
            lock (_sqlLock)
            {
                // Double check: another thread may have built the SQL while this one waited for
                // the lock.
                if (_sql != null) return _sql;
                // JOIN al esquema de impuesto solo si la base ya tiene la columna (binarios y bases viejos conviven sin migrar).
                bool hayEsq = Col(cnn, "Articulos", "IdEsquemaImpuesto") && Col(cnn, "EsquemasImpuesto", "IdEsquemaImpuesto");
                string CE(string c) => (hayEsq && Col(cnn, "EsquemasImpuesto", c)) ? $"ei.[{c}]" : "NULL";
                // Empalmado y propio conviven: si el artículo apunta a un esquema, MANDA el
                // empalmado (es donde vive el cambio masivo de ObjetoImp/IVA); casilla
                // que el empalmado deja vacía = se hereda la del artículo, y a la inversa si
                // manda el propio. Sin esquema, COALESCE deja el propio tal cual (invariable).
                string Pre(string esq, string art) => hayEsq
                    ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({esq}, {art}) ELSE COALESCE({art}, {esq}) END"
                    : art;
                // The first non-blank value among the four alternative column names wins. Missing
                // columns turn into NULL and are skipped.
                string f = $"COALESCE(NULLIF(LTRIM(RTRIM({CA("ObjetoImpCFDI")})),''), NULLIF(LTRIM(RTRIM({CA("ObjetoImp")})),''), NULLIF(LTRIM(RTRIM({CA("ObjetoImpuesto")})),''), NULLIF(LTRIM(RTRIM({CA("ClaveObjetoImpuesto")})),''))";
                string objImp = Pre($"NULLIF(LTRIM(RTRIM({CE("ObjetoImp")})),'')", f);
                // El campo IVA puede venir como tasa o como porcentaje entero: se normaliza
                // al leer (un valor mayor que 1 se toma como porcentaje). Un 0 se trata como ausente.
                string ivaCol = $"COALESCE(NULLIF(TRY_CONVERT(decimal(18,6), {CA("IVA")}),0), NULLIF(TRY_CONVERT(decimal(18,6), {CA("TasaIVA")}),0))";
                string tasaIva = Pre($"TRY_CONVERT(decimal(18,6), {CE("TasaIVA")})", ivaCol);
                // La base puede dejar el IEPS marcado en UNA de las dos columnas: TasaIEPS o IepsCuota.
                string tasaIeps = $"COALESCE(TRY_CONVERT(decimal(18,6),{CA("TasaIEPS")}), TRY_CONVERT(decimal(18,6),{CE("TasaIEPS")}))";
                string iepsTf = $"COALESCE(NULLIF(LTRIM(RTRIM({CA("IepsTipoFactor")})),''), NULLIF(LTRIM(RTRIM({CE("IepsTipoFactor")})),''))";
                string iepsCuota = $"COALESCE(TRY_CONVERT(decimal(18,6),{CA("IepsCuota")}), TRY_CONVERT(decimal(18,6),{CE("IepsCuota")}))";
                string manejaInv = Col(cnn, "Articulos", "ManejaInventario") ? "a.[ManejaInventario]"
                                  : Col(cnn, "Articulos", "ControlInventario") ? "a.[ControlInventario]" : "CAST(1 AS BIT)";
                string join = hayEsq ? "LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto" : string.Empty;
                // Versión (fila+esquema+composición) expuesta como VersionFila del MISMO
                // SELECT que los datos: así el dato y su versión nacen juntos.
                string versionExpr = ExpresionVersion(cnn, hayEsq);
                _sql = @"
SELECT " + objImp + @" AS ObjetoImp,
       " + tasaIva + @"  AS TasaIvaEsquema,
       " + tasaIeps + @" AS TasaIeps,
       " + iepsTf + @"  AS IepsTf,
       " + iepsCuota + @"  AS IepsCuota,
       " + Bool("Exento", "0") + @"                    AS Exento,
       " + Bool("PrecioIncluyeImpuesto", "0") + @"     AS PrecioInc,
       " + Bool("EsPesable", "0") + @"                 AS EsPesable,
       " + Bool("RequiereReceta", "0") + @"            AS RequiereReceta,
       " + Bool("ManejaTallas", "0") + @"              AS ManejaTallas,
       " + manejaInv + @"                               AS ManejaInv,
       " + Bool("PermiteVentaSinExistencia", "0") + @" AS PermiteVentaSinExistencia,
       " + Bool("PrecioSiempreLibre", "0") + @"        AS PrecioSiempreLibre,
       " + Bool("ManejaPrecioMinimo", "0") + @"        AS ManejaPrecioMinimo,
       " + Num("PrecioMinimo") + @"                    AS PrecioMinimo,
       " + Num("PrecioMaximo") + @"                    AS PrecioMaximo,
       " + Num("DescuentoMaximo") + @"                 AS DescuentoMaximo,
       " + Bool("NoPermiteDescuento", "0") + @"        AS NoPermiteDescuento,
       " + Bool("EnBaja", "0") + @"                    AS EnBaja,
       " + Num("FactorPuntos") + @"                    AS FactorPuntos,
       " + Bool("NoDaPuntos", "0") + @"                AS NoDaPuntos,
       " + Bool("ManejaUnidadAuxiliar", "0") + @"      AS ManejaUnidadAuxiliar,
       " + (Col(cnn, "Articulos", "UnidadAuxiliar") ? "a.[UnidadAuxiliar]" : "NULL") + @" AS UnidadAuxiliar,
       " + Num("FactorConversion") + @"                AS FactorConversion,
       " + Bool("ManejaTara", "0") + @"                AS ManejaTara,
       " + Num("TaraDefault") + @"                     AS TaraDefault,
       " + Bool("ManejeLote", "0") + @"                AS ManejeLote,
       " + Bool("ManejeCaducidad", "0") + @"           AS ManejeCaducidad,
       " + Bool("EsTelaPorRollo", "0") + @"            AS EsTelaPorRollo,
       " + Num("RelacionCompraVenta") + @"             AS RelacionCompraVenta,
       " + Num("StockMinimo") + @"                     AS StockMinimo,
       " + Num("StockMaximo") + @"                     AS StockMaximo,
       " + Bool("EsCompuesto", "0") + @"               AS EsCompuesto,
       " + Bool("EsProductoTerminado", "0") + @"       AS EsProductoTerminado,
       " + IxriZo.Inventario.CostoActualSql.Expresion(cnn, "a", null) + @" AS CostoActual,
       " + versionExpr + @" AS VersionFila
FROM dbo.Articulos a
" + join + @"
WHERE a.IdArticulo = @id";
                // The version expression and join are published after _sql. SqlVersiones reads
                // them directly, which is why LeerVersiones calls BuildSql first.
                _versionExpr = versionExpr;
                _join = join ?? string.Empty;
                return _sql;
            }
        }

        // Firma de lo que sirve la entrada cacheada para un artículo: las filas del
        // artículo Y del esquema de impuesto (si la base ya lo tiene) más la
        // composición del kit. Un artículo simple lleva "-" en la composición.
        private static string ExpresionVersion(SqlConnection cnn, bool hayEsq)
        {
            // Con RowVer se usa su valor; sin él, BINARY_CHECKSUM de la fila completa.
            string ownV = Col(cnn, "Articulos", "RowVer")
                ? "CONVERT(VARCHAR(20), CONVERT(BIGINT, a.RowVer))"
                : "CONVERT(VARCHAR(20), (SELECT BINARY_CHECKSUM(*) FROM dbo.Articulos xa WHERE xa.IdArticulo = a.IdArticulo))";
            string schV = "'-'";
            if (hayEsq)
                schV = Col(cnn, "EsquemasImpuesto", "RowVer")
                    ? "ISNULL(CONVERT(VARCHAR(20), CONVERT(BIGINT, ei.RowVer)), '-')"
                    : "ISNULL(CONVERT(VARCHAR(20), (SELECT BINARY_CHECKSUM(*) FROM dbo.EsquemasImpuesto xe WHERE xe.IdEsquemaImpuesto = a.IdEsquemaImpuesto)), '-')";

            // Composición del kit (ArticulosCompuestos): usa LAS MISMAS llaves que la
            // lectura (IdArticuloCompuesto e IdArticuloComponente; Cantidad solo si la
            // columna existe, lo mismo que CargarComponentes). Un componente agregado,
            // quitado o con otra cantidad cambia la firma.
            string compV = "'-'";
            if (Tabla(cnn, "ArticulosCompuestos")
                && Col(cnn, "ArticulosCompuestos", "IdArticuloCompuesto")
                && Col(cnn, "ArticulosCompuestos", "IdArticuloComponente"))
            {
                // Without a Cantidad column the checksum uses 0 for every quantity, so only added
                // or removed components change the signature.
                string cantE = Col(cnn, "ArticulosCompuestos", "Cantidad") ? "ac.Cantidad" : "0";
                // The signature is "count:checksum". The count catches a removed component even
                // when the checksums cancel out. A kit with no components gives "0:0".
                compV = "ISNULL((SELECT CONVERT(VARCHAR(20), COUNT_BIG(*)) + ':' + CONVERT(VARCHAR(20), "
                    + "ISNULL(CHECKSUM_AGG(BINARY_CHECKSUM(ac.IdArticuloComponente, " + cantE + ")), 0)) "
                    + "FROM dbo.ArticulosCompuestos ac WHERE ac.IdArticuloCompuesto = a.IdArticulo), '-')";
            }
            // Los separadores van como texto DENTRO del SQL.
            return ownV + " + '|' + " + schV + " + '|' + " + compV;
        }

        // ¿Existe la columna/tabla en la base? Se cacha: el esquema no cambia en caliente.
        private static bool Col(SqlConnection cnn, string tabla, string col)
        {
            string key = tabla + "." + col;
            // Column and table results share _col. Tables use the "T:" prefix so a table name
            // cannot collide with a "table.column" key.
            if (_col.TryGetValue(key, out bool v)) return v;
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            // Each probe runs once per process and per name until Limpiar, so a column added while
            // the process runs is seen only after Limpiar.
            bool res = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _col[key] = res;
            return res;
        }

        // ¿Existe la TABLA en la base? Misma forma que Col (SELECT escalar cacheado).
        private static bool Tabla(SqlConnection cnn, string tabla)
        {
            string key = "T:" + tabla;
            if (_col.TryGetValue(key, out bool v)) return v;
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            // Parametrizado como Col: no viaja la cadena concatenada.
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            bool res = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _col[key] = res;
            return res;
        }

        /// <summary>
        /// Rates above 1 are read as percentages and negatives clamp to zero: 16 becomes 0.16, 0.16
        /// stays 0.16, -3 becomes 0. A literal 1 (100%) is kept as 1, not turned into 0.01.
        /// </summary>
        private static decimal Norm(decimal v) => v > 1m ? v / 100m : (v < 0m ? 0m : v);

        private static decimal Dec(SqlDataReader dr, string c) =>
            dr[c] == DBNull.Value ? 0m : Convert.ToDecimal(dr[c]);

        private static string Str(SqlDataReader dr, string c) =>
            dr[c] == DBNull.Value ? string.Empty : (dr[c]?.ToString()?.Trim() ?? string.Empty);

        private static bool Bit(SqlDataReader dr, string c) =>
            dr[c] != DBNull.Value && Convert.ToInt32(dr[c]) == 1;
    }
}
