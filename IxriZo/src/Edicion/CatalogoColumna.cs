namespace IxriZo.Edicion;

/// <summary>
/// Una columna de una tabla maestra tal como la describe el catálogo de SQL Server, con la tabla
/// a la que apunta cuando es una referencia.
/// </summary>
public sealed class CatalogoColumna {
    /// <summary>
    /// Names come from the catalogue as they are; every name comparison in this class ignores case.
    /// </summary>
    public string Nombre { get; init; } = string.Empty;
    public string TipoSql { get; init; } = string.Empty;
    /// <summary>
    /// This is in characters for Unicode types, so nvarchar(50) holds 50 and not 100. It is -1 for
    /// (max) columns.
    /// </summary>
    public int Longitud { get; init; }
    public byte Escala { get; init; }
    public bool AceptaNulo { get; init; }
    public bool EsIdentity { get; init; }
    public bool EsCalculada { get; init; }
    public bool EsPk { get; init; }

    /// <summary>
    /// This is settled after the columns are read, by a formal FK or by the Id* name rule, so it
    /// stays settable unlike the catalogue fields.
    /// </summary>
    public string? TablaReferida { get; set; }
    public string? ColumnaReferida { get; set; }

    /// <summary>
    /// These checks compare exact strings, so they rely on the loader having lowercased TipoSql; an
    /// upper-case type name would match none of them.
    /// </summary>
    public bool EsTexto => TipoSql is "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext";

    public bool EsEntero => TipoSql is "int" or "smallint" or "tinyint" or "bigint";

    public bool EsDecimal => TipoSql is "decimal" or "numeric" or "money" or "smallmoney" or "float" or "real";

    public bool EsBit => TipoSql == "bit";

    public bool EsFecha => TipoSql is "date" or "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset";

    /// <summary>
    /// A binary column that is not an image is left out of Editables entirely.
    /// </summary>
    public bool EsBinario => TipoSql is "varbinary" or "binary" or "image";

    /// <summary>Lo que llena el propio sistema: versión de renglón y fechas de alta o cambio.</summary>
    public bool EsDelSistema
        => (TipoSql is "timestamp" or "rowversion")
           || Nombre.Equals("RowVer", StringComparison.OrdinalIgnoreCase)
           || Nombre.StartsWith("Fecha_Alta", StringComparison.OrdinalIgnoreCase)
           || Nombre.Equals("FechaCreacion", StringComparison.OrdinalIgnoreCase)
           || Nombre.Equals("FechaModificacion", StringComparison.OrdinalIgnoreCase);

    /// <summary>Contraseñas, PIN, tokens, llaves, hashes y sales: nunca se muestran para captura.</summary>
    public bool EsCredencial
        => Nombre.StartsWith("Password", StringComparison.OrdinalIgnoreCase)
           || Nombre.StartsWith("Contrasen", StringComparison.OrdinalIgnoreCase)
           || Nombre.StartsWith("Pin", StringComparison.OrdinalIgnoreCase)
           || Nombre.Contains("Token", StringComparison.OrdinalIgnoreCase)
           || Nombre.Contains("Secret", StringComparison.OrdinalIgnoreCase)
           || Nombre.Contains("ApiKey", StringComparison.OrdinalIgnoreCase)
           || Nombre.Contains("Hash", StringComparison.OrdinalIgnoreCase)
           || Nombre.Contains("Salt", StringComparison.OrdinalIgnoreCase);

    /// <summary>Binario cuyo nombre indica una imagen (foto, logo, icono, miniatura).</summary>
    public bool EsImagen
        => EsBinario
           && (Nombre.Contains("Imagen", StringComparison.OrdinalIgnoreCase)
               || Nombre.Contains("Foto", StringComparison.OrdinalIgnoreCase)
               || Nombre.Contains("Logo", StringComparison.OrdinalIgnoreCase)
               || Nombre.Contains("Icono", StringComparison.OrdinalIgnoreCase)
               || Nombre.Contains("Miniatura", StringComparison.OrdinalIgnoreCase));
}
