/*
 * Decides whether a catalog row identified by an integer id is still referenced elsewhere in SQL
 * Server, by first discovering candidate table/column pairs and then counting matching rows in
 * each. Discovery runs three independent searches in order (declared foreign keys, columns named
 * like the primary key or starting with a given prefix, and a fixed list of known references), all
 * feeding one shared Estado that filters and de-duplicates pairs. A failure in any search marks
 * the result as not complete but does not stop the others. Counting stops at the first pair with a
 * verified non-zero count, and the collected references go to BorradoCatalogoPlan.Decidir.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;

namespace IxriZo.Edicion;

/// <summary>
/// Responde "¿este registro se usa?" para el catálogo genérico, preguntándole a
/// Sql Server en cada consulta qué tablas y columnas apuntan al catálogo:
///  - FOREIGN KEYS declaradas (sys.foreign_keys): la evidencia fuerte.
///  - Homónimas (sys.columns): otras tablas con una columna del mismo nombre que
///    la PK (o el mismo nombre en snake_case, o con prefijo de nombre).
///  - Referencias conocidas sin convenio de nombres (ReferenciasConocidas).
/// Si alguna de las búsquedas falla, el resultado se marca como no completo y la
/// decisión final la toma BorradoCatalogoPlan.Decidir.
/// </summary>
public static class CatalogoUsoService
{
    /// <summary>
    /// Cota en segundos de cada consulta de búsqueda y conteo.
    /// </summary>
    private const int TimeoutConteoSegundos = 8;
    /// <summary>
    /// Test override for the command timeout; when left null every command uses the 8-second
    /// constant, and it is read each time a command is built.
    /// </summary>
    internal static int? TimeoutDeConsultaParaPruebas;
    private static int TimeoutSegundos => TimeoutDeConsultaParaPruebas
        ?? TimeoutConteoSegundos;

    /// <summary>
    /// Counts stop here: ContarUso asks for one extra row so it can tell "exactly 1000" from "more
    /// than 1000".
    /// </summary>
    private const int LimiteConteo = 1000;

    /// <summary>
    /// Convenience entry with no own tables, prefixes or exclusions; it delegates to the overload
    /// that opens its own connection.
    /// </summary>
    public static BorradoCatalogoPlan.Resultado Verificar(CatalogoEsquema esquema,
        int id, string? nombreFila = null) =>
        Verificar(esquema, id, nombreFila, new HashSet<string>(), null);

    /// <summary>
    /// Opens a dedicated connection for the whole check and disposes it on return; any exception
    /// here, including failing to connect, yields an incomplete result.
    /// </summary>
    public static BorradoCatalogoPlan.Resultado Verificar(CatalogoEsquema esquema,
        int id, string? nombreFila, IReadOnlySet<string> tablasPropias,
        IReadOnlyList<string>? prefijosColumna = null,
        IReadOnlySet<string>? columnasExcluidas = null)
    {
        if (esquema == null)
            return BorradoCatalogoPlan.Decidir(null, false, false, nombreFila);
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Verificar));
            return Verificar(cnn, null, esquema, id, nombreFila, tablasPropias,
                prefijosColumna, columnasExcluidas);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogoUso] {esquema.Tabla}#{id}: {ex.Message}");
            // On error the deactivation option is still computed from the schema alone, since it
            // needs no database access.
            return BorradoCatalogoPlan.Decidir(null, false, PuedeDesactivar(esquema),
                nombreFila);
        }
    }

    /// <summary>
    /// Deactivation is possible only if the schema has an "Activo" column (any casing) that is a
    /// bit column.
    /// </summary>
    private static bool PuedeDesactivar(CatalogoEsquema esquema) =>
        esquema.Columnas.Any(c => c.Nombre.Equals("Activo", StringComparison.OrdinalIgnoreCase)
                                  && c.EsBit);

    /// <summary>
    /// Overload that works on the caller's connection and optional transaction, so the check can
    /// see uncommitted changes made in that transaction.
    /// </summary>
    internal static BorradoCatalogoPlan.Resultado Verificar(SqlConnection cnn,
        SqlTransaction? tx, CatalogoEsquema esquema, int id, string? nombreFila,
        IReadOnlySet<string> tablasPropias,
        IReadOnlyList<string>? prefijosColumna = null,
        IReadOnlySet<string>? columnasExcluidas = null)
    {
        if (esquema == null)
            return BorradoCatalogoPlan.Decidir(null, false, false, nombreFila);

        bool puedeDesactivar = PuedeDesactivar(esquema);
        // Both sets are copied with a case-insensitive comparer because Registrar looks up table
        // names and "Tabla.Columna" keys with Contains, whatever comparer the caller's sets had;
        // null sets become empty.
        var propias = new HashSet<string>(tablasPropias ?? new HashSet<string>(),
            StringComparer.OrdinalIgnoreCase);
        var excluidas = new HashSet<string>(columnasExcluidas ?? new HashSet<string>(),
            StringComparer.OrdinalIgnoreCase);
        try
        {
            var (apuntadores, completo) = DescubrirApuntadores(cnn, tx, esquema, propias,
                prefijosColumna, excluidas);
            var referencias = new List<BorradoCatalogoPlan.Referencia>();
            // Pointers are counted in discovery order, so foreign-key pointers are checked before
            // name-based ones; an unverified count (query failed) does not stop the loop.
            foreach (var apuntador in apuntadores)
            {
                var (filas, truncado, verificada) =
                    ContarUso(cnn, tx, apuntador.Tabla, apuntador.Columna, id);
                referencias.Add(new BorradoCatalogoPlan.Referencia
                {
                    Tabla = apuntador.Tabla,
                    Columna = apuntador.Columna,
                    Filas = filas,
                    Truncado = truncado,
                    Verificada = verificada
                });
                // Con una referencia verificada en uso basta para decidir.
                if (verificada && filas > 0) break;
            }
            return BorradoCatalogoPlan.Decidir(referencias, completo, puedeDesactivar,
                nombreFila);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogoUso] {esquema.Tabla}#{id}: {ex.Message}");
            return BorradoCatalogoPlan.Decidir(null, false, puedeDesactivar, nombreFila);
        }
    }

    /// <summary>
    /// Returns every candidate pointer plus a flag that is false if any of the three searches
    /// threw; results from the searches that succeeded are kept either way.
    /// </summary>
    internal static (List<Apuntador> Apuntadores, bool Completo) DescubrirApuntadores(
        SqlConnection cnn, SqlTransaction? tx, CatalogoEsquema esquema,
        IReadOnlySet<string> tablasPropias,
        IReadOnlyList<string>? prefijosColumna = null,
        IReadOnlySet<string>? columnasExcluidas = null)
    {
        var estado = new Estado
        {
            esquema = esquema,
            tablasPropias = tablasPropias,
            columnasExcluidas = columnasExcluidas,
            encontrados = new List<Apuntador>(),
            vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };
        // Starts true and is only ever cleared, so one failing search is enough to make the result
        // incomplete.
        bool completo = true;

        // FOREIGN KEYS declaradas.
        try
        {
            using var cmd = new SqlCommand(@"
SELECT  TablaHija   = OBJECT_NAME(fk.parent_object_id),
        ColumnaHija = cp.name
FROM        sys.foreign_keys fk
INNER JOIN  sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
INNER JOIN  sys.columns cp ON cp.object_id = fkc.parent_object_id AND cp.column_id = fkc.parent_column_id
WHERE   fk.referenced_object_id = OBJECT_ID(@tabla)", cnn, tx)
            {
                CommandTimeout = TimeoutSegundos
            };
            // Only the dbo schema is looked up; if the table does not exist OBJECT_ID returns NULL
            // and the query simply returns no rows rather than failing.
            cmd.Parameters.AddWithValue("@tabla", "dbo." + estado.esquema.Tabla);
            using var rd = cmd.ExecuteReader();
            // Foreign keys are registered first with Declarada true; if a name-based search later
            // finds the same table and column, Registrar drops it, so the pair keeps Declarada
            // true.
            while (rd.Read())
                estado.Registrar(rd["TablaHija"]?.ToString() ?? "",
                    rd["ColumnaHija"]?.ToString() ?? "", true);
        }
        catch (Exception ex)
        {
            completo = false;
            AppLogger.Debug("[CatalogoUso] FK de " + estado.esquema.Tabla + ": " + ex.Message);
        }

        // Homónimas de la PK (tal cual y en snake_case) y columnas con prefijo.
        var nombres = new List<string> { estado.esquema.Pk };
        // Example: Pk "IdCaja" becomes "id_caja" (underscore before every uppercase letter after
        // the first, all lowercased); "IDCaja" would become "i_d_caja".
        string snake = ASnakeCase(estado.esquema.Pk);
        // A Pk that is already lowercase, such as "id", gives the same name, so it is not added
        // twice.
        if (!snake.Equals(estado.esquema.Pk, StringComparison.OrdinalIgnoreCase))
            nombres.Add(snake);
        // Blank prefixes are dropped and the rest trimmed, so LEN(@p) in SQL, which ignores
        // trailing spaces, matches the prefix actually compared.
        var prefijos = (prefijosColumna ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();

        // Example: with names ["IdCaja", "id_caja"] and one prefix this builds "c.name IN (@n0,
        // @n1) OR (... LEFT(c.name, LEN(@p0)) ... = @p0)"; only placeholders are interpolated,
        // values go in parameters.
        var filtro = new System.Text.StringBuilder("c.name IN (")
            .Append(string.Join(", ", nombres.Select((_, i) => "@n" + i)))
            .Append(')');
        for (int i = 0; i < prefijos.Count; i++)
            filtro.Append($" OR (c.system_type_id IN (56, 127) AND LEFT(c.name, LEN(@p{i})) COLLATE Latin1_General_100_CI_AS = @p{i})");

        // The join to sys.tables restricts matches to user tables, excluding views and
        // system-shipped objects; the catalog's own Pk column also matches here and is discarded
        // by Registrar.
        string sqlHomonimas = $@"
SELECT  Tabla   = OBJECT_NAME(c.object_id),
        Columna = c.name
FROM        sys.columns c
INNER JOIN  sys.tables  t ON t.object_id = c.object_id
WHERE   ({filtro})
  AND   t.is_ms_shipped = 0";
        try
        {
            using var cmd = new SqlCommand(sqlHomonimas, cnn, tx)
            {
                CommandTimeout = TimeoutSegundos
            };
            for (int i = 0; i < nombres.Count; i++)
                cmd.Parameters.Add("@n" + i, SqlDbType.NVarChar, 128).Value = nombres[i];
            for (int i = 0; i < prefijos.Count; i++)
                cmd.Parameters.Add("@p" + i, SqlDbType.NVarChar, 128).Value = prefijos[i];
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                estado.Registrar(rd["Tabla"]?.ToString() ?? "",
                    rd["Columna"]?.ToString() ?? "", false);
        }
        catch (Exception ex)
        {
            completo = false;
            AppLogger.Debug("[CatalogoUso] homónimas de " + estado.esquema.Pk + ": " + ex.Message);
        }

        // Referencias conocidas sin convenio de nombres, solo si existen en la base.
        var conocidas = ReferenciasConocidas.Where(estado.EsDelCatalogo).ToList();
        if (conocidas.Count > 0)
        {
            try
            {
                // Each known pair becomes one OR term; rows come back only for columns that exist,
                // so a listed table or column missing from the database is skipped without error.
                string condicion = string.Join(" OR ", conocidas.Select((_, i) =>
                    $"(c.object_id = OBJECT_ID(@t{i}) AND c.name = @c{i})"));
                using var cmd = new SqlCommand(@"
SELECT  Tabla   = OBJECT_NAME(c.object_id),
        Columna = c.name
FROM    sys.columns c
WHERE   " + condicion, cnn, tx)
                {
                    CommandTimeout = TimeoutSegundos
                };
                for (int i = 0; i < conocidas.Count; i++)
                {
                    // Sized 300 to hold the "dbo." prefix plus the table name.
                    cmd.Parameters.Add("@t" + i, SqlDbType.NVarChar, 300).Value =
                        "dbo." + conocidas[i].Tabla;
                    cmd.Parameters.Add("@c" + i, SqlDbType.NVarChar, 128).Value =
                        conocidas[i].Columna;
                }
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    estado.Registrar(rd["Tabla"]?.ToString() ?? "",
                        rd["Columna"]?.ToString() ?? "", false);
            }
            catch (Exception ex)
            {
                completo = false;
                AppLogger.Debug("[CatalogoUso] referencias conocidas de " + estado.esquema.Tabla + ": " + ex.Message);
            }
        }

        return (estado.encontrados, completo);
    }

    /// <summary>
    /// Returns (rows, truncated, verified); any failure, such as a missing table or a timeout, is
    /// reported as (0, false, false) so the caller can tell "not checked" from "unused".
    /// </summary>
    private static (long Filas, bool Truncado, bool Verificada) ContarUso(
        SqlConnection cnn, SqlTransaction? tx, string tabla, string columna, int id)
    {
        try
        {
            // Table and column names cannot be parameters, so they are interpolated with bracket
            // escaping; TOP caps the scan at 1001 rows.
            using var cmd = new SqlCommand($@"
SELECT COUNT(*) FROM (
    SELECT TOP ({LimiteConteo + 1}) 1 AS x
    FROM [dbo].[{EscaparIdentificador(tabla)}] WHERE [{EscaparIdentificador(columna)}] = @id
) q", cnn, tx)
            {
                CommandTimeout = TimeoutSegundos
            };
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            long filas = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            bool truncado = filas > LimiteConteo;
            // Example: 1001 rows found gives (1000, true, true); 1000 rows gives (1000, false,
            // true).
            return (truncado ? LimiteConteo : filas, truncado, true);
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[CatalogoUso] contar {tabla}.{columna}: {ex.Message}");
            return (0L, false, false);
        }
    }

    /// <summary>
    /// Doubles closing brackets so the name stays inside one bracketed identifier, e.g. "a]b" is
    /// written as [a]]b].
    /// </summary>
    private static string EscaparIdentificador(string nombre) =>
        (nombre ?? string.Empty).Replace("]", "]]");

    private static string ASnakeCase(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return nombre ?? string.Empty;
        var sb = new System.Text.StringBuilder(nombre.Length + 8);
        for (int i = 0; i < nombre.Length; i++)
        {
            char c = nombre[i];
            if (char.IsUpper(c) && i > 0)
                sb.Append('_');
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A table/column pair that may hold the catalog id; Declarada is true only when it came from a
    /// declared foreign key.
    /// </summary>
    internal sealed class Apuntador
    {
        public bool Declarada;
        public string Tabla = "";
        public string Columna = "";
    }

    /// <summary>
    /// Each entry is (catalog table, referencing table, referencing column), all in the dbo schema.
    /// </summary>
    internal static readonly (string Catalogo, string Tabla, string Columna)[]
        ReferenciasConocidas =
    {
        ("Cajas", "TraspasosCaja", "IdCajaOrigen"),
        ("Cajas", "TraspasosCaja", "IdCajaDestino"),
        ("FormasPago", "TraspasosCaja", "IdFormaPago"),
    };

    /// <summary>
    /// Accumulator shared by the three discovery searches; vistos holds "Tabla.Columna" keys,
    /// case-insensitive, so each pair is kept at most once, with the flag from the first search
    /// that found it.
    /// </summary>
    private sealed class Estado
    {
        public CatalogoEsquema esquema = null!;
        public IReadOnlySet<string> tablasPropias = null!;
        public IReadOnlySet<string>? columnasExcluidas;
        public HashSet<string> vistos = null!;
        public List<Apuntador> encontrados = null!;

        public void Registrar(string tabla, string columna, bool declarada)
        {
            if (string.IsNullOrWhiteSpace(tabla)
                || string.IsNullOrWhiteSpace(columna)) return;
            // Drops the catalog table itself, whose own primary key column always matches the
            // same-name search.
            if (tabla.Equals(esquema.Tabla, StringComparison.OrdinalIgnoreCase)) return;
            if (tablasPropias.Contains(tabla)) return;
            // Exclusions are keyed as "Tabla.Columna", the same format used for vistos.
            if (columnasExcluidas != null
                && columnasExcluidas.Contains(tabla + "." + columna)) return;
            if (!vistos.Add(tabla + "." + columna)) return;
            encontrados.Add(new Apuntador
            {
                Tabla = tabla,
                Columna = columna,
                Declarada = declarada
            });
        }

        public bool EsDelCatalogo((string Catalogo, string Tabla, string Columna) referencia) =>
            referencia.Catalogo.Equals(esquema.Tabla, StringComparison.OrdinalIgnoreCase);
    }
}
