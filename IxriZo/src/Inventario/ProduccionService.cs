using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Primitivas de acceso a datos del catálogo para la pantalla de Producción: la búsqueda de un
/// producto terminado por clave o código de barras y su lectura directa de <c>dbo.Articulos</c>.
/// </summary>
public static class ProduccionService
{
    /// <summary>Producto terminado elegido en la búsqueda.</summary>
    public sealed class ProductoTerminadoInfo
    {
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
    }

    /// <summary>Un componente (insumo) de la fórmula de un producto terminado.</summary>
    public sealed class ComponenteInfo
    {
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        /// <summary>Cantidad de este componente por cada unidad del producto terminado.</summary>
        public decimal CantidadPorUnidad { get; set; }
    }

    /// <summary>Estado del intento de resolver un producto terminado.</summary>
    public enum EstadoBusquedaPT
    {
        NoEncontrado = 0,
        Encontrado = 1,
        NoEsProductoTerminado = 2,
        EquivalenteDesactivado = 3,
    }

    /// <summary>Resultado de la búsqueda de un producto terminado, con el aviso a mostrar si no procede.</summary>
    public sealed record BusquedaProductoTerminado(
        EstadoBusquedaPT Estado, int IdArticulo, string Clave, string Nombre, decimal Factor, string Aviso);

    /// <summary>Devuelve el producto terminado del texto dado, o <c>null</c> si no se encontró uno válido.</summary>
    public static ProductoTerminadoInfo? BuscarPTPorClaveOCodigo(string texto)
    {
        var busqueda = ResolverProductoTerminado(texto);
        if (busqueda.Estado == EstadoBusquedaPT.Encontrado)
            return new ProductoTerminadoInfo
            {
                IdArticulo = busqueda.IdArticulo,
                Clave = busqueda.Clave,
                Nombre = busqueda.Nombre
            };
        return null;
    }

    /// <summary>
    /// Resuelve el producto terminado del texto escaneado o escrito, con TODAS las formas en que un
    /// artículo puede identificarse: la <b>clave</b> y el <b>código de barras</b>, primero
    /// sobre <c>dbo.Articulos</c>, y —si no hay coincidencia directa— la tabla de <c>Equivalencias</c>,
    /// que va del código alterno al artículo. Antes solo miraba <c>Articulos</c>, así que un código
    /// alterno configurado en equivalencias —el caso normal de un puesto sin lector— no se encontraba
    /// ni aparecía en la sugerencia: no se podía escribir. Ahora resuelve por las equivalencias, con el
    /// factor de conversión de cada código. Devuelve el estado del intento.
    /// </summary>
    public static BusquedaProductoTerminado ResolverProductoTerminado(string texto)
    {
        // Null and whitespace-only input become an empty string, so a blank scan returns
        // NoEncontrado with a prompt and never opens a connection.
        string t = (texto ?? string.Empty).Trim();
        if (t.Length == 0)
            return new BusquedaProductoTerminado(EstadoBusquedaPT.NoEncontrado, 0, "", "", 1m,
                "Escriba o escanee la clave, el código de barras o un código equivalente del producto terminado.");

        using var cnn = SqlConnectionFactory.OpenNew();

        // ¿Qué columnas existen? El reconocimiento depende de ellas (migraciones V112/V113).
        var cols = ColumnasArticulo(cnn);

        // Direct match on key or barcode wins over Equivalencias; an alternate code is only
        // consulted when no active article matches directly.
        var art = LeerArticulo(cnn, cols, codigo: t, idArticulo: null);
        decimal factorPorEquivalencia = 1m;
        if (art == null)
        {
            // This lookup opens its own access instead of reusing cnn, so it sees committed data
            // independently of this connection.
            var equivalente = Articulos.EquivalentesService.BuscarPorCodigo(t);
            // El código pertenece a un artículo desactivado. Antes se resolvía igual y la
            // producción se registraba con un código retirado; el consumo sí lo bloqueaba. Ahora este
            // panel informa del desactivado (ya no del «no es un producto terminado», que no aplica).
            if (equivalente != null && !equivalente.Activo)
                return new BusquedaProductoTerminado(EstadoBusquedaPT.EquivalenteDesactivado,
                    equivalente.IdArticulo, equivalente.Clave, equivalente.Nombre, 1m,
                    equivalente.AvisoDesactivado(true));
            // An active equivalent is re-read by id on the same connection, so the active filter
            // and the finished-product rule still apply to the target article.
            if (equivalente != null)
            {
                art = LeerArticulo(cnn, cols, codigo: null, idArticulo: equivalente.IdArticulo);
                // A zero or negative factor falls back to 1, so a badly configured equivalence
                // never yields a conversion of 0 or a sign flip.
                factorPorEquivalencia = equivalente.Factor > 0m ? equivalente.Factor : 1m;
            }
        }

        // Reached both when nothing matched and when the equivalent's article is itself inactive
        // or gone, since the re-read returns null in that case.
        if (art == null)
            return new BusquedaProductoTerminado(EstadoBusquedaPT.NoEncontrado, 0, "", "", 1m,
                $"No se encontró ningún artículo activo con la clave, el código de barras o el código equivalente «{t}».");
        // Factor is carried even on the rejection so the caller can still show the conversion of
        // the scanned code.
        if (!art.Value.EsPT)
            return new BusquedaProductoTerminado(EstadoBusquedaPT.NoEsProductoTerminado, art.Value.IdArticulo,
                art.Value.Clave, art.Value.Nombre, factorPorEquivalencia,
                MotivoNoEsProductoTerminado(art.Value.Clave, art.Value.Nombre));
        return new BusquedaProductoTerminado(EstadoBusquedaPT.Encontrado, art.Value.IdArticulo,
            art.Value.Clave, art.Value.Nombre, factorPorEquivalencia, "");
    }

    /// <summary>
    /// ¿Hay algún artículo activo marcado como producto terminado? Alimenta la tira de
    /// sugerencias —solo existe para ellos—, que aparece o no según esto. Sin datos o sin las columnas
    /// de migración, devuelve false sin ruido.
    /// </summary>
    public static bool HayProductosTerminados()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        var cols = ColumnasArticulo(cnn);
        // Without both flag columns no article can qualify, so false is returned without querying.
        if (!cols.Contains("EsCompuesto") || !cols.Contains("EsProductoTerminado")) return false; // migración aún sin aplicar
        // A NULL Activo counts as active, matching the filter used in LeerArticulo.
        string filtroActivo = cols.Contains("Activo") ? " AND ISNULL(a.Activo, 1) = 1" : "";
        using var cmd = new SqlCommand($@"
                SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Articulos a
                                         WHERE ISNULL(a.EsCompuesto, 0) = 1 AND ISNULL(a.EsProductoTerminado, 0) = 1{filtroActivo})
                            THEN 1 ELSE 0 END", cnn);
        // ExecuteScalar can return null; it is treated as 0, so the answer is false.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// Dice por qué un artículo no se puede producir: ni es compuesto, ni es producto terminado, o
    /// «compuesto» ya no lleva insumos. En las tres, el arreglo lo hace quien lo administra, en la
    /// ficha del artículo: jamás aquí (decisión del 22-9-2026).
    /// </summary>
    public static string MotivoNoEsProductoTerminado(string clave, string nombre)
    {
        // El nombre no siempre trae la clave delante (un código que funciona «de casualidad»,
        // igual que los de las vendedoras); se arma el «clave - nombre» que se dice en pantalla.
        var etiqueta = Produccion.ProduccionOrdenService.Rotulo(clave, nombre, " - ");
        // Only the message is built here; nothing in this method changes the article.
        return "«" + etiqueta + "» no es un producto terminado, así que no se registra su producción. Si es algo que se elabora, en su ficha marque «Es compuesto» y «Es producto terminado», y capture en la pestaña Componentes los insumos que lleva cada pieza.";
    }

    /// <summary>Columnas de dbo.Articulos que el reconocimiento usa, tal como existan en la base.</summary>
    private static HashSet<string> ColumnasArticulo(SqlConnection cnn)
    {
        // Case-insensitive, so Contains("Activo") matches however the column name is cased in the
        // catalog.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(@"
                SELECT name FROM sys.columns
                WHERE object_id = OBJECT_ID(N'dbo.Articulos')
                  AND name IN (N'Activo', N'CodigoBarras', N'Descripcion', N'EsCompuesto', N'EsProductoTerminado')", cnn);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>Resolución neutra de un artículo del catálogo. Lee sobre la conexión dada, no abre la suya.</summary>
    private static (int IdArticulo, string Clave, string Nombre, bool EsPT)? LeerArticulo(
        SqlConnection cnn, HashSet<string> cols, string? codigo, int? idArticulo)
    {
        // An empty Nombre falls back to Descripcion; NULLIF makes N'' count as missing, not only
        // NULL.
        string nombreExpr = cols.Contains("Descripcion")
            ? "ISNULL(NULLIF(a.Nombre, N''), ISNULL(a.Descripcion, N''))"
            : "ISNULL(a.Nombre, N'')";
        // With either flag column absent the expression is the constant 0, so every article reads
        // as not finished and a search ends in NoEsProductoTerminado.
        string esPtExpr = cols.Contains("EsCompuesto") && cols.Contains("EsProductoTerminado")
            ? "CASE WHEN ISNULL(a.EsCompuesto, 0) = 1 AND ISNULL(a.EsProductoTerminado, 0) = 1 THEN 1 ELSE 0 END"
            : "0"; // sin las columnas de migración no se puede reconocer nada: seguro por defecto
        string activoExpr = cols.Contains("Activo") ? "ISNULL(a.Activo, 1) = 1" : "1 = 1";
        // Keys and barcodes are compared trimmed on the database side; t is already trimmed by the
        // caller, so padded values still match.
        string donde = idArticulo.HasValue
            ? "a.IdArticulo = @id"
            : "(LTRIM(RTRIM(ISNULL(a.Clave, N''))) = @t" + (cols.Contains("CodigoBarras") ? " OR LTRIM(RTRIM(ISNULL(a.CodigoBarras, N''))) = @t)" : ")");

        // TOP 1 ordering: finished products first, then a match on Clave over a barcode match,
        // then the lowest id, so a barcode shared by several articles resolves the same way every
        // time.
        using var cmd = new SqlCommand($@"
                SELECT TOP 1 a.IdArticulo, ISNULL(a.Clave, N'') AS Clave, {nombreExpr} AS Nombre, {esPtExpr} AS EsPT
                FROM dbo.Articulos a
                WHERE {activoExpr} AND {donde}
                ORDER BY {esPtExpr} DESC, CASE WHEN LTRIM(RTRIM(ISNULL(a.Clave, N''))) = @t THEN 0 ELSE 1 END, a.IdArticulo", cnn);
        // @t is always sent, even in the by-id path, because the ORDER BY references it; NULL
        // there makes the Clave tie-break sort every row equally.
        cmd.Parameters.Add("@t", System.Data.SqlDbType.NVarChar, 200).Value = (object?)codigo ?? DBNull.Value;
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = (object?)idArticulo ?? DBNull.Value;

        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return (
            Convert.ToInt32(r["IdArticulo"]),
            r["Clave"]?.ToString() ?? "",
            r["Nombre"]?.ToString() ?? "",
            Convert.ToInt32(r["EsPT"]) == 1);
    }

    /// <summary>
    /// Lee un producto terminado por su id (compatibilidad). Usa la misma regla de negocio que el resto
    /// del sistema: <c>EsCompuesto = 1 AND EsProductoTerminado = 1</c>. Por eso
    /// devuelve la clave y el nombre, no solo el nombre: la confirmación los necesita para mostrar
    /// «clave + nombre». Devuelve <c>null</c> si el artículo no existe o no está activo.
    /// </summary>
    public static (string Clave, string Nombre, bool EsPT)? LeerProductoTerminado(int idArticulo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Column discovery is repeated per call because each call opens a fresh connection.
        var art = LeerArticulo(cnn, ColumnasArticulo(cnn), codigo: null, idArticulo: idArticulo);
        // EsPT is returned rather than filtered on, so a non-finished active article still comes
        // back with EsPT false.
        return art != null ? (art.Value.Clave, art.Value.Nombre, art.Value.EsPT) : null;
    }

    /// <summary>
    /// Lista los componentes de la fórmula (BOM) de un producto terminado, con su clave, nombre y la
    /// cantidad por unidad. Devuelve una lista vacía si no tiene fórmula; si la consulta falla, propaga la excepción.
    /// </summary>
    public static List<ComponenteInfo> ObtenerComponentesPT(int idProductoTerminado)
    {
        var lista = new List<ComponenteInfo>();
        // Any failure, including a missing table or column, propagates to the caller, so an error
        // is never mistaken for "no formula".
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                    SELECT ac.[IdArticuloComponente],
                           ISNULL(a.[Clave], '') AS Clave,
                           ISNULL(NULLIF(a.[Nombre], ''), ISNULL(a.[Descripcion], '')) AS Nombre,
                           ISNULL(ac.[Cantidad], 1) AS Cantidad
                    FROM [ArticulosCompuestos] ac
                    INNER JOIN [Articulos] a ON a.[IdArticulo] = ac.[IdArticuloComponente]
                    WHERE ac.[IdArticuloCompuesto] = @IdPT
                    ORDER BY a.[Nombre]", cnn);
            cmd.Parameters.AddWithValue("@IdPT", idProductoTerminado);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new ComponenteInfo
                {
                    IdArticulo = Convert.ToInt32(r["IdArticuloComponente"]),
                    Clave = r["Clave"]?.ToString() ?? string.Empty,
                    Nombre = r["Nombre"]?.ToString() ?? string.Empty,
                    CantidadPorUnidad = Convert.ToDecimal(r["Cantidad"])
                });
            }
        }
        catch (Exception)
        {
            throw;
        }
        return lista;
    }
}
