using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Compras;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Documentos;
using IxriZo.Core.Impresion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Inventario;

namespace IxriZo.Consultas.Documento;

/// <summary>
/// El documento de Ventas, Compras u otro módulo, en un solo reporte.
/// </summary>
/// <remarks>
/// La búsqueda recorre las tablas maestras (<see cref="CatalogoDocumentos"/>) y, aparte, el
/// kárdex: hay documentos que no dejan encabezado propio y cuyo rastro es el movimiento de
/// inventario. Se busca por su folio legible; la factura y el complemento, por su serie y folio o por su UUID
/// (<see cref="BuscarFactura"/>). Lo que queda fuera de las tiendas del usuario no se muestra. Los costos salen
/// borrados cuando el usuario no los puede ver.
/// </remarks>
internal static class ReportePorDocumentoService
{
    /// <summary>
    /// Parámetros que declara toda consulta de búsqueda. Quien la ejecute aparte con <c>sp_executesql</c> debe
    /// declarar estos mismos.
    /// </summary>
    internal const string ParametrosSql =
        "@Folio nvarchar(60), @FolioA varchar(60), @Patron nvarchar(90), @Serie nvarchar(25), @FolioNum int, @Uuid nvarchar(40)";

    private const string Kardex = "movimientos_inventario";

    /// <summary>Series que declaran los tipos del catálogo, más las excluidas.</summary>
    private static readonly IReadOnlyCollection<string> SeriesDeclaradas = CatalogoDocumentos.Todos
        .SelectMany(t => t.Series)
        .Concat(CatalogoDocumentos.SeriesExcluidas.Keys)
        .Distinct()
        .ToList();

    /// <summary>Folio genérico: <c>TG</c>, <c>RG</c> o <c>XG</c> seguido de 10 o 14 dígitos.</summary>
    private static readonly Regex Generico = new(@"^(TG|RG|XG)(\d{10}|\d{14})$", RegexOptions.CultureInvariant);

    /// <summary>Busca el folio entre las tablas maestras y el kárdex.</summary>
    internal static ResultadoBusqueda Buscar(SqlConnection cnn, string texto, SqlTransaction? tx = null)
    {
        string folio = FolioBuscado.Normalizar(texto);
        if (folio.Length == 0)
        {
            return new ResultadoBusqueda([], "Escriba o escanee el folio del documento.", null);
        }

        EsquemaDocumentos esq = EsquemaDocumentos.Leer(cnn, tx);

        // Si trae su serie (O-, XV-, WM-, TP-…), esa serie solo es de unos pocos tipos: se busca primero
        // en ellos y el resto de las tablas se recorre únicamente si eso no basta.
        List<DocumentoEncontrado> encontrados = [];
        // The series is recognised only against SeriesDeclaradas. A prefix that no catalog type
        // declares and that is not excluded is treated as having no series.
        FolioEstandar? estandar = FolioBuscado.Estandar(folio, SeriesDeclaradas);
        if (estandar is not null)
        {
            List<TipoDocumento> tipos = [.. CatalogoDocumentos.PorSerie(estandar.Serie)];
            encontrados = Ejecutar(cnn, tx, esq, ArmarBarrido(esq, tipos, folio), folio);
        }

        // This also covers a folio with no recognised series, where estandar is null and the list
        // is still empty. The full sweep then runs once over every type.
        if (encontrados.Count == 0)
        {
            encontrados = Ejecutar(cnn, tx, esq, ArmarBarrido(esq, CatalogoDocumentos.Todos, folio), folio);
        }

        if (encontrados.Count > 0)
        {
            return new ResultadoBusqueda(encontrados, null, null);
        }

        // The invoice reading of the text is only returned with the notice; this method does not
        // search invoices itself.
        FacturaBuscada? factura = FolioBuscado.Factura(folio);
        string aviso = ReporteFiltros.HayCandadoDeFranquicia()
            ? $"No hay un documento con el folio {folio} en sus tiendas."
            : $"No hay un documento con el folio {folio}.";

        return new ResultadoBusqueda(encontrados, aviso, factura);
    }

    /// <summary>
    /// La consulta del barrido completo tal como la armaría la búsqueda, con un folio genérico de ejemplo.
    /// </summary>
    internal static string SqlBarrido(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // The sample folio is TG followed by 10 digits, so it matches Generico and the text
        // includes the kardex observation query as well.
        return ArmarBarrido(EsquemaDocumentos.Leer(cnn, tx), CatalogoDocumentos.Todos, "TG0100000001");
    }

    /// <summary>
    /// Consulta del folio en un tipo: el mismo criterio que esta búsqueda aplica a todas las tablas a la vez.
    /// </summary>
    /// <remarks>
    /// Lo fiscal busca por la serie y el número separados.
    /// </remarks>
    internal static string? SqlTipo(EsquemaDocumentos esq, TipoDocumento t)
    {
        // Kardex-only types and tables that do not exist have no search query of their own.
        // Callers must accept null.
        if (t.Fuente == FuenteDocumento.MovimientoInventario || t.Tabla is null || !esq.Tiene(t.Tabla))
        {
            return null;
        }

        return t.Fuente == FuenteDocumento.ComprobanteFiscal
            ? SqlFiscal(esq, t, porUuid: false)
            : SqlEncabezado(esq, t);
    }

    /// <summary>
    /// Arma la consulta única: una por tabla, adelgazadas a lo que el esquema tiene, unidas con
    /// <c>UNION ALL</c>.
    /// </summary>
    /// <remarks>
    /// El kárdex se busca por su folio; cuando el folio es genérico (<c>TG</c>, <c>RG</c>, <c>XG</c>) también
    /// en sus observaciones.
    /// </remarks>
    private static string ArmarBarrido(EsquemaDocumentos esq, IEnumerable<TipoDocumento> tipos, string folio)
    {
        // Only types with their own header enter the sweep. Invoices and payment complements need
        // a series and number or a UUID, and are searched in BuscarFactura.
        List<string> partes = [.. tipos.Where(t => t.Fuente == FuenteDocumento.Encabezado)
            .Select(t => SqlEncabezado(esq, t))
            .Where(s => s is not null)!
            .Cast<string>()];

        // The kardex is searched only when it has both the folio and the origin columns, because
        // results are grouped by origin.
        if (esq.Tiene(Kardex, "folio") && esq.Tiene(Kardex, "origen_documento"))
        {
            partes.Add(SqlKardex(esq));

            // El folio genérico también queda anotado en las observaciones del kárdex, entre corchetes.
            if (Generico.IsMatch(folio) && esq.Tiene(Kardex, "observaciones"))
            {
                partes.Add(SqlKardexGenerico(esq));
            }
        }

        // With no parts the result is an empty string. Ejecutar returns no rows for it without
        // running a query.
        return string.Join(
            "\nUNION ALL\n",
            partes);
    }

    private static string? SqlEncabezado(EsquemaDocumentos esq, TipoDocumento t)
    {
        string tabla = t.Tabla!;
        string? folio = esq.Columna(tabla, t.ColFolio!);
        string? llave = esq.Columna(tabla, t.ColLlave!);
        // A table without a folio or key column is left out of the UNION instead of failing the
        // whole search.
        if (folio is null || llave is null)
        {
            return null;
        }

        // Una columna de texto ANSI se compara con el parámetro VARCHAR; las demás, con @Folio.
        string param = esq.EsTextoAnsi(tabla, folio) ? "@FolioA" : "@Folio";

        string? tienda = esq.Columna(tabla, t.ColTienda!);
        return $"""
                SELECT CAST(N'{t.Clave}' AS NVARCHAR(40)) AS Clave, CAST(d.[{llave}] AS BIGINT) AS Id,
                       CAST(d.[{folio}] AS NVARCHAR(60)) AS Folio, {Fecha(esq, tabla, t, "d")} AS Fecha, {NombreTienda(esq, tienda)} AS Tienda,
                       {Total(esq, tabla, t, "d")} AS Total, CAST(NULL AS NVARCHAR(60)) AS Origen, CAST(NULL AS BIGINT) AS IdDocumento
                FROM dbo.[{tabla}] d{JoinTienda(esq, tienda, "d")}
                WHERE d.[{folio}] = {param}{Candado(esq, t, "d")}
                """;
    }

    /// <summary>
    /// Movimientos de kárdex con ese folio, uno por origen de documento.
    /// </summary>
    private static string SqlKardex(EsquemaDocumentos esq)
    {
        // El nombre de la tienda va por el catálogo con LEFT JOIN.
        var colAlmacen = esq.Columna(Kardex, ["id_tienda"]);
        // Grouping by origin gives one row per origin document. MIN(id) points at the first
        // movement and MIN(fecha) at its earliest date.
        return $"""
                SELECT CAST(NULL AS NVARCHAR(40)) AS Clave, CAST(MIN(k.[id]) AS BIGINT) AS Id, CAST(MAX(k.[folio]) AS NVARCHAR(60)) AS Folio,
                       CAST(MIN(k.[fecha]) AS DATETIME) AS Fecha, {(colAlmacen != null && esq.Tiene("Tiendas", "Nombre") ? "CAST(MAX(ti.[Nombre]) AS NVARCHAR(150))" : "CAST(NULL AS NVARCHAR(150))")} AS Tienda,
                       CAST(NULL AS DECIMAL(18,2)) AS Total, CAST(k.[origen_documento] AS NVARCHAR(60)) AS Origen,
                       {(esq.Tiene(Kardex, "id_documento") ? "CAST(MIN(k.[id_documento]) AS BIGINT)" : "CAST(NULL AS BIGINT)")} AS IdDocumento
                FROM dbo.[{Kardex}] k{JoinTienda(esq, colAlmacen, "k")}
                WHERE k.[folio] = @Folio{CandadoKardex(esq)}
                GROUP BY k.[origen_documento]
                """;
    }

    /// <summary>
    /// Movimientos de kárdex que anotan el folio genérico en sus observaciones, solo de los orígenes de los tipos
    /// que lo guardan ahí. Uno por origen de documento.
    /// </summary>
    private static string SqlKardexGenerico(EsquemaDocumentos esq)
    {
        // Origins are written into the SQL text rather than passed as parameters, so each
        // apostrophe is doubled to keep the literal closed.
        IEnumerable<string> origenes = CatalogoDocumentos.Todos
            .Where(t => t.FolioEnObservaciones)
            .SelectMany(t => t.OrigenesKardex)
            .Select(o => $"N'{o.Replace("'", "''")}'");
        return $"""
                SELECT CAST(NULL AS NVARCHAR(40)) AS Clave, CAST(MIN(k.[id]) AS BIGINT) AS Id, CAST(@Folio AS NVARCHAR(60)) AS Folio,
                       CAST(MIN(k.[fecha]) AS DATETIME) AS Fecha, CAST(NULL AS NVARCHAR(150)) AS Tienda, CAST(NULL AS DECIMAL(18,2)) AS Total,
                       CAST(k.[origen_documento] AS NVARCHAR(60)) AS Origen, CAST(NULL AS BIGINT) AS IdDocumento
                FROM dbo.[{Kardex}] k
                WHERE k.[observaciones] LIKE @Patron AND k.[origen_documento] IN ({string.Join(", ", origenes)}){CandadoKardex(esq)}
                GROUP BY k.[origen_documento]
                """;
    }

    /// <summary>
    /// Factura o complemento por serie + número (o por UUID).
    /// </summary>
    private static string? SqlFiscal(EsquemaDocumentos esq, TipoDocumento t, bool porUuid)
    {
        string tabla = t.Tabla!;
        string? folio = esq.Columna(tabla, t.ColFolio!);
        string? llave = esq.Columna(tabla, t.ColLlave!);
        if (folio is null || llave is null || !esq.Tiene(tabla, "Serie") || !esq.Tiene(tabla, "UUID"))
        {
            return null;
        }

        bool complemento = t.Clave == "ComplementoPago";
        // When the table records TipoComprobante, a receipt of type E is reported as
        // NotaCreditoCfdi and any other type as Factura.
        string clave = complemento ? "N'ComplementoPago'" : esq.Tiene(tabla, "TipoComprobante")
            ? "CASE WHEN d.[TipoComprobante] = N'E' THEN N'NotaCreditoCfdi' ELSE N'Factura' END"
            : "N'Factura'";

        string condicion = porUuid
            ? "d.[UUID] = @Uuid"
            : complemento
                ? $"d.[Serie] = @Serie AND TRY_CAST(d.[{folio}] AS INT) = @FolioNum"
                : $"d.[Serie] = @Serie AND d.[{folio}] = @FolioNum";

        // El complemento no guarda tienda: la trae la factura a la que se aplicó.
        string joinFactura = string.Empty;
        string candado;
        string? colTienda;
        // The complement is locked by the store of the invoice it pays. With no link, or an
        // invoice that cannot be seen, the candado on fx removes the row.
        if (complemento && esq.Tiene(tabla, "IdFactura") && esq.Tiene("Facturas", "IdTienda"))
        {
            joinFactura = "\n  LEFT JOIN dbo.[Facturas] fx ON fx.[IdFactura] = d.[IdFactura]";
            candado = ReporteFiltros.CandadoFranquicia("fx.[IdTienda]", null, null, null);
            // colTienda stays null, so there is neither a Tiendas join nor a store name. The
            // candado already goes through fx.
            colTienda = null;
        }
        else
        {
            // Outside the complement case, a type with no store column gets a null name and no
            // join.
            colTienda = esq.Columna(tabla, t.ColTienda!);
            candado = Candado(esq, t, "d");
        }

        return $"""
                SELECT CAST({clave} AS NVARCHAR(40)) AS Clave, CAST(d.[{llave}] AS BIGINT) AS Id,
                       CAST(ISNULL(d.[Serie], N'') + N'-' + CAST(d.[{folio}] AS NVARCHAR(30)) AS NVARCHAR(60)) AS Folio,
                       {Fecha(esq, tabla, t, "d")} AS Fecha, {NombreTienda(esq, colTienda)} AS Tienda, {Total(esq, tabla, t, "d")} AS Total,
                       CAST(NULL AS NVARCHAR(60)) AS Origen, CAST(NULL AS BIGINT) AS IdDocumento
                FROM dbo.[{tabla}] d{joinFactura}{JoinTienda(esq, colTienda, "d")}
                WHERE {condicion}{candado}
                """;
    }

    // ------------------------------------------------------------------ piezas de la consulta

    private static string Fecha(EsquemaDocumentos esq, string tabla, TipoDocumento t, string a)
    {
        string? col = esq.Columna(tabla, t.ColFecha);
        return col is null ? "CAST(NULL AS DATETIME)" : $"CAST({a}.[{col}] AS DATETIME)";
    }

    private static string Total(EsquemaDocumentos esq, string tabla, TipoDocumento t, string a)
    {
        string? col = esq.Columna(tabla, t.ColTotal);
        return col is null ? "CAST(NULL AS DECIMAL(18,2))" : $"CAST({a}.[{col}] AS DECIMAL(18,2))";
    }

    private static string NombreTienda(EsquemaDocumentos esq, string? colTienda)
    {
        return colTienda is null || !esq.Tiene("Tiendas", "Nombre") || !esq.Tiene("Tiendas", "IdTienda")
            ? "CAST(NULL AS NVARCHAR(150))"
            : "CAST(ti.[Nombre] AS NVARCHAR(150))";
    }

    private static string JoinTienda(EsquemaDocumentos esq, string? colTienda, string a)
    {
        return colTienda is null || !esq.Tiene("Tiendas", "Nombre") || !esq.Tiene("Tiendas", "IdTienda")
            ? string.Empty
            : $"\n  LEFT JOIN dbo.[Tiendas] ti ON ti.[IdTienda] = {a}.[{colTienda}]";
    }

    private static string Candado(EsquemaDocumentos esq, TipoDocumento t, string a)
    {
        string tabla = t.Tabla!;
        string? colTienda = esq.Columna(tabla, t.ColTienda!);
        // The warehouse is used for the lock only when the table has no store column.
        string? colAlmacen = colTienda is null ? esq.Columna(tabla, t.ColAlmacen!) : null;
        string candado = ReporteFiltros.CandadoFranquicia(
            colTienda is null ? null : $"{a}.[{colTienda}]",
            null,
            colAlmacen is null ? null : $"{a}.[{colAlmacen}]",
            null);

        // Only a transfer between warehouses has a receiving side. An empty candado means there is
        // no franchise restriction, so there is nothing to widen.
        if (t.Contraparte != Core.Documentos.Contraparte.Almacen || candado.Length == 0)
        {
            return candado;
        }

        // El traspaso se ve por el lado del que manda y por el del que recibe.
        string? colDestino = colAlmacen is null ? null : esq.Columna(tabla, t.ColContraparte!);
        // When no warehouse destination is available, a destination store column stands in for the
        // receiving side.
        string? colTiendaDest = esq.Columna(tabla, ["IdTiendaDestino"]);
        string esDestino = colDestino is not null
            ? ReporteFiltros.CandadoFranquicia(null, null, $"{a}.[{colDestino}]", null)
            : colTiendaDest is not null
                ? ReporteFiltros.CandadoFranquicia($"{a}.[{colTiendaDest}]", null, null, null)
                : string.Empty;
        // Every candado string is appended straight after a WHERE condition, so it carries its own
        // leading " AND" or is empty. "1=1" gives each one something to attach to inside the
        // parentheses. The row is visible if the user may see either the sending side or the
        // receiving side.
        return esDestino.Length == 0 ? candado : $" AND ((1=1{candado}) OR (1=1{esDestino}))";
    }

    /// <summary>
    /// El kárdex no trae la tienda del documento: el candado va por su almacén o, si no lo tiene, por su tienda.
    /// </summary>
    private static string CandadoKardex(EsquemaDocumentos esq)
    {
        // The warehouse column is preferred. The store column is used only when the warehouse
        // column is missing.
        var tieneAlmacen = esq.Tiene(Kardex, "id_almacen");
        return ReporteFiltros.CandadoFranquicia(
            !tieneAlmacen && esq.Tiene(Kardex, "id_tienda") ? "k.[id_tienda]" : null,
            null,
            tieneAlmacen ? "k.[id_almacen]" : null,
            null);
    }

    /// <summary>
    /// Ejecuta una consulta de búsqueda y la pasa a renglones. Los parámetros son todos los que puede usar
    /// el barrido; cada tabla usa los suyos.
    /// </summary>
    private static List<DocumentoEncontrado> Ejecutar(
        SqlConnection cnn,
        SqlTransaction? tx,
        EsquemaDocumentos esq,
        string sql,
        string folio,
        string? serie = null,
        int? folioNum = null,
        Guid? uuid = null)
    {
        List<DocumentoEncontrado> resultado = [];
        // No query means no results and no round trip.
        if (sql.Length == 0)
        {
            return resultado;
        }

        DataTable tabla = new();
        using (SqlCommand cmd = new(sql, cnn, tx) { CommandTimeout = 60 })
        {
            cmd.Parameters.Add("@Folio", SqlDbType.NVarChar, 60).Value = folio;
            cmd.Parameters.Add("@FolioA", SqlDbType.VarChar, 60).Value = folio;
            // In a LIKE pattern "[[]" matches a literal opening bracket and the closing "]"
            // outside a set is literal, so the pattern finds the folio written as "[folio]"
            // anywhere in the text. For TG0100000001 it is "%[[]TG0100000001]%". A bare
            // "%[TG...]%" would be read as a character set instead.
            cmd.Parameters.Add("@Patron", SqlDbType.NVarChar, 90).Value = $"%[[]{folio}]%";
            cmd.Parameters.Add("@Serie", SqlDbType.NVarChar, 25).Value = (object?)serie ?? DBNull.Value;
            cmd.Parameters.Add("@FolioNum", SqlDbType.Int).Value = (object?)folioNum ?? DBNull.Value;
            // The UUID is sent as text because @Uuid is declared nvarchar.
            cmd.Parameters.Add("@Uuid", SqlDbType.NVarChar, 40).Value = (object?)uuid?.ToString() ?? DBNull.Value;
            using SqlDataAdapter adapter = new(cmd);
            adapter.Fill(tabla);
        }

        foreach (DataRow r in tabla.Rows)
        {
            // A row with a Clave comes from a header table. A row without one comes from the
            // kardex and is resolved by its origin below.
            string? clave = r["Clave"] is not DBNull ? r["Clave"].ToString() : null;
            long id = Convert.ToInt64(r["Id"]);
            string folioEnc = Convert.ToString(r["Folio"]) ?? folio;
            DateTime? fecha = r["Fecha"] is DBNull ? null : (DateTime)r["Fecha"];
            string? tienda = r["Tienda"] is DBNull ? null : r["Tienda"].ToString();
            decimal? total = r["Total"] is DBNull ? null : Convert.ToDecimal(r["Total"]);

            if (clave is not null)
            {
                // A Clave not present in the catalog is skipped.
                TipoDocumento? t = CatalogoDocumentos.Por(clave);
                if (t is not null)
                {
                    resultado.Add(new DocumentoEncontrado(t, id, folioEnc, fecha, tienda, total, false));
                }

                continue;
            }

            string origen = Convert.ToString(r["Origen"]) ?? string.Empty;
            // An origin that no type declares falls back to MovimientoAlmacen, so every kardex row
            // gets a type.
            TipoDocumento tipo = TipoPorOrigen(origen);
            long? idDoc = r["IdDocumento"] is DBNull ? null : Convert.ToInt64(r["IdDocumento"]);

            // Cuando el movimiento pertenece a un documento con encabezado propio se muestra ese documento; si
            // el usuario no lo puede ver, no se agrega.
            if (tipo.Fuente == FuenteDocumento.Encabezado && idDoc is not null)
            {
                (bool existe, bool visible) = EncabezadoDe(cnn, tx, esq, tipo, idDoc.Value);
                // The header exists but falls outside the user's stores, so the row is dropped
                // entirely rather than shown as a bare movement. If the header no longer exists,
                // the movement falls through and is listed from the kardex.
                if (existe)
                {
                    if (!visible)
                    {
                        continue;
                    }

                    resultado.Add(new DocumentoEncontrado(tipo, idDoc.Value, folioEnc, fecha, tienda, total, false));
                    continue;
                }
            }

            resultado.Add(new DocumentoEncontrado(tipo, id, folioEnc, fecha, tienda, total, true, origen));
        }

        // A kardex movement whose type and folio match a document already found by its header is
        // the same document. The kardex copy is dropped. The folio is compared trimmed and in
        // upper case, so "tg01 " and "TG01" count as one.
        HashSet<(string Clave, string Folio)> conEncabezado = resultado
            .Where(d => !d.PorKardex)
            .Select(d => (d.Tipo.Clave, d.Folio.Trim().ToUpperInvariant()))
            .ToHashSet();
        resultado.RemoveAll(d => d.PorKardex
            && conEncabezado.Contains((d.Tipo.Clave, d.Folio.Trim().ToUpperInvariant())));

        // Totals are blanked only when at least one row shows a cost and the user may not see
        // costs. Kardex rows never carry a total, so they are never treated as a cost.
        if (resultado.Any(d => d.Total.HasValue && TotalEsCosto(esq, d))
            && !CostosVisibles.Permitido())
        {
            resultado = resultado
                .Select(d =>
                {
                    if (!d.Total.HasValue || !TotalEsCosto(esq, d))
                    {
                        return d;
                    }

                    return d with { Total = null };
                })
                .ToList();
        }

        Dictionary<string, int> orden = CatalogoDocumentos.Todos
            .Select((t, i) => (t.Clave, i))
            .ToDictionary(x => x.Clave, x => x.i);

        // The same document can arrive from more than one part of the UNION, and only the first
        // copy is kept. Rows are sorted by their type's position in the catalog, then by date,
        // with a null date first. Every Tipo here comes from the catalog, so the dictionary lookup
        // finds its key.
        return resultado
            .GroupBy(d => (d.Tipo.Clave, d.Id, d.PorKardex))
            .Select(g => g.First())
            .OrderBy(d => orden[d.Tipo.Clave])
            .ThenBy(d => d.Fecha)
            .ToList();
    }

    private static bool TotalEsCosto(EsquemaDocumentos esq, DocumentoEncontrado d)
    {
        return !d.PorKardex
            && d.Tipo.Tabla is not null
            && PresentacionDocumento.EsCosto(esq.Columna(d.Tipo.Tabla, d.Tipo.ColTotal));
    }

    /// <summary>
    /// El tipo de documento de un origen del kárdex: primero el de los movimientos de inventario, después el de
    /// las tablas maestras y, si ninguno lo declara, el movimiento de almacén.
    /// </summary>
    internal static TipoDocumento TipoPorOrigen(string origen) =>
        CatalogoDocumentos.Todos.FirstOrDefault(t =>
            t.Fuente == FuenteDocumento.MovimientoInventario && t.OrigenesKardex.Any(o => o != "*"
                && string.Equals(o, origen.Trim(), StringComparison.OrdinalIgnoreCase)))
            ?? CatalogoDocumentos.Todos.FirstOrDefault(t =>
                t.Fuente == FuenteDocumento.Encabezado && t.OrigenesKardex.Any(o => o != "*"
                    && string.Equals(o, origen.Trim(), StringComparison.OrdinalIgnoreCase)))
            ?? CatalogoDocumentos.Por("MovimientoAlmacen")!;

    private static (bool Existe, bool Visible) EncabezadoDe(SqlConnection cnn, SqlTransaction? tx,
        EsquemaDocumentos esq, TipoDocumento t, long id)
    {
        if (t.Tabla is null || esq.Columna(t.Tabla, t.ColLlave!) is not { } llave)
        {
            return (false, false);
        }

        // The two EXISTS tests run the same lookup, once without the franchise candado and once
        // with it. That tells a deleted header apart from one the user may not see.
        string candado = Candado(esq, t, "d");
        using SqlCommand cmd = new(
            $"SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.[{t.Tabla}] d WHERE d.[{llave}] = @Id) THEN 1 ELSE 0 END AS Existe, "
            + $"CASE WHEN EXISTS (SELECT 1 FROM dbo.[{t.Tabla}] d WHERE d.[{llave}] = @Id{candado}) THEN 1 ELSE 0 END AS Visible",
            cnn,
            tx);
        cmd.Parameters.Add("@Id", SqlDbType.BigInt).Value = id;
        using SqlDataReader dr = cmd.ExecuteReader();
        if (!dr.Read())
        {
            return (false, false);
        }

        return (Convert.ToInt32(dr["Existe"]) == 1, Convert.ToInt32(dr["Visible"]) == 1);
    }

    // ================================================================== factura y complemento

    /// <summary>
    /// Busca una factura o un complemento por su serie y folio, o por su UUID.
    /// </summary>
    /// <remarks>
    /// La serie y el folio se comparan por igualdad: <c>A-1</c> no trae <c>A-10</c> ni <c>FA-1</c>.
    /// </remarks>
    internal static ResultadoBusqueda BuscarFactura(SqlConnection cnn, string texto, SqlTransaction? tx = null)
    {
        FacturaBuscada? factura = FolioBuscado.Factura(texto);
        if (factura is null)
        {
            return new ResultadoBusqueda([], "Escriba la serie y el folio de la factura (por ejemplo, A-123) o su UUID.", null);
        }

        EsquemaDocumentos esq = EsquemaDocumentos.Leer(cnn, tx);
        // The search goes by UUID whenever the text parsed as a UUID, and by series and number
        // otherwise.
        bool porUuid = factura.Uuid is not null;
        // Both catalog keys are expected to exist; "Factura" and "ComplementoPago" are
        // dereferenced without a check.
        List<string> partes = [.. new[] { CatalogoDocumentos.Por("Factura"), CatalogoDocumentos.Por("ComplementoPago") }
            .Where(t => esq.Tiene(t!.Tabla))
            .Select(t => SqlFiscal(esq, t!, porUuid))
            .Where(s => s is not null)
            .Cast<string>()];

        // The searches here filter by @Serie with @FolioNum, or by @Uuid. @Folio is sent only
        // because Ejecutar always declares it.
        List<DocumentoEncontrado> encontrados = Ejecutar(cnn, tx, esq, string.Join("\nUNION ALL\n", partes),
            FolioBuscado.Normalizar(texto), factura.Serie, factura.Folio, factura.Uuid);
        if (encontrados.Count > 0)
        {
            return new ResultadoBusqueda(encontrados, null, null);
        }

        // The notice repeats what was searched, in the same form it was parsed.
        string buscado = porUuid
            ? $"el UUID {factura.Uuid}"
            : $"la serie {factura.Serie} y el folio {factura.Folio}";
        string aviso = ReporteFiltros.HayCandadoDeFranquicia()
            ? $"No hay una factura ni un complemento con {buscado} en sus tiendas."
            : $"No hay una factura ni un complemento con {buscado}.";

        return new ResultadoBusqueda(encontrados, aviso, null);
    }

    // ------------------------------------------------------------------ el documento, para presentarlo

    /// <summary>
    /// Lee el documento: encabezado, artículos, y, según su tipo, el bloque fiscal, el cobro y el estado de
    /// cuenta. Para presentar <b>y</b> para reimprimir.
    /// </summary>
    internal static ReporteDocumento Leer(SqlConnection cnn, DocumentoEncontrado doc, SqlTransaction? tx = null)
    {
        TipoDocumento t = doc.Tipo;
        // The schema is read again for each document, so column choices match the current
        // database.
        EsquemaDocumentos esq = EsquemaDocumentos.Leer(cnn, tx);
        bool verCostos = CostosVisibles.Permitido();
        List<string> avisos = [];

        Encabezado enc = LeerEncabezado(cnn, tx, esq, doc);

        // "Total" sin más es el costo en Compras
        if (!verCostos && TotalEsCosto(esq, doc))
        {
            enc.Total = null;
        }

        // The document was found but its row is gone. Only the folio and type are reported, and no
        // section is read.
        if (!enc.Existe)
        {
            HechosDocumento ausente = new() { Tipo = t, Folio = doc.Folio };
            return new ReporteDocumento
            {
                Encontrado = doc,
                Hechos = ausente,
                Etiqueta = MovimientoDocumento.Describir(ausente) with { Linea = "Ese documento ya no está en la base" },
                Avisos = ["Ese documento ya no está en la base (pudo depurarse)."],
            };
        }

        // Las entradas y salidas de un documento se cuentan en sus movimientos de kárdex.
        (int kardexEntradas, int kardexSalidas) = ContarKardex(cnn, tx, esq, doc);

        // --- artículos -----------------------------------------------
        PerfilDocumento perfil = PerfilDe(doc);
        DataTable? partidas = LeerPartidas(cnn, tx, esq, doc);
        // A document with no item table still gets an empty DataTable, while the null partidas
        // drives the "no articles" title.
        DataTable partidasTabla = partidas ?? new DataTable();
        IReadOnlyList<ColumnaPartida> columnas = partidas is null
            ? Array.Empty<ColumnaPartida>()
            : PartidasDocumentoSql.Preparar(partidasTabla, perfil, verCostos);

        // --- bloques que dependen del tipo ----------------------------
        Fiscal fiscal = Seccion(avisos, "la factura", () => LeerFiscal(cnn, tx, esq, doc, enc), Fiscal.Ninguna(t));
        // The account statement is read before the payment because the sale's payment uses its
        // balance and credit.
        EstadoCuentaLeido estado = Seccion(avisos, "el estado de cuenta", () => LeerEstadoCuenta(cnn, tx, esq, doc, enc), EstadoCuentaLeido.Ninguno);
        CobroLeido cobro = Seccion(avisos, "el cobro", () => LeerCobro(cnn, tx, esq, doc, enc, estado), CobroLeido.Ninguno);
        // A commission is read only for types with that tab, and never from a kardex row.
        ComisionDocumento? comision = (t.Pestanas & PestanasDocumento.Comision) != 0 && !doc.PorKardex
            ? Seccion(avisos, "la comisión", () => LeerComision(cnn, tx, esq, doc, enc), null)
            : null;

        HechosDocumento hechos = new()
        {
            Tipo = t,
            Folio = doc.Folio,
            Estado = MovimientoDocumento.EstadoDe(enc.Estatus, enc.Cancelada, t, enc.EstatusCancelacion),
            EstatusTexto = enc.Estatus,
            AlmacenConocido = doc.PorKardex || t.KardexLigable || t.Almacen == AlmacenDocumento.No_afecta,
            PagosConocidos = t.Dinero != DineroDocumento.CobroCliente || cobro.Conocido,
            Total = enc.Total,
            Entradas = kardexEntradas,
            Salidas = kardexSalidas,
            ReversoDeCancelacion = enc.Cancelada && kardexEntradas > 0 && kardexSalidas > 0,
            AlmacenOrigen = enc.Almacen,
            AlmacenDestino = enc.Contraparte,
            Pagos = cobro.Pagos,
            SaldoPendiente = cobro.Saldo ?? estado.Saldo ?? enc.SaldoPendiente,
            Fiscal = fiscal.Estado,
            DocumentoFiscal = fiscal.Documento,
        };

        // --- encabezado y contraparte ---------------------------------
        IReadOnlyList<RenglonEncabezado> bloqueDocumento = BloqueDocumento(cnn, tx, t, enc);
        (string tituloContraparte, IReadOnlyList<RenglonEncabezado> contraparte) = BloqueContraparte(cnn, tx, t, enc);

        return new ReporteDocumento
        {
            Encontrado = doc,
            Hechos = hechos,
            Etiqueta = MovimientoDocumento.Describir(hechos),
            Documento = bloqueDocumento,
            TituloContraparte = tituloContraparte,
            Contraparte = contraparte,
            Factura = fiscal.Bloque,
            AvisoFactura = fiscal.Aviso,
            IdFacturaLigada = fiscal.IdFactura,
            Partidas = partidasTabla,
            ColumnasPartidas = columnas,
            TituloPartidas = TituloPartidas(t, partidas),
            Cobro = cobro.Tabla,
            EstadoCuenta = estado.Tabla,
            Comision = comision,
            Totales = Totales(perfil, t, enc),
            Avisos = avisos,
        };
    }

    /// <summary>
    /// Corre una lectura sección de la carga y, si truena, la deja en <c>Avisos</c> y sigue con lo demás.
    /// El detalle va a la bitácora con <see cref="AppLogger.Debug"/> y no llega al usuario.
    /// </summary>
    private static T Seccion<T>(List<string> avisos, string que, Func<T> leer, T siFalla)
    {
        try
        {
            // Any exception counts as a failed section. The others still load, and the user sees
            // only the generic notice.
            return leer();
        }
        catch (Exception e)
        {
            AppLogger.Debug($"[ReportePorDocumento] {que}: {e}");
            // Only the section name reaches the user. The exception text goes only to the log.
            avisos.Add($"No se pudo leer {que}. El detalle quedó en la bitácora para soporte.");
            return siFalla;
        }
    }

    // ---------------------------------------------------- encabezado

    private sealed class Encabezado
    {
        public bool Existe;
        public string Folio = string.Empty;
        public DateTime? Fecha;
        public TimeSpan? Hora;
        public string? Referencia;
        public string? Estatus;
        public bool Cancelada;
        public decimal? Subtotal;
        public decimal? Descuento;
        public decimal? Ieps;
        public decimal? Iva;
        public decimal? Total;
        public decimal? SaldoPendiente;
        public int? IdCaja;
        public int? IdCliente;
        public int? IdProveedor;
        public int? IdContraparte;
        public string? Tienda;
        public string? Almacen;
        public string? Usuario;
        public string? Vendedor;
        public string? ClienteClave;
        public string? ClienteNombre;
        public string? ClienteRfc;
        public string? ProveedorClave;
        public string? ProveedorNombre;
        public string? ProveedorRfc;
        public string? Contraparte;
        public string? ColContraparte;
        public string? FormaPago;
        public int? IdFormaPago;
        public bool EsCredito;
        public string? EstatusCancelacion;
        public string? Uuid;
        public string? MetodoPago;
        public string? FormaPagoSat;
        /// <summary>Las llaves que SÍ se leyeron, para no confundir un renglón faltante con uno en blanco.</summary>
        public readonly HashSet<string> Leidas = new(StringComparer.OrdinalIgnoreCase);
    }

    private static Encabezado LeerEncabezado(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq, DocumentoEncontrado doc)
    {
        TipoDocumento t = doc.Tipo;
        // El movimiento de kárdex está en su propia tabla; el resto, en la suya.
        TipoDocumento maestra = doc.PorKardex ? CatalogoDocumentos.Por("MovimientoAlmacen")! : t;
        string? tabla = maestra.Tabla;

        List<SqlParameter> ps = [];
        string where;
        string top = string.Empty;
        string orden = string.Empty;
        if (doc.PorKardex)
        {
            where = WhereKardexDelDocumento(esq, doc, ps, "d");
            // A kardex document spans several movements. The header is read from the first one by
            // id.
            top = "TOP (1) ";
            orden = "\nORDER BY d.[id]"; // el primer movimiento del documento
        }
        else
        {
            string? llave = esq.Columna(tabla!, maestra.ColLlave!);
            if (llave is null)
            {
                // A missing key column returns Existe = false, and the report then shows the
                // document as gone.
                return new Encabezado();
            }

            where = $"d.[{llave}] = @Id";
            ps.Add(new SqlParameter("@Id", SqlDbType.BigInt) { Value = doc.Id });
        }

        // Cada lectura que el esquema no aporta entra como NULL, para que Leer no tenga que vigilar qué tablas tiene.
        Encabezado e = new() { Folio = doc.Folio };
        List<string> sel = [];
        StringBuilder joins = new();
        int nJoin = 0;
        // Every lookup runs against the master table chosen above, which is the kardex for kardex
        // rows.
        string? Col(IReadOnlyList<string> candidatas) => esq.Columna(tabla!, candidatas);

        string? col = Col(maestra.ColFecha!);
        string? colHora = Col(maestra.ColHora!);
        // TRY_CAST turns a value that cannot convert into NULL instead of failing the whole
        // header.
        sel.Add(col is null ? "CAST(NULL AS DATETIME) AS [Fecha]" : $"TRY_CAST(d.[{col}] AS DATETIME) AS [Fecha]");
        sel.Add(colHora is null ? "CAST(NULL AS TIME) AS [Hora]" : $"TRY_CAST(d.[{colHora}] AS TIME) AS [Hora]");

        void Texto(string alias, string? c, int largo = 200) => sel.Add(
            c is null ? $"CAST(NULL AS NVARCHAR({largo})) AS [{alias}]" : $"CAST(d.[{c}] AS NVARCHAR({largo})) AS [{alias}]");
        void Num(string alias, string? c) => sel.Add(
            c is null ? $"CAST(NULL AS DECIMAL(18,2)) AS [{alias}]" : $"TRY_CAST(d.[{c}] AS DECIMAL(18,2)) AS [{alias}]");
        void Int(string alias, string? c) => sel.Add(
            c is null ? $"CAST(NULL AS INT) AS [{alias}]" : $"TRY_CAST(d.[{c}] AS INT) AS [{alias}]");

        // Tienda, cliente, proveedor y demás salen por su llave y por el nombre de su catálogo.
        void ConNombre(string alias, string? colId, string? tablaCat, string? llaveCat, params (string Alias, string[] Candidatas)[] legibles)
        {
            Int("Id" + alias, colId);
            if (colId is not null)
            {
                e.Leidas.Add(alias);
            }

            string? colCat = tablaCat is null || llaveCat is null ? null : esq.Columna(tablaCat, [llaveCat]);
            // The alias number grows even when no join is added, so aliases stay unique: j1, j2,
            // and so on. Readable fields select NULL when there is no join, so an alias that was
            // never joined is never referenced.
            string a = $"j{++nJoin}";
            if (colId is not null && colCat is not null)
            {
                // A LEFT JOIN keeps the document when the catalog row is missing. The name then
                // comes back NULL.
                joins.Append($"\n  LEFT JOIN dbo.[{tablaCat}] {a} ON {a}.[{colCat}] = d.[{colId}]");
            }

            foreach ((string campo, string[] candidatas) in legibles)
            {
                string? c = colId is not null && colCat is not null ? esq.Columna(tablaCat!, candidatas) : null;
                sel.Add(c is null ? $"CAST(NULL AS NVARCHAR(200)) AS [{campo}]" : $"CAST({a}.[{c}] AS NVARCHAR(200)) AS [{campo}]");
            }
        }

        Texto("Referencia", Col(maestra.ColReferencia!));
        Texto("Estatus", Col(maestra.ColEstado!), 60);
        Int("Cancelada", Col(maestra.ColCancelada!));
        Int("Activo", Col(maestra.ColActivo!));

        Num("Subtotal", Col(maestra.ColSubtotal!));
        Num("Descuento", Col(maestra.ColDescuento!));
        Num("Ieps", Col(maestra.ColIeps!));
        Num("Iva", Col(maestra.ColIva!));
        Num("Total", Col(maestra.ColTotal!));
        // The pending balance exists only on header tables, never on the kardex.
        Num("SaldoPendiente", doc.PorKardex ? null : Col(["SaldoPendiente"]));

        ConNombre("Tienda", Col(maestra.ColTienda!), "Tiendas", "IdTienda", ("Tienda", ["Nombre"]));
        ConNombre("Almacen", Col(maestra.ColAlmacen!), "Almacenes", "IdAlmacen", ("Almacen", ["Nombre", "Descripcion"]));
        Int("IdCaja", Col(maestra.ColCaja!));
        ConNombre("Usuario", Col(maestra.ColUsuario!), "Usuarios", "IdUsuario", ("Usuario", ["Nombre", "Usuario"]));
        ConNombre("Vendedor", Col(maestra.ColVendedor!), "Vendedores", "IdVendedor", ("Vendedor", ["Nombre"]));
        ConNombre("Cliente", Col(maestra.ColCliente!), "Clientes", "IdCliente",
            ("ClienteClave", ["Clave", "Codigo"]), ("ClienteNombre", ["Nombre", "RazonSocial"]), ("ClienteRfc", ["RFC", "Rfc"]));
        ConNombre("Proveedor", Col(maestra.ColProveedor!), "Proveedores", "IdProveedor",
            ("ProveedorClave", ["Clave", "Codigo"]), ("ProveedorNombre", ["Nombre", "RazonSocial", "NombreComercial"]),
            ("ProveedorRfc", ["RFC", "Rfc"]));

        // La contraparte puede ser un almacén, un franquiciatario, un mesero, un usuario o una tienda: el
        // catálogo sale del nombre de su columna.
        string? colContraparte = doc.PorKardex ? esq.Columna(Kardex, ["id_almacen_destino"]) : Col(maestra.ColContraparte!);
        e.ColContraparte = colContraparte;
        (string? tablaCat, string? llaveCat, string[] campos) = CatalogoDeContraparte(colContraparte);
        ConNombre("Contraparte", colContraparte, tablaCat, llaveCat, ("Contraparte", campos));

        ConNombre("FormaPago", doc.PorKardex ? null : Col(["IdFormaPago"]), "FormasPago", "IdFormaPago", ("FormaPago", ["Nombre"]));

        // Lo fiscal: solo los comprobantes traen método, forma SAT y estatus de cancelación.
        bool fiscal = t.Fuente == FuenteDocumento.ComprobanteFiscal && !doc.PorKardex;
        Texto("Uuid", doc.PorKardex ? null : Col(["UUID_CFDI", "Uuid", "UUID"]), 60);
        Texto("MetodoPago", fiscal ? Col(["MetodoPago"]) : null, 10);
        Texto("FormaPagoSat", fiscal ? Col(["FormaPago"]) : null, 10);
        Texto("EstatusCancelacion", fiscal ? Col(["EstatusCancelacion"]) : null, 60);
        // The credit flag is read only for credit types.
        Int("EsCredito", !doc.PorKardex && t.Dinero == DineroDocumento.SalidaCaja ? Col(["EsCredito"]) : null);

        string sql = $"SELECT {top}{string.Join(",\n       ", sel)}\nFROM dbo.[{tabla}] d{joins}\nWHERE {where}{orden}";

        using SqlCommand cmd = new(sql, cnn, tx) { CommandTimeout = 60 };
        cmd.Parameters.AddRange(ps.ToArray());
        using SqlDataReader dr = cmd.ExecuteReader();
        // With no row, the returned header keeps Existe false.
        if (!dr.Read())
        {
            return e;
        }

        e.Existe = true;
        // "as" yields null for DBNull, so a missing value stays null rather than failing.
        e.Fecha = dr["Fecha"] as DateTime?;
        e.Hora = dr["Hora"] as TimeSpan?;
        e.Referencia = Txt(dr["Referencia"]);
        // TextoEstado receives the trimmed status, or null.
        e.Estatus = maestra.TextoEstado(Txt(dr["Estatus"]));
        // A document is cancelled when its cancelled flag is non-zero or its Activo column is 0. A
        // missing column leaves that test out.
        e.Cancelada = (dr["Cancelada"] as int? ?? 0) != 0 || dr["Activo"] is int a && a == 0;
        e.Subtotal = dr["Subtotal"] as decimal?;
        e.Descuento = dr["Descuento"] as decimal?;
        e.Ieps = dr["Ieps"] as decimal?;
        e.Iva = dr["Iva"] as decimal?;
        e.Total = dr["Total"] as decimal?;
        e.SaldoPendiente = dr["SaldoPendiente"] as decimal?;
        e.Tienda = Txt(dr["Tienda"]);
        e.Almacen = Txt(dr["Almacen"]);
        e.IdCaja = dr["IdCaja"] as int?;
        e.Usuario = Txt(dr["Usuario"]);
        e.Vendedor = Txt(dr["Vendedor"]);
        e.IdCliente = dr["IdCliente"] as int?;
        e.ClienteClave = Txt(dr["ClienteClave"]);
        e.ClienteNombre = Txt(dr["ClienteNombre"]);
        e.ClienteRfc = Txt(dr["ClienteRfc"]);
        e.IdProveedor = dr["IdProveedor"] as int?;
        e.ProveedorClave = Txt(dr["ProveedorClave"]);
        e.ProveedorNombre = Txt(dr["ProveedorNombre"]);
        e.ProveedorRfc = Txt(dr["ProveedorRfc"]);
        e.IdContraparte = dr["IdContraparte"] as int?;
        e.Contraparte = Txt(dr["Contraparte"]);
        e.FormaPago = Txt(dr["FormaPago"]);
        e.Uuid = Txt(dr["Uuid"]);
        e.MetodoPago = Txt(dr["MetodoPago"]);
        e.FormaPagoSat = Txt(dr["FormaPagoSat"]);
        e.IdFormaPago = dr["IdFormaPago"] as int?;
        e.EsCredito = dr["EsCredito"] is int c && c != 0;
        e.EstatusCancelacion = Txt(dr["EstatusCancelacion"]);
        return e;
    }

    /// <summary>El catálogo del que sale el nombre de la contraparte, según el nombre de su columna.</summary>
    private static (string? Tabla, string? Llave, string[] Campos) CatalogoDeContraparte(string? col)
    {
        string c = (col ?? string.Empty).ToLowerInvariant();
        // The checks run in order and match substrings, so the order matters. For example,
        // "IdAlmacenDestino" and "id_almacen_destino" go to Almacenes, "IdCajero" goes to Usuarios
        // and "IdTiendaDestino" goes to Tiendas. A name with none of these words gets no catalog
        // and a null name.
        return c.Contains("almacen") ? ("Almacenes", "IdAlmacen", ["Nombre", "Descripcion"])
            : c.Contains("franquiciatario") ? ("Franquiciatarios", "IdFranquiciatario", ["Nombre", "RazonSocial"])
            : c.Contains("mesero") ? ("Meseros", "IdMesero", ["Nombre"])
            : c.Contains("cajero") || c.Contains("usuario") ? ("Usuarios", "IdUsuario", ["Nombre", "Usuario"])
            : c.Contains("tienda") ? ("Tiendas", "IdTienda", ["Nombre"])
            : (null, null, []);
    }

    /// <summary>El movimiento de kárdex <i>que genera</i> el documento, por folio + origen. Deja el alias libre.</summary>
    private static string WhereKardexDelDocumento(EsquemaDocumentos esq, DocumentoEncontrado doc, List<SqlParameter> ps, string a)
    {
        // A null origin becomes the empty string, which matches ISNULL(origen_documento, '') in
        // the WHERE. This way movements stored without an origin can still be found.
        ps.Add(new SqlParameter("@Origen", SqlDbType.NVarChar, 60) { Value = doc.Origen ?? string.Empty });
        if (doc.Tipo.FolioEnObservaciones && esq.Tiene(Kardex, "observaciones"))
        {
            // El folio genérico no va en una columna propia: se busca entre corchetes en las observaciones.
            ps.Add(new SqlParameter("@Patron", SqlDbType.NVarChar, 90) { Value = $"%[[]{doc.Folio}]%" });
            // A generic folio is found the same way as in the search, between brackets in the
            // observations.
            return $"{a}.[observaciones] LIKE @Patron AND ISNULL({a}.[origen_documento], N'') = @Origen";
        }

        ps.Add(new SqlParameter("@Folio", SqlDbType.NVarChar, 60) { Value = doc.Folio });
        return $"{a}.[folio] = @Folio AND ISNULL({a}.[origen_documento], N'') = @Origen";
    }

    /// <summary>
    /// Cuántas líneas <b>entradas</b> y cuántas <b>salidas</b> puso el documento al kárdex, por la primera letra
    /// de su tipo de movimiento (<c>TipoMovimientoInventario</c>). Lo que no se pueda ligar queda en cero.
    /// </summary>
    private static (int Entradas, int Salidas) ContarKardex(SqlConnection cnn, SqlTransaction? tx,
        EsquemaDocumentos esq, DocumentoEncontrado doc)
    {
        if (!esq.Tiene(Kardex, "tipo_movimiento") || !esq.Tiene(Kardex, "origen_documento"))
        {
            return (0, 0);
        }

        List<SqlParameter> ps = [];
        string donde;
        if (doc.PorKardex)
        {
            donde = WhereKardexDelDocumento(esq, doc, ps, "k");
        }
        else
        {
            // Los movimientos del documento se ligan por su id y, a falta de ella, por su folio, dentro de los
            // orígenes que declara su tipo.
            List<string> ligadas = doc.Tipo.OrigenesKardex.Where(o => o != "*").ToList();
            bool porId = esq.Tiene(Kardex, "id_documento");
            bool porFolio = esq.Tiene(Kardex, "folio");
            // With no declared origins, a type marked as unlinked, or neither link column, nothing
            // can be tied to the document, so both counts are zero.
            if (ligadas.Count == 0 || doc.Tipo.KardexSinEnlace || (!porId && !porFolio))
            {
                return (0, 0);
            }

            for (int i = 0; i < ligadas.Count; i++)
            {
                // Each origin gets its own parameter, @o0, @o1 and so on, so none is written into
                // the SQL text.
                ps.Add(new SqlParameter("@o" + i, SqlDbType.NVarChar, 60) { Value = ligadas[i] });
            }

            List<string> criterios = [];
            if (porId)
            {
                ps.Add(new SqlParameter("@IdDoc", SqlDbType.BigInt) { Value = doc.Id });
                criterios.Add("k.[id_documento] = @IdDoc");
            }

            if (porFolio)
            {
                ps.Add(new SqlParameter("@FolioDoc", SqlDbType.NVarChar, 60) { Value = doc.Folio });
                // Con id de documento, por el folio solo cuentan los movimientos que no traen id.
                criterios.Add(porId ? "(k.[id_documento] IS NULL AND k.[folio] = @FolioDoc)" : "k.[folio] = @FolioDoc");
            }

            donde = "(" + string.Join(" OR ", criterios) + ") AND k.[origen_documento] IN ("
                + string.Join(", ", ligadas.Select((_, i) => "@o" + i))
                + ")";
        }

        using SqlCommand cmd = new(
            $"SELECT UPPER(LEFT(LTRIM(k.[tipo_movimiento]), 1)) AS T, COUNT(*) AS N FROM dbo.[{Kardex}] k WHERE {donde} "
            + "GROUP BY UPPER(LEFT(LTRIM(k.[tipo_movimiento]), 1))",
            cnn,
            tx)
        { CommandTimeout = 60 };
        cmd.Parameters.AddRange(ps.ToArray());

        int entradas = 0;
        int salidas = 0;
        using SqlDataReader dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // Only the first letter of the trimmed, upper-cased movement type is used. An empty
            // type is skipped, and a letter that is neither entry nor exit is ignored.
            string tipo = dr["T"] as string ?? string.Empty;
            int n = Convert.ToInt32(dr["N"]);
            if (tipo.Length == 0)
            {
                continue;
            }

            if (TipoMovimientoInventario.EsEntrada(tipo[0]))
            {
                entradas += n;
            }
            else if (TipoMovimientoInventario.EsSalida(tipo[0]))
            {
                salidas += n;
            }
        }

        return (entradas, salidas);
    }

    // ---------------------------------------------------- artículos

    private static DataTable? LeerPartidas(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq, DocumentoEncontrado doc)
    {
        List<SqlParameter> ps = [];
        if (doc.PorKardex)
        {
            if (!esq.Tiene(Kardex, "folio") || !esq.Tiene(Kardex, "origen_documento"))
            {
                return null;
            }

            string where = WhereKardexDelDocumento(esq, doc, ps, "p");
            return PartidasDocumentoSql.Leer(cnn, tx, Kardex, where, ps, "ORDER BY p.[id]");
        }

        string? tabla = esq.TablaDe(doc.Tipo.TablasPartidas);
        string? llavePadre = tabla is null ? null : esq.Columna(tabla, doc.Tipo.ColPartidaLlave!);
        if (tabla is null || llavePadre is null)
        {
            return null;
        }

        ps.Add(new SqlParameter("@Id", SqlDbType.BigInt) { Value = doc.Id });
        string? colOrden = esq.Columna(tabla, ["Linea", "Renglon"]);
        return PartidasDocumentoSql.Leer(cnn, tx, tabla,
            $"p.[{llavePadre}] = @Id",
            ps,
            colOrden is null ? string.Empty : $"ORDER BY p.[{colOrden}]");
    }

    private static PerfilDocumento PerfilDe(DocumentoEncontrado doc)
    {
        // A kardex row always uses the inventory movement profile. Types outside the five listed
        // use a generic profile named after the type, as does a key that has no profile.
        string? clave = doc.PorKardex ? "MovimientoInventario" : doc.Tipo.Clave switch
        {
            "Venta" => "Venta",
            "Compra" => "Compra",
            "Cotizacion" => "Cotizacion",
            "Pedido" => "Pedido",
            "Gasto" => "Gasto",
            _ => null,
        };

        return (clave is null ? null : PresentacionDocumento.Perfil(clave))
            ?? PresentacionDocumento.Generico(doc.Tipo.Nombre);
    }

    private static string? TituloPartidas(TipoDocumento t, DataTable? partidas)
    {
        if (partidas is null)
        {
            // A null partidas means the type has no item table, which is different from a document
            // with zero rows.
            return "Este documento no lleva artículos: lo que dice está arriba";
        }

        int n = partidas.Rows.Count;
        return t.Clave switch
        {
            "Poliza" => $"Partidas de la póliza ({n})",
            "PagoProveedor" or "NotaCreditoProveedor" => $"Facturas a las que se aplica ({n})",
            "ComplementoPago" => $"Facturas que paga ({n})",
            "Boleto" => $"Conceptos ({n})",
            _ => $"Artículos ({n})",
        };
    }

    // ------------------------------------------------ encabezado legible y contraparte

    private static IReadOnlyList<RenglonEncabezado> BloqueDocumento(
        SqlConnection cnn, SqlTransaction? tx, TipoDocumento t, Encabezado e)
    {
        List<RenglonEncabezado> b = [];
        void R(string campo, string? valor) => Renglon(b, campo, valor);

        R("Fecha", FechaTexto(e.Fecha, e.Hora));
        R("Referencia", e.Referencia);
        R("Caja", NombreCaja(cnn, tx, e.IdCaja));
        // For a sale the capturing user is the cashier.
        R(t.Clave == "Venta" ? "Cajero" : "Capturó", e.Usuario);
        R("Vendedor", e.Vendedor);
        R("Almacén", e.Almacen);
        R("Tienda", e.Tienda);
        // A cancelled document shows "Cancelada" whatever its stored status says.
        R("Estatus", e.Cancelada ? "Cancelada" : e.Estatus);
        return b;
    }

    /// <returns>El título del bloque y sus renglones; vacío si el documento no tiene contraparte.</returns>
    private static (string Titulo, IReadOnlyList<RenglonEncabezado> Bloque) BloqueContraparte(
        SqlConnection cnn, SqlTransaction? tx, TipoDocumento t, Encabezado e)
    {
        List<RenglonEncabezado> b = [];
        void R(string campo, string? valor) => Renglon(b, campo, valor);

        // Cuando la contraparte es una caja, su nombre sale del catálogo de cajas.
        string? nombreCaja = e.ColContraparte?.Contains("Caja", StringComparison.OrdinalIgnoreCase) == true
            ? NombreCaja(cnn, tx, e.IdContraparte)
            : null;

        // The client and supplier cases apply only if their column was read. Otherwise they fall
        // through to an empty block with no title.
        switch (t.Contraparte)
        {
            case Core.Documentos.Contraparte.Cliente when e.Leidas.Contains("Cliente"):
                R("Clave", e.ClienteClave);
                // An id of null or 0 is shown as the general public. An id with no catalog row is
                // named by its number.
                R("Nombre", e.IdCliente is null or 0 ? "Público en general" : e.ClienteNombre ?? $"Cliente {e.IdCliente} (ya no está en el catálogo)");
                R("RFC", e.ClienteRfc);
                return ("Cliente", b);
            case Core.Documentos.Contraparte.Proveedor when e.Leidas.Contains("Proveedor"):
                R("Clave", e.ProveedorClave);
                R("Nombre", e.IdProveedor is null or 0 ? "Sin proveedor" : e.ProveedorNombre ?? $"Proveedor {e.IdProveedor} (ya no está en el catálogo)");
                R("RFC", e.ProveedorRfc);
                return ("Proveedor", b);
            case Core.Documentos.Contraparte.Almacen:
                // The origin is shown as the warehouse, or failing that the register, or failing
                // that the store.
                R("Origen", e.Almacen ?? NombreCaja(cnn, tx, e.IdCaja) ?? e.Tienda);
                R("Destino", e.Contraparte ?? nombreCaja);
                // Without any row, the title is empty so the block is not shown.
                return (b.Count > 0 ? "Origen y destino" : string.Empty, b);
            case Core.Documentos.Contraparte.Cajero:
                R("Nombre", e.Contraparte ?? e.Usuario);
                return (b.Count > 0 ? "Cajero" : string.Empty, b);
            case Core.Documentos.Contraparte.Franquiciatario:
                R("Nombre", e.Contraparte);
                return (b.Count > 0 ? "Franquiciatario" : string.Empty, b);
            case Core.Documentos.Contraparte.Mesero:
                R("Mesero", e.Contraparte);
                return (b.Count > 0 ? "Mesero" : string.Empty, b);
        }

        return (string.Empty, b);
    }

    /// <summary>Agrega el renglón solo si trae valor.</summary>
    private static void Renglon(List<RenglonEncabezado> b, string campo, string? valor)
    {
        if (!string.IsNullOrWhiteSpace(valor))
        {
            b.Add(new RenglonEncabezado(campo, valor.Trim(), false));
        }
    }

    private static string? NombreCaja(SqlConnection cnn, SqlTransaction? tx, int? idCaja)
    {
        // Ids of 0 or below are not looked up. A register missing from the catalog still shows as
        // "Caja n".
        return idCaja is null or <= 0 ? null : CatalogoCajas.Buscar(cnn, tx, idCaja.Value, out _)?.Nombre ?? $"Caja {idCaja}";
    }

    private static string? FechaTexto(DateTime? fecha, TimeSpan? hora)
    {
        if (fecha is null)
        {
            return null;
        }

        DateTime f = fecha.Value;
        // When the date carries no time and a separate time column exists, the two are joined and
        // the fraction of a second is dropped. A midnight date with hora 14:05:30.7 prints
        // 14:05:30.
        return f.TimeOfDay == TimeSpan.Zero && hora is not null
            ? Core.Impresion.FormatoFechaDocumento.FechaHora(f.Date.Add(TimeSpan.FromSeconds(Math.Floor(hora.Value.TotalSeconds))))
            : Core.Impresion.FormatoFechaDocumento.FechaHoraSiLaTrae(f);
    }

    /// <summary>Nulo si viene vacío: en la grilla un renglón en blanco estorba más que un guion.</summary>
    private static string? Txt(object? v)
    {
        if (v is null or DBNull)
        {
            return null;
        }

        // Whitespace-only text becomes null, so Renglon leaves that row out.
        string s = (Convert.ToString(v) ?? string.Empty).Trim();
        return s.Length == 0 ? null : s;
    }

    // ---------------------------------------------------- factura (CFDI)

    /// <summary>Estado fiscal del documento y su bloque de datos cuando hay factura.</summary>
    /// <remarks>La ligada se lee del documento, <b>no</b> del movimiento de inventario.</remarks>
    private sealed record Fiscal(
        EstadoFiscal Estado,
        string? Documento,
        IReadOnlyList<RenglonEncabezado> Bloque,
        string? Aviso,
        int? IdFactura = null)
    {
        /// <summary>
        /// A document without fiscal data is reported as not applicable.
        /// </summary>
        internal static Fiscal Ninguna(TipoDocumento t) => new(EstadoFiscal.No_aplica, null, [], null);
    }

    /// <summary>
    /// La factura ligada al documento y sus datos. Se mira el documento, no el movimiento de inventario.
    /// </summary>
    /// <remarks>
    /// Para la venta, el estado y el folio salen de <see cref="VentaFacturadaService.Evaluar"/>.
    /// </remarks>
    private static Fiscal LeerFiscal(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq,
        DocumentoEncontrado doc, Encabezado e)
    {
        List<RenglonEncabezado> b = [];
        void R(string campo, string? valor) => Renglon(b, campo, valor);

        TipoDocumento t = doc.Tipo;
        // El movimiento de inventario no lleva factura.
        if (doc.PorKardex)
        {
            return Fiscal.Ninguna(t);
        }

        switch (t.Clave)
        {
            case "Venta":
            {
                // Sale ids are handled as int by the invoicing service.
                VentaFacturadaService.Estado evaluado = VentaFacturadaService.Evaluar(cnn, tx, (int)doc.Id);
                VentaFacturadaService.FacturaDelTicket? viva = evaluado.FacturaViva;
                if (viva is not null)
                {
                    DatosDeFactura(cnn, tx, esq, viva.IdFactura, b);
                    // If the invoice details could not be read, at least its document number is
                    // shown.
                    if (b.Count == 0)
                    {
                        R("Factura", viva.Documento);
                    }

                    // A cancellation in progress takes priority over a global invoice, and a
                    // global invoice over a plain one.
                    EstadoFiscal estado = viva.CancelacionEnProceso ? EstadoFiscal.CancelacionEnProceso
                        : viva.EsGlobal ? EstadoFiscal.EnGlobal
                        : EstadoFiscal.Facturada;
                    return new Fiscal(estado, viva.Documento, b, null, viva.IdFactura);
                }

                // The sale counts as invoiced even though no live invoice was found, and the
                // reason is shown in its place.
                if (evaluado.Facturado)
                {
                    R("Factura", evaluado.Motivo);
                    return new Fiscal(EstadoFiscal.Facturada, null, b, null);
                }

                return new Fiscal(EstadoFiscal.SinFactura, null, b, "Ticket no facturado");
            }

            // A UUID is shown only if it parses as a Guid, and always in upper case. Anything else
            // counts as a purchase without one.
            case "Compra" when Guid.TryParse(e.Uuid, out Guid uuid):
            {
                R("Folio fiscal (UUID)", uuid.ToString().ToUpperInvariant());
                return new Fiscal(EstadoFiscal.ConCfdiProveedor, uuid.ToString().ToUpperInvariant(), b, null);
            }

            case "Compra":
                return new Fiscal(EstadoFiscal.SinCfdiProveedor, null, b, "Compra sin folio fiscal (UUID) del proveedor");

            case "Factura":
            case "NotaCreditoCfdi":
                R("Serie y folio", e.Folio);
                R("UUID", e.Uuid);
                R("Método de pago", e.MetodoPago);
                R("Forma de pago", FormaSat(cnn, tx, e.FormaPagoSat));
                R("Fecha", FechaTexto(e.Fecha, e.Hora));
                return new Fiscal(EstadoFiscal.No_aplica, null, b, null);

            case "ComplementoPago":
                R("UUID", e.Uuid);
                R("Fecha de pago", FechaTexto(e.Fecha, e.Hora));
                return new Fiscal(EstadoFiscal.No_aplica, null, b, null);

            default:
                return Fiscal.Ninguna(t);
        }
    }

    /// <summary>
    /// Los datos de la factura ligada: documento, UUID, método y forma de pago, y fecha.
    /// </summary>
    private static void DatosDeFactura(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq,
        int idFactura, List<RenglonEncabezado> b)
    {
        void R(string campo, string? valor) => Renglon(b, campo, valor);

        FacturaDiagnosticoService.Esquema es = FacturaDiagnosticoService.Detectar(cnn, tx);
        Core.Fiscal.DiagnosticoFacturaComplemento.Datos? datos =
            FacturaDiagnosticoService.Leer(cnn, tx, es, idFactura, null);
        if (datos is null)
        {
            return;
        }

        R("Factura", datos.EsGlobal ? $"{datos.Documento} (global)" : datos.Documento);
        R("UUID", datos.Uuid);
        R("Método de pago", datos.MetodoPago);

        // La forma de pago SAT guardada en la factura.
        string? forma = null;
        if (esq.Tiene("Facturas", "FormaPago"))
        {
            using SqlCommand formaFactura = new("SELECT CAST(FormaPago AS NVARCHAR(10)) FROM dbo.Facturas WHERE IdFactura = @Id",
                cnn, tx);
            formaFactura.Parameters.Add("@Id", SqlDbType.Int).Value = idFactura;
            // A missing row or a NULL forma yields an empty or null text, and FormaSat then leaves
            // the row out.
            forma = Convert.ToString(formaFactura.ExecuteScalar());
        }

        R("Forma de pago", FormaSat(cnn, tx, forma));
        // DateTime.MinValue stands for no date, so no row is shown.
        if (datos.Fecha > DateTime.MinValue)
        {
            R("Fecha", Core.Impresion.FormatoFechaDocumento.FechaHoraSiLaTrae(datos.Fecha));
        }
    }

    /// <summary>Descripción de una clave de forma de pago del SAT (<c>c_FormaPago</c>), o la propia clave.</summary>
    private static string? FormaSat(SqlConnection cnn, SqlTransaction? tx, string? clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
        {
            return null;
        }

        // The SAT catalog is read on each call.
        Dictionary<string, string> catalogo = FacturasClienteSql.FormasSat(cnn, tx, FacturasClienteSql.Detectar(cnn, tx));
        return FacturasClienteSql.Forma(clave, catalogo);
    }

    // ---------------------------------------------------- cobro y estado de cuenta

    /// <remarks>Lo que <b>sí</b> se pudo leer y lo que se quedó sin respuesta no son el mismo caso.</remarks>
    private sealed record CobroLeido(DataTable? Tabla, IReadOnlyList<PagoHecho> Pagos, decimal? Saldo, bool Conocido = true)
    {
        /// <summary>
        /// Ninguno is marked Conocido = false, so a payment that could not be read is not taken for
        /// one with no payments.
        /// </summary>
        internal static readonly CobroLeido Ninguno = new(null, [], null, false);
    }

    private static DataTable TablaCobro()
    {
        return new DataTable("Cobro")
        {
            Columns = { { "Forma", typeof(string) }, { "Importe", typeof(decimal) }, { "Autorizacion", typeof(string) } },
        };
    }

    /// <summary>
    /// Cobro del documento. La venta sale de sus pagos guardados; la compra, de su forma de pago; los demás
    /// documentos con cobro, de su encabezado.
    /// </summary>
    private static CobroLeido LeerCobro(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq,
        DocumentoEncontrado doc, Encabezado e, EstadoCuentaLeido estado)
    {
        if (doc.PorKardex)
        {
            return CobroLeido.Ninguno;
        }

        return doc.Tipo.Clave switch
        {
            "Venta" => CobroVenta(cnn, tx, doc, e, estado),
            "Compra" => CobroCompra(cnn, tx, doc),
            _ when (doc.Tipo.Pestanas & PestanasDocumento.Cobro) != 0 => CobroEncabezado(cnn, tx, e),
            _ => CobroLeido.Ninguno,
        };
    }

    /// <summary>Los documentos que cobran solo en el encabezado.</summary>
    private static CobroLeido CobroEncabezado(SqlConnection cnn, SqlTransaction? tx, Encabezado e)
    {
        // The payment facts use 0 when the total is null, while the table shows the total as
        // empty.
        decimal total = e.Total ?? 0m;
        if (e.EsCredito)
        {
            DataTable t = TablaCobro();
            // A credit purchase shows one row for the whole total and counts it as payable.
            t.Rows.Add("A crédito con el proveedor", (object?)e.Total ?? DBNull.Value, string.Empty);
            return new CobroLeido(t, [new PagoHecho(NaturalezaPago.CreditoProveedor, total)], null);
        }

        // Without both the form name and its id, the payment cannot be classified, so it is
        // reported as unknown.
        if (string.IsNullOrWhiteSpace(e.FormaPago) || e.IdFormaPago is null)
        {
            return CobroLeido.Ninguno;
        }

        DataTable cobro = TablaCobro();
        cobro.Rows.Add(e.FormaPago, (object?)e.Total ?? DBNull.Value, string.Empty);

        FormasPagoFlags.Flags? forma = FormasPagoFlags.LeerCatalogo(cnn, tx).FirstOrDefault(f => f.Id == e.IdFormaPago);
        // A form missing from the catalog passes null, and NaturalezaDe decides for it.
        NaturalezaPago naturaleza = MovimientoDocumento.NaturalezaDe(forma is null
            ? null : FormasPagoFlags.Casillas(forma));

        return new CobroLeido(cobro, [new PagoHecho(naturaleza, total)], null);
    }

    /// <summary>
    /// Lo que se cobró en la venta: cada pago guardado con el flag de su forma, las propinas, el cambio y, si
    /// quedó a crédito, lo que falta por cobrar.
    /// </summary>
    private static CobroLeido CobroVenta(SqlConnection cnn, SqlTransaction? tx, DocumentoEncontrado doc,
        Encabezado e, EstadoCuentaLeido estado)
    {
        List<Core.Impresion.PagoGuardado> pagos = TicketPrintService.LeerPagosGuardados(cnn, (int)doc.Id, tx);
        // Duplicate form ids keep the first entry, so building the dictionary cannot fail on them.
        Dictionary<int, FormasPagoFlags.Flags> flags = FormasPagoFlags.LeerCatalogo(cnn, tx)
            .GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.First());

        decimal total = e.Total ?? 0m;
        // The balance comes from the account statement first, then the header, and is 0 otherwise.
        decimal saldo = estado.Saldo ?? e.SaldoPendiente ?? 0m;
        decimal credito = estado.Credito ?? 0m;

        // Solo los pagos con monto entran al desglose.
        decimal pagado = pagos.Where(p => p.Monto > 0).Sum(p => p.Monto);
        decimal propinas = pagos.Sum(p => Math.Max(0m, p.Propina));
        (decimal cobrado, decimal cambio) = Core.Impresion.CobroImpreso.Reimpresion(
            pagado, propinas, total, pagado <= 0 && saldo > 0);

        IReadOnlyList<RenglonCobro> desglose = DesglosePagosTicket.Armar(pagos, cobrado, cambio,
            () => flags.Values.FirstOrDefault(f => f.EsEfectivo)?.Nombre ?? "Efectivo");
        DataTable cobro = TablaCobro();
        foreach (RenglonCobro r in desglose)
        {
            cobro.Rows.Add(r.Etiqueta, r.Importe, r.Autorizacion);
        }

        if (cambio > 0)
        {
            // The change is shown as a negative amount, so the column adds up to what was kept.
            cobro.Rows.Add("Cambio", -cambio, string.Empty);
        }
        else if (pagos.Any(p => p.EsEfectivo && p.Monto > 0))
        {
            // Cash was paid but no change was recorded, so the row is shown without an amount.
            cobro.Rows.Add("Cambio", DBNull.Value, "No se registra al cobrar");
        }

        if (saldo > 0)
        {
            cobro.Rows.Add("Por cobrar (crédito)", saldo, string.Empty);
        }

        // Una venta a crédito cuenta como cobrada a crédito; si no, cada pago con la naturaleza de su forma.
        List<PagoHecho> salidas = [];
        // Any credit, or a balance with nothing paid, makes the whole sale count as sold on
        // credit. Individual payments are then not added.
        if (credito > 0 || (pagado <= 0 && saldo > 0))
        {
            // The pending balance is preferred over the credit amount.
            salidas.Add(new PagoHecho(NaturalezaPago.CreditoCliente, saldo > 0 ? saldo : credito));
        }
        else
        {
            foreach (Core.Impresion.PagoGuardado p in pagos.Where(p => p.Monto > 0))
            {
                salidas.Add(new PagoHecho(MovimientoDocumento.NaturalezaDe(
                    flags.TryGetValue(p.IdFormaPago, out FormasPagoFlags.Flags f)
                        ? FormasPagoFlags.Casillas(f)
                        : null), p.Monto));
            }
        }

        return new CobroLeido(cobro, salidas, saldo);
    }

    /// <summary>
    /// El cobro de la compra, que sale de <see cref="FormaPagoCompraService"/>: lo abonado y lo que quedó por
    /// pagar.
    /// </summary>
    private static CobroLeido CobroCompra(SqlConnection cnn, SqlTransaction? tx, DocumentoEncontrado doc)
    {
        FormaPagoCompraResultado? resumen = FormaPagoCompraService.Leer(cnn, (int)doc.Id, tx);
        if (resumen is null)
        {
            return CobroLeido.Ninguno;
        }

        DataTable cobro = TablaCobro();
        foreach (RenglonFormaPago r in resumen.Renglones)
        {
            cobro.Rows.Add(r.Texto, r.Importe, string.Empty);
        }

        // The purchase reports only its payable amount. No payment facts are produced for it.
        return new CobroLeido(cobro, [], resumen.PorPagar);
    }

    // ---------------------------------------------------- estado de cuenta

    private sealed record EstadoCuentaLeido(DataTable? Tabla, decimal? Saldo, decimal? Credito)
    {
        internal static readonly EstadoCuentaLeido Ninguno = new(null, null, null);
    }

    private static DataTable TablaEstadoCuenta()
    {
        return new DataTable("EstadoCuenta")
        {
            Columns =
            {
                { "Fecha", typeof(DateTime) },
                { "Concepto", typeof(string) },
                { "Documento", typeof(string) },
                { "Cargo", typeof(decimal) },
                { "Abono", typeof(decimal) },
                { "Saldo", typeof(decimal) },
            },
        };
    }

    /// <summary>
    /// Estado de cuenta del documento: el de la venta con sus abonos y ajustes, o el de la compra con sus
    /// cargos y abonos a proveedores.
    /// </summary>
    private static EstadoCuentaLeido LeerEstadoCuenta(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq,
        DocumentoEncontrado doc, Encabezado e)
    {
        if (doc.PorKardex)
        {
            return EstadoCuentaLeido.Ninguno;
        }

        return doc.Tipo.Clave switch
        {
            "Venta" => EstadoCuentaVenta(cnn, tx, doc, e),
            "Compra" => EstadoCuentaCompra(cnn, tx, esq, doc),
            _ => EstadoCuentaLeido.Ninguno,
        };
    }

    /// <summary>
    /// El estado de cuenta es el del árbol de <b>Ventas a clientes</b>, filtrado a esta venta.
    /// </summary>
    private static EstadoCuentaLeido EstadoCuentaVenta(SqlConnection cnn, SqlTransaction? tx, DocumentoEncontrado doc, Encabezado e)
    {
        VentasClienteSql.Esquema esqCuenta = VentasClienteSql.Leer(cnn, tx);
        FrmReporteVentasCliente.ArbolVentas arbol =
            FrmReporteVentasCliente.Leer(cnn, esqCuenta, " AND v.IdVenta = @IdVenta", cmd =>
                cmd.Parameters.Add("@IdVenta", SqlDbType.Int).Value = (int)doc.Id, tx);

        DataTable movimientos = arbol.Tabla;
        DataRow? venta = movimientos.AsEnumerable().FirstOrDefault(r =>
            movimientos.Columns.Contains("IdVenta") && r["IdVenta"] is int id && id == doc.Id);
        if (venta is null)
        {
            return EstadoCuentaLeido.Ninguno;
        }

        DataTable tabla = TablaEstadoCuenta();
        decimal total = e.Total ?? 0m;

        // La venta entra como el renglón origen con su total; el resto del árbol son sus abonos y ajustes.
        tabla.Rows.Add(venta["Fecha"], venta["Concepto"], "Nota de venta", total, 0m, total);

        // De esta venta: los renglones de sus cobros y notas de crédito, no sus artículos.
        foreach (DataRow r in movimientos.AsEnumerable().Where(r =>
            Equals(r["IdPadre"], venta["Id"])
            && !string.Equals(Convert.ToString(r["Documento"]), "Artículos", StringComparison.Ordinal)))
        {
            tabla.Rows.Add(r["Fecha"], r["Concepto"], r["Documento"], Dec(r["Cargo"]), Dec(r["Abono"]), Dec(r["Saldo"]));
        }

        // The balance and credit come from the sale's root row, not from the child rows.
        return new EstadoCuentaLeido(tabla, Dec(venta["Saldo"]), Dec(venta["Credito"]));
    }

    /// <summary>
    /// El estado de cuenta de la <b>compra</b>: sus cargos y abonos con proveedores, en orden, con el saldo corrido.
    /// </summary>
    /// <remarks>
    /// El saldo corrido se arma aquí y no en la base.
    /// </remarks>
    private static EstadoCuentaLeido EstadoCuentaCompra(SqlConnection cnn, SqlTransaction? tx,
        EsquemaDocumentos esq, DocumentoEncontrado doc)
    {
        if (!esq.Tiene("MovimientosProveedores", "IdCompra")
            || !esq.Tiene("MovimientosProveedores", "TipoMovimiento")
            || !esq.Tiene("MovimientosProveedores", "Monto"))
        {
            return EstadoCuentaLeido.Ninguno;
        }

        bool tieneConcepto = esq.Tiene("MovimientosProveedores", "Concepto");
        // Inactive rows are left out, and when the concept column exists only the concepts
        // accepted by CargoCompraPlan are kept.
        string donde = "m.[IdCompra] = @Id"
            + (esq.Tiene("MovimientosProveedores", "Activo") ? " AND ISNULL(m.[Activo], 1) = 1" : string.Empty)
            + (tieneConcepto ? " AND " + IxriZo.Core.Compras.CargoCompraPlan.CondicionSqlEstadoCuenta("m") : string.Empty);

        string fecha = esq.Tiene("MovimientosProveedores", "Fecha") ? "TRY_CAST(m.[Fecha] AS DATETIME)" : "CAST(NULL AS DATETIME)";
        string documento = esq.Tiene("MovimientosProveedores", "Referencia") ? "ISNULL(m.[Referencia], N'')" : "N''";
        // The order goes by date and then by movement id, so the running balance follows the order
        // of events.
        string orden = (esq.Tiene("MovimientosProveedores", "Fecha") ? "m.[Fecha], " : string.Empty)
            + (esq.Tiene("MovimientosProveedores", "IdMovimientoProveedor") ? "m.[IdMovimientoProveedor]" : "m.[IdCompra]");
        using SqlCommand cmd = new(
            $"""
            SELECT {fecha} AS Fecha,
                   CAST({(tieneConcepto ? "ISNULL(m.[Concepto], m.[TipoMovimiento])" : "m.[TipoMovimiento]")} AS NVARCHAR(200)) AS Concepto,
                   CAST({documento} AS NVARCHAR(100)) AS Documento,
                   CAST(CASE WHEN m.[TipoMovimiento] = N'Cargo' THEN m.[Monto] ELSE 0 END AS DECIMAL(18,2)) AS Cargo,
                   CAST(CASE WHEN m.[TipoMovimiento] = N'Abono' THEN m.[Monto] ELSE 0 END AS DECIMAL(18,2)) AS Abono
            FROM dbo.[MovimientosProveedores] m
            WHERE {donde}
            ORDER BY {orden}
            """,
                   cnn,
                   tx)
        { CommandTimeout = 60 };
        cmd.Parameters.Add("@Id", SqlDbType.Int).Value = (int)doc.Id;

        DataTable tabla = TablaEstadoCuenta();
        decimal saldo = 0m;
        using SqlDataReader dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            decimal cargo = Dec(dr["Cargo"]);
            decimal abono = Dec(dr["Abono"]);
            // The running balance adds charges and subtracts payments. A charge of 1000 followed
            // by a payment of 400 leaves 600.
            saldo += cargo - abono;
            tabla.Rows.Add(dr["Fecha"], dr["Concepto"], dr["Documento"], cargo, abono, saldo);
        }

        // With no rows the balance is null rather than 0, so the next source in the chain is used.
        return new EstadoCuentaLeido(tabla, tabla.Rows.Count > 0 ? saldo : null, null);
    }

    // ---------------------------------------------------- comisión

    /// <summary>
    /// La comisión de la venta. Si hay registro de comisiones devengadas, ese manda; si no, se calcula con el
    /// porcentaje de hoy del vendedor, y una venta cancelada no genera comisión.
    /// </summary>
    /// <remarks>Solo para la venta.</remarks>
    private static ComisionDocumento? LeerComision(SqlConnection cnn, SqlTransaction? tx, EsquemaDocumentos esq,
        DocumentoEncontrado doc, Encabezado e)
    {
        if (doc.Tipo.Clave != "Venta")
        {
            return null;
        }

        // A recorded commission, when one exists, takes priority over a calculated one.
        if (esq.Tiene("ComisionesDevengadas", "IdDocumento")
            && esq.Tiene("ComisionesDevengadas", "OrigenDocumento")
            && esq.Tiene("ComisionesDevengadas", "Importe"))
        {
            ComisionDocumento? devengada = LeerComisionesDevengadas(cnn, tx, esq, doc);
            if (devengada is not null)
            {
                return devengada;
            }
        }

        // Sin registro, el vendedor sale de la venta o, a falta de él, del usuario que la cobró.
        if (!esq.Tiene("Vendedores", "IdVendedor") || !esq.Tiene("Vendedores", "PorcentajeComision")
            || !esq.Tiene("Ventas", "Total"))
        {
            return null;
        }

        bool altoAlto = esq.Tiene("Ventas", "IdVendedor");
        bool puente = esq.Tiene("Ventas", "IdUsuario") && esq.Tiene("Vendedores", "IdUsuario");
        if (!altoAlto && !puente)
        {
            return null;
        }

        // With both links available, the sale's own seller wins and the seller tied to the cashier
        // fills in when it is NULL. With only one link, that link is used.
        string vendedorEnUso = altoAlto
            ? puente
                ? "vd.[IdVendedor] = ISNULL(v.[IdVendedor], (SELECT TOP 1 vc.[IdVendedor] "
                  + "FROM dbo.[Vendedores] vc WHERE vc.[IdUsuario] = v.[IdUsuario]))"
                : "vd.[IdVendedor] = v.[IdVendedor]"
            : "vd.[IdUsuario] = v.[IdUsuario]";
        string colNombre = esq.Tiene("Vendedores", "Nombre") ? "ISNULL(vd.[Nombre], N'')" : "N''";

        // La fórmula sale de ComisionMostrador.ExpresionSql.
        using SqlCommand cmd = new(
            $"""
             SELECT TOP (1) {colNombre} AS Vendedor,
                    CAST({IxriZo.Core.Ventas.ComisionMostrador.ExpresionSql("v.[Total]", "vd.[PorcentajeComision]")} AS DECIMAL(18,2)) AS Comision
             FROM dbo.[Ventas] v
             INNER JOIN dbo.[Vendedores] vd ON {vendedorEnUso}
             WHERE v.[IdVenta] = @Id
             """,
            cnn,
            tx);
        cmd.Parameters.Add("@Id", SqlDbType.Int).Value = (int)doc.Id;
        using SqlDataReader dr = cmd.ExecuteReader();
        if (!dr.Read())
        {
            return null;
        }

        string vendedor = Convert.ToString(dr["Vendedor"]) ?? string.Empty;
        // A cancelled sale still names its seller but shows a commission of 0.
        if (e.Cancelada)
        {
            return new ComisionDocumento(vendedor, 0m, null, "La venta está cancelada: no genera comisión");
        }

        // The rate applied is the seller's current one, not the rate in force when the sale was
        // made.
        return new ComisionDocumento(vendedor, Dec(dr["Comision"]), null, "Calculada con el porcentaje de hoy; sin registro de pago");
    }

    /// <summary>
    /// La comisión registrada para la venta: lo devengado y lo liquidado, por mesero.
    /// </summary>
    private static ComisionDocumento? LeerComisionesDevengadas(SqlConnection cnn, SqlTransaction? tx,
        EsquemaDocumentos esq, DocumentoEncontrado doc)
    {
        bool tienePorUsuario = esq.Tiene("ComisionesDevengadas", "ImporteLiquidado");
        bool puedeNombrar = esq.Tiene("ComisionesDevengadas", "IdMesero") && esq.Tiene("Meseros", "IdMesero")
            && esq.Tiene("Meseros", "Nombre");

        using SqlCommand cmd = new(
            $$"""
              SELECT {{(puedeNombrar ? "ISNULL(me.[Nombre], N'')" : "N''")}} AS Mesero,
                     CAST(SUM(ISNULL(c.[Importe], 0)) AS DECIMAL(18,2)) AS Devengado,
                     CAST(SUM({{(tienePorUsuario ? "ISNULL(c.[ImporteLiquidado], 0)" : "0")}}) AS DECIMAL(18,2)) AS Liquidado
              FROM dbo.[ComisionesDevengadas] c{{(puedeNombrar ? "\n  LEFT JOIN dbo.[Meseros] me ON me.[IdMesero] = c.[IdMesero]" : string.Empty)}}
              WHERE c.[IdDocumento] = @Id AND c.[OrigenDocumento] = N'Venta'{{(esq.Tiene("ComisionesDevengadas", "Activo") ? " AND ISNULL(c.[Activo], 1) = 1" : string.Empty)}}
              GROUP BY {{(puedeNombrar ? "me.[Nombre]" : "c.[OrigenDocumento]")}}
              """,
            cnn,
            tx);
        cmd.Parameters.Add("@Id", SqlDbType.Int).Value = (int)doc.Id;

        List<(string Mesero, decimal Devengado, decimal Liquidado)> filas = [];
        using (SqlDataReader dr = cmd.ExecuteReader())
        {
            while (dr.Read())
            {
                filas.Add((Convert.ToString(dr["Mesero"]) ?? string.Empty, Dec(dr["Devengado"]), Dec(dr["Liquidado"])));
            }
        }

        if (filas.Count == 0)
        {
            // With no recorded rows, the caller falls back to the calculated commission.
            return null;
        }

        // An empty name is left out. If no name remains, "(sin nombre)" is shown.
        string mesero = string.Join(", ", filas.Select(f => f.Mesero).Where(n => n.Length > 0)
            .DefaultIfEmpty("(sin nombre)"));
        decimal devengado = filas.Sum(f => f.Devengado);
        // Sin la columna de lo liquidado no se sabe cuánto se pagó.
        decimal? liquidado = tienePorUsuario ? filas.Sum(f => f.Liquidado) : null;
        return new ComisionDocumento(mesero, devengado, liquidado, null);
    }

    // ---------------------------------------------------- totales

    /// <summary>
    /// Los totales del documento: importe y descuento cuando aplican, subtotal, IEPS, IVA y total. Cuando el
    /// perfil dice que el IVA trae el IEPS, este se descuenta del IVA mostrado.
    /// </summary>
    /// <remarks>
    /// Las columnas de los totales SON las del encabezado: ninguna conversión aquí.
    /// </remarks>
    private static IReadOnlyList<RenglonEncabezado> Totales(PerfilDocumento perfil, TipoDocumento t, Encabezado e)
    {
        // Cada importe sale solo si trae valor: un total en NULL (costo oculto) no tiene fila; cero sí es dato.
        List<RenglonEncabezado> r = [];
        void T(string campo, decimal? v)
        {
            if (v.HasValue)
            {
                decimal dato = v.Value;
                r.Add(new RenglonEncabezado(campo, PresentacionDocumento.Formatear(dato, FormatoValor.Dinero, campo), true));
            }
        }

        // En Compras con descuento, el importe es el subtotal más el descuento.
        if (t.Clave == "Compra" && e.Descuento is { } desc && desc != 0 && e.Subtotal is { } sub)
        {
            // The amount before discount is rebuilt as the subtotal plus the discount. A subtotal
            // of 900 with a discount of 100 gives 1000.
            T("Importe", sub + e.Descuento.Value);
        }

        // A discount of 0 has no row. Only a non-zero discount is shown.
        if (e.Descuento is { } d && d != 0)
        {
            T("Descuento", d);
        }

        T("Subtotal", e.Subtotal);

        if (e.Ieps is { } ieps && ieps != 0)
        {
            T("IEPS", ieps);
        }

        // When the profile says the VAT includes IEPS, the IEPS is taken out of it. A VAT of 160
        // with an IEPS of 20 shows 140, and a null IEPS counts as 0.
        T("IVA", e.Iva is not { } iva
            ? null
            : perfil.IvaTraeIeps ? iva - e.Ieps.GetValueOrDefault() : iva);

        // A total hidden as a cost is null and therefore has no row.
        T("Total", e.Total);
        return r;
    }

    /// <summary>
    /// Null and DBNull count as 0, so a missing amount adds nothing.
    /// </summary>
    private static decimal Dec(object? v) => v is null or DBNull ? 0m : Convert.ToDecimal(v);
}
