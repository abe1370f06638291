using System;
using System.Collections.Generic;

namespace IxriZo.Consultas
{
    /// <summary>Generador de SQL para rotación de artículos.</summary>
    public static class RotacionSql
    {
        /// <summary>
        /// Nombre de un agrupador, como aparece en los mensajes.
        /// </summary>
        public static string NombreAgrupador(Agrupador a) => a switch
        {
            Agrupador.Categoria => "Categoría",
            Agrupador.Familia => "Familia",
            Agrupador.Subfamilia => "Subfamilia",
            Agrupador.Tipo => "Tipo",
            Agrupador.Proveedor => "Proveedor",
            _ => "Artículo",
        };

        /// <summary>
        /// Etiqueta que aparece en la agrupación.
        ///
        /// Sin grupo sale «(Sin …)»; un grupo que no está en el catálogo se indica con su id.
        /// </summary>
        public static string EtiquetaGrupo(Agrupador a, object? grupoId, string? nombre)
        {
            // DBNull is checked as well as null because grupoId comes directly from a data reader.
            if (grupoId == null || grupoId is DBNull)
                return a switch
                {
                    Agrupador.Categoria => "(Sin categoría)",
                    Agrupador.Familia => "(Sin familia)",
                    Agrupador.Subfamilia => "(Sin subfamilia)",
                    Agrupador.Tipo => "(Sin tipo)",
                    Agrupador.Proveedor => "(Sin proveedor)",
                    _ => "",
                };
            // A name that is only whitespace is treated as no name, so the id message shows
            // instead of a blank label.
            if (!string.IsNullOrWhiteSpace(nombre)) return nombre.Trim();
            return $"({NombreAgrupador(a)} {grupoId}: no está en el catálogo)";
        }

        /// <summary>
        /// Columna por la que se agrupa. Todas viven en Articulos, así que el reporte hace un
        /// solo pase sobre tabla, sin armar participaciones.
        /// </summary>
        private static string ClaveGrupo(Agrupador a) => a switch
        {
            Agrupador.Categoria => "ar.IdCategoria",
            Agrupador.Familia => "ar.IdFamilia",
            Agrupador.Subfamilia => "ar.IdSubfamilia",
            Agrupador.Proveedor => "ar.IdProveedor",
            // Tipo es texto libre: en blanco y NULL son el mismo grupo, y "Uniforme" y
            // "UNIFORME" no deben partirse en dos.
            Agrupador.Tipo => "UPPER(NULLIF(LTRIM(RTRIM(ar.Tipo)), N''))",
            _ => throw new ArgumentOutOfRangeException(nameof(a)),
        };

        /// <summary>Columna del nombre del grupo y su cruce, según los catálogos que existan.</summary>
        private static (string Cruce, string Nombre) NombreGrupo(Opciones o, Agrupador a) => a switch
        {
            Agrupador.Categoria => ("""

                OUTER APPLY (SELECT TOP (1) c.Nombre FROM dbo.Categorias c
                             WHERE c.IdCategoria = ar.IdCategoria ORDER BY c.Nombre) gn
                """, "gn.Nombre"),
            Agrupador.Familia => ("""

                OUTER APPLY (SELECT TOP (1) f.Nombre FROM dbo.Familias f
                             WHERE f.IdFamilia = ar.IdFamilia ORDER BY f.Nombre) gn
                """, "gn.Nombre"),
            Agrupador.Subfamilia => o.TieneSubfamiliaDeFamilia
                ? ("""

                    OUTER APPLY (SELECT TOP (1) s.Nombre + ISNULL(N' (' + f.Nombre + N')', N'') AS Nombre
                                 FROM dbo.SubFamilias s
                                 OUTER APPLY (SELECT TOP (1) f1.Nombre FROM dbo.Familias f1
                                              WHERE f1.IdFamilia = s.IdFamilia ORDER BY f1.Nombre) f
                                 WHERE s.IdSubFamilia = ar.IdSubfamilia ORDER BY s.Nombre) gn
                    """, "gn.Nombre")
                : ("""

                    OUTER APPLY (SELECT TOP (1) s.Nombre FROM dbo.SubFamilias s
                                 WHERE s.IdSubFamilia = ar.IdSubfamilia ORDER BY s.Nombre) gn
                    """, "gn.Nombre"),
            Agrupador.Proveedor => ("""

                OUTER APPLY (SELECT TOP (1) p.Nombre FROM dbo.Proveedores p
                             WHERE p.IdProveedor = ar.IdProveedor ORDER BY p.Nombre) gn
                """, "gn.Nombre"),
            Agrupador.Tipo => ("", "NULLIF(LTRIM(RTRIM(ar.Tipo)), N'')"),
            _ => throw new ArgumentOutOfRangeException(nameof(a)),
        };

        /// <summary>
        /// Resuelve columnas y piezas. No toca Existencias: ese subconjunto llega ya armado
        /// en <see cref="Filtros"/>.
        /// </summary>
        public static Opciones Resolver(Microsoft.Data.SqlClient.SqlConnection cnn)
        {
            // The base flags go first because ResolverAgrupadores only fills the grouping flags on
            // the object created here.
            var o = ResolverBase(cnn);
            ResolverAgrupadores(cnn, o);
            return o;
        }

        /// <summary>
        /// Cuáles rubros puede agrupar esta base, según sus columnas y catálogos.
        /// </summary>
        private static void ResolverAgrupadores(Microsoft.Data.SqlClient.SqlConnection cnn, Opciones o)
        {
            const string sql = """
                SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdCategoria')   IS NOT NULL
                             AND COL_LENGTH('dbo.Categorias','IdCategoria')  IS NOT NULL
                             AND COL_LENGTH('dbo.Categorias','Nombre')       IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.Articulos','IdFamilia')     IS NOT NULL
                             AND COL_LENGTH('dbo.Familias','IdFamilia')      IS NOT NULL
                             AND COL_LENGTH('dbo.Familias','Nombre')         IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.Articulos','IdSubfamilia')  IS NOT NULL
                             AND COL_LENGTH('dbo.SubFamilias','IdSubFamilia') IS NOT NULL
                             AND COL_LENGTH('dbo.SubFamilias','Nombre')      IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.SubFamilias','IdFamilia')   IS NOT NULL
                             AND COL_LENGTH('dbo.Familias','IdFamilia')      IS NOT NULL
                             AND COL_LENGTH('dbo.Familias','Nombre')         IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.Articulos','Tipo')          IS NOT NULL THEN 1 ELSE 0 END,
                       CASE WHEN COL_LENGTH('dbo.Articulos','IdProveedor')   IS NOT NULL
                             AND COL_LENGTH('dbo.Proveedores','IdProveedor') IS NOT NULL
                             AND COL_LENGTH('dbo.Proveedores','Nombre')      IS NOT NULL THEN 1 ELSE 0 END
                """;
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
            using var rd = cmd.ExecuteReader();
            // With no row the grouping flags stay false, so only Articulo remains available.
            if (!rd.Read()) return;
            o.TieneArtCategoria = rd.GetInt32(0) == 1;
            o.TieneArtFamilia = rd.GetInt32(1) == 1;
            o.TieneArtSubfamilia = rd.GetInt32(2) == 1;
            // The "subfamilia (familia)" form needs subfamily grouping to be possible too;
            // otherwise the flag stays false even if SubFamilias.IdFamilia exists.
            o.TieneSubfamiliaDeFamilia = o.TieneArtSubfamilia && rd.GetInt32(3) == 1;
            o.TieneArtTipo = rd.GetInt32(4) == 1;
            o.TieneArtProveedor = rd.GetInt32(5) == 1;
        }

        /// <summary>
        /// TieneMovAlmacen already requires the table to exist, so PuedeAcotarVentaPorAlmacen also
        /// depends on TieneMovInv.
        /// </summary>
        private static Opciones ResolverBase(Microsoft.Data.SqlClient.SqlConnection cnn) => new()
        {
            TieneActivo = ReporteFiltros.ColExiste(cnn, "Articulos", "Activo"),
            TieneManejaInventario = ReporteFiltros.ColExiste(cnn, "Articulos", "ManejaInventario"),
            TieneCostoArticulo = ReporteFiltros.ColExiste(cnn, "Articulos", "Costo"),
            TieneCostoPromedio = ReporteFiltros.ColExiste(cnn, "Existencias", "CostoPromedio"),
            TieneCapasCosto = CostoPepsSql.Disponible(cnn),
            TieneMovInv = ReporteFiltros.TablaExiste(cnn, "movimientos_inventario"),
            TieneMovAlmacen = ReporteFiltros.TablaExiste(cnn, "movimientos_inventario")
                && ReporteFiltros.ColExiste(cnn, "movimientos_inventario", "id_almacen"),
            TieneVentaTienda = ReporteFiltros.ColExiste(cnn, "Ventas", "IdTienda"),
            TienePiezas = PiezasVendidasSql.UsarVista(cnn),
        };

        /// <summary>
        /// Acota las líneas de la venta al almacén lógico del movimiento. Vale tanto en el
        /// modo nuevo (corta pv, y por ello toda la rotación) como en el fallback (corta dv).
        /// </summary>
        private static string ExistsAlmacenDeLaVenta(Opciones o, Filtros f, string articulo = "pv")
        {
            // Without movimientos_inventario.id_almacen, or with no almacén chosen, sales are not
            // narrowed, and the report counts sales from every almacén.
            if (!o.PuedeAcotarVentaPorAlmacen || f.AlmacenMovimiento.Length <= 0) return "";
            // The default "pv" suits the vista path; the fallback passes "dv" because pv does not
            // exist there.
            return $"""

                  AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mv
                               WHERE mv.id_documento = v.IdVenta
                                 AND mv.id_articulo  = {articulo}.IdArticulo
                                 AND mv.origen_documento LIKE '%Venta%'{f.AlmacenMovimiento})
                """;
        }

        private static string TiendaDeLaVenta(Opciones o, Filtros f) =>
            o.TieneVentaTienda ? f.TiendaVenta : "";

        // -------------------------------------------------------------------------
        // Generadores
        // -------------------------------------------------------------------------

        public static string Rotacion(Opciones o, Filtros f, bool soloConExistencia)
        {
            // The row filter is added after the OR, so it narrows to rows with stock even if they
            // sold in the period.
            var soloConExis = soloConExistencia ? " AND ISNULL(ex.Existencia,0) <> 0" : "";

            // Ventas acotadas a la tienda en que se hicieron.
            if (!PiezasVendidasSql.VistaHabilitada)
                return $"""

                    ;WITH Ex AS (
                        SELECT e.IdArticulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
                        FROM dbo.Existencias e WHERE 1=1{f.AlmacenExistencias} GROUP BY e.IdArticulo ),
                    Vend AS (
                        SELECT dv.IdArticulo, SUM(dv.Cantidad) AS Vendido
                        FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < @hastaExc{TiendaDeLaVenta(o, f)}{ExistsAlmacenDeLaVenta(o, f, "dv")}
                        GROUP BY dv.IdArticulo )
                    SELECT ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Artículo,
                           CAST(ISNULL(ex.Existencia,0) AS decimal(18,2)) AS Existencia,
                           CAST(ISNULL(vd.Vendido,0) AS decimal(18,2)) AS Vendido
                    FROM dbo.Articulos ar
                    LEFT JOIN Ex ex ON ex.IdArticulo = ar.IdArticulo
                    LEFT JOIN Vend vd ON vd.IdArticulo = ar.IdArticulo
                    WHERE (ISNULL(ex.Existencia,0) <> 0 OR ISNULL(vd.Vendido,0) <> 0){soloConExis}
                    ORDER BY vd.Vendido DESC
                    """;

            // The Vend columns TotalPiezas and PiezasEnCombos come from
            // PiezasVendidasSql.ColumnasNuevas over what Unir joins, and the outer SELECT reads
            // them by name.
            var componentesPiezas = PiezasVendidasSql.Unir(o.TienePiezas, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad");

            return $"""

                ;WITH Ex AS (
                    SELECT e.IdArticulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
                    FROM dbo.Existencias e WHERE 1=1{f.AlmacenExistencias} GROUP BY e.IdArticulo ),
                Vend AS (
                    SELECT pv.IdArticulo, {PiezasVendidasSql.ColumnasNuevas("pv")}
                    FROM dbo.DetalleVentas dv {componentesPiezas}
                    JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                    WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < @hastaExc AND {PiezasVendidasSql.SoloMercancia("pv")}{TiendaDeLaVenta(o, f)}{ExistsAlmacenDeLaVenta(o, f)}
                    GROUP BY pv.IdArticulo )
                SELECT ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Artículo,
                       CAST(ISNULL(ex.Existencia,0) AS decimal(18,2)) AS Existencia,
                       CAST(ISNULL(vd.TotalPiezas,0) AS decimal(18,2)) AS Vendido,
                       CAST(ISNULL(vd.PiezasEnCombos,0) AS decimal(18,2)) AS [En combos]
                FROM dbo.Articulos ar
                LEFT JOIN Ex ex ON ex.IdArticulo = ar.IdArticulo
                LEFT JOIN Vend vd ON vd.IdArticulo = ar.IdArticulo
                WHERE (ISNULL(ex.Existencia,0) <> 0 OR ISNULL(vd.TotalPiezas,0) <> 0){soloConExis}
                ORDER BY vd.TotalPiezas DESC
                """;
        }

        /// <summary>
        /// <param name="soloGruposSinVenta">
        /// Salta un artículo cuando algún artículo de su rubro se vendió dentro del plazo.
        /// </param>
        /// </summary>
        public static string SinRotacion(Opciones o, Filtros f, bool incluirNuncaVendidos,
                                         bool soloConExistencia,
                                         Agrupador agrupador = Agrupador.Articulo,
                                         bool soloGruposSinVenta = false)
        {
            // This fails before any SQL is built, so a caller never gets a query that names a
            // column or catalogue the base lacks.
            if (!o.Disponible(agrupador))
                throw new InvalidOperationException(
                    "Esta base no permite ver «Productos que no se venden» por "
                    + NombreAgrupador(agrupador).ToLowerInvariant() + ".");

            // El subconjunto del catálogo y el de existencias se resuelven aparte (ReporteFiltros)
            // y se pasan ya armados: si esta clase resolviera el suyo, cada cuál llegaría a un
            // resultado distinto para la misma base.
            string whereExis = f.AlmacenExistencias;
            string whereUV = f.AlmacenCapas;
            // ISNULL(...,1) treats an article with NULL Activo or ManejaInventario as active and
            // stocked, so only an explicit 0 leaves it out.
            var filArt = (o.TieneActivo ? " AND ISNULL(ar.Activo,1)=1" : "")
                       + (o.TieneManejaInventario ? " AND ISNULL(ar.ManejaInventario,1)=1" : "")
                       + f.CatalogoArticulo;

            // Columnas de agrupación: solo se agregan a la proyección cuando el agrupador no es
            // Artículo, para que el modo por artículo siga saliendo idéntico a antes.
            //
            // GrupoVivo saca, con la misma antigüedad, los grupos que SÍ se movieron dentro
            // del plazo, para excluirlos del reporte.
            string selGrupo = "";        // columnas extra del Art
            // cruceGrupo starts with a newline, so it can be pasted right after the ctePeps join.
            string cruceGrupo = "";      // OUTER APPLY del nombre
            string gcolA = "";           // ,q.GrupoId, q.Grupo
            string cteGrupoVivo = "";
            string exclusionGrupo = "";
            if (agrupador != Agrupador.Articulo)
            {
                var clave = ClaveGrupo(agrupador);
                var (cruce, nombre) = NombreGrupo(o, agrupador);
                // GrupoId and Grupo are only projected in grouped mode; per-article output keeps
                // its columns.
                selGrupo = $",\n           {clave} AS GrupoId, {nombre} AS Grupo";
                cruceGrupo = cruce;
                gcolA = ",\n       q.GrupoId, q.Grupo";

                if (soloGruposSinVenta)
                {
                    // This uses the same @dias cutoff and the same filArt as the Art CTE, so a
                    // group counts as live only through articles that the report itself could
                    // list.
                    cteGrupoVivo = $"""

                        GrupoVivo AS (
                            SELECT DISTINCT {clave} AS GrupoId
                            FROM dbo.Articulos ar
                            JOIN UV uv ON uv.IdArticulo = ar.IdArticulo
                            WHERE uv.FechaUltimaVenta >= DATEADD(DAY, -@dias, CAST({Configuracion.HorarioSistema.SqlAhora()} AS date)){filArt} ),
                        """;
                    // Two NULL GrupoId values never compare equal with "=", so the IS NULL pair is
                    // needed to treat "without group" as a group that can also be live.
                    exclusionGrupo = $"""

                          AND NOT EXISTS (SELECT 1 FROM GrupoVivo gv
                                           WHERE gv.GrupoId = {clave} OR (gv.GrupoId IS NULL AND {clave} IS NULL))
                        """;
                }
            }

            // Que la existencia sea el total a nivel artículo. CostoPromedio es por almacén:
            // se toma el del almacén con más existencia.
            var cteEx = o.TieneCostoPromedio
                ? $"""
                    ExRank AS (
                        SELECT e.IdArticulo, e.CostoPromedio,
                               SUM(ISNULL(e.Existencia,0)) OVER (PARTITION BY e.IdArticulo) AS ExistenciaTotal,
                               ROW_NUMBER() OVER (PARTITION BY e.IdArticulo
                                                  ORDER BY e.Existencia DESC, e.IdAlmacen) AS rn
                        FROM dbo.Existencias e WHERE 1=1{whereExis} ),
                    Ex AS (
                        SELECT IdArticulo, ExistenciaTotal AS Existencia, CostoPromedio
                        FROM ExRank WHERE rn = 1 ),
                    """
                : $"""
                    Ex AS (
                        SELECT e.IdArticulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
                        FROM dbo.Existencias e WHERE 1=1{whereExis} GROUP BY e.IdArticulo ),
                    """;

            var listaCosto = new List<string>();
            // NULLIF lets a zero CostoPromedio fall through to ar.Costo. Example: CostoPromedio 0
            // and Costo 12.50 gives 12.50; both missing gives 0.
            if (o.TieneCostoPromedio) listaCosto.Add("NULLIF(ex.CostoPromedio,0)");
            if (o.TieneCostoArticulo) listaCosto.Add("ar.Costo");
            // The trailing 0 keeps COALESCE from returning NULL, so ValorInmovilizado is never
            // NULL when the existencia is known.
            listaCosto.Add("0");
            // COALESCE is used only when CostoPromedio is in the list; otherwise the list would
            // hold one or two items and ISNULL or the literal 0 is enough.
            var costoPromedio = o.TieneCostoPromedio
                ? "COALESCE(" + string.Join(", ", listaCosto) + ")"
                : o.TieneCostoArticulo ? "ISNULL(ar.Costo,0)" : "0";

            var cteCapas = o.TieneCapasCosto ? CostoPepsSql.CtePorArticulo("Peps", whereUV) + "," : "";
            var ctePeps = o.TieneCapasCosto ? "\n    LEFT JOIN Peps pp ON pp.IdArticulo = ar.IdArticulo" : "";
            // Capas that exist but yield 0 fall back to the average cost; with no capas both sides
            // are the same expression, so CostoPeps equals CostoUnit.
            var costoPeps = $"COALESCE(NULLIF({(o.TieneCapasCosto ? "pp.CostoPeps" : costoPromedio)}, 0), {costoPromedio})";
            // This filters on the already-rounded q.Existencia, so a stock that rounds to 0.00 at
            // two decimals is dropped.
            var soloConExis = soloConExistencia ? " WHERE q.Existencia <> 0" : "";

            // Nunca vendidos: la última venta se busca en TODO el histórico, no dentro del
            // período. Lo que no aparece en ninguna venta desde siempre está parado.
            var dias = incluirNuncaVendidos ? "uv.FechaUltimaVenta IS NULL OR " : "";

            // UV has no date range, so FechaUltimaVenta is the last sale in the whole history.
            // Cancelled sales are skipped.
            string cteUV;
            // Both branches leave the trailing comma and the leading ";WITH", because UV always
            // opens the CTE list.
            if (!PiezasVendidasSql.VistaHabilitada)
                cteUV = $"""

                    ;WITH UV AS (
                        SELECT dv.IdArticulo, MAX(v.Fecha) AS FechaUltimaVenta
                        FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0)=0{TiendaDeLaVenta(o, f)}{ExistsAlmacenDeLaVenta(o, f, "dv")}
                        GROUP BY dv.IdArticulo ),
                    """;
            else
            {
                // The same pieces as Rotacion, so "last sale" counts an article sold inside a
                // combo the same way Rotacion does.
                var componentesPiezas = PiezasVendidasSql.Unir(o.TienePiezas, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad");
                cteUV = $"""

                    ;WITH UV AS (
                        SELECT pv.IdArticulo, MAX(v.Fecha) AS FechaUltimaVenta
                        FROM dbo.DetalleVentas dv {componentesPiezas}
                        JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0)=0{TiendaDeLaVenta(o, f)}{ExistsAlmacenDeLaVenta(o, f)}
                        GROUP BY pv.IdArticulo ),
                    """;
            }

            // The CTE order matters: GrupoVivo reads UV, and Art reads UV, Ex, Peps and GrupoVivo,
            // so each must be declared before it is used.
            return $"""
                {cteUV}
                {cteEx}
                {cteCapas}{cteGrupoVivo}
                Art AS (
                    SELECT ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS Articulo,
                           uv.FechaUltimaVenta AS UltimaVenta,
                           CASE WHEN uv.FechaUltimaVenta IS NULL THEN NULL
                                ELSE DATEDIFF(DAY, uv.FechaUltimaVenta, CAST({Configuracion.HorarioSistema.SqlAhora()} AS date)) END AS DiasSinVenta,
                           CAST(ISNULL(ex.Existencia,0) AS decimal(18,2)) AS Existencia,
                           CAST({costoPromedio} AS decimal(18,4)) AS CostoUnit,
                           CAST({costoPeps} AS decimal(18,4)) AS CostoPeps{selGrupo}
                    FROM dbo.Articulos ar
                    LEFT JOIN UV uv ON uv.IdArticulo = ar.IdArticulo
                    LEFT JOIN Ex ex ON ex.IdArticulo = ar.IdArticulo{ctePeps}{cruceGrupo}
                    WHERE ({dias}uv.FechaUltimaVenta < DATEADD(DAY, -@dias, CAST({Configuracion.HorarioSistema.SqlAhora()} AS date))){filArt}{exclusionGrupo} )
                SELECT q.Clave, q.Articulo, q.UltimaVenta, q.DiasSinVenta, q.Existencia, q.CostoUnit,
                       CAST(q.Existencia * q.CostoUnit AS decimal(18,2)) AS ValorInmovilizado,
                       q.CostoPeps,
                       CAST(q.Existencia * q.CostoPeps AS decimal(18,2)) AS [ValorInmovilizado PEPS]{gcolA}
                FROM Art q{soloConExis}
                ORDER BY ValorInmovilizado DESC, DiasSinVenta DESC
                """;
        }

        /// <summary>"Baja rotación": nunca se vendió, o su última venta es anterior a la fecha de inicio.</summary>
        public static string BajaRotacionCuerpo(bool acotarExistenciaPorTienda, bool conPiezas)
        {
            // The caller's conPiezas may be overridden by PiezasVendidasSql.Habilitada, so the
            // function body follows that setting.
            conPiezas = PiezasVendidasSql.Habilitada(conPiezas);
            var exCte = acotarExistenciaPorTienda
                ? """
                    WITH Ex AS (
                        SELECT e.IdArticulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
                        FROM dbo.Existencias e
                        LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
                        WHERE @IdTienda IS NULL OR al.IdTienda = @IdTienda
                        GROUP BY e.IdArticulo ),
                    """
                : """
                    WITH Ex AS (
                        SELECT e.IdArticulo, SUM(ISNULL(e.Existencia,0)) AS Existencia
                        FROM dbo.Existencias e
                        GROUP BY e.IdArticulo ),
                    """;

            var uvCte = conPiezas
                ? """
                    UV AS (
                        SELECT pv.IdArticulo, MAX(v.Fecha) AS UltimaVenta
                        FROM dbo.vw_PiezasVendidas pv
                        JOIN dbo.Ventas v ON v.IdVenta = pv.IdVenta
                        WHERE ISNULL(v.Cancelada,0) = 0
                          AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
                        GROUP BY pv.IdArticulo )
                    """
                : """
                    UV AS (
                        SELECT dv.IdArticulo, MAX(v.Fecha) AS UltimaVenta
                        FROM dbo.DetalleVentas dv
                        JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0) = 0
                          AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
                        GROUP BY dv.IdArticulo )
                    """;

            // exCte ends with a comma and uvCte has none, so this concatenation forms a single
            // WITH list followed by the SELECT.
            return exCte + uvCte + """

                    SELECT a.Clave AS Clave, a.Nombre AS Nombre,
                           ISNULL(ex.Existencia, 0) AS Existencia,
                           uv.UltimaVenta AS UltimaVenta
                    FROM dbo.Articulos a
                    LEFT JOIN Ex ex ON ex.IdArticulo = a.IdArticulo
                    LEFT JOIN UV uv ON uv.IdArticulo = a.IdArticulo
                    WHERE (@IdCategoria  IS NULL OR a.IdCategoria  = @IdCategoria)
                      AND (@IdFamilia    IS NULL OR a.IdFamilia    = @IdFamilia)
                      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
                      AND (uv.UltimaVenta IS NULL OR uv.UltimaVenta < @FechaInicio)
                """;
        }

        /// <summary>
        /// The body is placed inside RETURNS TABLE AS RETURN( ... ), so it must be a single
        /// statement with no leading ";"; BajaRotacionCuerpo starts with "WITH".
        /// </summary>
        public static string CrearBajaRotacion(bool acotarExistenciaPorTienda, bool conPiezas)
            => "CREATE OR ALTER FUNCTION dbo.fn_reporte_articulos_baja_rotacion\n"
             + "    (@FechaInicio DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)\n"
             + "RETURNS TABLE AS RETURN\n(" + BajaRotacionCuerpo(acotarExistenciaPorTienda, conPiezas) + "\n);";

        // -------------------------------------------------------------------------
        // Tipos
        // -------------------------------------------------------------------------

        /// <summary>
        /// Por qué eje, de entre los que tiene la misma tabla, se reparte la rotación.
        ///
        /// Cada grupo sale de una columna de Articulos, así que los artículos no se mezclan y
        /// nada se cuenta dos veces.
        /// </summary>
        public enum Agrupador
        {
            /// <summary>
            /// Articulo = 0 is the default value and is the only one that has no ClaveGrupo;
            /// ClaveGrupo and NombreGrupo throw for it.
            /// </summary>
            Articulo = 0,
            Categoria,
            Familia,
            Subfamilia,
            Tipo,
            Proveedor,
        }

        /// <summary>
        /// Columnas y piezas no son del catálogo: dependen de los objetos de la base que se
        /// abrió.
        /// </summary>
        public sealed class Opciones
        {
            public bool TieneActivo { get; set; }
            public bool TieneManejaInventario { get; set; }
            public bool TieneCostoArticulo { get; set; }
            public bool TieneCostoPromedio { get; set; }
            public bool TieneCapasCosto { get; set; }
            public bool TieneMovInv { get; set; }
            public bool TieneMovAlmacen { get; set; }
            public bool TieneVentaTienda { get; set; }
            public bool TienePiezas { get; set; }

            /// <summary>
            /// Las líneas se acotan por «origen_documento LIKE '%Venta%'» y por el almacén del
            /// movimiento; para ello hacen falta movimientos_inventario y su columna id_almacen.
            /// </summary>
            public bool PuedeAcotarVentaPorAlmacen => TieneMovInv && TieneMovAlmacen;

            // Rubros por los que se puede agrupar.
            public bool TieneArtCategoria { get; set; }
            public bool TieneArtFamilia { get; set; }
            public bool TieneArtSubfamilia { get; set; }
            /// <summary>SubFamilias tiene IdFamilia: entonces el nombre lleva «subfamilia (familia)».</summary>
            public bool TieneSubfamiliaDeFamilia { get; set; }
            /// <summary>Hay columna Tipo en Articulos, y con eso siempre hay Tipos para agrupar.</summary>
            public bool TieneArtTipo { get; set; }
            public bool TieneArtProveedor { get; set; }

            /// <summary>Artículo lo tiene toda base; el resto depende de su columna y su catálogo.</summary>
            public bool Disponible(Agrupador a) => a switch
            {
                Agrupador.Articulo => true,
                Agrupador.Categoria => TieneArtCategoria,
                Agrupador.Familia => TieneArtFamilia,
                Agrupador.Subfamilia => TieneArtSubfamilia,
                Agrupador.Tipo => TieneArtTipo,
                Agrupador.Proveedor => TieneArtProveedor,
                _ => false,
            };
        }

        /// <summary>
        /// Subconjuntos de existencias ya resueltos por <see cref="ReporteFiltros"/>.
        /// </summary>
        public sealed class Filtros
        {
            /// <summary>En <c>dbo.Existencias</c>: «» o «AND e.IdAlmacen IN (…)».</summary>
            public string AlmacenExistencias { get; init; } = "";

            /// <summary>En <c>dbo.fn_capas_costo</c>, que expone <c>IdAlmacen</c>.</summary>
            public string AlmacenCapas { get; init; } = "";

            /// <summary>En <c>movimientos_inventario mv</c>.</summary>
            public string AlmacenMovimiento { get; init; } = "";

            /// <summary>En <c>dbo.Ventas v</c>: «» o una condición «AND …» sobre la tienda.</summary>
            public string TiendaVenta { get; init; } = "";

            /// <summary>
            /// En <c>dbo.Articulos ar</c>: «» o condiciones «AND …» sobre el artículo.
            /// </summary>
            public string CatalogoArticulo { get; init; } = "";

            public static readonly Filtros Todos = new();
        }
    }
}
