using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IxriZo.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Trazabilidad;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Orquesta la operación "traspaso de mercancía por artículo genérico".
    ///
    ///   1. Sólo agrega renglones en las tablas <c>ArticulosGenericos</c> y
    ///      <c>GenericoComposicion</c>. Si esas tablas no existen, el módulo no asienta.
    ///   2. El artículo genérico lleva la bitácora de qué artículos reales lo componen
    ///      en cada almacén y a qué costo.
    ///   3. Toda la escritura va en una sola transacción. Si algo falla, no queda ni un
    ///      movimiento suelto.
    /// </summary>
    public static class TraspasoGenericoService
    {
        // ─── Claves de configuración (tabla dbo.Configuracion, llave/valor) ───────────

        /// <summary>1/0. Enciende el módulo.</summary>
        public const string ClaveActivo = "INV_GENERICO_ACTIVO";

        /// <summary>1/0. Si no está en 0, el escaneo exige artículos con categoría.</summary>
        public const string ClaveExigeCategoria = "INV_GENERICO_EXIGE_CATEGORIA";

        /// <summary>1/0. Recortar un renglón al disponible o rechazarlo.</summary>
        public const string ClaveRecorta = "INV_GENERICO_RECORTA";

        /// <summary>Entero. Tope de renglones por hoja.</summary>
        public const string ClaveMaxRenglones = "INV_GENERICO_MAX_RENGLONES";

        // ─── Documentos ───────────────────────────────────────────────────────────────

        /// <summary>Documento común de la salida de los artículos reales y la entrada del
        /// genérico en un mismo traspaso.</summary>
        public const string OrigenDocumento = "TraspasoGenerico";

        /// <summary>Documento de la salida de lote en el traspaso.</summary>
        public const string TipoDocumentoLote = "TRASPASO GENERICO";

        /// <summary>Documento de la entrada de lote al regresar mercancía.</summary>
        public const string TipoDocumentoLoteRegreso = "REGRESO GENERICO";

        /// <summary>Documento del regreso de mercancía.</summary>
        public const string OrigenRetorno = "RetornoGenerico";

        /// <summary>Documento de la reversa de un traspaso ya hecho.</summary>
        public const string OrigenReversa = "ReversaTraspasoGenerico";

        /// <summary>Folio del documento con la serie dada. Si el servicio de folios falla,
        /// se arma con la serie y la fecha y hora actuales.</summary>
        private static string FolioGenerico(string serie)
        {
            // The register id is read outside the try, so an error in the configuration context
            // propagates and does not fall back to the timestamp folio.
            int idCaja = Configuracion.ContextoCaja.IdCajaRequerida;
            try { return new Servicios.FolioService().GenerarFolio(serie, idCaja); }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug(
                    $"[TraspasoGenericoService] folio {serie}: {ex.Message}");
                // The fallback folio is the series followed by yyyyMMddHHmmss. For example, "TG"
                // at 2:30:05 p.m. on 3/4 yields "TG" plus 14 digits. Two transfers in the same
                // second would share a folio.
                return serie + Configuracion.HorarioSistema.Ahora()
                                      .ToString("yyyyMMddHHmmss");
            }
        }

        // ─── Configuración ────────────────────────────────────────────────────────────

        /// <summary>
        /// <c>true</c> si la llave <see cref="ClaveActivo"/> existe en
        /// <c>dbo.Configuracion</c> y su valor significa verdadero (1, true, si, sí). Ante
        /// cualquier error, <c>false</c>.
        /// </summary>
        public static bool ModuloActivo()
        {
            try { return EsVerdadero(new Configuracion.ConfigService().Get(ClaveActivo)); }
            catch { return false; }
        }

        /// <summary>Lee todas las opciones en una pasada. Con una llave faltante el módulo
        /// exige categoría y recorta al disponible.</summary>
        public static OpcionesTraspasoGenerico Opciones()
        {
            OpcionesTraspasoGenerico o = new OpcionesTraspasoGenerico();
            try
            {
                Configuracion.ConfigService cfg = new Configuracion.ConfigService();
                o.Activo           = EsVerdadero(cfg.Get(ClaveActivo));
                // ExigeCategoria is negated from EsFalso, so an empty or unrecognized value counts
                // as "yes". Only 0, false or no turn it off.
                o.ExigeCategoria   = !EsFalso(cfg.Get(ClaveExigeCategoria));
                // Same rule: trimming to the available amount is on unless the value is explicitly
                // false.
                o.RecortaADisponible = !EsFalso(cfg.Get(ClaveRecorta));
                // A missing, non-numeric, zero or negative value leaves MaxRenglones at the
                // default of OpcionesTraspasoGenerico.
                if (int.TryParse(cfg.Get(ClaveMaxRenglones), out int max) && max > 0)
                {
                    o.MaxRenglones = max;
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[TraspasoGenerico] No se pudo leer la configuración: {ex.Message}");
                // If the configuration cannot be read, only Activo is forced to false. The
                // remaining options keep whatever was already assigned.
                o.Activo = false;
            }
            return o;
        }

        private static bool EsVerdadero(string v)
        {
            // EsVerdadero and EsFalso both return false for empty input, which is why an empty
            // value is neither true nor false and each caller picks its own default.
            if (string.IsNullOrWhiteSpace(v)) return false;
            string t = v.Trim();
            // Comparisons ignore letter case, and "si" and "sí" are accepted as separate spellings
            // because the accent matters in an ordinal comparison.
            return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase)
                            || t.Equals("si", StringComparison.OrdinalIgnoreCase)
                            || t.Equals("sí", StringComparison.OrdinalIgnoreCase);
        }

        private static bool EsFalso(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            string t = v.Trim();
            return t == "0" || t.Equals("false", StringComparison.OrdinalIgnoreCase)
                            || t.Equals("no", StringComparison.OrdinalIgnoreCase);
        }

        // ─── Esquema ──────────────────────────────────────────────────────────────────

        // Pregunta si las tablas de ligas y de bitácora existen.
        internal static Helpers.ResultadoSonda SondearEsquema() =>
            Helpers.SondaEsquema.Preguntar(
                nameof(TraspasoGenericoService),
                @"SELECT CASE WHEN OBJECT_ID('dbo.ArticulosGenericos','U') IS NOT NULL
                                   AND OBJECT_ID('dbo.GenericoComposicion','U') IS NOT NULL
                              THEN 1 ELSE 0 END");

        /// <summary>true si las tablas del módulo existen.</summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        // ─── Ligas ────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Todos los artículos genéricos activos con sus categorías ligadas.
        /// </summary>
        /// <remarks>
        /// El cruce con <c>dbo.Articulos</c> es <b>LEFT JOIN</b>: una liga cuyo artículo
        /// genérico ya no existe sigue apareciendo.
        /// </remarks>
        public static List<LigaGenerico> ObtenerLigas(IReadOnlyDictionary<int, string> nombresAlmacen = null)
        {
            if (!EsquemaDisponible()) return new List<LigaGenerico>();
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerLigas)))
                    return ObtenerLigas(cnn, null, nombresAlmacen);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] ObtenerLigas: {ex.Message}", ex);
                return new List<LigaGenerico>();
            }
        }

        /// <summary>Las ligas leídas en la conexión y transacción que se pasan.</summary>
        public static List<LigaGenerico> ObtenerLigas(SqlConnection cnn, SqlTransaction trx,
            IReadOnlyDictionary<int, string> nombresAlmacen = null)
        {
            Dictionary<int, LigaGenerico> porArticulo = new Dictionary<int, LigaGenerico>();
            List<LigaGenerico> lista = new List<LigaGenerico>();

            const string sql = @"
SELECT g.IdArticuloGenerico,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion,
       g.IdCategoria,
       ISNULL(c.Nombre,'') AS Categoria,
       g.IdAlmacenOrigen
  FROM dbo.ArticulosGenericos g
  LEFT JOIN dbo.Articulos  a ON a.IdArticulo  = g.IdArticuloGenerico
  LEFT JOIN dbo.Categorias c ON c.IdCategoria = g.IdCategoria
 WHERE g.Activo = 1
 ORDER BY Descripcion, g.IdArticuloGenerico, Categoria, g.IdCategoria;";

            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    int id = r.GetInt32(0);
                    // The query returns one row per linked category. Rows for the same generic are
                    // merged into a single LigaGenerico, and the list keeps the order in which
                    // each generic first appeared in the ORDER BY.
                    if (!porArticulo.TryGetValue(id, out LigaGenerico liga))
                    {
                        liga = new LigaGenerico
                        {
                            IdArticuloGenerico = id,
                            Descripcion = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                        };
                        porArticulo[id] = liga;
                        lista.Add(liga);
                    }

                    // An origin warehouse of NULL means the category has no fixed origin. Its name
                    // stays empty, as it also does when no name dictionary is passed.
                    int? idOrigen = r.IsDBNull(4) ? (int?)null : r.GetInt32(4);
                    string nomOrigen = idOrigen.HasValue && nombresAlmacen != null
                                       && nombresAlmacen.TryGetValue(idOrigen.Value, out string n)
                        ? n : string.Empty;

                    liga.Categorias.Add(new CategoriaLigada(
                        r.GetInt32(2),
                        idOrigen,
                        r.IsDBNull(3) ? string.Empty : r.GetString(3),
                        nomOrigen));
                }
            }
            return lista;
        }

        /// <summary>
        /// Nombre de cada almacén por su id, leyendo el mismo catálogo que usa el selector
        /// de almacenes. Sólo sirve para mostrar nombres.
        /// </summary>
        public static Dictionary<int, string> NombresDeAlmacenes(System.Data.DataTable catalogo = null)
        {
            Dictionary<int, string> map = new Dictionary<int, string>();
            try
            {
                // Si el formulario ya trae el catálogo, se reutiliza.
                System.Data.DataTable dt = catalogo ?? FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
                // A catalog without the id or DESCRIPCION columns produces an empty dictionary,
                // not an error.
                if (!dt.Columns.Contains("id") || !dt.Columns.Contains("DESCRIPCION")) return map;
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // Rows whose id cannot be read as an integer are skipped. A repeated id keeps
                    // the last name read.
                    if (!int.TryParse(row["id"]?.ToString(), out int id)) continue;
                    map[id] = (row["DESCRIPCION"]?.ToString() ?? string.Empty).Trim();
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[TraspasoGenerico] NombresDeAlmacenes: {ex.Message}");
            }
            return map;
        }

        /// <summary>
        /// Los artículos genéricos que pueden regresar mercancía: los que tienen una liga
        /// activa o saldo en la bitácora.
        /// </summary>
        public static List<LigaGenerico> ObtenerGenericosParaRegreso()
        {
            List<LigaGenerico> lista = new List<LigaGenerico>();
            if (!EsquemaDisponible()) return lista;
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerGenericosParaRegreso)))
                {
                    return ObtenerGenericosParaRegreso(cnn, null);
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] ObtenerGenericosParaRegreso: {ex.Message}", ex);
                return lista;
            }
        }

        /// <summary>
        /// La misma lista, leída en la conexión y transacción que se pasan.
        /// </summary>
        public static List<LigaGenerico> ObtenerGenericosParaRegreso(SqlConnection cnn, SqlTransaction trx)
        {
            List<LigaGenerico> lista = new List<LigaGenerico>();

            // Artículos que son genéricos hoy, o que todavía tienen mercancía de un
            // traspaso anterior guardada bajo su nombre.
            const string sql = @"
SELECT x.IdArticuloGenerico,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion
  FROM (SELECT IdArticuloGenerico FROM dbo.ArticulosGenericos  WHERE Activo = 1
        UNION
        SELECT IdArticuloGenerico FROM dbo.GenericoComposicion WHERE CantidadRestante > 0) x
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = x.IdArticuloGenerico
 ORDER BY Descripcion, x.IdArticuloGenerico;";

            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    lista.Add(new LigaGenerico
                    {
                        IdArticuloGenerico = r.GetInt32(0),
                        Descripcion = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                    });
                }
            }
            return lista;
        }

        // ─── Escaneo ──────────────────────────────────────────────────────────────────

        /// <summary>
        /// Convierte un código escaneado en un renglón con <b>cantidad en la unidad del
        /// artículo</b>:
        ///
        /// 1. <b>Etiqueta de rollo.</b> Se identifica el rollo, su artículo y su lote; la
        ///    cantidad es la tecleada.
        ///
        /// 2. <b>Etiqueta de báscula.</b> Si el código trae el peso embebido, ésa es la
        ///    cantidad y se ignora la tecleada. Un código con importe embebido se rechaza.
        ///
        /// 3. <b>Código normal.</b> La cantidad tecleada se multiplica por el factor de
        ///    equivalencia del código.
        /// </summary>
        public static EscaneoGenerico ResolverEscaneo(string codigo, decimal cantidadTecleada = 0m)
        {
            EscaneoGenerico res = new EscaneoGenerico { Codigo = (codigo ?? string.Empty).Trim() };
            if (string.IsNullOrWhiteSpace(res.Codigo))
            {
                res.Error = "Código vacío.";
                return res;
            }

            // ── Etiqueta de rollo ANTES del buscador común.
            IxriZo.Core.Inventario.CodigoRolloLeido rollo = IxriZo.Ventas.CodigoRolloConfig.Leer(res.Codigo);
            if (rollo.EsRollo)
            {
                IxriZo.Trazabilidad.Lote lt = IxriZo.Trazabilidad.RolloService.ObtenerRollo(rollo.IdLote);
                if (lt == null)
                {
                    res.Error = $"La etiqueta apunta al rollo #{rollo.IdLote}, que no existe en esta base.";
                    return res;
                }
                if (lt.CantidadActual <= 0)
                {
                    res.Error = $"El rollo {lt.NumeroLote} ya no tiene existencia: escanee otra pieza.";
                    return res;
                }
                // A key mismatch is only a warning. The roll recorded in the database decides the
                // article, not the printed label.
                if (!IxriZo.Core.Inventario.CodigoRollo.ClaveCoincide(rollo.ClaveArticulo, lt.ClaveArticulo))
                {
                    res.Advertencia = $"La etiqueta dice artículo «{rollo.ClaveArticulo}», pero el rollo {lt.NumeroLote} es de "
                        + $"«{lt.ClaveArticulo} - {lt.NombreArticulo}». Puede ser una etiqueta mal pegada.";
                }
                res.IdArticulo      = lt.IdArticulo;
                res.Descripcion     = string.IsNullOrWhiteSpace(lt.NombreArticulo) ? lt.ClaveArticulo : lt.NombreArticulo;
                res.IdLoteEscaneado = lt.IdLote;
                // A negative or zero typed amount is left at 0. The quantity is not multiplied by
                // a factor because rolls are already counted in the article's unit.
                res.Cantidad        = cantidadTecleada > 0 ? cantidadTecleada : 0;
                res.IdCategoria     = ObtenerCategoria(lt.IdArticulo);
                return res;
            }

            ArticuloBuscadorPos.Resultado buscado = ArticuloBuscadorPos.Resolver(res.Codigo);
            if (!buscado.Encontrado || buscado.IdArticulo <= 0)
            {
                res.Error = buscado.NoEncontradoTexto($"No se encontró ningún artículo con el código '{res.Codigo}'.");
                return res;
            }
            // A code with an embedded amount is rejected before an article is assigned, since a
            // price says nothing about the quantity.
            if (buscado.EsMonto)
            {
                res.Error = "El código trae un IMPORTE embebido, no un peso. "
                          + "No se puede saber cuánto pesa la pieza.";
                return res;
            }

            res.IdArticulo  = buscado.IdArticulo;
            res.Descripcion = string.IsNullOrWhiteSpace(buscado.Nombre) ? buscado.Clave : buscado.Nombre;

            if (buscado.CantidadEmbebida > 0)
            {
                // Etiqueta de BÁSCULA: el peso YA viene en el código y no se usa lo tecleado.
                res.Cantidad    = buscado.CantidadEmbebida;   // YA está en la unidad del artículo
                res.DesdeBascula = true;
            }
            else
            {
                // Código normal con conversión: la cantidad tecleada por el factor.
                decimal f = buscado.FactorEquivalente > 0 ? buscado.FactorEquivalente : 1m;
                res.Factor   = f;
                res.Cantidad = cantidadTecleada * f;
            }

            res.IdCategoria = ObtenerCategoria(buscado.IdArticulo);
            return res;
        }

        /// <summary>
        /// Reconstruye un renglón a partir del artículo ya conocido, SIN pasar por el
        /// código de barras.
        /// </summary>
        public static EscaneoGenerico ResolverArticulo(int idArticulo, string clave, string descripcion,
            decimal cantidad)
        {
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ResolverArticulo)))
                    return ResolverArticulo(cnn, null, idArticulo, clave, descripcion, cantidad);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] ResolverArticulo: {ex.Message}", ex);
                return new EscaneoGenerico { Codigo = clave ?? string.Empty,
                    Error = $"No se pudo leer la categoría del artículo elegido: {ex.Message}" };
            }
        }

        // La misma reconstrucción, leyendo la categoría en la conexión y transacción que
        // se pasan.
        public static EscaneoGenerico ResolverArticulo(SqlConnection cnn, SqlTransaction trx,
            int idArticulo, string clave, string descripcion, decimal cantidad)
        {
            // The quantity is taken as given, with no equivalence factor, because the article was
            // chosen directly and not by code.
            EscaneoGenerico res = new EscaneoGenerico { Codigo = (clave ?? string.Empty).Trim(), Cantidad = cantidad };
            if (idArticulo <= 0)
            {
                res.Error = "No se eligió ningún artículo.";
                return res;
            }
            res.IdArticulo  = idArticulo;
            res.Descripcion = string.IsNullOrWhiteSpace(descripcion) ? res.Codigo : descripcion.Trim();
            res.IdCategoria = ObtenerCategoria(cnn, trx, idArticulo);
            return res;
        }

        private static int ObtenerCategoria(int idArticulo)
        {
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerCategoria)))
                    return ObtenerCategoria(cnn, null, idArticulo);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[TraspasoGenerico] ObtenerCategoria: {ex.Message}");
                // A failure reading the category returns 0, the same value used for an article
                // without a category.
                return 0;
            }
        }

        private static int ObtenerCategoria(SqlConnection cnn, SqlTransaction trx, int idArticulo)
        {
            // If the Articulos table has no IdCategoria column, every article counts as
            // uncategorized (0).
            if (!ColumnaExiste(cnn, "Articulos", "IdCategoria", trx)) return 0;
            using (SqlCommand cmd = new SqlCommand(
                "SELECT ISNULL(IdCategoria, 0) FROM dbo.Articulos WHERE IdArticulo = @id;", cnn, trx))
            {
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idArticulo;
                // An article that does not exist gives a null result, which is also turned into 0.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        // ─── Lote / caducidad ─────────────────────────────────────────────────────────

        /// <summary>
        /// ¿Este artículo maneja lote (o caducidad, o rollo)? Se lee de la caché de
        /// artículos y del módulo de rollos.
        /// </summary>
        public static TrazabilidadArticulo Trazabilidad(int idArticulo)
        {
            try
            {
                ArticuloSnapshot snap = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);
                return TrazabilidadDe(snap, RolloService.ModuloActivo());
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] Trazabilidad({idArticulo}): {ex.Message}", ex);
                return new TrazabilidadArticulo
                {
                    Error = $"No se pudo saber si el artículo maneja lote o rollo: {ex.Message}",
                };
            }
        }

        /// <summary>
        /// Decide si un artículo va con lote o con rollo a partir de su snapshot y de si
        /// el módulo de rollos está activo; no toca la base.
        /// </summary>
        public static TrazabilidadArticulo TrazabilidadDe(ArticuloSnapshot snap, bool moduloRollosActivo)
        {
            // With no snapshot, the article is treated as having no lot and no roll.
            if (snap == null) return new TrazabilidadArticulo();

            bool porRollo = RolloService.EsArticuloPorRollo(snap, moduloRollosActivo);
            return new TrazabilidadArticulo
            {
                ManejaLote = snap.ManejeLote || snap.ManejeCaducidad || porRollo,
                PorRollo   = porRollo,
            };
        }

        public sealed class TrazabilidadArticulo
        {
            public bool ManejaLote { get; init; }

            /// <summary>
            /// <c>true</c> cuando los lotes de este artículo son ROLLOS.
            /// </summary>
            public bool PorRollo { get; init; }

            public string Error { get; init; } = string.Empty;
        }

        /// <summary>Lectura puntual de un lote.</summary>
        internal sealed class LoteLeido
        {
            public int IdLote { get; init; }
            public int IdArticulo { get; init; }
            public string NumeroLote { get; init; } = string.Empty;
            public decimal CantidadActual { get; init; }
            public string Almacen { get; init; } = string.Empty;
            public int? IdAlmacen { get; init; }
            public DateTime? FechaCaducidad { get; init; }
            public int? IdProveedor { get; init; }
            public string Tono { get; init; } = string.Empty;
            public decimal Ancho { get; init; }
            public bool EnAlmacen { get; init; }
        }

        /// <summary>
        /// Los lotes que el artículo tiene en el almacén de origen, para elegir con cuál
        /// se hace el traspaso. Si no son rollos, se ordenan por caducidad, entrada y
        /// número de lote.
        /// </summary>
        public static (List<IxriZo.Trazabilidad.Lote> Lotes, string Error)
            LotesEnOrigen(int idArticulo, int idAlmacenOrigen, bool porRollo)
        {
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(LotesEnOrigen)))
                    return (LotesEnOrigen(cnn, null, idArticulo, idAlmacenOrigen, porRollo), string.Empty);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] LotesEnOrigen: {ex.Message}", ex);
                return (new List<IxriZo.Trazabilidad.Lote>(),
                        $"No se pudieron leer los lotes del almacén de origen: {ex.Message}");
            }
        }

        public static List<IxriZo.Trazabilidad.Lote> LotesEnOrigen(SqlConnection cnn, SqlTransaction trx,
            int idArticulo, int idAlmacenOrigen, bool porRollo)
        {
            // A non-positive article or warehouse returns an empty list without querying the
            // database.
            if (idArticulo <= 0 || idAlmacenOrigen <= 0) return new List<IxriZo.Trazabilidad.Lote>();

            // Los lotes del almacén salen de RolloService (ObtenerRollos).
            List<IxriZo.Trazabilidad.Lote> rollos = RolloService.ObtenerRollos(cnn, trx, idArticulo, idAlmacenOrigen);
            // Rolls keep the order RolloService returns. Other lots are sorted so that those
            // without an expiration date go last (DateTime.MaxValue), then by entry date and lot
            // number.
            if (porRollo) return rollos;

            return rollos.OrderBy(l => l.FechaCaducidad ?? DateTime.MaxValue)
                         .ThenBy(l => l.FechaEntrada)
                         .ThenBy(l => l.NumeroLote)
                         .ToList();
        }

        /// <summary>
        /// Lee un lote y dice si está en el almacén que se le pide. El Tono y el Ancho sólo
        /// se leen si la tabla de lotes tiene esas columnas.
        /// </summary>
        internal static LoteLeido LeerLote(SqlConnection cnn, SqlTransaction trx, int idLote, int idAlmacen)
        {
            if (idLote <= 0) return null;

            // With no fabric columns, placeholders of the same type are selected, so the column
            // positions read below do not change.
            bool telas = TrazabilidadService.LotesTienenColumnasDeTela(cnn, trx);
            string colTela = telas ? "l.IdAlmacen, ISNULL(l.Tono,''), ISNULL(l.Ancho,0)"
                                   : "CAST(NULL AS INT), CAST('' AS NVARCHAR(60)), CAST(0 AS DECIMAL(18,3))";
            string enAlm = telas
                ? "(l.IdAlmacen = @alm OR (l.IdAlmacen IS NULL AND l.Almacen = (SELECT TOP 1 Nombre FROM dbo.Almacenes WHERE IdAlmacen = @alm)))"
                : "l.Almacen = (SELECT TOP 1 Nombre FROM dbo.Almacenes WHERE IdAlmacen = @alm)";

            string sql = $@"
SELECT l.IdLote, l.IdArticulo, l.NumeroLote, l.CantidadActual, ISNULL(l.Almacen,''),
       l.FechaCaducidad, l.IdProveedor, {colTela},
       CASE WHEN {enAlm} THEN 1 ELSE 0 END
  FROM dbo.Lotes l
 WHERE l.IdLote = @id;";

            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idLote;
                cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    return new LoteLeido
                    {
                        IdLote = r.GetInt32(0),
                        IdArticulo = r.GetInt32(1),
                        NumeroLote = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                        CantidadActual = r.IsDBNull(3) ? 0 : r.GetDecimal(3),
                        Almacen = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                        FechaCaducidad = r.IsDBNull(5) ? (DateTime?)null : r.GetDateTime(5),
                        IdProveedor = r.IsDBNull(6) ? (int?)null : r.GetInt32(6),
                        IdAlmacen = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                        Tono = r.IsDBNull(8) ? string.Empty : r.GetString(8),
                        Ancho = r.IsDBNull(9) ? 0 : r.GetDecimal(9),
                        EnAlmacen = !r.IsDBNull(10) && r.GetInt32(10) == 1,
                    };
                }
            }
        }

        /// <summary>
        /// Reparte cada salida del plan entre los lotes de las piezas escaneadas y revisa
        /// cada lote contra la tabla <c>Lotes</c>, para que el error salga nombrando la pieza:
        ///   · el lote ya no existe;
        ///   · el lote es de otro artículo;
        ///   · el lote está en otro almacén;
        ///   · al lote le queda menos de lo que se le asigna.
        /// </summary>
        /// <returns>Por artículo real, el reparto ya resuelto, y los errores.</returns>
        public static (Dictionary<int, RepartoLotes> PorArticulo, List<string> Errores)
            ValidarLotes(SqlConnection cnn, SqlTransaction trx, PlanTraspasoGenerico plan,
                         IEnumerable<EscaneoGenerico> escaneos, int idAlmacenOrigen)
        {
            Dictionary<int, RepartoLotes> repartos = new Dictionary<int, RepartoLotes>();
            List<string> errores = new List<string>();
            if (plan == null) return (repartos, errores);

            // Las piezas agrupadas por artículo, en el orden en que se escanearon.
            Dictionary<int, List<EscaneoGenerico>> porArticulo = (escaneos ?? Enumerable.Empty<EscaneoGenerico>())
                .Where(e => e.EsValido)
                .GroupBy(e => e.IdArticulo)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (SalidaGenerico s in plan.Salidas)
            {
                porArticulo.TryGetValue(s.IdArticulo, out List<EscaneoGenerico> piezas);
                // An output with no scanned pieces is still allocated, with an empty piece list
                // and without requiring lots.
                piezas ??= new List<EscaneoGenerico>();

                bool sePidieronLotes = piezas.Any(p => p.ManejaLote);
                RepartoLotes rep = LotesTraspasoGenerico.Repartir(
                    s.Cantidad,
                    piezas.SelectMany(p => p.Piezas),
                    sePidieronLotes,
                    s.Descripcion);

                // The allocation is stored even when it is invalid, so the caller finds an entry
                // for every output in the plan.
                repartos[s.IdArticulo] = rep;
                if (!rep.EsValido) { errores.Add(rep.Error); continue; }

                // Comprobación contra la tabla Lotes de cada pieza identificada.
                foreach (PiezaLote capa in rep.Capas.Where(c => !c.SinLote))
                {
                    LoteLeido lote = LeerLote(cnn, trx, capa.IdLote, idAlmacenOrigen);
                    string nom = string.IsNullOrWhiteSpace(capa.NumeroLote) ? $"#{capa.IdLote}" : capa.NumeroLote;

                    if (lote == null)
                    {
                        errores.Add($"La pieza {nom} de «{s.Descripcion}» ya no existe.");
                        continue;
                    }
                    if (lote.IdArticulo != s.IdArticulo)
                    {
                        errores.Add($"La pieza {nom} no es de «{s.Descripcion}».");
                        continue;
                    }
                    if (!lote.EnAlmacen)
                    {
                        errores.Add($"La pieza {nom} de «{s.Descripcion}» no está en el almacén de origen "
                                  + $"(está en «{lote.Almacen}»): vuelva a escanearla después de elegir el origen correcto.");
                        continue;
                    }
                    // Tolerancia para no rechazar por una diferencia residual de decimales.
                    if (lote.CantidadActual + 0.00005m < capa.Cantidad)
                    {
                        errores.Add($"A la pieza {nom} de «{s.Descripcion}» le quedan {lote.CantidadActual:N4} y se "
                                  + $"asignaron {capa.Cantidad:N4}: otra caja pudo cortar de ella. Quítela y vuelva a escanearla.");
                    }
                }
            }
            return (repartos, errores);
        }

        /// <summary>La misma revisión con una conexión propia; sólo devuelve los errores.</summary>
        public static List<string> ValidarLotes(PlanTraspasoGenerico plan,
            IEnumerable<EscaneoGenerico> escaneos, int idAlmacenOrigen)
        {
            // A plan with nothing to post returns no errors, and no connection is opened.
            if (plan == null || !plan.HayQueAsentar) return new List<string>();
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(ValidarLotes)))
                    return ValidarLotes(cnn, null, plan, escaneos, idAlmacenOrigen).Errores;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] ValidarLotes: {ex.Message}", ex);
                return new List<string> { $"No se pudieron revisar los lotes de las piezas: {ex.Message}" };
            }
        }

        /// <summary>
        /// ¿Existe la columna? Permite que el módulo asiente también en bases que aún no
        /// tienen las columnas nuevas. Ante un error, responde «no».
        /// </summary>
        internal static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna,
            SqlTransaction trx = null)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(
                    @"SELECT COUNT(1) FROM sys.columns
                       WHERE object_id = OBJECT_ID(@t) AND name = @c;", cnn, trx))
                {
                    cmd.Parameters.Add("@t", System.Data.SqlDbType.NVarChar, 128).Value = "dbo." + tabla;
                    cmd.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 128).Value = columna;
                    // Any error counts as a missing column, so the code takes the route for tables
                    // without that column.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
                }
            }
            catch { return false; }
        }

        // ─── Plan ─────────────────────────────────────────────────────────────────────

        /// <summary>Arma el plan SIN escribir en la base: suma y fusiona lo que se escaneó
        /// con el disponible y el costo de cada artículo. Si no se pueden leer, el plan se
        /// arma con disponible y costo en cero.</summary>
        public static PlanTraspasoGenerico Planear(
            IEnumerable<EscaneoGenerico> escaneos,
            LigaGenerico liga,
            int idAlmacenOrigen,
            int idAlmacenDestino)
        {
            OpcionesTraspasoGenerico op = Opciones();
            List<EscaneoGenerico> validos = Validos(escaneos);

            // Disponible y costo en una sola consulta.
            Dictionary<int, DatoArticulo> datos;
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(Planear)))
                    datos = ObtenerDisponibleYCosto(cnn, null,
                        validos.Select(e => e.IdArticulo).Distinct().ToList(), idAlmacenOrigen);
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] ObtenerDisponibleYCosto: {ex.Message}", ex);
                // If reading the data fails, every article plans with 0 available and 0 cost.
                // Depending on the options, that can trim or reject the rows.
                datos = new Dictionary<int, DatoArticulo>();
            }

            return ArmarPlan(validos, datos, liga, idAlmacenOrigen, idAlmacenDestino, op);
        }

        /// <summary>
        /// La misma planeación, leyendo el disponible y el costo en la conexión y
        /// transacción que se pasan.
        /// </summary>
        public static PlanTraspasoGenerico Planear(
            IEnumerable<EscaneoGenerico> escaneos,
            LigaGenerico liga,
            int idAlmacenOrigen,
            int idAlmacenDestino,
            SqlConnection cnn,
            SqlTransaction trx,
            OpcionesTraspasoGenerico opciones)
        {
            List<EscaneoGenerico> validos = Validos(escaneos);
            Dictionary<int, DatoArticulo> datos = ObtenerDisponibleYCosto(cnn, trx,
                validos.Select(e => e.IdArticulo).Distinct().ToList(), idAlmacenOrigen);
            return ArmarPlan(validos, datos, liga, idAlmacenOrigen, idAlmacenDestino, opciones);
        }

        private static List<EscaneoGenerico> Validos(IEnumerable<EscaneoGenerico> escaneos)
        {
            return (escaneos ?? Enumerable.Empty<EscaneoGenerico>()).Where(e => e.EsValido).ToList();
        }

        private static PlanTraspasoGenerico ArmarPlan(
            List<EscaneoGenerico> validos,
            Dictionary<int, DatoArticulo> datos,
            LigaGenerico liga,
            int idAlmacenOrigen,
            int idAlmacenDestino,
            OpcionesTraspasoGenerico op)
        {
            IEnumerable<AporteGenerico> aportes = validos.Select(e =>
            {
                decimal disp = 0m, costo = 0m;
                if (datos.TryGetValue(e.IdArticulo, out DatoArticulo d))
                {
                    disp = d.Disponible;
                    costo = d.Costo;
                }
                // El permiso de sacar sin existencia viaja en el aporte.
                return new AporteGenerico(e.IdArticulo, e.Cantidad, disp, costo,
                                          e.IdCategoria, e.Descripcion,
                                          ExistenciaSalidaConfig.PermiteSacarSinExistencia(e.IdArticulo));
            });
            return TraspasoGenericoPlan.Planear(
                aportes.ToList(),
                liga?.IdArticuloGenerico ?? 0,
                liga?.Categorias,
                idAlmacenOrigen,
                idAlmacenDestino,
                op);
        }

        /// <summary>Disponible y costo de cada artículo en una sola consulta. Un artículo
        /// sin existencia en el almacén regresa disponible 0.</summary>
        private static Dictionary<int, DatoArticulo> ObtenerDisponibleYCosto(
            SqlConnection cnn, SqlTransaction trx, List<int> ids, int idAlmacen)
        {
            Dictionary<int, DatoArticulo> m = new Dictionary<int, DatoArticulo>();
            if (ids == null || ids.Count == 0) return m;

            // El costo promedio del almacén sólo se lee si la columna existe; si no, o
            // si es 0, se usa el costo del artículo.
            string selCosto = ColumnaExiste(cnn, "Existencias", "CostoPromedio", trx)
                ? "ISNULL(NULLIF(e.CostoPromedio, 0), ISNULL(a.Costo, 0))"
                : "ISNULL(a.Costo, 0)";

            // Each id gets its own parameter (@i0, @i1, …). Duplicate ids are removed beforehand
            // by the callers with Distinct.
            List<string> pp = ids.Select((_, i) => "@i" + i).ToList();
            string sql = $@"
SELECT a.IdArticulo,
       ISNULL(e.Existencia, 0) AS Disponible,
       {selCosto} AS Costo
  FROM dbo.Articulos a
  LEFT JOIN dbo.Existencias e
         ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @alm
 WHERE a.IdArticulo IN ({string.Join(",", pp)});";

            using (SqlCommand cmd = new SqlCommand(sql, cnn, trx))
            {
                cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
                for (int i = 0; i < ids.Count; i++) cmd.Parameters.Add("@i" + i, System.Data.SqlDbType.Int).Value = ids[i];
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        m[r.GetInt32(0)] = new DatoArticulo(
                            r.IsDBNull(1) ? 0m : r.GetDecimal(1),
                            r.IsDBNull(2) ? 0m : r.GetDecimal(2));
            }
            return m;
        }
        private readonly struct DatoArticulo
        {
            public decimal Disponible { get; }
            public decimal Costo { get; }
            public DatoArticulo(decimal d, decimal c) { Disponible = d; Costo = c; }
        }

        /// <summary>
        /// Asienta lo planeado en su propia transacción. Cada artículo real genera su
        /// salida y el artículo genérico su entrada, vinculadas por el mismo
        /// <see cref="OrigenDocumento"/>.
        /// </summary>
        /// <returns>El folio del traspaso.</returns>
        public static string Asentar(
            PlanTraspasoGenerico plan,
            IReadOnlyList<EscaneoGenerico> escaneos,
            int idAlmacenOrigen,
            int idAlmacenDestino,
            string observaciones)
        {
            if (plan == null || !plan.HayQueAsentar)
                throw new InvalidOperationException("No hay nada que traspasar.");
            // Origin and destination must differ. Otherwise the output and entry would cancel out
            // in the same warehouse.
            if (idAlmacenOrigen == idAlmacenDestino)
                throw new InvalidOperationException("El almacén de origen y el de destino son el mismo.");
            // The schema is checked before the folio is generated, so no folio is used up on a
            // database without the module's tables.
            if (!EsquemaDisponible())
                throw new InvalidOperationException("Esta base todavía no tiene las tablas del traspaso por artículo genérico. "
                    + "Ejecute Verificar/Reparar tablas.");

            // Without a current user, user id 1 is recorded.
            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // El folio se decide antes de abrir la transacción.
            string folio = FolioGenerico("TG");
            string obs = string.IsNullOrWhiteSpace(observaciones)
                ? $"Traspaso genérico {idAlmacenOrigen} → {idAlmacenDestino}" : observaciones.Trim();
            using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(Asentar)))
            {
                using (SqlTransaction trx = cnn.BeginTransaction())
                {
                    try
                    {
                        // Todo o nada: el commit sólo al final.
                        AsentarEnTrx(cnn, trx, plan, escaneos, idAlmacenOrigen, idAlmacenDestino,
                            obs, folio, idUsuario);
                        trx.Commit();
                        return folio;
                    }
                    catch
                    {
                        // A failure in the rollback is swallowed so that the original exception is
                        // the one that propagates.
                        try { trx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// El asentado dentro de una transacción ya abierta por quien llama.
        ///
        /// <paramref name="folio"/> y <paramref name="idUsuario"/> llegan de quien llama y
        /// no se recalculan aquí.
        /// </summary>
        public static void AsentarEnTrx(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction trx,
            PlanTraspasoGenerico plan,
            IReadOnlyList<EscaneoGenerico> escaneos,
            int idAlmacenOrigen,
            int idAlmacenDestino,
            string obs,
            string folio,
            int idUsuario)
        {
            // These checks are repeated here because callers may enter directly with their own
            // transaction.
            if (plan == null || !plan.HayQueAsentar)
                throw new InvalidOperationException("No hay nada que traspasar.");
            if (idAlmacenOrigen == idAlmacenDestino)
                throw new InvalidOperationException("El almacén de origen y el de destino son el mismo.");

            // Reparto de lotes de las salidas, calculado ANTES de tocar nada: si algún
            // lote no sirve, el traspaso entero se rechaza con un mensaje que nombra la pieza.
            (Dictionary<int, RepartoLotes> repartos, List<string> errLotes) =
                ValidarLotes(cnn, trx, plan, escaneos ?? Array.Empty<EscaneoGenerico>(), idAlmacenOrigen);
            if (errLotes.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errLotes));

            string usuario = Program.UsuarioActual?.Usuario ?? string.Empty;

            // ── 1) Salidas: los artículos reales salen del ALMACÉN DE ORIGEN ──────────
            foreach (SalidaGenerico s in plan.Salidas)
            {
                // Type 'T' records the outgoing movement of the real article. The stock is
                // discounted here, including for rolls, so the lot loop below must not discount it
                // again.
                InventarioService.RegistrarMovimiento(
                    'T',
                    s.IdArticulo,
                    idAlmacenOrigen,
                    s.Cantidad,
                    idDocumento: null,
                    origenDocumento: OrigenDocumento,
                    idUsuario: idUsuario,
                    observaciones: $"{obs} — a {plan.IdArticuloGenerico} [{folio}]",
                    trx: trx);

                // ── Salida de cada lote del reparto ────────────────────────────────────
                // Las piezas sin lote sólo pasan por el descuento de existencia de arriba.
                foreach (PiezaLote capa in repartos[s.IdArticulo].Capas.Where(c => !c.SinLote))
                {
                    string nota = $"Traspaso genérico [{folio}] → artículo {plan.IdArticuloGenerico}";
                    // A roll is discounted only through RolloService, and `continue` prevents it
                    // from also being recorded as an ordinary lot exit, which would discount it
                    // twice.
                    if (capa.EsRollo)
                    {
                        // ROLLO: aquí sólo baja la cantidad del rollo; la existencia ya se
                        // descontó en el RegistrarMovimiento de arriba.
                        RolloService.DescontarRollo(
                            cnn, trx, capa.IdLote, capa.Cantidad,
                            TipoDocumentoLote,
                            null,
                            usuario);
                        continue;
                    }
                    new TrazabilidadService().RegistrarSalidaLote(cnn, trx, new SalidaLoteDto
                    {
                        IdLote = capa.IdLote,
                        Cantidad = capa.Cantidad,
                        TipoDocumento = TipoDocumentoLote,
                        Observaciones = nota,
                        Usuario = usuario,
                    });
                }
            }

            // ── 2) Entrada: el genérico entra al ALMACÉN DESTINO ───────────────────────
            InventarioService.RegistrarMovimiento(
                'E',
                plan.IdArticuloGenerico,
                idAlmacenDestino,
                plan.TotalGenerico,
                idDocumento: null,
                origenDocumento: OrigenDocumento,
                idUsuario: idUsuario,
                observaciones: obs + " [" + folio + "]",
                trx: trx);

            // ── 3) Bitácora: de qué se compone el genérico ─────────────────────────────
            // Cada capa guarda su lote, si lo tiene, para que el regreso lo devuelva al
            // mismo lote.
            foreach (SalidaGenerico s in plan.Salidas)
                foreach (PiezaLote capa in repartos[s.IdArticulo].Capas)
                    InsertarCapa(cnn, trx,
                        plan.IdArticuloGenerico, idAlmacenDestino, s.IdArticulo,
                        capa.Cantidad, s.CostoUnitario, folio, idUsuario,
                        idAlmacenOrigen, capa.SinLote ? (int?)null : capa.IdLote);
        }

        /// <summary>
        /// Inserta una capa de la bitácora del genérico. El costo queda CONGELADO en ella.
        /// </summary>
        private static void InsertarCapa(
            SqlConnection cnn, SqlTransaction trx,
            int idGenerico, int idAlmacen, int idReal,
            decimal cantidad, decimal costo, string folio, int idUsuario,
            int idAlmacenOrigen, int? idLote)
        {
            // The extra columns are checked on each insert so that the same code can write to log
            // tables with or without IdAlmacenOrigen and IdLote.
            bool tieneOrigen = ColumnaExiste(cnn, "GenericoComposicion", "IdAlmacenOrigen", trx);
            // IdAlmacenOrigen e IdLote se agregan sólo si la columna existe.
            bool tieneLote = idLote.HasValue
                             && ColumnaExiste(cnn, "GenericoComposicion", "IdLote", trx);
            string colsExtra = (tieneOrigen ? ", IdAlmacenOrigen" : string.Empty)
                             + (tieneLote ? ", IdLote" : string.Empty);
            string valsExtra = (tieneOrigen ? ", @origenAlm" : string.Empty)
                             + (tieneLote ? ", @lote" : string.Empty);

            string sqlBitacora = $@"
INSERT INTO dbo.GenericoComposicion
    (IdArticuloGenerico, IdAlmacen, IdArticuloReal, CantidadInicial, CantidadRestante,
     CostoUnitario, FechaEntrada, OrigenDocumento, IdUsuario{colsExtra})
VALUES
    (@gen, @alm, @real, @cant, @cant, @costo, {Configuracion.HorarioSistema.SqlAhora()}, @origen, @usr{valsExtra});";

            using (SqlCommand cmd = new SqlCommand(sqlBitacora, cnn, trx))
            {
                cmd.Parameters.Add("@gen",    System.Data.SqlDbType.Int).Value = idGenerico;
                cmd.Parameters.Add("@alm",    System.Data.SqlDbType.Int).Value = idAlmacen;
                cmd.Parameters.Add("@real",   System.Data.SqlDbType.Int).Value = idReal;
                cmd.Parameters.Add("@cant",   System.Data.SqlDbType.Decimal).Value = cantidad;
                // The cost is copied into the layer when it is recorded. Later changes to the
                // article's cost do not alter what the return or the reversal will value.
                cmd.Parameters.Add("@costo",  System.Data.SqlDbType.Decimal).Value = costo;
                // The folio becomes OrigenDocumento, which is the key PlanearReversa and
                // CapasDeDocumento use to find this transfer's layers. It is limited to 30
                // characters.
                cmd.Parameters.Add("@origen", System.Data.SqlDbType.NVarChar, 30).Value = folio;
                cmd.Parameters.Add("@usr",    System.Data.SqlDbType.Int).Value = idUsuario;
                if (tieneOrigen)
                    cmd.Parameters.Add("@origenAlm", System.Data.SqlDbType.Int).Value = idAlmacenOrigen;
                if (tieneLote)
                    cmd.Parameters.Add("@lote", System.Data.SqlDbType.Int).Value = idLote.Value;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Devuelve las capas de la bitácora del genérico al MISMO lote de la tabla
        /// <c>Lotes</c> del que salió cada parte, con el documento
        /// <see cref="TipoDocumentoLoteRegreso"/>, de modo que el lote y la caducidad
        /// viajen con la mercancía.
        ///
        /// Si la tabla <c>GenericoComposicion</c> no tiene la columna <c>IdLote</c>, no
        /// hace nada.
        ///
        /// No descuenta existencia: de eso se encarga el <c>RegistrarMovimiento</c> del
        /// regreso. Si el lote ya no existe, se registra un aviso y se sigue.
        /// </summary>
        private static void ReingresarLotes(
            SqlConnection cnn, SqlTransaction trx,
            IEnumerable<ConsumoGenerico> capas,
            int idAlmacenHacia, string observaciones)
        {
            // Without the IdLote column there is no way to know which lot each layer came from, so
            // nothing is re-entered.
            if (!ColumnaExiste(cnn, "GenericoComposicion", "IdLote", trx)) return;

            List<ConsumoGenerico> validas = (capas ?? Enumerable.Empty<ConsumoGenerico>())
                .Where(c => c.Cantidad > 0).ToList();
            if (validas.Count == 0) return;

            // El lote de cada capa, leído en bloque (no una consulta por renglón).
            List<int> ids = validas.Select(c => c.IdComposicion).Distinct().ToList();
            // One parameter per distinct id (@c0, @c1, …) keeps the IN list parameterized. A very
            // long list is still subject to SQL Server's limit on parameters per command.
            List<string> pp = ids.Select((_, i) => "@c" + i).ToList();
            Dictionary<int, int> lotePorCapa = new Dictionary<int, int>();
            using (SqlCommand cmd = new SqlCommand(
                "SELECT IdComposicion, IdLote FROM dbo.GenericoComposicion "
                + "WHERE IdLote IS NOT NULL AND IdComposicion IN (" + string.Join(",", pp) + ");", cnn, trx))
            {
                for (int i = 0; i < ids.Count; i++) cmd.Parameters.Add("@c" + i, System.Data.SqlDbType.Int).Value = ids[i];
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) lotePorCapa[r.GetInt32(0)] = r.GetInt32(1);
            }
            // If no layer kept its lot (for example, pieces without a lot, whose IdLote was stored
            // as NULL), there is no lot entry to record.
            if (lotePorCapa.Count == 0) return;

            // Nombre del almacén al que se regresa.
            string almNombre;
            using (SqlCommand cmd = new SqlCommand(
                "SELECT TOP 1 Nombre FROM dbo.Almacenes WHERE IdAlmacen = @alm;", cnn, trx))
            {
                cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacenHacia;
                almNombre = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
            }

            // Una entrada POR LOTE, con la suma de sus capas.
            string usuario = Program.UsuarioActual?.Usuario ?? string.Empty;
            TrazabilidadService trazServicio = new TrazabilidadService();
            // Layers are grouped by lot, so two layers from the same lot produce a single entry.
            // For example, layers of 3 and 2 from lot 17 produce one entry of 5 in lot 17.
            foreach (System.Linq.IGrouping<int, ConsumoGenerico> grp
                in validas.Where(c => lotePorCapa.ContainsKey(c.IdComposicion))
                          .GroupBy(c => lotePorCapa[c.IdComposicion]))
            {
                // The lot is read against the warehouse it returns to, so EnAlmacen says whether
                // the lot is already recorded there. That decides which warehouse name the entry
                // carries.
                LoteLeido lote = LeerLote(cnn, trx, grp.Key, idAlmacenHacia);
                if (lote == null)
                {
                    // A lot that no longer exists does not abort the return. Its stock has already
                    // returned through the movement, just without a lot entry.
                    Helpers.AppLogger.Warn($"[TraspasoGenerico] Regreso: el lote #{grp.Key} ya no existe; "
                        + "regresa la existencia sin lote.");
                    continue;
                }
                // The lot's own warehouse name is kept when the lot is already in the target
                // warehouse. Otherwise the name of the target warehouse is used, and the lot's
                // name is the fallback only if that name is empty.
                string alm = lote.EnAlmacen && !string.IsNullOrWhiteSpace(lote.Almacen) ? lote.Almacen
                           : string.IsNullOrWhiteSpace(almNombre) ? lote.Almacen : almNombre;
                trazServicio.RegistrarEntradaLote(cnn, trx, new EntradaLoteDto
                {
                    IdArticulo = lote.IdArticulo,
                    NumeroLote = lote.NumeroLote,
                    FechaCaducidad = lote.FechaCaducidad,
                    Cantidad = grp.Sum(c => c.Cantidad),
                    Almacen = alm,
                    IdAlmacen = idAlmacenHacia,
                    IdProveedor = lote.IdProveedor,
                    TipoDocumento = TipoDocumentoLoteRegreso,
                    Observaciones = observaciones,
                    Usuario = usuario,
                    Tono = lote.Tono,
                    Ancho = lote.Ancho,
                    EsPiezaUnica = false,
                });
            }
        }

        // ─── Regreso de mercancía ─────────────────────────────────────────────────────

        /// <summary>
        /// Planea el regreso con la composición que todavía queda del genérico en ese
        /// almacén: cuánto sale de cada artículo real, de qué capa y a qué costo.
        /// </summary>
        public static GenericoComposicion.PlanRetornoGenerico PlanearRetorno(int idGenerico, int idAlmacenDesde, decimal cantidad)
        {
            // This reads the composition with its own connection and no transaction, so the plan
            // can change before it is posted. AsentarRetorno reads it again.
            return GenericoComposicion.PlanearRetorno(
                ObtenerComposicion(idGenerico, idAlmacenDesde), cantidad);
        }

        /// <summary>
        /// El almacén del que salió la mercancía que queda en el genérico, cuando TODA
        /// viene de un mismo origen. 0 si no se puede decidir: sin registro de origen, o
        /// con mercancía de más de un almacén.
        /// </summary>
        public static int OrigenSugerido(int idGenerico, int idAlmacenDesde)
        {
            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(OrigenSugerido)))
                {
                    // This query has no transaction and uses its own connection. Without the
                    // origin column, the result is always 0.
                    if (!ColumnaExiste(cnn, "GenericoComposicion", "IdAlmacenOrigen")) return 0;
                    using (SqlCommand cmd = new SqlCommand(@"
SELECT DISTINCT IdAlmacenOrigen
  FROM dbo.GenericoComposicion
 WHERE IdArticuloGenerico = @gen AND IdAlmacen = @alm
   AND CantidadRestante > 0 AND IdAlmacenOrigen IS NOT NULL;", cnn))
                    {
                        cmd.Parameters.Add("@gen", System.Data.SqlDbType.Int).Value = idGenerico;
                        cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacenDesde;
                        List<int> orig = new List<int>();
                        using (SqlDataReader r = cmd.ExecuteReader())
                            while (r.Read()) orig.Add(r.GetInt32(0));
                        // More than one distinct origin, or none, gives 0, because no single
                        // warehouse can be suggested.
                        return orig.Count == 1 ? orig[0] : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[TraspasoGenerico] OrigenSugerido: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// El regreso como salida+entrada, en una sola transacción:
        ///
        ///   · SALIDA del genérico     → <c>Tipo 'T'</c> en <paramref name="idAlmacenDesde"/>
        ///                                 con documento <see cref="OrigenRetorno"/>, y la bitácora
        ///                                 de esas capas se descuenta.
        ///   · ENTRADA a <paramref name="idAlmacenHacia"/> → <c>Tipo 'E'</c> por cada artículo real,
        ///                                 con documento <see cref="OrigenRetorno"/>.
        ///
        /// Después, los lotes de las capas regresan a su lote.
        /// </summary>
        public static string AsentarRetorno(decimal cantidad, int idGenerico,
            int idAlmacenDesde, int idAlmacenHacia, string observaciones)
        {
            // A return of zero or less is rejected before a folio is generated.
            if (cantidad <= 0) throw new InvalidOperationException("No hay nada que regresar.");
            if (idAlmacenDesde == idAlmacenHacia)
                throw new InvalidOperationException("El almacén de origen y el de destino son el mismo.");

            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // El folio se decide antes de abrir la transacción.
            string folio = FolioGenerico("RG");
            string obs = string.IsNullOrWhiteSpace(observaciones)
                ? $"Regreso genérico {idAlmacenDesde} → {idAlmacenHacia}" : observaciones.Trim();

            using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(AsentarRetorno)))
            {
                using (SqlTransaction trx = cnn.BeginTransaction())
                {
                    try
                    {
                        // Las capas se leen dentro de la transacción.
                        GenericoComposicion.PlanRetornoGenerico plan =
                            GenericoComposicion.PlanearRetorno(
                                GenericoComposicionService.Capas(cnn, trx, idGenerico, idAlmacenDesde),
                                cantidad);

                        if (!plan.HayQueAsentar)
                            throw new InvalidOperationException(plan.Avisos.Count > 0
                                ? string.Join(" ", plan.Avisos)
                                : "El artículo genérico no tiene composición registrada en ese almacén.");

                        // 1) SALIDA del genérico y descuento de su bitácora.
                        GenericoComposicionService.DescontarCapas(cnn, trx, plan.Capas);

                        InventarioService.RegistrarMovimiento(
                            'T',                                          // SALIDA
                            idGenerico,
                            idAlmacenDesde,
                            plan.SaleDelGenerico,
                            idDocumento: null,
                            origenDocumento: OrigenRetorno,
                            idUsuario: idUsuario,
                            observaciones: obs + " [" + folio + "]",
                            trx: trx);

                        // 2) ENTRADA de los artículos reales al almacén al que se regresa.
                        foreach (ConsumoGenerico s in plan.Entradas)
                        {
                            InventarioService.RegistrarMovimiento(
                                'E',
                                s.IdArticuloReal,
                                idAlmacenHacia,
                                s.Cantidad,
                                idDocumento: null,
                                origenDocumento: OrigenRetorno,
                                idUsuario: idUsuario,
                                observaciones: $"{obs} — de {idGenerico} [{folio}]",
                                trx: trx);
                        }

                        // 3) Los lotes vuelven a su lote.
                        ReingresarLotes(cnn, trx, plan.Capas, idAlmacenHacia, obs + " [" + folio + "]");

                        trx.Commit();
                        return folio;
                    }
                    catch
                    {
                        try { trx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        // ─── Reversa de un traspaso ───────────────────────────────────────────────────

        /// <summary>
        /// Lo que sigue vigente de un traspaso, leído de la bitácora por su folio.
        /// </summary>
        public sealed class PlanReversaTraspaso
        {
            public string Folio { get; internal set; } = string.Empty;
            public int IdArticuloGenerico { get; internal set; }
            public int IdAlmacenDestino { get; internal set; }
            public int IdAlmacenOrigen { get; internal set; }

            /// <summary>Lo que sigue vigente del genérico.</summary>
            public decimal SaleDelGenerico { get; internal set; }

            /// <summary>Lo que se mandó en el traspaso.</summary>
            public decimal Original { get; internal set; }
            /// <summary>
            /// Never negative: if more remains than was sent, it reports 0.
            /// </summary>
            public decimal YaConsumido => Original > SaleDelGenerico ? Original - SaleDelGenerico : 0m;

            /// <summary>Las capas vigentes, valuadas a su costo CONGELADO.</summary>
            public List<ConsumoGenerico> Capas { get; } = new List<ConsumoGenerico>();

            /// <summary>Lo mismo fundido por artículo real.</summary>
            public List<ConsumoGenerico> Entradas { get; } = new List<ConsumoGenerico>();

            public List<string> Avisos { get; } = new List<string>();
            /// <summary>
            /// Posting needs both something remaining and at least one merged entry.
            /// </summary>
            public bool HayQueAsentar => SaleDelGenerico > 0 && Entradas.Count > 0;
        }

        /// <summary>
        /// Revisión de un traspaso por folio, SIN escribir.
        ///
        /// Si el traspaso no registró su almacén de origen, se reporta
        /// <c>IdAlmacenOrigen = 0</c> y se avisa que hay que indicarlo a mano.
        /// </summary>
        public static PlanReversaTraspaso PlanearReversa(string folio)
        {
            PlanReversaTraspaso plan = new PlanReversaTraspaso { Folio = (folio ?? string.Empty).Trim() };
            if (string.IsNullOrWhiteSpace(plan.Folio))
            {
                plan.Avisos.Add("No se indicó el folio del traspaso.");
                return plan;
            }

            try
            {
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(PlanearReversa)))
                {
                    // IdAlmacenOrigen sólo se lee si la columna existe.
                    string colOrigen = ColumnaExiste(cnn, "GenericoComposicion", "IdAlmacenOrigen")
                        ? "ISNULL(gc.IdAlmacenOrigen, 0)"
                        : "0";

                    string sql = $@"
SELECT gc.IdComposicion, gc.IdArticuloReal, gc.CantidadInicial, gc.CantidadRestante,
       gc.CostoUnitario, gc.IdArticuloGenerico, gc.IdAlmacen, {colOrigen} AS IdAlmacenOrigen,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion
  FROM dbo.GenericoComposicion gc
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = gc.IdArticuloReal
 WHERE gc.OrigenDocumento = @f
 ORDER BY gc.IdComposicion;";

                    using (SqlCommand cmd = new SqlCommand(sql, cnn))
                    {
                        cmd.Parameters.Add("@f", System.Data.SqlDbType.NVarChar, 30).Value = plan.Folio;
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                decimal inicial = r.IsDBNull(2) ? 0m : r.GetDecimal(2);
                                decimal restante = r.IsDBNull(3) ? 0m : r.GetDecimal(3);
                                decimal costo = r.IsDBNull(4) ? 0m : r.GetDecimal(4);

                                // Every row of a folio is expected to carry the same generic
                                // article and destination warehouse. Each row overwrites these two
                                // values, so the last row read decides them.
                                plan.IdArticuloGenerico = r.GetInt32(5);
                                plan.IdAlmacenDestino = r.GetInt32(6);
                                // Only the first nonzero origin is kept. Later rows of the same
                                // folio cannot replace it, and an origin of 0 is overwritten as
                                // soon as a row carries one.
                                if (plan.IdAlmacenOrigen == 0) plan.IdAlmacenOrigen = r.GetInt32(7);

                                // Las capas ya consumidas cuentan en el original, no en lo vigente.
                                plan.Original += inicial;
                                // A fully consumed layer adds to Original but produces neither a
                                // layer nor an entry.
                                if (restante <= 0) continue;

                                string desc = r.IsDBNull(8) ? $"Artículo {r.GetInt32(1)}" : r.GetString(8);
                                plan.Capas.Add(new ConsumoGenerico(
                                    r.GetInt32(0), r.GetInt32(1), desc,
                                    restante, costo, restante * costo));
                                plan.SaleDelGenerico += restante;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[TraspasoGenerico] PlanearReversa: {ex.Message}", ex);
                // A read error leaves the plan with this warning and no layers, so HayQueAsentar
                // is false.
                plan.Avisos.Add($"No se pudo leer el traspaso: {ex.Message}");
                return plan;
            }

            // Los renglones del mismo artículo real se funden en uno solo.
            plan.Entradas.AddRange(GenericoComposicion.FundirPorArticulo(plan.Capas));

            // The warnings are ordered from most to least serious. Only one of the three applies,
            // depending on what was found.
            if (plan.Original <= 0)
                plan.Avisos.Add($"No se encontró ningún traspaso genérico con el folio '{plan.Folio}'.");
            else if (plan.SaleDelGenerico <= 0)
                plan.Avisos.Add("De ese traspaso ya no queda nada: todo se vendió o se movió.");
            else if (plan.YaConsumido > 0)
                plan.Avisos.Add($"Sólo se pueden devolver {plan.SaleDelGenerico:N4} de las {plan.Original:N4} "
                    + $"que se mandaron: {plan.YaConsumido:N4} ya se vendieron o se movieron.");

            // This warning is separate from the earlier ones and only applies if something remains
            // to be returned.
            if (plan.IdAlmacenOrigen <= 0 && plan.SaleDelGenerico > 0)
                plan.Avisos.Add("Este traspaso no registró de qué almacén salió (es anterior a la V468). "
                    + "Hay que indicar a mano a dónde regresa la mercancía.");

            return plan;
        }

        /// <summary>
        /// Deshace lo que sigue vigente de un traspaso, en una sola transacción: las capas
        /// del folio se releen dentro de ella, se descuentan, el genérico sale del almacén
        /// destino y los artículos reales entran al almacén de origen con sus lotes.
        /// </summary>
        public static string AsentarReversa(string folio, int idAlmacenOrigenManual = 0)
        {
            // This plan is read without a transaction and serves only to reject the request early
            // and to fix the warehouses. The amounts actually reversed are read again inside the
            // transaction below.
            PlanReversaTraspaso plan = PlanearReversa(folio);
            if (!plan.HayQueAsentar)
                throw new InvalidOperationException(plan.Avisos.Count > 0
                    ? string.Join(" ", plan.Avisos)
                    : "No hay nada que deshacer de ese traspaso.");

            int idAlmacenHacia = plan.IdAlmacenDestino;
            int idGenerico = plan.IdArticuloGenerico;
            // A warehouse entered by hand takes precedence over the one recorded in the log. The
            // recorded one is used only when the manual argument is 0 or negative.
            int idAlmacenDesde = idAlmacenOrigenManual > 0 ? idAlmacenOrigenManual : plan.IdAlmacenOrigen;
            if (idAlmacenDesde <= 0)
                throw new InvalidOperationException("Este traspaso no registró de qué almacén salió, "
                    + "así que hay que indicar a mano a dónde regresa la mercancía.");
            if (idAlmacenDesde == idAlmacenHacia)
                throw new InvalidOperationException("El almacén de origen y el de destino son el mismo.");

            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            // The reversal folio is new and uses the XG series. The original folio appears only in
            // the observations.
            string nuevoFolio = FolioGenerico("XG");
            string obs = "Reversa del traspaso " + plan.Folio;

            using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew(nameof(AsentarReversa)))
            {
                using (SqlTransaction trx = cnn.BeginTransaction())
                {
                    try
                    {
                        // Lo que hay que deshacer se lee OTRA VEZ dentro de la transacción.
                        List<RenglonComposicion> renglones =
                            GenericoComposicionService.CapasDeDocumento(cnn, trx, plan.Folio)
                                .Where(r => r.Cantidad > 0)
                                .ToList();
                        if (renglones.Count == 0)
                            throw new InvalidOperationException("De ese traspaso ya no queda nada por devolver.");

                        List<ConsumoGenerico> capasVigentes = renglones
                            .Select(r => new ConsumoGenerico(
                                r.IdComposicion, r.IdArticuloReal,
                                string.IsNullOrWhiteSpace(r.Descripcion) ? $"Artículo {r.IdArticuloReal}" : r.Descripcion,
                                r.Cantidad, r.CostoUnitario, r.Cantidad * r.CostoUnitario))
                            .ToList();
                        // The generic leaves in exactly the sum of the layers reread here, not
                        // plan.SaleDelGenerico, so the inventory movement and the log discount
                        // agree.
                        decimal total = capasVigentes.Sum(x => x.Cantidad);

                        // 1) Descontar las capas de la bitácora.
                        GenericoComposicionService.DescontarCapas(cnn, trx, capasVigentes);

                        // 2) Salida del genérico del almacén al que se había mandado.
                        InventarioService.RegistrarMovimiento(
                            'T',
                            idGenerico,
                            idAlmacenHacia,
                            total,
                            idDocumento: null,
                            origenDocumento: OrigenRetorno,
                            idUsuario: idUsuario,
                            observaciones: obs + " [" + nuevoFolio + "]",
                            trx: trx);

                        // 3) Entrada de los artículos reales al almacén de origen.
                        foreach (ConsumoGenerico s in GenericoComposicion.FundirPorArticulo(capasVigentes))
                        {
                            InventarioService.RegistrarMovimiento(
                                'E',
                                s.IdArticuloReal,
                                idAlmacenDesde,
                                s.Cantidad,
                                idDocumento: null,
                                origenDocumento: OrigenReversa,
                                idUsuario: idUsuario,
                                observaciones: obs + " [" + nuevoFolio + "]",
                                trx: trx);
                        }

                        // 4) Los lotes vuelven a su lote en el almacén de origen.
                        ReingresarLotes(cnn, trx, capasVigentes, idAlmacenDesde, obs + " [" + nuevoFolio + "]");

                        trx.Commit();
                        return nuevoFolio;
                    }
                    catch
                    {
                        try { trx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// La composición vigente del genérico en el almacén, con el costo de cada capa
        /// CONGELADO y la descripción del artículo real.
        /// </summary>
        public static List<RenglonComposicion> ObtenerComposicion(int idGenerico, int idAlmacen,
            SqlTransaction trx = null)
        {
            List<RenglonComposicion> res = new List<RenglonComposicion>();
            // When a transaction is passed, its connection is borrowed and left open for the
            // caller. Only a connection opened here is disposed in the finally block; the flag on
            // the next line records which case applies.
            SqlConnection cnn = trx?.Connection
                ?? Helpers.SqlConnectionFactory.OpenNew(nameof(ObtenerComposicion));
            bool propia = trx == null;
            try
            {
                using (SqlCommand cmd = new SqlCommand(@"
SELECT gc.IdComposicion, gc.IdArticuloReal, gc.CantidadRestante, gc.CostoUnitario, gc.FechaEntrada,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Descripcion
  FROM dbo.GenericoComposicion gc
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = gc.IdArticuloReal
 WHERE gc.IdArticuloGenerico = @gen
   AND gc.IdAlmacen          = @alm
   AND gc.CantidadRestante   > 0
 ORDER BY gc.FechaEntrada, gc.IdComposicion;", cnn, trx))
                {
                    cmd.Parameters.Add("@gen", System.Data.SqlDbType.Int).Value = idGenerico;
                    cmd.Parameters.Add("@alm", System.Data.SqlDbType.Int).Value = idAlmacen;
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            res.Add(new RenglonComposicion(
                                r.GetInt32(0), r.GetInt32(1),
                                r.IsDBNull(2) ? 0m : r.GetDecimal(2),
                                r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                                r.IsDBNull(4) ? DateTime.MinValue : r.GetDateTime(4),
                                r.IsDBNull(5) ? string.Empty : r.GetString(5)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error returns an empty or partial list and is only logged. The caller
                // cannot tell it apart from a generic with no composition.
                Helpers.AppLogger.Error($"[TraspasoGenerico] ObtenerComposicion: {ex.Message}", ex);
            }
            finally
            {
                // Disposing a borrowed connection would close it under the caller's open
                // transaction, so only a connection this method opened is disposed.
                if (propia) cnn.Dispose();
            }
            return res;
        }
        /// <summary>Un artículo genérico con las categorías que tiene ligadas.</summary>
        public sealed class LigaGenerico
        {
            public int IdArticuloGenerico { get; set; }
            public string Descripcion { get; set; } = string.Empty;
            public List<CategoriaLigada> Categorias { get; } = new List<CategoriaLigada>();
            /// <summary>Texto para mostrar las categorías de la liga.</summary>
            public string TextoCategorias => TraspasoGenericoPlan.DescribirCategorias(Categorias);
            /// <summary>Almacén de origen común a todas las categorías, o 0 si no lo hay.</summary>
            public int OrigenUnico => TraspasoGenericoPlan.OrigenUnico(Categorias);
        }
    }
}
