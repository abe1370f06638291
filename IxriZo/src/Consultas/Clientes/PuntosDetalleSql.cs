using IxriZo.Core.Clientes;
namespace IxriZo.Consultas.Clientes;

/// <summary>SQL del detalle de puntos por cliente/ticket y del agrupador por
/// artículo/familia/categoría/marca/tipo de cliente. Los puntos guardados en
/// PuntosClientes.Puntos ya se calcularon en la venta; el detalle por renglón
/// sale de PuntosVentaDetalle. Sin Precio*Cantidad: Importe es la fuente.</summary>
public static class PuntosDetalleSql
{
    /// <summary>Resúmenes por ticket (cliente → ticket → renglones). Concepto
    /// 'Canje' resta (la BD lo guarda positivo); 'Acumulacion' suma; 'Reversa'
    /// es ambiguo (se anula por cancelación O por devolución de un canje:
    /// Referencia 'DEVCANJE-*') y resta. Neto = suma firmada.
    /// <paramref name="tieneCancelada"/>: Ventas.Cancelada no existe en instalaciones
    /// antiguas — sin él el ticket se muestra siempre como no cancelado.</summary>
    public static string Tickets(string filtro, bool tieneCancelada)
    {
        // Old databases lack Ventas.Cancelada, so a constant BIT keeps the Cancelada column and
        // the GROUP BY shape the same either way.
        var cancel = tieneCancelada ? "ISNULL(v.Cancelada, 0)" : "CAST(0 AS BIT)";
        // Neto is the plain sum of the stored points, while Ganados, Canjeados and Revertidos
        // split the same rows by Concepto, so the three buckets are built from the same active
        // rows Neto sums.
        return $@"
SELECT v.IdVenta,
       ISNULL(v.IdCliente, 0) AS IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(c.Nombre)), ''), '(Sin nombre)') AS Cliente,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(v.Folio, ''))), ''), CAST(v.IdVenta AS NVARCHAR(20))) AS Folio,
       v.Fecha,
       {cancel} AS Cancelada,
       ISNULL(SUM(CASE WHEN p.Concepto = 'Acumulacion' THEN p.Puntos ELSE 0 END), 0) AS Ganados,
       -- Lo que regresa de un canje por devolución (Reversa DEVCANJE-) baja lo CANJEADO, no lo revertido.
       ISNULL(SUM(CASE WHEN p.Concepto = 'Canje' THEN -p.Puntos
                       WHEN p.Concepto = 'Reversa' AND ISNULL(p.Referencia,'') LIKE 'DEVCANJE-%' THEN -p.Puntos ELSE 0 END), 0) AS Canjeados,
       ISNULL(SUM(CASE WHEN p.Concepto = 'Reversa' AND ISNULL(p.Referencia,'') NOT LIKE 'DEVCANJE-%' THEN -p.Puntos ELSE 0 END), 0) AS Revertidos,
       ISNULL(SUM(p.Puntos), 0) AS Neto
FROM dbo.PuntosClientes p
INNER JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE ISNULL(p.Activo, 1) = 1 AND p.IdVenta IS NOT NULL{filtro}
GROUP BY v.IdVenta, v.IdCliente, c.Nombre, v.Folio, v.Fecha, {cancel}
ORDER BY Cliente, v.Fecha, v.IdVenta";
    }

    /// <summary>Renglones de detalle de puntos por ticket, agrupados por venta
    /// y renglón, con nombre y clave del artículo.</summary>
    public static string Detalle(string filtro)
    {
        // Quantity, amount and factor are taken with MAX because they repeat across rows of the
        // same renglón; only Puntos is added up, so a line split over several point records counts
        // its quantity once.
        return @"
SELECT d.IdVenta, d.Renglon, ISNULL(d.IdArticulo, 0) AS IdArticulo,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)), ''), '(Artículo ' + CAST(ISNULL(d.IdArticulo, 0) AS NVARCHAR(20)) + ')') AS Articulo,
       ISNULL(a.Clave, '') AS Clave,
       MAX(d.Cantidad) AS Cantidad,
       MAX(d.Importe)  AS Importe,
       MAX(d.FactorPuntos) AS Factor,
       SUM(d.Puntos)   AS Puntos
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
INNER JOIN dbo.Ventas v ON v.IdVenta = d.IdVenta
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
WHERE ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1" + filtro + @"
GROUP BY d.IdVenta, d.Renglon, ISNULL(d.IdArticulo, 0), a.Nombre, a.Clave
ORDER BY d.IdVenta, d.Renglon";
    }

    /// <summary>Agrupado por eje (artículo/familia/categoría/marca/tipo de cliente)
    /// por renglones de PuntosVentaDetalle. El ingreso es d.Importe;
    /// sin Precio*Cantidad. <paramref name="colFamilia"/>/<paramref name="colSubfamilia"/>
    /// /<paramref name="colCategoria"/> son columnas de Articulos ya detectadas
    /// (pueden no existir en versiones viejas). Para TipoCliente el dato
    /// vive en Clientes. <paramref name="tieneTipoCliente"/> = Clientes.TipoCliente
    /// existe (en versiones muy viejas no); sin él se devuelve un único grupo sin nombre.</summary>
    public static string PorAgrupacion(string filtro, EjePuntos eje,
                                       string? colFamilia, string? colSubfamilia, string? colCategoria,
                                       bool tieneTipoCliente = false)
    {
        if (eje == EjePuntos.TipoCliente)
        {
            // Without Clientes.TipoCliente the join still goes to Clientes, so any filtro that
            // references alias c keeps compiling.
            if (!tieneTipoCliente)
                return SinEje("dbo.Clientes c ON c.IdCliente = v.IdCliente", filtro);
            const string tcFuente = "c.[TipoCliente]";
            // Grouping uses the normalized value while the shown name comes from MIN of the
            // display form, so spellings that normalize alike collapse into one row with a single
            // label.
            var norm = TipoClienteNormalizador.SqlNormalizado(tcFuente);
            var disp = TipoClienteNormalizador.SqlParaMostrar(tcFuente);
            return $@"
SELECT 0 AS IdGrupo,
       MIN({disp}) AS Grupo,
       SUM(ISNULL(d.Importe, 0)) AS Importe,
       SUM(ISNULL(d.Puntos, 0))  AS Puntos,
       COUNT(*) AS Renglones
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
INNER JOIN dbo.Ventas v ON v.IdVenta = d.IdVenta
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1{filtro}
GROUP BY {norm}
ORDER BY 4 DESC, 2";
        }

        // The expression is built on alias "a", which must match the Articulos join below.
        var expr = PuntosPorAgrupacion.ExpresionEjeSql(eje, colFamilia, colSubfamilia, colCategoria, "a");
        // "0" is the marker for an axis column absent in this database; the query then falls back
        // to one unnamed group.
        if (expr == "0") // eje ausente en esta BD
            return SinEje("dbo.Articulos a ON a.IdArticulo = d.IdArticulo", filtro);

        var cat = PuntosPorAgrupacion.Catalogo(eje);
        // Without a catalog table the group name is a typed NULL, and the GROUP BY uses the same
        // expression so SELECT and GROUP BY stay consistent.
        var joinCat = cat.HasValue ? $"LEFT JOIN {cat.Value.Tabla} g ON g.[{cat.Value.ColId}] = {expr}" : string.Empty;
        var grupo = joinCat.Length > 0 ? $"g.[{cat!.Value.ColNombre}]" : "CAST(NULL AS NVARCHAR(200))";
        return $@"
SELECT {expr} AS IdGrupo,
       {grupo} AS Grupo,
       SUM(ISNULL(d.Importe, 0)) AS Importe,
       SUM(ISNULL(d.Puntos, 0))  AS Puntos,
       COUNT(*) AS Renglones
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
INNER JOIN dbo.Ventas v ON v.IdVenta = d.IdVenta
LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
{joinCat}
WHERE ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1{filtro}
GROUP BY {expr}, {grupo}
ORDER BY 4 DESC, 2";
    }

    /// <summary>Eje sin columna en esta BD: un único grupo sin nombre.</summary>
    private static string SinEje(string joinExtra, string filtro)
    {
        // No GROUP BY: the aggregates collapse every matching row into one, and with no rows the
        // sums come back NULL with Renglones 0.
        return $@"
SELECT 0 AS IdGrupo,
       CAST(NULL AS NVARCHAR(200)) AS Grupo,
       SUM(ISNULL(d.Importe, 0)) AS Importe,
       SUM(ISNULL(d.Puntos, 0))  AS Puntos,
       COUNT(*) AS Renglones
FROM dbo.PuntosVentaDetalle d
INNER JOIN dbo.PuntosClientes p ON p.IdPuntoCliente = d.IdPuntoCliente
INNER JOIN dbo.Ventas v ON v.IdVenta = d.IdVenta
LEFT JOIN {joinExtra}
WHERE ISNULL(d.Activo, 1) = 1 AND ISNULL(p.Activo, 1) = 1{filtro}";
    }
}
