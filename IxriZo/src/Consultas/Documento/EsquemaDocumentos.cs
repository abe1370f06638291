using Microsoft.Data.SqlClient;
using IxriZo.Core.Documentos;

namespace IxriZo.Consultas.Documento;

/// <summary>
/// Fotografía del esquema a una conexión y transacción: para cada tabla del catálogo, qué
/// columnas tiene y cómo se tipifican. Todo lo que luego construye SQL sale de aquí, no de
/// constantes escritas a mano.
/// </summary>
internal sealed class EsquemaDocumentos
{
    /// <summary>Las auxiliares que puede traer la fila de un documento: unas serán código,
    /// otras serán el nombre que el tablero muestra en lugar de un guarismo.</summary>
    internal static readonly string[] Auxiliares =
    [
        "Tiendas", "Almacenes", "Cajas", "Usuarios", "Clientes", "Proveedores", "Vendedores",
        "Meseros", "Mesas", "Franquiciatarios", "FormasPago",
        "Articulos", "Pagos", "MovimientosClientes", "MovimientosProveedores",
        "ComisionesDevengadas", "CuentasBancarias", "PagosProveedoresAplicaciones",
    ];

    private readonly Dictionary<string, Dictionary<string, string>> _tablas;

    private EsquemaDocumentos(Dictionary<string, Dictionary<string, string>> tablas) => _tablas = tablas;

    /// <summary>
    /// Lee el esquema de una corrida: solo las tablas que el catálogo mira o cita en
    /// <c>TablasPartidas</c>, más las auxiliares.
    /// </summary>
    internal static EsquemaDocumentos Leer(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // Auxiliares is never empty, so this list always yields at least one parameter for the IN
        // clause. Null table names become empty strings and are dropped here. Names are
        // deduplicated ignoring case, so each table gets only one parameter.
        var relevantes = CatalogoDocumentos.Todos
            .SelectMany(t => new[] { t.Tabla ?? string.Empty }.Concat(t.TablasPartidas))
            .Concat(Auxiliares)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Lookups ignore case, but each key keeps the spelling that sys.tables returned.
        var tablas = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // Solo el esquema dbo: una tabla del mismo nombre en otro esquema no aporta columnas.
        using var cmd = new SqlCommand(
            "SELECT t.name, c.name, ty.name " +
            "FROM sys.tables t " +
            "JOIN sys.columns c ON c.object_id = t.object_id " +
            "JOIN sys.types ty ON ty.user_type_id = c.user_type_id " +
            "WHERE t.schema_id = SCHEMA_ID(N'dbo') AND t.name IN (" +
            string.Join(", ", relevantes.Select((_, i) => "@t" + i)) + ")",
            cnn, tx) { CommandTimeout = 30 };
        // Parameters are numbered by position to match the @t0, @t1… placeholders built above.
        for (var i = 0; i < relevantes.Count; i++)
            cmd.Parameters.AddWithValue("@t" + i, relevantes[i]);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            if (!tablas.TryGetValue(dr.GetString(0), out var cols))
                tablas[dr.GetString(0)] = cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The type comes from user_type_id, so an alias type is stored under its own name
            // rather than its base type.
            cols[dr.GetString(1)] = dr.GetString(2);
        }

        return new EsquemaDocumentos(tablas);
    }

    internal bool Tiene(string tabla) => _tablas.ContainsKey(tabla);

    internal bool Tiene(string tabla, string columna)
        => _tablas.TryGetValue(tabla, out var c) && c.ContainsKey(columna);

    /// <summary>Nombre real de la columna, con su capitalización, o null si no existe.</summary>
    internal string? Columna(string tabla, IReadOnlyList<string> candidatas)
    {
        if (!_tablas.TryGetValue(tabla, out var cols)) return null;
        foreach (var c in candidatas)
        {
            // Keys already compare ignoring case. The scan is there to return the key as stored.
            // Candidates are tried in order, and the first one present wins.
            var real = cols.Keys.FirstOrDefault(k => string.Equals(k, c, StringComparison.OrdinalIgnoreCase));
            if (real is not null) return real;
        }
        return null;
    }

    /// <summary>La primera de las tablas que existan en el esquema, o null.</summary>
    internal string? TablaDe(IReadOnlyList<string> candidatas)
    {
        // Tiene ignores case, so the candidate's casing may differ from the schema's.
        var encontrada = candidatas.FirstOrDefault(Tiene);
        // Se devuelve el nombre con la capitalización que tiene en el esquema.
        return encontrada is null ? null : _tablas.Keys.First(k => string.Equals(k, encontrada, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Si la columna se tipifica como texto de ancho ANSI: varchar y char a secas; nvarchar y
    /// nchar no cuentan.
    /// </summary>
    internal bool EsTextoAnsi(string tabla, string columna)
        => _tablas.TryGetValue(tabla, out var cols)
           && cols.TryGetValue(columna, out var tipo)
           && (tipo == "varchar" || tipo == "char");
}
