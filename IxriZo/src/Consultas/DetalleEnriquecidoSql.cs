using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Enriquecedor genérico gobernado por la base: una columna de Id con FK declarada hacia otra
/// tabla se resuelve con un LEFT JOIN a su catálogo y muestra su columna legible. La llave y el
/// destino salen de sys.foreign_keys; el respaldo por nombre (llave primaria simple de otra
/// tabla) solo se usa si se pide y la base no declara la FK.
/// </summary>
internal static class DetalleEnriquecidoSql
{
    /// <param name="respaldoPorNombre">true para buscar, cuando la base no declara la FK, la
    /// tabla cuya llave primaria simple se llama igual que la columna.</param>
    public static Armado Armar(SqlConnection cnn, IReadOnlyList<Bloque> bloques, bool respaldoPorNombre = false, SqlTransaction? tx = null)
    {
        var a         = new Armado();
        // One set across all blocks keeps every output alias distinct; two blocks with the same
        // prefix and column name get "X", "X (2)", "X (3)".
        var usados    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Per-call cache keyed by target table, null included, so a catalog with no readable
        // column is not queried again for every FK that points to it.
        var cache     = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var joins     = new StringBuilder();
        int k         = 0;
        var porNombre = respaldoPorNombre ? LlavesPorNombre(cnn, tx) : null;
        foreach (var b in bloques)
        {
            // A missing table is skipped entirely; its alias is not checked, so the caller's FROM
            // must not depend on it either.
            if (!ReporteFiltros.TablaExiste(cnn, b.Tabla, tx)) continue;
            var fks = LlavesForaneas(cnn, b.Tabla, tx);
            foreach (var c in Columnas(cnn, b.Tabla, tx))
            {
                if (TiposExcluidos.Contains(c.Tipo) || EsProhibida(c.Nombre)) continue;   // fuera solo lo PROHIBIDO / binario
                if (!EsColumnaDeId(c.Nombre)) { a.Columnas.Add($"{b.Alias}.[{c.Nombre}] AS [{Unico(usados, b.Prefijo + " · " + c.Nombre)}]"); continue; }
                var fk  = fks.TryGetValue(c.Nombre, out var f) ? f : null;
                // Respaldo por nombre, solo si la base no declara la FK y la llave primaria
                // con ese nombre pertenece a una tabla distinta de la propia.
                if (fk == null && porNombre != null && porNombre.TryGetValue(c.Nombre, out var teorica)
                    && !string.Equals(teorica.TablaRef, b.Tabla, StringComparison.OrdinalIgnoreCase))
                { fk = teorica; }
                // Counts Id columns left out for lack of a declared FK or a usable name fallback;
                // a non-Id column never reaches this point.
                if (fk == null) { a.IdsOmitidos++; continue; }                             // sin FK declarada NI respaldo → se omite
                // A FK pointing to a table already listed as a block adds no join: that table
                // shows its own columns in full, so a catalog label would only repeat them.
                if (bloques.Any(x => string.Equals(x.Tabla, fk.TablaRef, StringComparison.OrdinalIgnoreCase))) continue; // ya aparece con detalle
                var col = ColumnaLegible(cnn, fk.TablaRef!, cache, tx);
                // A catalog without any of the preferred columns (or only binary ones) is also
                // counted as omitted, with no join added.
                if (col == null) { a.IdsOmitidos++; continue; }
                // Join aliases j1, j2… are numbered once per call, so each FK column gets its own
                // join even when two columns point to the same catalog.
                string alias = "j" + (++k);
                joins.Append($"\n  LEFT JOIN dbo.[{fk.TablaRef}] {alias} ON {alias}.[{fk.ColRef}] = {b.Alias}.[{c.Nombre}]");
                a.Columnas.Add($"{alias}.[{col}] AS [{Unico(usados, b.Prefijo + " · " + EtiquetaDeId(c.Nombre))}]");
            }
        }
        a.JoinsCatalogo = joins.ToString();
        return a;
    }

    public static bool EsColumnaDeId(string? nombre)
    {
        string n = (nombre ?? string.Empty).Trim();
        if (n.Length == 0) return false;
        // The first three tests ignore case; "IdX" and "…Id" are case-sensitive so that ordinary
        // words like "Idioma" or "Valid" are not taken as keys.
        if (string.Equals(n, "Id", StringComparison.OrdinalIgnoreCase)  ||    // Id de cabecera
            n.StartsWith("id_", StringComparison.OrdinalIgnoreCase)     ||    // id_mov
            n.EndsWith("_id", StringComparison.OrdinalIgnoreCase)       ||    // usuario_id
            (n.Length > 2 && n.StartsWith("Id", StringComparison.Ordinal) && char.IsUpper(n[2])) ||  // IdArticulo
            ((n.EndsWith("Id", StringComparison.Ordinal) || n.EndsWith("ID", StringComparison.Ordinal))
             && n.Length > 2 && EsMinusculaODigito(n[^3])))                     // ArticuloId
            return true;
        return false;
    }

    public static string EtiquetaDeId(string colId)
    {
        string n = (colId ?? string.Empty).Trim();
        if (n.StartsWith("id_", StringComparison.OrdinalIgnoreCase))
            return n[3..];
        if (n.EndsWith("_id", StringComparison.OrdinalIgnoreCase))
            return n[..^3];
        if (n.Length > 2 && n.StartsWith("Id", StringComparison.Ordinal) && char.IsUpper(n[2]))  // IdArqueo → Arqueo
            return n[2..];
        if (n.Length > 2 && (n.EndsWith("Id", StringComparison.Ordinal) || n.EndsWith("ID", StringComparison.Ordinal)) && EsMinusculaODigito(n[^3]))
            return n[..^2];
        // "Id" and any name matching none of the forms is returned unchanged.
        return n;   // Id de cabecera: el prefijo del bloque ya lo distingue
    }

    private static bool EsMinusculaODigito(char c) => char.IsLower(c) || char.IsDigit(c);

    private static bool EsProhibida(string? nombre)
    {
        string n = (nombre ?? string.Empty).ToLowerInvariant();
        // Substring test on the lowercased name, so "PasswordHash" and "hash_salt" are excluded as
        // well, along with any column that merely contains "token" or "salt".
        return Prohibidas.Any(p => n.Contains(p, StringComparison.Ordinal));
    }

    // Columnas sensibles: nunca se muestran
    private static readonly string[] Prohibidas = { "password", "contrasena", "contraseña", "token", "apikey", "secreto", "hash", "salt" };

    // Tipos binarios o no legibles: se omiten
    private static readonly HashSet<string> TiposExcluidos = new(StringComparer.OrdinalIgnoreCase)
    { "image","varbinary","binary","timestamp","rowversion","xml","geography","geometry","hierarchyid","sql_variant" };

    // Columnas legibles del catálogo, en orden de preferencia
    private static readonly string[] ColumnasLegibles = { "Nombre", "Descripcion", "RazonSocial", "Clave", "nombre", "descripcion" };

    private static Dictionary<string, Fk> LlavesPorNombre(SqlConnection cnn, SqlTransaction? tx)
    {
        var m  = new Dictionary<string, Fk>(StringComparer.OrdinalIgnoreCase);
        var mx = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // La clave primaria SIMPLE de toda tabla de la base; lo que aparezca
            // dos veces es ambiguo y se descarta entero.
            using var c = new SqlCommand(
                "SELECT c.name, t.name FROM sys.indexes i " +
                "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
                "JOIN sys.tables t ON t.object_id = i.object_id " +
                "WHERE i.is_primary_key = 1 " +
                "  AND (SELECT COUNT(*) FROM sys.index_columns x " +
                "         WHERE x.object_id = i.object_id AND x.index_id = i.index_id) = 1", cnn, tx);
            using var rd = c.ExecuteReader();
            while (rd.Read())
            {
                string col = rd.GetString(0);
                if (m.ContainsKey(col)) mx.Add(col);
                else m[col] = new Fk { TablaRef = rd.GetString(1), ColRef = col };
            }
        }
        catch (Exception e) { AppLogger.Debug("[DetalleEnriquecidoSql] llaves primarias: " + e.Message); }
        // Names seen as the single-column primary key of two or more tables are dropped only here,
        // after the read; removing them inside the loop would let a third occurrence re-add the
        // name as if it were unambiguous.
        foreach (var col in mx) m.Remove(col);
        return m;
    }

    private static List<ColBd> Columnas(SqlConnection cnn, string tabla, SqlTransaction? tx = null)
    {
        var l = new List<ColBd>();
        using var c = new SqlCommand(
            "SELECT c.name, t.name AS Tipo FROM sys.columns c " +
            "JOIN sys.types t ON t.user_type_id = c.user_type_id WHERE c.object_id = OBJECT_ID(@t) " +
            "ORDER BY c.column_id", cnn, tx);
        // OBJECT_ID is resolved in dbo only; a table in another schema yields no columns.
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        using var rd = c.ExecuteReader();
        while (rd.Read()) l.Add(new ColBd { Nombre = rd.GetString(0), Tipo = rd.GetString(1) });
        return l;
    }

    /// <summary>col → tabla destino; solo las FK de una sola columna.</summary>
    private static Dictionary<string, Fk> LlavesForaneas(SqlConnection cnn, string tabla, SqlTransaction? tx)
    {
        var m = new Dictionary<string, Fk>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var c = new SqlCommand(
                "SELECT pc.name, rt.name, rc.name FROM sys.foreign_keys fk " +
                "JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id " +
                "JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
                "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
                "JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id " +
                "WHERE fk.parent_object_id = OBJECT_ID(@t)" +
                "   AND (SELECT COUNT(*) FROM sys.foreign_key_columns x" +
                "         WHERE x.constraint_object_id = fk.object_id) = 1", cnn, tx);
            c.Parameters.AddWithValue("@t", "dbo." + tabla);
            using var rd = c.ExecuteReader();
            while (rd.Read()) m[rd.GetString(0)] = new Fk { TablaRef = rd.GetString(1), ColRef = rd.GetString(2) };
        }
        catch (Exception e) { AppLogger.Debug("[DetalleEnriquecidoSql] FK de " + tabla + ": " + e.Message); }
        return m;
    }

    private static string? ColumnaLegible(SqlConnection cnn, string tabla, Dictionary<string, string?> cache, SqlTransaction? tx)
    {
        // A cached null counts as a hit and is returned as null.
        if (cache.TryGetValue(tabla, out var p)) return p;
        string? best = null;
        var cols = Columnas(cnn, tabla, tx);
        foreach (var pref in ColumnasLegibles)
        {
            // Se busca cada nombre preferido en orden, no la primera columna de texto.
            var col = cols.FirstOrDefault(x => string.Equals(x.Nombre, pref, StringComparison.OrdinalIgnoreCase));
            if (col == null || TiposExcluidos.Contains(col.Tipo)) continue;  // jamás binaria
            best = col.Nombre; break;
        }
        cache[tabla] = best;
        return best;
    }

    private static string Unico(HashSet<string> usados, string nombre)
    {
        string x = nombre; int i = 2;
        while (!usados.Add(x)) x = nombre + " (" + i++ + ")";
        return x;
    }

    public sealed class Bloque { public string Tabla = ""; public string Alias = ""; public string Prefijo = ""; }
    public sealed class Armado { public int IdsOmitidos; public List<string> Columnas = new(); public string JoinsCatalogo = ""; }
    private sealed class ColBd { public string Nombre = ""; public string Tipo = ""; }
    private sealed class Fk { public string TablaRef = ""; public string ColRef = ""; }
}
