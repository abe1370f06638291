using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Edicion;

/// <summary>
/// Lee el diccionario de una tabla maestra: columnas con tipo, longitud, nulos, PK y — dato clave —
/// la salida de si alguna apunta a OTRA tabla (FK formal, o campo llamado <c>IdFamilia</c> que es
/// de uso común aunque no tenga FK declarada).
/// </summary>
/// <remarks>
/// Leyendo el esquema, lo que el sistema llena solo (como <c>RowVer</c>) y las credenciales quedan
/// fuera de la captura sin nombrar la tabla.
/// </remarks>
public sealed class CatalogoEsquema {
    public string Tabla { get; private init; } = string.Empty;
    public string Pk { get; private init; } = string.Empty;
    public IReadOnlyList<CatalogoColumna> Columnas { get; private init; } = Array.Empty<CatalogoColumna>();

    /// <summary>Lo que de verdad se captura: sin PK, identity, calculadas ni lo que el sistema pone.</summary>
    public IReadOnlyList<CatalogoColumna> Editables
        => Columnas.Where(c => !c.EsIdentity && !c.EsCalculada && !c.EsPk && !c.EsDelSistema
                               && !c.EsCredencial && !(c.EsBinario && !c.EsImagen)).ToList();

    /// <summary>Lo que se pone al etiquetar el registro en listas y en la barra: nombre si lo tiene.</summary>
    public string ColumnaDescriptiva => Preferida("Nombre", "Descripcion", "Razon_Social", "RazonSocial", "Clave", "Codigo") ?? Pk;

    /// <summary>Indicador de renglón activo/inactivo, para pintarlo tenue sin cargar registro por registro.</summary>
    public string? ColumnaActivo => Preferida("Activo", "Estatus", "Habilitado");

    /// <summary>
    /// This matches the column name exactly, ignoring case, against all columns, including those
    /// left out of the capture.
    /// </summary>
    public bool Tiene(string columna) => Columnas.Any(c => c.Nombre.Equals(columna, StringComparison.OrdinalIgnoreCase));

    private string? Preferida(params string[] candidatas) {
        foreach (var c in candidatas) {
            // Priority follows the order of the candidates, not the column order, so "Nombre" wins
            // over "Clave" wherever each sits in the table.
            var hit = Columnas.FirstOrDefault(x => x.Nombre.Equals(c, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Nombre;
        }
        return null;
    }

    // ── Carga ────────────────────────────────────────────────────────────────

    public static CatalogoEsquema? LeerPrimera(params string[] tablas)
        => LeerPrimera(tablas, out _);

    /// <param name="error">
    /// Por qué NO se pudo leer (SQL caído, sin permisos), para distinguirlo de una tabla que no existe.
    /// </param>
    public static CatalogoEsquema? LeerPrimera(string[] tablas, out Exception? error) {
        // The first table that reads wins. Any error kept from an earlier failure is dropped, so a
        // fallback that works hides that failure.
        error = null;
        foreach (var t in tablas) {
            var e = Leer(t, out var err);
            if (e != null) { error = null; return e; }
            // Only the first error is kept. A table that is missing or has no usable key returns
            // null without an error, so a null result with a null error means "not found".
            error ??= err;
        }
        return null;
    }

    public static CatalogoEsquema? Leer(string tabla) => Leer(tabla, out _);

    public static CatalogoEsquema? Leer(string tabla, out Exception? error) {
        error = null;
        // A blank name returns null with no error, the same result as a table that does not exist.
        if (string.IsNullOrWhiteSpace(tabla)) return null;
        try {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(Leer));
            var cols = new List<CatalogoColumna>();
            using (var cmd = new SqlCommand(@"
SELECT  c.name                                   AS Nombre,
        t.name                                   AS Tipo,
        c.max_length                             AS LargoBytes,
        c.scale                                  AS Escala,
        c.is_nullable                            AS AceptaNulo,
        c.is_identity                            AS EsIdentity,
        c.is_computed                            AS EsCalculada,
        CASE WHEN ic.column_id IS NULL THEN 0 ELSE 1 END AS EsPk
FROM        sys.columns c
INNER JOIN  sys.types   t  ON t.user_type_id = c.user_type_id
LEFT  JOIN  sys.indexes i  ON i.object_id = c.object_id AND i.is_primary_key = 1
LEFT  JOIN  sys.index_columns ic
        ON  ic.object_id = c.object_id AND ic.index_id = i.index_id AND ic.column_id = c.column_id
WHERE   c.object_id = OBJECT_ID(@tabla)
ORDER BY c.column_id", cnn)) {
                // Only the dbo schema is looked up, and the same prefix is used for the foreign
                // keys and for the candidate tables.
                cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                using var r = cmd.ExecuteReader();
                while (r.Read()) {
                    var tipo = (r["Tipo"]?.ToString() ?? string.Empty).ToLowerInvariant();
                    // max_length is -1 for varchar(max), nvarchar(max) and varbinary(max). It is
                    // kept as -1 so the layout can treat the column as unbounded text.
                    var largoBytes = Convert.ToInt32(r["LargoBytes"]);
                    // En Unicode el tamaño viene en bytes: se ven dos por carácter.
                    var largo = largoBytes == -1 ? -1
                              : (tipo is "nvarchar" or "nchar" or "ntext") ? largoBytes / 2 : largoBytes;
                    cols.Add(new CatalogoColumna {
                        Nombre      = r["Nombre"]?.ToString() ?? string.Empty,
                        TipoSql     = tipo,
                        Longitud    = largo,
                        Escala      = Convert.ToByte(r["Escala"]),
                        AceptaNulo  = Convert.ToBoolean(r["AceptaNulo"]),
                        EsIdentity  = Convert.ToBoolean(r["EsIdentity"]),
                        EsCalculada = Convert.ToBoolean(r["EsCalculada"]),
                        EsPk        = Convert.ToInt32(r["EsPk"]) == 1,
                    });
                }
            }
            // An object with no columns is reported as not existing, with no error.
            if (cols.Count == 0) return null;   // la tabla no existe

            // Manda la PK declarada; si no la hay, la identity — son estas dos y no otra. Un
            // nombre terminado en Id, en cambio, PUEDE no ser la llave.
            var pkDeclarada = cols.Where(c => c.EsPk).ToList();
            // With two or more PK columns the key is empty, and the table is rejected below in the
            // same way as one with neither a PK nor an identity.
            var pk = pkDeclarada.Count == 1 ? pkDeclarada[0].Nombre
                   : pkDeclarada.Count == 0 ? cols.FirstOrDefault(c => c.EsIdentity)?.Nombre ?? string.Empty
                   : string.Empty;            // compuesta: estas pantallas ruteadas no la soportan
            // Returning null here means such a table cannot be told apart from a missing one; no
            // error is set.
            if (string.IsNullOrEmpty(pk)) return null;

            var esquema = new CatalogoEsquema { Tabla = tabla, Pk = pk, Columnas = cols };
            ResolverForaneas(cnn, esquema);
            return esquema;
        }
        catch (Exception ex) {
            // The failure is only logged at debug level. Callers get the exception through error
            // and have to show it themselves.
            AppLogger.Debug($"[CatalogoEsquema] {tabla}: {ex.Message}", null);
            error = ex;
            return null;
        }
    }

    /// <summary>
    /// This runs on the connection that is already open, before it is disposed, and it changes the
    /// columns of the schema in place.
    /// </summary>
    private static void ResolverForaneas(SqlConnection cnn, CatalogoEsquema esquema) {
        // 1) FKs formales: ganan siempre porque nombran la tabla sin riesgo de error.
        using (var cmd = new SqlCommand(@"
SELECT  cp.name  AS Columna,
        OBJECT_NAME(fk.referenced_object_id) AS TablaRef,
        cr.name  AS ColumnaRef
FROM        sys.foreign_keys fk
INNER JOIN  sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
INNER JOIN  sys.columns cp ON cp.object_id = fkc.parent_object_id     AND cp.column_id = fkc.parent_column_id
INNER JOIN  sys.columns cr ON cr.object_id = fkc.referenced_object_id AND cr.column_id = fkc.referenced_column_id
WHERE   fk.parent_object_id = OBJECT_ID(@tabla)", cnn)) {
            cmd.Parameters.AddWithValue("@tabla", "dbo." + esquema.Tabla);
            using var r = cmd.ExecuteReader();
            while (r.Read()) {
                var col = r["Columna"]?.ToString() ?? string.Empty;
                // A foreign key whose column is not in the list is ignored. With several foreign
                // keys on one column, the last row read wins.
                var hit = esquema.Columnas.FirstOrDefault(x => x.Nombre.Equals(col, StringComparison.OrdinalIgnoreCase));
                if (hit != null) {
                    hit.TablaReferida  = r["TablaRef"]?.ToString();
                    hit.ColumnaReferida = r["ColumnaRef"]?.ToString();
                }
            }
        }

        // 2) Aún sin FK: Id* enteros. Se prueba el plural y el singular del nombre; solo cuenta una
        //    tabla que SI existe y lleva ese campo. Si ninguna lo cumple, el campo queda como id a mano.
        foreach (var c in esquema.Columnas) {
            // A reference set by a formal FK is never overwritten by the name guess.
            if (c.TablaReferida != null) continue;
            if (!c.EsEntero || c.EsPk) continue;
            if (!c.Nombre.StartsWith("Id", StringComparison.OrdinalIgnoreCase)) continue;
            // A column named just "Id" has no suffix to guess a table from.
            if (c.Nombre.Length <= 2) continue;

            var apodo = c.Nombre[2..];   // IdFamilia -> Familia
            // For example, IdFamilia tries Familias, then Familia, then Familiaes; the first table
            // that exists and has an IdFamilia column wins.
            foreach (var candidata in new[] { apodo + "s", apodo, apodo + "es" }) {
                if (!TablaExiste(cnn, candidata)) continue;
                // The referenced column is assumed to have the same name as the one here, for
                // example Familias.IdFamilia.
                if (!ColumnaExiste(cnn, candidata, c.Nombre)) continue;
                c.TablaReferida  = candidata;
                c.ColumnaReferida = c.Nombre;
                break;
            }
        }
    }

    private static bool TablaExiste(SqlConnection cnn, string tabla) {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna) {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
