namespace IxriZo.Core.Articulos;

/// <summary>
/// Tabla SQL que guarda los códigos equivalentes (de barras) y sus columnas:
/// artículo, código, factor de conversión y bandera de activo (estas dos
/// pueden faltar).
/// </summary>
public sealed record ColumnasEquivalente(
    string? Tabla,
    string? Articulo,
    string? Codigo,
    string? Factor,
    string? Activo);

/// <summary>
/// Resolución de códigos de barras equivalentes. Esta clase no fija ninguna
/// columna: detecta la tabla y le pregunta su forma a la base
/// (<see cref="SondaTabla"/>, <see cref="SondaColumna"/> y
/// <see cref="SondaColumnaActivo"/>) y solo entonces arma la instrucción SQL.
/// Los candidatos de abajo son los nombres que se reconocen.
/// </summary>
public static class CodigoEquivalente
{
    /// <summary>Tablas candidatas donde guardar equivalentes, en orden de
    /// preferencia.</summary>
    public static readonly string[] Tablas =
    {
        "ArticulosCodigosEquivalentes",
        "ArticulosEquivalentes"
    };

    /// <summary>Columnas posibles de «apunta a un artículo».</summary>
    public static readonly string[] CandidatosArticulo = { "IdArticulo", "id_articulo", "ArticuloId", "articulo_id" };

    /// <summary>Columnas posibles del código equivalente buscado.</summary>
    public static readonly string[] CandidatosCodigo = { "CodigoEquivalente", "codigo_equivalente", "Codigo", "codigo", "Equivalente", "equivalente" };

    /// <summary>Columnas posibles del factor de conversión (puede no haber).</summary>
    public static readonly string[] CandidatosFactor = { "FactorConversion", "factor_conversion", "Factor", "factor", "Relacion", "relacion" };

    /// <summary>Columnas posibles de la bandera de activo (puede no haber).</summary>
    public static readonly string[] CandidatosActivo = { "Activo", "activo" };

    /// <summary>Tipos que cuentan como bandera Activo (un bit o sus
    /// equivalentes numéricos; 1 o NULL = activo).</summary>
    public static readonly string[] TiposActivo = { "bit", "tinyint", "smallint", "int" };

    /// <summary><c>SELECT CASE WHEN OBJECT_ID('dbo.{tabla}','U') IS NULL THEN 0 ELSE 1 END</c>.</summary>
    public static string SondaTabla(string tabla) => "SELECT CASE WHEN OBJECT_ID('dbo." + Literal(tabla) + "','U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>
    /// Devuelve <c>1</c> si existe la columna, <c>0</c> si no.
    /// </summary>
    public static string SondaColumna(string tabla, string columna) =>
        $"SELECT CASE WHEN COL_LENGTH('dbo.{Literal(tabla)}','{Literal(columna)}') IS NULL THEN 0 ELSE 1 END";

    /// <summary>1 solo si la columna existe y es de un tipo "activo" (<see cref="TiposActivo"/>).</summary>
    public static string SondaColumnaActivo(string tabla, string columna) =>
        "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.columns c " +
        $"WHERE c.object_id = OBJECT_ID('dbo.{Literal(tabla)}','U') AND c.name = N'{Literal(columna)}' " +
        "AND TYPE_NAME(c.system_type_id) IN (" + string.Join(", ", Array.ConvertAll(TiposActivo, t => "'" + t + "'")) +
        ")) THEN 1 ELSE 0 END";

    /// <summary>
    /// Busca el artículo al que apunta el código <c>@c</c>, con su factor de
    /// conversión (1 si no hay columna) y si la equivalencia está activa;
    /// con bandera de activo, prefiere la equivalencia activa.
    /// </summary>
    public static string Buscar(ColumnasEquivalente c)
    {
        // Column names are wrapped in brackets but are not validated here; they come from the
        // probes against the candidate lists.
        if (c is null) throw new ArgumentNullException(nameof(c));
        // Without a factor column the factor is a constant 1 of type DECIMAL(18,4); with one, a
        // NULL factor also becomes 1.
        var factor = c.Factor is null ? "CAST(1 AS DECIMAL(18,4))" : "ISNULL(e.[" + c.Factor + "], 1)";
        // With an Activo column, TOP 1 prefers an active row when the same code has both active
        // and inactive rows; without one, the row chosen among several matches has no fixed order.
        var orden = c.Activo is null ? "" : "\n                ORDER BY EsActivo DESC";
        // The table name is not bracketed, unlike the columns.
        return $"\r\n                SELECT TOP 1 e.[{c.Articulo}] AS IdArticulo, {factor} AS Factor, a.Clave, a.Nombre, {ExpresionActivo(c)} AS EsActivo"
             + $"\r\n                FROM {c.Tabla} e"
             + $"\r\n                INNER JOIN Articulos a ON a.IdArticulo = e.[{c.Articulo}]"
             + $"\r\n                WHERE LTRIM(RTRIM(e.[{c.Codigo}])) = @c{orden}";
    }

    /// <summary>Expresión SQL que vale 1 si la equivalencia está activa
    /// (sin columna Activo, siempre 1).</summary>
    public static string ExpresionActivo(ColumnasEquivalente c)
    {
        // NULL in the Activo column counts as active; any value other than 1 counts as inactive.
        if (c.Activo is not null)
            return "CASE WHEN ISNULL(e.[" + c.Activo + "], 1) = 1 THEN 1 ELSE 0 END";
        return "CAST(1 AS INT)";
    }

    /// <summary>
    /// Clasifica una equivalencia resuelta: encontrarla pero encontrarla
    /// desactivada es otro problema que no encontrarla, y se le dice así al
    /// cajero.
    /// </summary>
    public static EstadoEquivalente Clasificar(bool hallado, bool esActivo)
    {
        // Checked first: a missing equivalence reports NoEsEquivalente whatever esActivo holds.
        if (!hallado) return EstadoEquivalente.NoEsEquivalente;
        if (!esActivo) return EstadoEquivalente.Desactivado;
        return EstadoEquivalente.Resuelve;
    }

    /// <summary>
    /// Busca un artículo que use el código <c>@c</c> como equivalente; con
    /// <paramref name="excluir"/>, deja fuera al artículo <c>@x</c>.
    /// </summary>
    public static string DeOtro(ColumnasEquivalente c, bool excluir)
    {
        if (c is null) throw new ArgumentNullException(nameof(c));
        // Used so an article can be left out, for instance when checking whether its own code is
        // already taken by another article.
        var excluirArticulo = excluir ? " AND e.[" + c.Articulo + "] <> @x" : "";
        return "\r\n                SELECT TOP 1 a.IdArticulo, a.Clave, a.Nombre"
             + $"\r\n                FROM {c.Tabla} e"
             + $"\r\n                INNER JOIN Articulos a ON a.IdArticulo = e.[{c.Articulo}]"
             + $"\r\n                WHERE LTRIM(RTRIM(e.[{c.Codigo}])) = @c{excluirArticulo}";
    }

    /// <summary>Mensaje para el cajero cuando el código es un equivalente
    /// desactivado; con <paramref name="conCamino"/>, dice cómo usarlo.</summary>
    public static string AvisoDesactivado(string codigo, string clave, string nombre, bool conCamino = true)
    {
        // Null code, key or name never throws; they are treated as empty.
        var aviso = $"El código «{(codigo ?? "").Trim()}» es un equivalente desactivado de {Describir(clave, nombre)}.";
        if (!conCamino) return aviso;
        return aviso + " Para usarlo, márquelo como Activo en «Otros códigos de barras» de la ficha del artículo, o use otro código del artículo.";
    }

    /// <summary>«Clave – Nombre», o la parte que no esté vacía.</summary>
    public static string Describir(string clave, string nombre)
    {
        clave = (clave ?? "").Trim();
        nombre = (nombre ?? "").Trim();
        // If both parts are empty, the empty name is returned.
        if (clave.Length == 0) return nombre;
        if (nombre.Length == 0) return clave;
        return clave + " – " + nombre;
    }

    /// <summary>Duplica el apóstrofe de un literal SQL.</summary>
    private static string Literal(string s) => s.Replace("'", "''");
}
