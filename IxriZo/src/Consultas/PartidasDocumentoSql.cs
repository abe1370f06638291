using IxriZo.Core.Reportes;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.RegularExpressions;

namespace IxriZo.Consultas;

/// <summary>
/// Lectura y presentación de las partidas (líneas) de un documento, con la clave y el nombre del artículo
/// tomados del catálogo de Articulos cuando la tabla los permite.
/// </summary>
internal static class PartidasDocumentoSql
{
    internal const string Prefijo = "P";

    /// <summary>
    /// Matches a trailing " (n)", e.g. "Precio (2)", the form used for repeated column names once
    /// the prefix is stripped.
    /// </summary>
    private static readonly Regex Duplicado = new(@" \(\d+\)$", RegexOptions.Compiled);

    internal static DataTable? Leer(SqlConnection cnn, SqlTransaction? tx, string tabla, string where,
        IEnumerable<SqlParameter> parametros, string orden)
    {
        // A null result means the table or its columns are absent on this database, which is
        // different from an empty table.
        if (!ReporteFiltros.TablaExiste(cnn, tabla, tx)) return null;
        DetalleEnriquecidoSql.Armado a = DetalleEnriquecidoSql.Armar(
            cnn, [new DetalleEnriquecidoSql.Bloque { Tabla = tabla, Alias = "p", Prefijo = Prefijo }], true, tx);
        // The joined catalog columns are added only when the row has an article key and Articulos
        // has IdArticulo, Clave and Nombre; the plain Articulo column is then dropped so it is not
        // shown beside them.
        if (a.Columnas.Count == 0) return null;

        string joinsCatalogo = string.Empty;
        string ing = string.Empty;
        // Con la llave del artículo en la tabla y el catálogo completo, la clave y el nombre salen de Articulos.
        string? pk    = new[] { "IdArticulo", "id_articulo" }.FirstOrDefault(c => ReporteFiltros.ColExiste(cnn, tabla, c, tx));
        if (pk != null && ReporteFiltros.ColExiste(cnn, "Articulos", "IdArticulo", tx) && ReporteFiltros.ColExiste(cnn, "Articulos", "Clave", tx) && ReporteFiltros.ColExiste(cnn, "Articulos", "Nombre", tx))
        {
            a.Columnas.RemoveAll(c => c.EndsWith("AS [P · Articulo]", StringComparison.OrdinalIgnoreCase));
            ing = ", ar.[Clave] AS [P · ArticuloClave], ar.[Nombre] AS [P · ArticuloNombre]";
            joinsCatalogo = "\n  LEFT JOIN dbo.[Articulos] ar ON ar.[IdArticulo] = p.[" + pk + "]";
        }

        using SqlCommand cmd = new(
            "SELECT " + string.Join(", ", a.Columnas) + ing + " FROM [dbo].[" + tabla + "] p" + joinsCatalogo +
            a.JoinsCatalogo +
            " WHERE " + where + (string.IsNullOrEmpty(orden) ? string.Empty : " " + orden), cnn, tx);
        cmd.CommandTimeout = 60;
        cmd.Parameters.AddRange(parametros.ToArray());
        DataTable dt = new();
        new SqlDataAdapter(cmd).Fill(dt);
        // Prefixes are removed after the fill, so callers see names such as "ArticuloClave" and
        // not "P · ArticuloClave".
        QuitarPrefijos(dt, Prefijo);
        return dt;
    }

    /// <summary>
    /// Deja la tabla lista para presentar según el perfil del documento: IVA sin IEPS cuando el perfil lo trae incluido,
    /// columnas lógicas como texto, columnas quitadas según el mapa y celdas vacías rellenas con su respaldo.
    /// Devuelve las columnas que quedan.
    /// </summary>
    internal static IReadOnlyList<ColumnaPartida> Preparar(DataTable dt, PerfilDocumento perfil, bool verCostos)
    {
        string? colIeps = new[] { "IEPS", "Ieps" }.FirstOrDefault(dt.Columns.Contains);
        // IVA is replaced only when the profile says it includes IEPS and both columns exist; a
        // null result becomes DBNull.
        if (perfil.IvaTraeIeps && dt.Columns.Contains("IVA") && colIeps is not null)
            foreach (DataRow fila in dt.Rows)
                fila["IVA"] = PresentacionDocumento.IvaSinIeps(fila["IVA"], fila[colIeps]) ?? (object)DBNull.Value;

        // Las columnas lógicas se presentan como texto ("Sí" o vacío), con el mismo nombre y en la misma posición.
        foreach (DataColumn colBool in dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(bool)).ToList())
        {
            string nombre = colBool.ColumnName;
            int posicion = colBool.Ordinal;
            // A temporary name is needed since the new column cannot take the old name until the
            // boolean one is removed.
            DataColumn texto = new(nombre + "·txt", typeof(string));
            dt.Columns.Add(texto);
            foreach (DataRow fila in dt.Rows)
                fila[texto] = fila[colBool] is true ? "Sí" : string.Empty;
            dt.Columns.Remove(colBool);
            texto.ColumnName = nombre;
            texto.SetOrdinal(posicion);
        }

        IReadOnlyList<ColumnaPartida> mapa = PresentacionDocumento.Partidas(perfil, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList(), verCostos);

        // Removal follows the bool conversion, so the map sees the final column names.
        foreach (ColumnaPartida c in mapa.Where(c => c.Quitar)) dt.Columns.Remove(c.Columna);

        // Celdas vacías: se toma el primer valor no vacío de sus columnas de respaldo.
        foreach (ColumnaPartida c in mapa.Where(c => !c.Quitar && c.Respaldo.Count > 0 && dt.Columns.Contains(c.Columna)))
            foreach (DataRow fila in dt.Rows)
                if (Vacio(fila[c.Columna]))
                {
                    // Backups are tried in map order; ones missing from the table are skipped and
                    // whitespace-only values count as empty.
                    object? repuesto = c.Respaldo.Where(dt.Columns.Contains).Select(x => fila[x]).FirstOrDefault(v => !Vacio(v));
                    if (repuesto is not null)
                        try { fila[c.Columna] = dt.Columns[c.Columna]!.DataType == typeof(string) ? Convert.ToString(repuesto) : repuesto; }
                        catch (ArgumentException) { }
                }
        return mapa.Where(c => !c.Quitar).ToList();
    }

    /// <summary>Quita el prefijo "<paramref name="prefijo"/> · " de las columnas; descarta las repetidas o ya existentes.</summary>
    internal static void QuitarPrefijos(DataTable dt, string prefijo)
    {
        string inicio = prefijo + " · ";
        foreach (DataColumn c in dt.Columns.Cast<DataColumn>().ToList())
        {
            if (!c.ColumnName.StartsWith(inicio, StringComparison.Ordinal)) continue;
            string nombre = c.ColumnName.Substring(inicio.Length);
            // A stripped name that already exists makes the prefixed column get dropped, so the
            // unprefixed column wins.
            if (Duplicado.IsMatch(nombre) || dt.Columns.Contains(nombre)) dt.Columns.Remove(c);
            else c.ColumnName = nombre;
        }
    }

    internal static bool Vacio(object? v)
        => v is null || v == DBNull.Value || (v is string s && s.Trim().Length == 0);
}
