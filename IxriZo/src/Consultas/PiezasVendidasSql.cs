using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Piezas vendidas por renglón del ticket: la fila del renglón tal como viene y, cuando la base
    /// ya tiene <c>dbo.vw_PiezasVendidas</c>, una fila más por cada componente de combo o kit que
    /// ese renglón trajo (<c>EnCombo = 1</c>).
    ///
    /// <para>Sin la vista —bases sin migrar, o vista deshabilitada— se usa el respaldo: solo la
    /// cantidad del renglón, como antes.</para>
    /// </summary>
    public static class PiezasVendidasSql
    {
        // La habilitación de la vista la leen los reportes y la escriben quienes preparan la base.
        private static volatile bool _vistaHabilitada = false;
        /// <summary>Obliga a usar el respaldo aunque la vista exista.</summary>
        internal static volatile bool ForzarRespaldo = false;

        // Lo medido se recuerda durante 60 s.
        private const long VigenciaMs = 60_000;
        /// <summary>
        /// _llave, _valor, _vence and _avisada are read and written only under _candado; the key
        /// ties a cached answer to one server and database.
        /// </summary>
        private static string? _llave;
        private static bool _valor;
        private static long _vence;
        private static string? _avisada;

        // Cache aparte para la dimensión del compuesto en el kardex.
        private static string? _llaveComp;
        /// <summary>
        /// A separate key and expiry let the kardex column be measured independently of the view.
        /// </summary>
        private static bool _valorComp;
        private static long _venceComp;

        internal static bool VistaHabilitada 
        { 
            get => _vistaHabilitada; 
            set => _vistaHabilitada = value; 
        }       
        /// <summary>
        /// La vista solo se usa si el llamante la pide y además está habilitada.
        /// </summary>
        public static bool Habilitada(bool conVista) => conVista && VistaHabilitada;

        /// <summary>
        /// <c>true</c> si esta base tiene <c>dbo.vw_PiezasVendidas</c>. Recordado con la llave
        /// <c>DataSource|Database</c> y con vigencia de 60 s.
        /// </summary>
        /// <param name="tx">
        /// Dentro de una transacción se mide siempre y no se guarda en el cache.
        /// </param>
        public static bool Disponible(SqlConnection c, SqlTransaction? tx)
        {
            // A disabled view short-circuits before any query, so no warning is logged.
            if (!VistaHabilitada) return false;

            var llave = c.DataSource + "|" + c.Database;
            // TickCount64 is monotonic, so the 60 s window survives clock changes and does not
            // wrap.
            var ahora = Environment.TickCount64;
            if (tx == null)
            {
                // A read outside a transaction can reuse the cache; inside one it always queries,
                // because the transaction may see an uncommitted view.
                lock (_candado)
                    if (_llave == llave && ahora < _vence) return _valor;
            }

            using var cmd = new SqlCommand($"SELECT CASE WHEN OBJECT_ID(N'{PiezasVendidasEsquema.Vista}', N'V') IS NULL THEN 0 ELSE 1 END", c, tx);
            var disponible = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

            // El aviso y el cache comparten el mismo candado.
            bool avisar = false;
            lock (_candado)
            {
                if (tx == null)
                {
                    _llave = llave; _valor = disponible; _vence = ahora + VigenciaMs;
                }
                // The warning is logged once per base until InvalidarCache clears _avisada.
                if (!disponible && _avisada != llave) { _avisada = llave; avisar = true; }
            }
            // Logging happens outside the lock so a slow logger never blocks other readers.
            if (avisar)
                AppLogger.Warn($"[PiezasVendidas] {c.Database}: no existe " +
                               $"{PiezasVendidasEsquema.Vista}; los reportes usan el respaldo " +
                               "(cuentan el renglón del combo, no lo que trae). La crea la " +
                               "migración V649 o Verificar/Reparar tablas.");
            return disponible;
        }

        /// <summary>Olvida lo medido. Para un cambio de base o de vista.</summary>
        internal static void InvalidarCache()
        {
            // Clearing _avisada too means the next missing-view check warns again.
            lock (_candado) { _llave = null; _valor = false; _vence = 0;
                              _avisada = null;
                              _llaveComp = null; _valorComp = false; _venceComp = 0; }
        }

        // ── El compuesto en el kardex ───────────────────────────────────────────────────────
        //
        // El kardex puede anotar de qué compuesto sale cada pieza (id_articulo_compuesto). Si la
        // base todavía no tiene esa columna, el almacén se liga solo por el artículo.
        private static readonly object _candado = new();

        /// <summary>
        /// <c>true</c> si esta base ya tiene la dimensión del compuesto en su kardex.
        /// Mismo criterio de cache que <c>Disponible(...)</c> y la misma vigencia de 60 s.
        /// </summary>
        public static bool HayCompuestoEnKardex(SqlConnection c, SqlTransaction? tx = null)
        {
            var llave = c.DataSource + "|" + c.Database;
            var ahora = Environment.TickCount64;
            if (tx == null)
            {
                lock (_candado)
                    if (_llaveComp == llave && ahora < _venceComp) return _valorComp;
            }

            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(N'dbo.movimientos_inventario', N'id_articulo_compuesto') " +
                "IS NULL THEN 0 ELSE 1 END", c, tx);
            var v = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            // Results measured inside a transaction are not cached, matching Disponible.
            if (tx == null)
                lock (_candado) { _llaveComp = llave; _valorComp = v; _venceComp = ahora + VigenciaMs; }
            return v;
        }

        /// <summary>
        /// Pega el <c>CROSS APPLY</c> de piezas de un renglón, midiendo en esta base si se usa la
        /// vista. La fila del renglón va primero y las de sus componentes la siguen.
        /// </summary>
        public static string Unir(SqlConnection c, SqlTransaction? tx,
                                  string idVenta, string linea, string idArticulo,
                                  string cantidad, string alias = "pv")
            => Unir(UsarVista(c, tx), idVenta, linea, idArticulo, cantidad, alias);

        /// <summary>
        /// ¿Se usa la vista? Solo si está habilitada, no se fuerza el respaldo y existe en esta base.
        /// </summary>
        public static bool UsarVista(SqlConnection c, SqlTransaction? tx = null)
            => VistaHabilitada && !ForzarRespaldo && Disponible(c, tx);

        /// <summary>
        /// Pega el <c>CROSS APPLY</c> de piezas de un renglón, para el llamante que ya midió la vista.
        /// </summary>
        public static string Unir(bool conVista,
                                  string idVenta, string linea, string idArticulo,
                                  string cantidad, string alias = "pv")
        {
            // Even a caller passing true gets the fallback while the view is disabled.
            conVista = Habilitada(conVista);
            var aliasK = alias + "_k";
            var vista = PiezasVendidasEsquema.Vista;

            var propio = Propio(conVista, idVenta, linea, idArticulo, cantidad, aliasK);

            // In the fallback, the CROSS APPLY yields exactly one row per ticket line, so the
            // counts equal the old line counts.
            if (!conVista)
                return "CROSS APPLY (" + propio + ") " + alias;

            // La fila del renglón y, además, los componentes que la vista trae para él.
            return "CROSS APPLY (" + propio +

                $" UNION ALL SELECT {aliasK}.IdArticulo, {aliasK}.Piezas, " +
                $"{aliasK}.EnCombo, {aliasK}.EsCombo, {aliasK}.IdArticuloCombo, {aliasK}.Hueco " +
                $"FROM {vista} {aliasK} WHERE {aliasK}.IdVenta = {idVenta} AND {aliasK}.Linea = {linea} " +
                $"AND {aliasK}.EnCombo = 1) {alias}";
        }

        /// <summary>
        /// La fila del renglón como la trajo la consulta. <c>EsCombo</c> dice si el renglón tiene
        /// componentes en la vista; sin la vista siempre es 0.
        /// </summary>
        private static string Propio(bool conVista,
            string idVenta, string linea, string idArticulo, string cantidad, string kAlias)
        {
            var vista = PiezasVendidasEsquema.Vista;

            // When conVista is false, EsCombo is always 0, so SoloMercancia keeps every line.
            var conRenglonHueco = conVista
                ? "CAST(CASE WHEN EXISTS (SELECT 1 FROM " + vista + " " + kAlias
                  + " WHERE " + kAlias + ".IdVenta = " + idVenta + " AND " + kAlias + ".Linea = " + linea
                  + " AND " + kAlias + ".EnCombo = 1) THEN 1 ELSE 0 END AS BIT)"
                : "CAST(0 AS BIT)";

            // The column order must match the UNION ALL branch in Unir, because UNION pairs
            // columns by position.
            return $"SELECT {idArticulo} AS IdArticulo, CAST({cantidad} AS DECIMAL(18,4)) AS Piezas, " +
                $"CAST(0 AS BIT) AS EnCombo, {conRenglonHueco} AS EsCombo, " +
                $"CAST(NULL AS INT) AS IdArticuloCombo, CAST(N'' AS NVARCHAR(80)) AS Hueco";
        }

        /// <summary>
        /// Pega solo la fila del renglón, sin las de sus componentes, midiendo en esta base si se usa
        /// la vista.
        /// </summary>
        public static string UnirRenglon(SqlConnection c, SqlTransaction? tx,
                                         string idVenta, string linea, string idArticulo,
                                         string cantidad, string alias = "pv")
            => "CROSS APPLY (" + Propio(UsarVista(c, tx), idVenta, linea, idArticulo, cantidad, alias + "_k") + ") " + alias;

        /// <summary>
        /// El origen que se le da a una fila de componente; cero para la fila del renglón.
        /// </summary>
        public static string OrigenDelComponente(int origenComponente, string alias = "pv")
            => $"CASE WHEN {alias}.EnCombo = 1 THEN {origenComponente} ELSE 0 END";

        /// <summary>
        /// Las piezas de la fila de componente, o la cantidad del renglón para la fila suelta.
        /// </summary>
        public static string CantidadConComponentes(string cantidadDelRenglon, string alias = "pv")
            => $"CASE WHEN {alias}.EnCombo = 1 THEN {alias}.Piezas ELSE {cantidadDelRenglon} END";

        /// <summary>
        /// ¿El detalle de la consulta es el que cubre la vista (<c>DetalleVentas</c> con sus
        /// columnas de siempre)?
        /// </summary>
        internal static bool DetalleAdmiteVista(string tablaDetalle, string colIdVenta,
                                                string colIdArticulo, string colCantidad)
        {
            // Only the canonical DetalleVentas shape is covered; any other table or column name
            // uses the fallback.
            bool Es(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            return VistaHabilitada
                && Es(tablaDetalle, "DetalleVentas")
                && Es(colIdVenta, "IdVenta")
                && Es(colIdArticulo, "IdArticulo")
                && Es(colCantidad, "Cantidad");
        }

        /// <summary>
        /// En qué almacén fue el inventario de un renglón: el movimiento del mismo artículo o,
        /// cuando el renglón es un combo y el kardex anota el compuesto, el movimiento del componente
        /// cuyo compuesto es ese artículo.
        /// </summary>
        public static string AlmacenDelRenglon(SqlConnection c, SqlTransaction? tx,
            string mv, string alias = "pv")
        {
            var conVista = UsarVista(c, tx);
            return AlmacenDelRenglon(conVista, conVista && HayCompuestoEnKardex(c, tx), mv, alias);
        }

        /// <summary>Para el llamante que ya midió la vista y la dimensión del compuesto por su lado.</summary>
        public static string AlmacenDelRenglon(bool conVista, bool conCompuesto,
            string mv, string alias = "pv")
        {
            // The compound match applies only to the combo line itself (EsCombo = 1), so component
            // rows still match only by their own article.
            conVista = Habilitada(conVista);
            var exactoElArticulo = mv + ".id_articulo = " + alias + ".IdArticulo";
            return !conVista || !conCompuesto ? exactoElArticulo
                : $"({exactoElArticulo} OR " +
                  $"({alias}.EsCombo = 1 AND {mv}.id_articulo_compuesto = {alias}.IdArticulo))";
        }

        /// <summary>
        /// El desempate del almacén cuando el renglón cae en varios movimientos del kardex: gana el
        /// almacén donde más piezas se movieron.
        /// </summary>
        /// <param name="agrupaTambien">Columnas adicionales para el <c>GROUP BY</c>.</param>
        public static string DesempateAlmacen(bool conVista, string mv, string idAlmacen,
            string agrupaTambien = "")
        {
            // Without the view, each line matches a single article, so no tie-break is emitted.
            if (!Habilitada(conVista)) return "";
            // An empty agrupaTambien adds no extra grouping; otherwise its columns join the GROUP
            // BY next to the warehouse.
            var llave = agrupaTambien == "" ? idAlmacen : idAlmacen + ", " + agrupaTambien;
            return $"\n                     GROUP BY {llave}" +
                   $"\n                     ORDER BY SUM(ABS({mv}.cantidad)) DESC, {idAlmacen}";
        }

        /// <summary>
        /// <c>expr</c> solo cuenta en la fila del renglón, no en las de sus componentes; así un
        /// artículo que se vendió suelto y dentro de un combo no se cuenta dos veces.
        /// </summary>
        public static string DelRenglon(string expr, string alias = "pv")
            => $"(CASE WHEN {alias}.EnCombo = 0 THEN {expr} ELSE 0 END)";

        /// <summary>
        /// Piezas que salieron dentro de combos y total de piezas, sumadas.
        /// </summary>
        public static string ColumnasNuevas(string alias = "pv") =>
            $"SUM(CASE WHEN {alias}.EnCombo = 1 THEN {alias}.Piezas ELSE 0 END) AS PiezasEnCombos, " +
            $"SUM({alias}.Piezas) AS TotalPiezas";

        /// <summary>
        /// Condición para quedarse solo con la mercancía que no es un combo.
        /// </summary>
        public static string SoloMercancia(string alias = "pv") => alias + ".EsCombo = 0";

        /// <summary>
        /// <c>expr</c> solo en la fila del renglón; en las de componente queda <c>NULL</c>.
        /// </summary>
        public static string DelRenglonONulo(string expr, string alias = "pv")
            => $"(CASE WHEN {alias}.EnCombo = 0 THEN {expr} ELSE NULL END)";

        /// <summary>
        /// Condición de agrupado: ¿el grupo trae alguna fila del renglón mismo (venta suelta)?
        /// </summary>
        public static string TieneVentaSuelta(string alias = "pv")
            => $"MAX(CASE WHEN {alias}.EnCombo = 0 THEN 1 ELSE 0 END) = 1";

        /// <summary>
        /// Las mismas dos columnas que <see cref="ColumnasNuevas"/>, sin sumar: <c>PiezasEnCombos</c>
        /// (piezas de componente) y <c>TotalPiezas</c>.
        /// </summary>
        public static string ColumnasNuevasPorRenglon(string alias = "pv")
            => $"CASE WHEN {alias}.EnCombo = 1 THEN {alias}.Piezas ELSE 0 END AS PiezasEnCombos, {alias}.Piezas AS TotalPiezas";
    }
}
