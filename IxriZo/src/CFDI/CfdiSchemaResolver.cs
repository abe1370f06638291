using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Resuelve, contra el esquema REAL de la base de datos, los nombres de columna
    /// que el módulo CFDI usa. Existe porque IxriZo historicamente se desplego con
    /// bases donde algunas columnas faltan o tienen otro nombre; consultar columnas
    /// inexistentes abortaba el Timbrado SAT ("Invalid column name").
    /// La inspeccion se hace con sys.columns y los resultados se cachean.
    /// </summary>
    internal static class CfdiSchemaResolver
    {
        /// <summary>
        /// Llave de ConfigService que permite desactivar la herencia por unidad
        /// (poner "FALSE" / "0" / "NO"). Por defecto la herencia esta ACTIVA.
        /// </summary>
        public const string ClaveConfigHerencia = "CFDI_CLAVE_UNIDAD_HEREDA";

        // TTL para los resultados negativos (columna/tabla no encontrada): sin este
        // vencimiento, un esquema migrado en caliente quedaba "congelado"
        // hasta reciclar el proceso. Se reintenta a lo mas cada minuto.
        private const long TtlNegativoMs = 60_000;

        // Cache de llave "servidor|bd|tabla|columnas".
        // Valor: (nombre encontrado o null si no existe, vencimiento TickCount64; long.MaxValue = positiva).
        private static readonly ConcurrentDictionary<string, (string Valor, long ExpiraMs)> _esquema = new();

        /// <summary>
        /// Columna REAL de Clientes donde vive el codigo postal, en orden de preferencia
        /// (<c>CodigoPostal</c>, <c>codigo_postal</c>, <c>CP</c>, <c>cp</c>). Devuelve <c>null</c> si
        /// no hay ninguna.
        /// </summary>
        public static string? ColumnaCodigoPostalCliente(SqlTransaction? trx = null)
        {
            return PrimeraColumnaExistente("Clientes", trx,
                "CodigoPostal", "codigo_postal", "CP", "cp");
        }

        /// <summary>
        /// Expresion SQL que lee el codigo postal del cliente del alias dado, contemplando
        /// TODAS las columnas reales candidatas.
        ///
        /// <para>Devuelve una cadena vacia (<c>CAST('' AS varchar(20))</c>) si no existe
        /// ninguna columna de codigo postal en Clientes.</para>
        /// </summary>
        public static string? ObtenerExpresionCodigoPostalCliente()
            => ObtenerExpresionCodigoPostalCliente((SqlTransaction?)null);

        public static string? ObtenerExpresionCodigoPostalCliente(SqlTransaction? trx)
            => ObtenerExpresionCodigoPostalCliente(string.Empty, trx);

        public static string? ObtenerExpresionCodigoPostalCliente(string aliasTabla, SqlTransaction? trx)
        {
            var columna = ColumnaCodigoPostalCliente(trx);
            // Returning an empty literal of the same type keeps the caller's SELECT valid when
            // Clientes has no postal-code column.
            if (string.IsNullOrWhiteSpace(columna))
                return "CAST('' AS varchar(20))";

            // Without an alias the column is unqualified. This only works when Clientes is the
            // only table in scope that has that column name.
            var alias = string.IsNullOrWhiteSpace(aliasTabla) ? string.Empty : aliasTabla.Trim() + ".";
            // The value is cast to varchar(20) and trimmed, so numeric columns and padded values
            // compare alike. NULL becomes an empty string.
            return $"ISNULL(LTRIM(RTRIM(CAST({alias}[{columna}] AS varchar(20)))), '')";
        }

        /// <summary>
        /// Todas las columnas reales donde debe escribirse el codigo postal del cliente:
        /// la columna usada en lectura, la variante <c>CP</c> y la columna fiscal.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> ColumnasCodigoPostalClienteParaEscribir(
            SqlTransaction? trx = null)
        {
            var cols = new System.Collections.Generic.List<string>();
            void Agregar(string? col)
            {
                // Matching ignores letter case so that CP and cp are not both written. Blank or
                // null results are skipped.
                if (!string.IsNullOrWhiteSpace(col)
                    && !cols.Contains(col, StringComparer.OrdinalIgnoreCase))
                    cols.Add(col);
            }

            // The read column goes first, so the list starts with the column the reader uses.
            Agregar(ColumnaCodigoPostalCliente(trx));
            // CP is added separately so that it is still written when a preferred column such as
            // CodigoPostal is the one used for reading.
            Agregar(PrimeraColumnaExistente("Clientes", trx, "CP", "cp"));
            Agregar(PrimeraColumnaExistente("Clientes", trx,
                "CodigoPostalFiscal", "codigo_postal_fiscal", "CPFiscal", "cp_fiscal"));
            return cols;
        }

        /// <summary>Primera columna de la tabla que exista, o null.</summary>
        private static string? PrimeraColumnaExistente(string tabla, SqlTransaction? trx, params string[] candidatos)
        {
            foreach (var c in candidatos)
            {
                // Each candidate is looked up on its own, so a match follows the order of the
                // list. Each lookup is cached under its own key.
                var col = ObtenerNombreColumnaTabla(tabla, trx, c);
                if (!string.IsNullOrWhiteSpace(col))
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Servicio SAT (clave unidad) del artículo con herencia por unidad.
        ///
        /// <para>Cuando el artículo no trae clave, se HEREDA la del registro de la unidad
        /// a la que apunta. Orden: clave explicita del artículo → clave de la unidad
        /// del artículo → default.</para>
        ///
        /// <para>Degrada a comportamiento previo si no existe la tabla Unidades (o la
        /// columna ClaveUnidadSAT): se usa solo la columna del artículo.</para>
        /// </summary>
        public static string ObtenerExpresionClaveUnidad(string aliasTabla)
            => ObtenerExpresionClaveUnidad(aliasTabla, null);

        public static string ObtenerExpresionClaveUnidad(string aliasTabla, SqlTransaction? trx)
        {
            // When no alias is given, "a" is assumed, so the caller's query must alias Articulos
            // as "a".
            var alias = string.IsNullOrWhiteSpace(aliasTabla) ? "a" : aliasTabla.Trim();
            const string claveDefault = "H87"; // Pieza

            // Fuente por artículo (inocua si la columna no existe: queda NULL).
            var colArt = ObtenerNombreColumnaTabla("Articulos", trx,
                "ClaveUnidadSAT", "ClaveUnidad", "UnidadSAT");
            string? clavePorArticulo = colArt is null
                ? null
                : $"NULLIF({alias}.[{colArt}], '')";

            // Fuente heredada de la unidad del artículo (si la herencia está activa
            // y el esquema de unidades/artículos lo permite).
            string? clavePorUnidad = HerenciaActiva() ? ExpresionClaveDeLaUnidad(alias, trx) : null;

            // Each source may be absent from the schema, so the expression is built only from the
            // parts that exist. The fixed order is article code, then unit code, then the default.
            if (clavePorArticulo is null && clavePorUnidad is null)
                return $"'{claveDefault}'";
            if (clavePorUnidad is null)
                return $"ISNULL({clavePorArticulo}, '{claveDefault}')";
            if (clavePorArticulo is null)
                return $"ISNULL({clavePorUnidad}, '{claveDefault}')";

            // For example, an article with an empty code whose unit has code KGM yields KGM. With
            // neither code, the result is H87.
            return $"COALESCE({clavePorArticulo}, {clavePorUnidad}, '{claveDefault}')";
        }

        /// <summary>
        /// Subconsulta escalar que resuelve la clave SAT de la unidad a la que apunta
        /// el artículo (primera columna de unidad existente en Articulos), o
        /// <c>null</c> si el esquema/tabla no lo permite.
        /// </summary>
        private static string? ExpresionClaveDeLaUnidad(string alias, SqlTransaction? trx)
        {
            // The exact-case name is tried first, then the lowercase name. When neither exists,
            // null disables inheritance.
            var tablaUnidades = TablaExiste("Unidades", trx) ? "Unidades"
                              : (TablaExiste("unidades", trx) ? "unidades" : null);
            if (tablaUnidades is null) return null;

            var colClave = ObtenerNombreColumnaTabla(tablaUnidades, trx,
                "ClaveUnidadSAT", "clave_unidad_sat");
            var colId = ObtenerNombreColumnaTabla(tablaUnidades, trx,
                "IdUnidad", "id_unidad", "id");
            // The subquery needs both the code column and the key column. If either is missing,
            // the unit source is dropped.
            if (colClave is null || colId is null) return null;

            var columnasArticulo = new[]
                {
                    "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad",
                    "unidad_id", "IdUnidadMedida",
                }
                .Select(c => ObtenerNombreColumnaTabla("Articulos", trx, c))
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => $"{alias}.[{c}]")
                .Distinct()
                .ToArray();
            if (columnasArticulo.Length == 0) return null;

            // COALESCE needs at least two arguments, so a single column is used on its own.
            var fuente = columnasArticulo.Length == 1
                ? columnasArticulo[0]
                : "COALESCE(" + string.Join(", ", columnasArticulo) + ")";

            // TOP 1 keeps the subquery scalar even if the id repeats in the units table. NULLIF
            // turns an empty code into NULL so the COALESCE falls through to the default.
            return
                $"NULLIF((SELECT TOP 1 usat.[{colClave}] FROM dbo.[{tablaUnidades}] usat WHERE usat.[{colId}] = {fuente}), '')";
        }

        /// <summary>La herencia está activa salvo que CFDI_CLAVE_UNIDAD_HEREDA se ponga explícitamente en falso.</summary>
        private static bool HerenciaActiva()
        {
            try
            {
                var v = (new ConfigService().Get(ClaveConfigHerencia) ?? string.Empty).Trim();
                // A missing or empty setting leaves inheritance on. Only FALSE, 0 or NO, in any
                // letter case, turn it off.
                if (v.Length == 0) return true;
                return !v.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                    && !v.Equals("0", StringComparison.OrdinalIgnoreCase)
                    && !v.Equals("NO", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>Indica si la tabla existe (resultado cacheado con TTL y llave por servidor+BD).</summary>
        private static bool TablaExiste(string tabla, SqlTransaction? trx)
        {
            try
            {
                using var cnnLocal = trx is null
                    ? SqlConnectionFactory.OpenNew("TablaExiste", "C:\\ixrizo-inst\\IxriZo\\CFDI\\CfdiSchemaResolver.cs")
                    : null;
                // With a transaction, the query must run on that transaction's connection. A
                // separate connection could block on the transaction's locks or miss its
                // uncommitted schema changes.
                SqlConnection cnn = trx?.Connection ?? cnnLocal!;

                // "#tabla" stands in for a candidate list, so table-existence entries use their
                // own keys. Because Recordar stores the table name when it exists, a non-null
                // cached value means the table exists.
                var llave = LlaveDe(cnn, tabla, "#tabla");
                if (TryCache(llave, out var cacheado))
                    return cacheado is not null;

                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@tb, N'U') IS NULL THEN 0 ELSE 1 END",
                    cnn, trx);
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                // ExecuteScalar can return null, which is read as 0, meaning the table does not
                // exist.
                bool existe = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                Recordar(llave, existe ? tabla : null);
                return existe;
            }
            catch { return false; }
        }

        /// <summary>
        /// Construye una expresion SQL segura que contempla TODOS los nombres posibles
        /// de la columna en la tabla Articulos.
        ///
        /// <para>Si ningun candidato existe en la tabla, devuelve directamente el valor
        /// default entre comillas simples (sin referenciar ninguna columna).</para>
        /// </summary>
        public static string ObtenerExpresionColumnaArticulo(
            string aliasTabla, string valorDefault, params string[] candidatos)
            => ObtenerExpresionColumnaArticulo(aliasTabla, valorDefault, null, candidatos);

        public static string ObtenerExpresionColumnaArticulo(
            string aliasTabla, string valorDefault, SqlTransaction? trx, params string[] candidatos)
        {
            // All candidates go into one query, so this returns whichever of them exists in
            // Articulos, or null.
            var col = ObtenerNombreColumnaTabla("Articulos", trx, candidatos);
            if (string.IsNullOrWhiteSpace(col))
                return $"'{valorDefault}'";

            string alias = string.IsNullOrWhiteSpace(aliasTabla) ? "a" : aliasTabla.Trim();
            return $"ISNULL({alias}.[{col}], '{valorDefault}')";
        }

        // ---------------------------------------------------------------
        // Cache con TTL (positivos infinitos; negativos reintentan a los
        // 60 s). Llave por servidor + BD + parametros, de modo que cambiar
        // de base de datos nunca devuelve nombres de la anterior.
        // ---------------------------------------------------------------
        private static bool TryCache(string llave, out string? valor)
        {
            valor = null;
            if (!_esquema.TryGetValue(llave, out var entrada)) return false;
            // long.MaxValue marks a positive entry that never expires. Expired negative entries
            // are removed so the caller queries the database again and stores a fresh result.
            if (entrada.ExpiraMs != long.MaxValue && Environment.TickCount64 >= entrada.ExpiraMs)
            {
                _esquema.TryRemove(llave, out _);
                return false;
            }
            valor = entrada.Valor;
            return true;
        }

        private static string? Recordar(string llave, string? valor)
        {
            // Only a found name is cached forever, while a miss expires after TtlNegativoMs. For
            // example, a miss at TickCount64 = 5,000 is retried at 65,000 or later, so a column
            // added to a live database is seen within a minute.
            _esquema[llave] = (valor, valor != null
                ? long.MaxValue
                : Environment.TickCount64 + TtlNegativoMs);
            return valor;
        }

        private static string LlaveDe(SqlConnection cnn, string tabla, params string[] candidatos)
            => $"{cnn.DataSource}|{cnn.Database}|{tabla}|{string.Join(",", candidatos)}";

        /// <summary>
        /// Devuelve el primer nombre de columna de <paramref name="tabla"/> que efectivamente
        /// exista en la base de datos, o <c>null</c> si ninguno existe.
        /// </summary>
        private static string? ObtenerNombreColumnaTabla(string tabla, SqlTransaction? trx, params string[] candidatos)
        {
            // With no candidates, the WHERE clause would become "AND ()", which is invalid SQL.
            // Returning null first avoids that.
            if (candidatos == null || candidatos.Length == 0) return null;

            // Construimos el WHERE con OR de igualdades parametrizadas, mas legible que un
            // string_agg y compatible con cualquier version de SQL Server soportada.
            var whereParams = string.Join(" OR ",
                candidatos.Select((_, i) => $"name = @c{i}"));

            // OBJECT_ID returns NULL for a missing table, so the query returns no row and the
            // lookup yields null instead of raising an error.
            string sql = $@"
SELECT TOP 1 name
FROM sys.columns
WHERE object_id = OBJECT_ID(@tb)
  AND ({whereParams})";

            // Both branches do the same lookup. The only difference is whether they reuse the
            // caller's transaction connection or open and dispose a connection of their own.
            if (trx != null)
            {
                var llave = LlaveDe(trx.Connection, tabla, candidatos);
                if (TryCache(llave, out var cacheado)) return cacheado;

                using var cmd = new SqlCommand(sql, trx.Connection, trx);
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                for (int i = 0; i < candidatos.Length; i++)
                    cmd.Parameters.AddWithValue($"@c{i}", candidatos[i]);
                // When no candidate matches, ExecuteScalar returns null. That null is cached as a
                // negative entry.
                return Recordar(llave, cmd.ExecuteScalar()?.ToString());
            }
            else
            {
                using var cnnLocal = SqlConnectionFactory.OpenNew("ObtenerNombreColumnaTabla", "C:\\ixrizo-inst\\IxriZo\\CFDI\\CfdiSchemaResolver.cs");
                var llave = LlaveDe(cnnLocal, tabla, candidatos);
                if (TryCache(llave, out var cacheado)) return cacheado;

                using var cmd = new SqlCommand(sql, cnnLocal);
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                for (int i = 0; i < candidatos.Length; i++)
                    cmd.Parameters.AddWithValue($"@c{i}", candidatos[i]);
                return Recordar(llave, cmd.ExecuteScalar()?.ToString());
            }
        }
    }
}
