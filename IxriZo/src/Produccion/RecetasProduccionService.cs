using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Produccion;
using IxriZo.Core.Produccion;
using IxriZo.Inventario;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Fórmulas maestras versionadas de producción. CRUD de
    /// RecetasProduccion + RecetaProduccionDetalle.
    /// </summary>
    public static class RecetasProduccionService
    {
        /// <summary>
        /// A recipe line. It is an input article (IdArticuloInsumo) or, with EsSubReceta, the
        /// recipe given by IdRecetaSub. The other id is 0.
        /// </summary>
        public sealed class RecetaLinea
        {
            public int IdArticuloInsumo { get; set; }
            /// <summary>true si esta línea es una sub-receta (reutiliza IdRecetaSub en vez de un artículo).</summary>
            public bool EsSubReceta { get; set; }
            public int IdRecetaSub { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal Cantidad { get; set; }
            public decimal MermaPct { get; set; }
            public int Orden { get; set; }
            public int IdEtapa { get; set; }
        }

        /// <summary>
        /// A recipe header with its lines. IdReceta 0 means it has not been saved yet.
        /// </summary>
        public sealed class RecetaCabecera
        {
            public int IdReceta { get; set; }                  // 0 = nueva
            public int IdArticuloPT { get; set; }
            public string ClavePT { get; set; } = "";
            public string NombrePT { get; set; } = "";
            public int Version { get; set; } = 1;
            public string Nombre { get; set; } = "";
            public decimal RendimientoBase { get; set; } = 1;
            public bool Activa { get; set; } = true;
            public List<RecetaLinea> Lineas { get; } = new List<RecetaLinea>();
        }

        /// <summary>
        /// Un artículo activo cualquiera por clave o código de barras.
        /// </summary>
        public static RecetaLinea BuscarArticulo(string claveOCodigo)
        {
            // Null or blank input returns null without touching the database.
            string t = (claveOCodigo ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(t)) return null;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand(@"
                SELECT TOP 1 a.IdArticulo, ISNULL(a.Clave,'') AS Clave,
                       ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre
                FROM dbo.Articulos a
                WHERE ISNULL(a.Activo,1) = 1
                  AND (LTRIM(RTRIM(ISNULL(a.Clave,''))) = @t OR LTRIM(RTRIM(ISNULL(a.CodigoBarras,''))) = @t)", cnn))
            {
                // The comparison trims the stored values, but @t is already trimmed. A code with
                // surrounding spaces on either side still matches.
                cmd.Parameters.AddWithValue("@t", t);
                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    if (!rd.Read()) return null;
                    // The line is returned with Cantidad 1 and no waste as the default for the
                    // editor.
                    return new RecetaLinea
                    {
                        IdArticuloInsumo = Convert.ToInt32(rd["IdArticulo"]),
                        Clave = rd["Clave"]?.ToString() ?? "",
                        Nombre = rd["Nombre"]?.ToString() ?? "",
                        Cantidad = 1m, MermaPct = 0m
                    };
                }
            }
        }

        /// <summary>
        /// Receta VIGENTE de un PT: la versión activa más alta. null si el artículo no tiene
        /// ninguna receta activa (p. ej. todas se han desactivado — nunca se borran).
        /// </summary>
        public static RecetaCabecera ObtenerRecetaActiva(int idArticuloPT)
        {
            if (idArticuloPT <= 0) return null;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            {
                RecetaCabecera cab = null;
                using (SqlCommand cmd = new SqlCommand(@"
                SELECT TOP 1 r.IdReceta, r.IdArticuloPT, r.Version, ISNULL(r.Nombre,'') AS Nombre,
                       ISNULL(r.RendimientoBase,1) AS RendimientoBase, ISNULL(r.Activa,1) AS Activa,
                       ISNULL(a.Clave,'') AS ClavePT, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS NombrePT
                FROM dbo.RecetasProduccion r
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = r.IdArticuloPT
                WHERE r.IdArticuloPT = @pt AND ISNULL(r.Activa,1) = 1
                ORDER BY r.Version DESC, r.IdReceta DESC", cnn))
                {
                    cmd.Parameters.AddWithValue("@pt", idArticuloPT);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                            cab = new RecetaCabecera
                            {
                                IdReceta = Convert.ToInt32(rd["IdReceta"]),
                                IdArticuloPT = Convert.ToInt32(rd["IdArticuloPT"]),
                                Version = Convert.ToInt32(rd["Version"]),
                                Nombre = rd["Nombre"]?.ToString() ?? "",
                                RendimientoBase = Convert.ToDecimal(rd["RendimientoBase"]),
                                Activa = Convert.ToBoolean(rd["Activa"]),
                                ClavePT = rd["ClavePT"]?.ToString() ?? "",
                                NombrePT = rd["NombrePT"]?.ToString() ?? ""
                            };
                    }
                }
                // With no active header, the detail query is skipped.
                if (cab == null) return null;

                // Without the IdEtapa column, every line gets IdEtapa 0.
                bool hayEtapa = ColExisteDet(cnn, "IdEtapa");
                using (SqlCommand cmd = new SqlCommand(@"
                SELECT d.IdArticuloInsumo, d.IdRecetaSub, ISNULL(d.Cantidad,0) AS Cantidad,
                       ISNULL(d.MermaPct,0) AS MermaPct, ISNULL(d.Orden,0) AS Orden,
                       " + (hayEtapa ? "ISNULL(d.IdEtapa,0)" : "0") + @" AS IdEtapa,
                       ISNULL(a.Clave,'')  AS ClaveIns, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS NombreIns,
                       ISNULL(ap.Clave,'') AS ClaveSub, ISNULL(NULLIF(ap.Nombre,''),ISNULL(ap.Descripcion,'')) AS NombreSub
                FROM dbo.RecetaProduccionDetalle d
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticuloInsumo
                LEFT JOIN dbo.RecetasProduccion rs ON rs.IdReceta = d.IdRecetaSub
                LEFT JOIN dbo.Articulos ap ON ap.IdArticulo = rs.IdArticuloPT
                WHERE d.IdReceta = @r AND (d.IdArticuloInsumo IS NOT NULL OR d.IdRecetaSub IS NOT NULL)
                ORDER BY d.Orden, d.IdDetalle", cnn))
                {
                    cmd.Parameters.AddWithValue("@r", cab.IdReceta);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // A line is a sub-recipe only when the article is NULL and the
                            // sub-recipe is set. If both are present, it is read as an article
                            // line.
                            bool esSub = rd["IdArticuloInsumo"] == DBNull.Value && rd["IdRecetaSub"] != DBNull.Value;
                            cab.Lineas.Add(new RecetaLinea
                            {
                                EsSubReceta = esSub,
                                IdArticuloInsumo = rd["IdArticuloInsumo"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdArticuloInsumo"]),
                                IdRecetaSub = rd["IdRecetaSub"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdRecetaSub"]),
                                Clave = (esSub ? rd["ClaveSub"] : rd["ClaveIns"])?.ToString() ?? "",
                                Nombre = (esSub ? rd["NombreSub"] : rd["NombreIns"])?.ToString() ?? "",
                                Cantidad = Convert.ToDecimal(rd["Cantidad"]),
                                MermaPct = Convert.ToDecimal(rd["MermaPct"]),
                                Orden = Convert.ToInt32(rd["Orden"]),
                                IdEtapa = Convert.ToInt32(rd["IdEtapa"]),
                            });
                        }
                    }
                }
                return cab;
            }
        }

        /// <summary>Todas las versiones de la receta de un PT (historial), con un resumen
        /// de cada una: cuántos renglones tiene, quién la guardó y qué fue lo que se
        /// cambió — esto último sale de la bitácora, que es donde viven los cambios.</summary>
        public static DataTable ListarVersiones(int idArticuloPT)
        {
            DataTable dt = new DataTable();
            if (idArticuloPT <= 0) return dt;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand(@"
                SELECT r.IdReceta,
                       r.Version                                                    AS [Versión],
                       CASE WHEN ISNULL(r.Activa,1) = 1 THEN N'Activa' ELSE N'Inactiva' END AS Estado,
                       r.FechaAlta                                                  AS [Fecha de alta],
                       ISNULL(r.Nombre,'')                                          AS Nombre,
                       ISNULL(r.RendimientoBase,1)                                  AS Rendimiento,
                       (SELECT COUNT(*) FROM dbo.RecetaProduccionDetalle d
                         WHERE d.IdReceta = r.IdReceta
                           AND (d.IdArticuloInsumo IS NOT NULL OR d.IdRecetaSub IS NOT NULL)) AS Renglones,
                       (SELECT COUNT(*) FROM dbo.OrdenesProduccion o WHERE o.IdReceta = r.IdReceta) AS [Órdenes],
                       ISNULL(b.NombreUsuario,'')                                   AS [Guardó],
                       ISNULL(b.Detalle,'')                                         AS Cambios
                FROM dbo.RecetasProduccion r
                OUTER APPLY (SELECT TOP 1 al.NombreUsuario, al.Detalle
                               FROM dbo.AuditLog al
                              WHERE al.Accion = @acc AND al.EntidadTipo = N'RecetaProduccion'
                                AND al.EntidadId = CAST(r.IdReceta AS NVARCHAR(20))
                              ORDER BY al.Id DESC) b
                WHERE r.IdArticuloPT = @pt
                ORDER BY r.Version DESC, r.IdReceta DESC", cnn))
            {
                cmd.Parameters.AddWithValue("@pt", idArticuloPT);
                cmd.Parameters.AddWithValue("@acc", "RecetaProduccionVersion");
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        /// <summary>Renglones de una versión en concreto (solo lectura, para revisarla
        /// sin cargarla en el editor).</summary>
        public static DataTable DetalleVersion(int idReceta)
        {
            DataTable dt = new DataTable();
            if (idReceta <= 0) return dt;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            {
                // The stage name is shown only when both the column and the stages table exist.
                // Otherwise the Etapa column is an empty string, so the table's shape stays the
                // same.
                bool hayEtapa = ColExisteDet(cnn, "IdEtapa") && EtapasProduccionService.TablaExiste();
                using (SqlCommand cmd = new SqlCommand($@"
                SELECT CASE WHEN d.IdArticuloInsumo IS NULL THEN N'Sub-receta' ELSE N'Insumo' END AS Tipo,
                       CASE WHEN d.IdArticuloInsumo IS NULL THEN ISNULL(ap.Clave,'') ELSE ISNULL(a.Clave,'') END AS Clave,
                       CASE WHEN d.IdArticuloInsumo IS NULL
                            THEN ISNULL(NULLIF(ap.Nombre,''),ISNULL(ap.Descripcion,''))
                            ELSE ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) END AS [Insumo o sub-receta],
                       ISNULL(d.Cantidad,0)                                         AS Cantidad,
                       ISNULL(d.MermaPct,0)                                         AS [% Merma],
                       {(hayEtapa ? "ISNULL(e.Nombre,'')" : "CAST('' AS NVARCHAR(1))")} AS Etapa
                FROM dbo.RecetaProduccionDetalle d
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticuloInsumo
                LEFT JOIN dbo.RecetasProduccion rs ON rs.IdReceta = d.IdRecetaSub
                LEFT JOIN dbo.Articulos ap ON ap.IdArticulo = rs.IdArticuloPT{(hayEtapa ? @"
                LEFT JOIN dbo.EtapasProduccion e ON e.IdEtapa = d.IdEtapa" : "")}
                WHERE d.IdReceta = @r AND (d.IdArticuloInsumo IS NOT NULL OR d.IdRecetaSub IS NOT NULL)
                ORDER BY d.Orden, d.IdDetalle", cnn))
                {
                    cmd.Parameters.AddWithValue("@r", idReceta);
                    new SqlDataAdapter(cmd).Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>Busca un producto terminado que tenga receta (para usarlo como sub-receta).</summary>
        public static RecetaLinea BuscarSubReceta(string claveOCodigoPT)
        {
            RecetaLinea pt = BuscarArticulo(claveOCodigoPT);
            if (pt == null) return null;
            int idReceta = ObtenerIdRecetaActiva(pt.IdArticuloInsumo);
            // An article without an active recipe cannot be used as a sub-recipe.
            if (idReceta <= 0) return null;            // ese artículo no tiene receta de producción
            return new RecetaLinea
            {
                EsSubReceta = true,
                IdRecetaSub = idReceta,
                IdArticuloInsumo = 0,
                Clave = pt.Clave,
                Nombre = pt.Nombre,
                Cantidad = 1m,
                MermaPct = 0m
            };
        }

        /// <summary>
        /// Producto terminado de un encabezado de receta. 0 si no existe.
        /// ObtenerIdRecetaActiva recibe el ARTÍCULO; aquí ya se tiene la RECETA, así que
        /// hace falta el camino inverso sin adivinar el PT por la clave.
        /// </summary>
        public static int ObtenerArticuloPTdeReceta(int idReceta)
        {
            if (idReceta <= 0) return 0;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand(
                "SELECT IdArticuloPT FROM dbo.RecetasProduccion WHERE IdReceta=@r", cnn))
            {
                cmd.Parameters.AddWithValue("@r", idReceta);
                object v = cmd.ExecuteScalar();
                // A recipe that does not exist returns 0.
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
        }

        /// <summary>Id de la receta VIGENTE de un PT (versión activa más alta), o 0 si no tiene.</summary>
        public static int ObtenerIdRecetaActiva(int idArticuloPT)
        {
            if (idArticuloPT <= 0) return 0;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlCommand cmd = new SqlCommand(
                @"SELECT TOP 1 IdReceta FROM dbo.RecetasProduccion WHERE IdArticuloPT=@pt AND ISNULL(Activa,1)=1
                  ORDER BY Version DESC, IdReceta DESC", cnn))
            {
                cmd.Parameters.AddWithValue("@pt", idArticuloPT);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
            }
        }

        /// <summary>
        /// Árbol recursivo de la receta VIGENTE (versión activa más nueva) de un PT. null si no
        /// tiene receta. Cada sub-receta se resuelve también a la versión activa de su PT.
        /// </summary>
        public static RecetaNodo ObtenerArbolActivo(int idArticuloPT)
        {
            int idReceta = ObtenerIdRecetaActiva(idArticuloPT);
            if (idReceta <= 0) return null;
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
                return ConstruirNodo(cnn, idReceta, new HashSet<int>());
        }

        /// <summary>
        /// Builds the node for one recipe, using a single connection. The subs are gathered first
        /// because the reader must be closed before the recursion runs new commands.
        /// </summary>
        private static RecetaNodo ConstruirNodo(SqlConnection cnn, int idReceta, HashSet<int> visitados)
        {
            // The visited set holds only the current path, because the id is removed again at the
            // end. A sub-recipe shared by two branches is therefore allowed, and only a true cycle
            // throws.
            if (!visitados.Add(idReceta))
                throw new InvalidOperationException("Ciclo de sub-recetas detectado en la receta de producción.");

            // A missing header or a NULL yield defaults to 1.
            decimal rend;
            using (SqlCommand c = new SqlCommand(
                "SELECT ISNULL(RendimientoBase,1) FROM dbo.RecetasProduccion WHERE IdReceta=@r", cnn))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                object v = c.ExecuteScalar();
                rend = v == null || v == DBNull.Value ? 1m : Convert.ToDecimal(v);
            }

            List<InsumoReceta> insumos = new List<InsumoReceta>();
            List<(int IdRecetaSub, decimal Cant, decimal Merma)> subs = new List<(int, decimal, decimal)>();
            using (SqlCommand c = new SqlCommand(@"
                SELECT IdArticuloInsumo, IdRecetaSub, ISNULL(Cantidad,0) AS Cantidad, ISNULL(MermaPct,0) AS MermaPct
                FROM dbo.RecetaProduccionDetalle WHERE IdReceta=@r ORDER BY Orden, IdDetalle", cnn))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                using (SqlDataReader rd = c.ExecuteReader())
                    while (rd.Read())
                    {
                        decimal cant = Convert.ToDecimal(rd["Cantidad"]), merma = Convert.ToDecimal(rd["MermaPct"]);
                        // A row with neither a positive article nor a positive sub-recipe is
                        // silently skipped.
                        if (rd["IdArticuloInsumo"] != DBNull.Value && Convert.ToInt32(rd["IdArticuloInsumo"]) > 0)
                            insumos.Add(new InsumoReceta(Convert.ToInt32(rd["IdArticuloInsumo"]), cant, merma));
                        else if (rd["IdRecetaSub"] != DBNull.Value && Convert.ToInt32(rd["IdRecetaSub"]) > 0)
                            subs.Add((Convert.ToInt32(rd["IdRecetaSub"]), cant, merma));
                    }
            }

            // Secuencial: una sola conexión, el lector anterior ya está cerrado.
            List<SubReceta> subNodos = new List<SubReceta>();
            foreach (var s in subs)
            {
                // The stored IdRecetaSub may point at an old version. The tree always expands the
                // version of that PT that is active now.
                var nodoSub = ConstruirNodo(cnn, VersionActivaDe(cnn, s.IdRecetaSub), visitados);
                subNodos.Add(new SubReceta(s.Cant, s.Merma, nodoSub));
            }

            // The id is removed after its children are built, so sibling branches can visit it
            // again.
            visitados.Remove(idReceta);
            return new RecetaNodo(rend, insumos, subNodos);
        }

        /// <summary>Versión actualmente activa del PT dueño de una receta dada.</summary>
        private static int VersionActivaDe(SqlConnection cnn, int idReceta)
        {
            using (SqlCommand c = new SqlCommand(@"
                SELECT TOP 1 r2.IdReceta FROM dbo.RecetasProduccion r1
                JOIN dbo.RecetasProduccion r2 ON r2.IdArticuloPT = r1.IdArticuloPT AND ISNULL(r2.Activa,1) = 1
                WHERE r1.IdReceta = @r ORDER BY r2.Version DESC, r2.IdReceta DESC", cnn))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                object v = c.ExecuteScalar();
                // If the PT no longer has an active version, the given recipe is used as it is,
                // rather than dropping the branch.
                return v == null || v == DBNull.Value ? idReceta : Convert.ToInt32(v);
            }
        }

        // ==== Migración del Compuesto a Receta ====

        /// <summary>
        /// Arma una receta NUEVA (no guardada) precargada de los componentes del Compuesto
        /// vigente del PT, para que el usuario pueda revisarla/ajustarla y guardarla. NO
        /// escribe nada: el usuario decide si la guarda. null-safe si el PT no tiene Compuesto.
        /// </summary>
        public static RecetaCabecera SembrarDesdeCompuesto(int idArticuloPT, string clavePT, string nombrePT)
        {
            // The recipe name falls back to the code when the PT name is blank.
            RecetaCabecera cab = new RecetaCabecera
            {
                IdArticuloPT = idArticuloPT,
                ClavePT = clavePT,
                NombrePT = nombrePT,
                Nombre = string.IsNullOrWhiteSpace(nombrePT) ? clavePT : nombrePT,
                RendimientoBase = 1,
                Activa = true
            };
            // Orden starts at 0, the same as the save numbering.
            int orden = 0;
            foreach (ProduccionService.ComponenteInfo c in ProduccionService.ObtenerComponentesPT(idArticuloPT))
                cab.Lineas.Add(new RecetaLinea
                {
                    IdArticuloInsumo = c.IdArticulo,
                    Clave = c.Clave,
                    Nombre = c.Nombre,
                    Cantidad = c.CantidadPorUnidad,
                    MermaPct = 0m,
                    Orden = orden++
                });
            return cab;
        }

        // ==== Guardado ====

        /// <summary>
        /// Guía amigable: si la receta no es válida, lanza <see cref="RecetaInvalidaException"/>
        /// con el mensaje tal cual se le mostrará al usuario — NO una excepción cruda de C#.
        /// </summary>
        private static void Validar(RecetaCabecera cab)
        {
            if (cab == null) throw new ArgumentNullException(nameof(cab));
            if (cab.IdArticuloPT <= 0)
                throw new RecetaInvalidaException("Seleccione el producto terminado de la receta.");
            // RendimientoBase must be greater than zero. It is the base yield that the tree passes
            // on to RecetaNodo.
            if (cab.RendimientoBase <= 0)
                throw new RecetaInvalidaException("El rendimiento base debe ser mayor que cero.");
            // Only lines that the save keeps are counted here. Lines that are later discarded as
            // empty do not let validation pass.
            if (!cab.Lineas.Any(l => ((l.EsSubReceta && l.IdRecetaSub > 0) || l.IdArticuloInsumo > 0) && l.Cantidad > 0))
                throw new RecetaInvalidaException("La receta debe tener al menos un insumo.");
        }

        /// <summary>
        /// Guarda la receta como una VERSIÓN NUEVA: la versión más alta del PT se desactiva y
        /// se crea una nueva con Activa=1 (nunca se borran versiones). Todo en una transacción.
        /// </summary>
        public static ResultadoGuardado GuardarReceta(RecetaCabecera cab)
        {
            // This validates before opening the connection. GuardarRecetaEnTx validates again
            // because it can be called with an external transaction.
            Validar(cab);
            using (SqlConnection cnn = SqlConnectionFactory.OpenNew())
            using (SqlTransaction trx = cnn.BeginTransaction())
            {
                try
                {
                    // Here there is no idVigenteEsperada, so this entry point does not detect
                    // concurrent edits. It only serializes them through the locks.
                    ResultadoGuardado res = GuardarRecetaEnTx(cnn, trx, cab);
                    trx.Commit();
                    return res;
                }
                catch
                {
                    // A failed rollback is swallowed so that the original exception is the one
                    // that propagates.
                    try { trx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Cuerpo de guardado compartido. <paramref name="idVigenteEsperada"/> es el
        /// compare-and-swap optimista: la receta activa que la app vio al editarla. Si en la
        /// BD hay otra distinta — otro usuario la guardó antes —, se lanza
        /// <see cref="RecetaCambioException"/> sin escribir nada, en vez de desactivar su
        /// versión y dejar la receta rota. El <c>UPDLOCK,HOLDLOCK</c> hace que dos usuarios
        /// concurrentes no lean ambos la misma versión activa.
        /// </summary>
        internal static ResultadoGuardado GuardarRecetaEnTx(SqlConnection cnn, SqlTransaction trx, RecetaCabecera cab, int? idVigenteEsperada = null, string notaBitacora = null)
        {
            Validar(cab);

            int idViejo = 0, verVieja = 0;
            using (SqlCommand cur = new SqlCommand(
                @"SELECT TOP 1 IdReceta, Version FROM dbo.RecetasProduccion WITH (UPDLOCK, HOLDLOCK)
                  WHERE IdArticuloPT = @pt AND ISNULL(Activa,1) = 1
                  ORDER BY Version DESC, IdReceta DESC", cnn, trx))
            {
                cur.Parameters.AddWithValue("@pt", cab.IdArticuloPT);
                using (SqlDataReader rd = cur.ExecuteReader())
                    if (rd.Read()) { idViejo = rd.GetInt32(0); verVieja = Convert.ToInt32(rd.GetValue(1)); }
            }
            if (idVigenteEsperada.HasValue && idVigenteEsperada.Value != idViejo)
                throw new RecetaCambioException(
                    "La receta de «" + (string.IsNullOrWhiteSpace(cab.ClavePT) ? cab.NombrePT : cab.ClavePT + " · " + cab.NombrePT) +
                    "» cambió desde que se consultó (otra caja la guardó): no se escribió nada. " +
                    "Vuelva a consultar para ver la receta actual.");

            // Guardar con NINGÚN cambio no crea una versión muda: desactivar la 1 y crear
            // la 2 idéntica dejaría el rastro «se guardó» sin diferencia.
            IxriZo.Core.Produccion.RecetaVersion.Contenido nuevoCont = ContenidoCapturado(cnn, trx, cab);
            // Se lee el contenido VIGENTE antes del UPSERT (después ya no es el vigente).
            IxriZo.Core.Produccion.RecetaVersion.Contenido contViejo =
                idViejo > 0 ? ContenidoGuardado(cnn, trx, idViejo) : null;
            IxriZo.Core.Produccion.RecetaVersion.Accion accion =
                IxriZo.Core.Produccion.RecetaVersion.Decidir(contViejo, nuevoCont);
            // Nothing is written and no audit entry is made. The caller gets the id and version
            // already in force, and cab is pointed back at them.
            if (accion == IxriZo.Core.Produccion.RecetaVersion.Accion.SinCambios)
            {
                cab.IdReceta = idViejo;
                cab.Version = verVieja;
                return new ResultadoGuardado(idViejo, verVieja, verVieja,
                    accion, IxriZo.Core.Produccion.RecetaVersion.MensajeGuardado(accion, verVieja, verVieja));
            }

            int version;
            using (SqlCommand mx = new SqlCommand(
                "SELECT ISNULL(MAX(Version),0)+1 FROM dbo.RecetasProduccion WITH (UPDLOCK, HOLDLOCK) WHERE IdArticuloPT=@pt", cnn, trx))
            {
                mx.Parameters.AddWithValue("@pt", cab.IdArticuloPT);
                version = Convert.ToInt32(mx.ExecuteScalar() ?? 1);
            }

            // This deactivates every active row of the PT, not only idViejo. After the INSERT
            // below, exactly one version of the PT is active.
            using (SqlCommand off = new SqlCommand(
                "UPDATE dbo.RecetasProduccion SET Activa = 0 WHERE IdArticuloPT = @pt AND ISNULL(Activa,1) = 1", cnn, trx))
            {
                off.Parameters.AddWithValue("@pt", cab.IdArticuloPT);
                off.ExecuteNonQuery();
            }

            cab.Version = version;
            using (SqlCommand ins = new SqlCommand($@"
                    INSERT INTO dbo.RecetasProduccion (IdArticuloPT, Version, Nombre, RendimientoBase, Activa, FechaAlta)
                    OUTPUT INSERTED.IdReceta
                    VALUES (@pt, @ver, @nom, @rend, 1, {Configuracion.HorarioSistema.SqlAhora()})", cnn, trx))
            {
                ins.Parameters.AddWithValue("@pt", cab.IdArticuloPT);
                ins.Parameters.AddWithValue("@ver", cab.Version);
                ins.Parameters.AddWithValue("@nom", (object)cab.Nombre ?? DBNull.Value);
                ins.Parameters.AddWithValue("@rend", cab.RendimientoBase);
                cab.IdReceta = Convert.ToInt32(ins.ExecuteScalar());
            }
            cab.Activa = true;

            // IdEtapa is optional in the schema. Without the column, the INSERT omits it and each
            // line's IdEtapa is ignored.
            bool hayEtapa = ColExisteDet(cnn, "IdEtapa", trx);
            int orden = 0;
            // Orden is renumbered 0, 1, 2… over the lines that are actually kept, so the stored
            // Orden never has gaps. Example: lines A, (empty), B are stored as A=0 and B=1.
            // RecetaLinea.Orden is not used here.
            foreach (RecetaLinea l in cab.Lineas)
            {
                // A line counts as a sub-recipe only if it has both the flag and IdRecetaSub > 0.
                // Otherwise it is treated as an article line and needs IdArticuloInsumo > 0.
                bool esSubArt = l.EsSubReceta && l.IdRecetaSub > 0;
                if (!esSubArt && l.IdArticuloInsumo <= 0) continue;   // línea vacía
                if (l.Cantidad <= 0) continue;

                using (SqlCommand cmd = new SqlCommand($@"
                        INSERT INTO dbo.RecetaProduccionDetalle
                            (IdReceta, IdArticuloInsumo, IdRecetaSub, Cantidad, MermaPct, Orden{(hayEtapa ? ", IdEtapa" : "")})
                        VALUES (@r, @ins, @sub, @cant, @merma, @ord{(hayEtapa ? ", @etapa" : "")})", cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@r", cab.IdReceta);
                    // Exactly one of @ins and @sub is non-null on each stored row. The readers
                    // rely on this to tell the line type apart (article present means an input,
                    // otherwise a sub-recipe).
                    cmd.Parameters.AddWithValue("@ins", esSubArt ? (object)DBNull.Value : l.IdArticuloInsumo);
                    cmd.Parameters.AddWithValue("@sub", esSubArt ? (object)l.IdRecetaSub : DBNull.Value);
                    cmd.Parameters.AddWithValue("@cant", l.Cantidad);
                    cmd.Parameters.AddWithValue("@merma", l.MermaPct);
                    cmd.Parameters.AddWithValue("@ord", orden++);
                    if (hayEtapa)
                        cmd.Parameters.AddWithValue("@etapa", l.IdEtapa > 0 ? (object)l.IdEtapa : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }

            // Arrastra las operaciones (etapas de proceso) de la versión anterior a la nueva:
            // en una versión nueva que naciera vacía se perderían.
            if (idViejo > 0)
                CopiarOperaciones(cnn, trx, idViejo, cab.IdReceta);

            int? vAnterior = idViejo > 0 ? (int?)verVieja : null;
            // Qué cambió realmente, no solo «se guardó la versión N»: la bitácora es el único
            // rastro entre dos versiones (son renglones distintos, no campos editados in situ).
            IReadOnlyList<string> cambios = contViejo == null
                ? Array.Empty<string>()
                : IxriZo.Core.Produccion.RecetaVersion.Cambios(contViejo, nuevoCont);
            string detalle = IxriZo.Core.Produccion.RecetaVersion.DetalleBitacora(
                (string.IsNullOrWhiteSpace(cab.ClavePT) ? cab.NombrePT : cab.ClavePT + " · " + cab.NombrePT),
                vAnterior, version, cambios);
            if (!string.IsNullOrWhiteSpace(notaBitacora)) detalle += " " + notaBitacora.Trim();
            // EntidadId is the new IdReceta in invariant culture. ListarVersiones matches on this
            // exact text and on the action "RecetaProduccionVersion", so both must stay in step
            // with that query.
            IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Inventario",
                "RecetaProduccionVersion",
                detalle,
                "RecetaProduccion", cab.IdReceta.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "Info", "RecetasProduccionService.GuardarReceta");

            return new ResultadoGuardado(cab.IdReceta, version, vAnterior, accion,
                IxriZo.Core.Produccion.RecetaVersion.MensajeGuardado(accion, version, vAnterior));
        }

        /// <summary>
        /// Lo que la caja está a punto de guardar, normalizado igual que lo que ya quedó
        /// guardado — sin líneas basura. Los nombres se resuelven igual que en lectura,
        /// para que una versión congele el nombre que la caja vio.
        /// </summary>
        private static IxriZo.Core.Produccion.RecetaVersion.Contenido ContenidoCapturado(SqlConnection cnn, SqlTransaction trx, RecetaCabecera cab)
        {
            var renglones = new List<IxriZo.Core.Produccion.RecetaVersion.Renglon>();
            foreach (RecetaLinea l in cab.Lineas)
            {
                // This filter must match the one in the save loop. Otherwise Decidir would compare
                // different sets of lines.
                bool esSubArt = l.EsSubReceta && l.IdRecetaSub > 0;
                if (!esSubArt && l.IdArticuloInsumo <= 0) continue;   // línea vacía: no es renglón
                if (l.Cantidad <= 0) continue;
                // A sub-recipe is compared by its PT, not by IdRecetaSub. Pointing at a newer
                // version of the same PT does not count as a change.
                int idPt = esSubArt ? PtDeReceta(cnn, trx, l.IdRecetaSub) : 0;
                // A line with no name takes it from the article, or from the sub-recipe's PT. This
                // is the same source ContenidoGuardado reads.
                string nombre = string.IsNullOrWhiteSpace(l.Nombre)
                    ? NombreArticulo(cnn, trx, esSubArt ? idPt : l.IdArticuloInsumo)
                    : l.Nombre;
                renglones.Add(new IxriZo.Core.Produccion.RecetaVersion.Renglon(
                    esSubArt ? 0 : l.IdArticuloInsumo, idPt, l.IdEtapa, l.Cantidad, l.MermaPct, nombre));
            }
            return new IxriZo.Core.Produccion.RecetaVersion.Contenido(
                cab.Nombre ?? string.Empty, cab.RendimientoBase, renglones);
        }

        /// <summary>Contenido de una receta GUARDADA, con los mismos campos normalizados.</summary>
        private static IxriZo.Core.Produccion.RecetaVersion.Contenido ContenidoGuardado(SqlConnection cnn, SqlTransaction trx, int idReceta)
        {
            string nombre = string.Empty; decimal rend = 1m;
            using (SqlCommand c = new SqlCommand(
                "SELECT ISNULL(Nombre,''), ISNULL(RendimientoBase,1) FROM dbo.RecetasProduccion WHERE IdReceta=@r", cnn, trx))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                using (SqlDataReader rd = c.ExecuteReader())
                    if (rd.Read()) { nombre = rd.GetString(0); rend = rd.GetDecimal(1); }
            }
            bool hayEtapa = ColExisteDet(cnn, "IdEtapa", trx);
            var renglones = new List<IxriZo.Core.Produccion.RecetaVersion.Renglon>();
            using (SqlCommand c = new SqlCommand($@"
                SELECT ISNULL(d.IdArticuloInsumo,0), ISNULL(rs.IdArticuloPT,0), {(hayEtapa ? "ISNULL(d.IdEtapa,0)" : "0")},
                       ISNULL(d.Cantidad,0), ISNULL(d.MermaPct,0),
                       COALESCE(NULLIF(a.Nombre,''), a.Descripcion, NULLIF(ap.Nombre,''), ap.Descripcion, '')
                FROM dbo.RecetaProduccionDetalle d
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticuloInsumo
                LEFT JOIN dbo.RecetasProduccion rs ON rs.IdReceta = d.IdRecetaSub
                LEFT JOIN dbo.Articulos ap ON ap.IdArticulo = rs.IdArticuloPT
                WHERE d.IdReceta = @r", cnn, trx))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                using (SqlDataReader rd = c.ExecuteReader())
                    while (rd.Read())
                        renglones.Add(new IxriZo.Core.Produccion.RecetaVersion.Renglon(
                            Convert.ToInt32(rd.GetValue(0)), Convert.ToInt32(rd.GetValue(1)), Convert.ToInt32(rd.GetValue(2)),
                            rd.GetDecimal(3), rd.GetDecimal(4), rd.GetString(5)));
            }
            return new IxriZo.Core.Produccion.RecetaVersion.Contenido(nombre, rend, renglones);
        }

        private static string NombreArticulo(SqlConnection cnn, SqlTransaction trx, int idArticulo)
        {
            if (idArticulo <= 0) return string.Empty;
            using (SqlCommand c = new SqlCommand("SELECT COALESCE(NULLIF(Nombre,''), Descripcion, '') FROM dbo.Articulos WHERE IdArticulo=@a", cnn, trx))
            {
                c.Parameters.AddWithValue("@a", idArticulo);
                return c.ExecuteScalar() as string ?? string.Empty;
            }
        }

        private static int PtDeReceta(SqlConnection cnn, SqlTransaction trx, int idReceta)
        {
            using (SqlCommand c = new SqlCommand("SELECT IdArticuloPT FROM dbo.RecetasProduccion WHERE IdReceta=@r", cnn, trx))
            {
                c.Parameters.AddWithValue("@r", idReceta);
                object o = c.ExecuteScalar();
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Copia TODAS las operaciones (etapas) de una receta a otra, sin listar columnas:
        /// la tabla de operaciones crecerá y la copia no debe tener que repetir su esquema.
        /// </summary>
        private static void CopiarOperaciones(SqlConnection cnn, SqlTransaction trx, int idOrigen, int idDestino)
        {
            var cols = new List<string>();
            // Identity, computed and rowversion columns, IdReceta and RowGuid are left out. Those
            // are either generated by the server or replaced by @dest.
            using (SqlCommand q = new SqlCommand(@"
                SELECT c.name FROM sys.columns c
                WHERE c.object_id = OBJECT_ID(N'dbo.RecetaOperaciones') AND c.is_identity = 0 AND c.is_computed = 0
                  AND c.name <> N'IdReceta' AND TYPE_NAME(c.system_type_id) NOT IN (N'timestamp', N'rowversion')
                  AND c.name <> N'RowGuid'
                ORDER BY c.column_id", cnn, trx))
            using (SqlDataReader rd = q.ExecuteReader())
                while (rd.Read()) cols.Add(rd.GetString(0));
            // With no columns found, OBJECT_ID returned NULL, meaning the table does not exist,
            // and nothing is copied.
            if (cols.Count == 0) return;   // esta BD no tiene la tabla de operaciones

            // Names are wrapped in brackets so that column names with reserved words or spaces
            // still work.
            string listado = string.Join(", ", cols.Select(x => "[" + x + "]"));
            using (SqlCommand cmd = new SqlCommand(
                $"INSERT INTO dbo.RecetaOperaciones (IdReceta, {listado}) SELECT @dest, {listado} FROM dbo.RecetaOperaciones WHERE IdReceta = @orig", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@dest", idDestino);
                cmd.Parameters.AddWithValue("@orig", idOrigen);
                cmd.ExecuteNonQuery();
            }
        }

        private static bool ColExisteDet(SqlConnection cnn, string col, SqlTransaction trx = null)
        {
            try
            {
                using (SqlCommand c = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.RecetaProduccionDetalle',@c) IS NULL THEN 0 ELSE 1 END", cnn, trx))
                {
                    c.Parameters.AddWithValue("@c", col);
                    // COL_LENGTH returns NULL both for a missing column and for a missing table.
                    // Either way the result is false.
                    return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        // ==== Versiones ====

        /// <summary>
        /// Resultado de guardar una receta: la receta y versión que quedaron vigentes, la
        /// versión anterior (si la hubo), la acción decidida y el mensaje para el usuario.
        /// </summary>
        public sealed record ResultadoGuardado(
            int IdReceta, int Version, int? VersionAnterior,
            IxriZo.Core.Produccion.RecetaVersion.Accion Accion, string Mensaje);

        /// <summary>
        /// Alguien más guardó esta misma receta entre que la app la consultó y que intentó
        /// guardar: el compare-and-swap optimista rechazó el guardado. El formulario la atrapa
        /// y la convierte en un mensaje accionable en vez de un error genérico.
        /// </summary>
        public sealed class RecetaCambioException : InvalidOperationException
        {
            public RecetaCambioException(string mensaje) : base(mensaje) { }
        }

        /// <summary>
        /// La receta capturada no es válida (sin PT, rendimiento en cero, sin insumos).
        /// El formulario la atrapa y muestra su mensaje: mensaje de guía, nunca una
        /// excepción cruda de C#.
        /// </summary>
        public sealed class RecetaInvalidaException : InvalidOperationException
        {
            public RecetaInvalidaException(string mensaje) : base(mensaje) { }
        }
    }
}
