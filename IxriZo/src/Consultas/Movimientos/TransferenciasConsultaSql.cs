/*
 * Builds the SQL text for a transfer query: one header row per transfer with the totals of its
 * lines, and one row per detail line. Leer runs a single probe against the database catalog and
 * returns an Esquema of flags. Traspasos and Renglones take those flags and put either a real
 * column and its join, or a typed neutral value, into each slot. The shared per-line expressions
 * keep the header sums and the line figures computed the same way, and ColumnasBarra maps the
 * filter bar onto header columns.
 */
namespace IxriZo.Consultas.Movimientos;

using System;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;

// SQL de la consulta de traspasos entre sucursales: una tabla de cabeceras con sus totales y una
// tabla de renglones con el detalle de cada traspaso.
//
// Las columnas opcionales que falten en una BD vieja salen como valores neutros (cero, cadena
// vacía o NULL) para que la grilla siempre tenga la misma forma.
internal static class TransferenciasConsultaSql
{
    /// <summary>
    /// Names for the two result tables and the link between them; Relacion has the same text as
    /// TablaRenglones.
    /// </summary>
    internal const string TablaTraspasos = "Traspasos";
    internal const string TablaRenglones = "Renglones";
    internal const string Relacion = "Renglones";

    /// <summary>
    /// Typed as DECIMAL(18,4) so a missing-column fallback is still a decimal and not a plain
    /// integer literal.
    /// </summary>
    private const string Cero = "CAST(0 AS DECIMAL(18,4))";

    /// <summary>
    /// Wraps text as an N'...' literal and doubles any single quote, so "a'b" becomes N'a''b'.
    /// </summary>
    private static string N(string literal) => "N'" + literal.Replace("'", "''") + "'";

    // Lo que llegó: con CantidadRecibida, los traspasos Enviada/Recibida/Cancelada cuentan lo
    // recibido (sin acuse, cero); los demás estatus cuentan lo enviado.
    internal static string LlegoLinea(Esquema e, string traspaso = "t")
        => e.Recibida
            ? $"CASE WHEN {traspaso}.Estatus IN ({N("Enviada")}, {N("Recibida")}, " +
              $"{N("Cancelada")}) THEN ISNULL(d.CantidadRecibida, 0) ELSE ISNULL(d.Cantidad, 0) END"
            : "ISNULL(d.Cantidad, 0)";

    // "Perdido" es la merma anotada por renglón (CantidadMerma).
    internal static string PerdidoLinea(Esquema e)
        => e.Merma
            ? "ISNULL(d.CantidadMerma, 0)"
            : Cero;

    // "Regresó" lo da la columna CantidadDevuelta.
    internal static string RegresoLinea(Esquema e)
        => e.Devuelta ? "ISNULL(d.CantidadDevuelta, 0)" : Cero;

    // En camino: solo los traspasos en estatus Enviada; la cantidad en tránsito la calcula el Core.
    internal static string EnCaminoLinea(Esquema e, string traspaso = "t")
        => e.Recibida && e.Merma
            ? $"CASE WHEN {traspaso}.Estatus = {N("Enviada")} THEN {TransitoTraspaso.EnTransitoSqlPositivo("d", e.Devuelta)} ELSE 0 END"
            : Cero;

    // ----- Cabeceras: un renglón por traspaso con las sumas de sus renglones.
    internal static string Traspasos(Esquema e, string @where)
    {
        // Without the warehouse name the numeric id is shown as text, so warehouse 7 appears as
        // "7".
        var origen = e.AlmacenNombre ? "ISNULL(ao.Nombre, N'')" : "CAST(t.IdAlmacenOrigen AS NVARCHAR(20))";
        var destino = e.AlmacenNombre ? "ISNULL(ad.Nombre, N'')" : "CAST(t.IdAlmacenDestino AS NVARCHAR(20))";
        // LEFT JOINs keep a transfer whose warehouse row is missing; its name then becomes an
        // empty string through ISNULL.
        var joinAlmacenes = e.AlmacenNombre
            ? "\n  LEFT JOIN dbo.Almacenes ao ON ao.IdAlmacen = t.IdAlmacenOrigen" +
              "\n  LEFT JOIN dbo.Almacenes ad ON ad.IdAlmacen = t.IdAlmacenDestino"
            : "";
        // A user name needs both the IdUsuario column on transfers and a Usuarios table with
        // IdUsuario and Nombre. If either is missing, the column is an empty string and no join is
        // added.
        var usuario = e.Usuario && e.UsuarioNombre ? "ISNULL(u.Nombre, N'')" : "N''";
        var joinUsuario = e.Usuario && e.UsuarioNombre
            ? "\n  LEFT JOIN dbo.Usuarios u ON u.IdUsuario = t.IdUsuario" : "";
        var orden = e.OrdenResurtido ? "ISNULL(o.Folio, N'')" : "N''";
        var joinOrden = e.OrdenResurtido
            ? "\n  LEFT JOIN dbo.OrdenesResurtido o ON o.IdOrdenResurtido = t.IdOrdenResurtido" : "";
        // A missing date column becomes a typed NULL so the column keeps a DATETIME type.
        var fechaEnvio = e.FechaEnvio ? "t.FechaEnvio" : "CAST(NULL AS DATETIME)";
        var fechaRecepcion = e.FechaRecepcion ? "t.FechaRecepcion" : "CAST(NULL AS DATETIME)";
        var observaciones = e.Observaciones ? "ISNULL(t.Observaciones, N'')" : "N''";

        // OUTER APPLY keeps transfers that have no detail lines: COUNT gives 0 and the SUMs give
        // NULL, which the outer ISNULL turns into 0. The where text goes after WHERE 1=1, so it
        // must start with AND or be empty. An empty string returns all transfers, newest first.
        return $"""
SELECT t.IdTransferencia,
       ISNULL(t.Folio, N'')   AS Folio,
       t.Fecha,
       ISNULL(t.Estatus, N'') AS Estatus,
       {origen} AS Origen,
       {destino} AS Destino,
       {usuario} AS Quien,
       ISNULL(r.Renglones, 0) AS Renglones,
       ISNULL(r.Enviado, 0)   AS Enviado,
       ISNULL(r.Llego, 0)     AS Llego,
       ISNULL(r.Perdido, 0)   AS Perdido,
       ISNULL(r.Regreso, 0)   AS Regreso,
       ISNULL(r.EnCamino, 0)  AS EnCamino,
       {fechaEnvio} AS FechaEnvio,
       {fechaRecepcion} AS FechaRecepcion,
       {orden} AS OrdenResurtido,
       {observaciones} AS Observaciones
  FROM dbo.Transferencias t{joinAlmacenes}{joinUsuario}{joinOrden}
 OUTER APPLY (SELECT COUNT(*)                   AS Renglones,
                     SUM(ISNULL(d.Cantidad, 0)) AS Enviado,
                     SUM({LlegoLinea(e, "tt")}) AS Llego,
                     SUM({PerdidoLinea(e)})     AS Perdido,
                     SUM({RegresoLinea(e)})     AS Regreso,
                     SUM({EnCaminoLinea(e, "tt")}) AS EnCamino
                FROM dbo.DetalleTransferencias d
                JOIN dbo.Transferencias tt ON tt.IdTransferencia = d.IdTransferencia
               WHERE d.IdTransferencia = t.IdTransferencia) r
 WHERE 1=1{where}
 ORDER BY t.Fecha DESC, t.IdTransferencia DESC
""";
    }

    // ----- Renglones del traspaso. Las cifras usan las mismas expresiones que la cabecera
    // (LlegoLinea/PerdidoLinea/RegresoLinea/EnCaminoLinea), para que el detalle cuadre con ella.
    internal static string Renglones(Esquema e, string @where)
    {
        // One Articulos join serves both the code and the name, and it is added when either is
        // available.
        var conJoins = e.ArticuloClave || e.ArticuloNombre;
        // Without Clave the article id is shown as text in its place.
        var clave = e.ArticuloClave ? "ISNULL(a.Clave, N'')" : "CAST(d.IdArticulo AS NVARCHAR(20))";
        var articulo = e.ArticuloNombre ? "ISNULL(a.Nombre, N'')" : "N''";
        var joinArticulos = conJoins ? "\n  LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo" : "";
        var talla = e.Talla ? "ISNULL(tl.Valor, N'')" : "N''";
        // A size goes through ArticulosTalla and then Tallas. Leer sets Talla only when every
        // table and column on that path exists.
        var joinTallas = e.Talla
            ? "\n  LEFT JOIN dbo.ArticulosTalla atl ON atl.IdArticuloTalla = d.IdArticuloTalla" +
              "\n  LEFT JOIN dbo.Tallas tl ON tl.IdTalla = atl.IdTalla"
            : "";
        // When there is no Linea column, rows are ordered only by transfer, so the order of lines
        // within one transfer is not fixed.
        var linea = e.Linea ? "d.Linea" : "CAST(NULL AS INT)";
        var orden = e.Linea ? "d.IdTransferencia, d.Linea" : "d.IdTransferencia";

        // Uses alias t for the header joined to each line, matching the default alias in
        // LlegoLinea and EnCaminoLinea. The where text is appended in the same way as in
        // Traspasos.
        return $"""
SELECT d.IdTransferencia,
       {linea} AS Linea,
       {clave} AS Clave,
       {articulo} AS Articulo,
       {talla} AS Talla,
       ISNULL(d.Cantidad, 0) AS Enviado,
       {LlegoLinea(e)} AS Llego,
       {PerdidoLinea(e)} AS Perdido,
       {RegresoLinea(e)} AS Regreso,
       {EnCaminoLinea(e)} AS EnCamino
  FROM dbo.DetalleTransferencias d
  JOIN dbo.Transferencias t ON t.IdTransferencia = d.IdTransferencia{joinArticulos}{joinTallas}
 WHERE 1=1{where}
 ORDER BY {orden}
""";
    }

    /// <summary>
    /// Flag order matches the column order in Leer's probe, from 0 (Tablas) to 14 (ArticuloNombre).
    /// Adding a flag means adding a CASE at the same position. Tablas is read but not used by the
    /// builders here.
    /// </summary>
    internal sealed record Esquema(
        bool Tablas, bool Usuario, bool Observaciones, bool FechaEnvio, bool FechaRecepcion,
        bool OrdenResurtido, bool Recibida, bool Merma, bool Devuelta, bool Linea, bool Talla,
        bool AlmacenNombre, bool UsuarioNombre, bool ArticuloClave, bool ArticuloNombre);

    /// <summary>
    /// The optional transaction is passed to the command, so the probe can run on a connection that
    /// has an open transaction.
    /// </summary>
    internal static Esquema Leer(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // A SELECT with no FROM returns exactly one row of fifteen 0/1 values. COL_LENGTH gives
        // NULL for a missing table or column, so a missing table turns off every flag that depends
        // on it.
        const string sql = """
            SELECT CASE WHEN OBJECT_ID('dbo.Transferencias','U') IS NOT NULL AND OBJECT_ID('dbo.DetalleTransferencias','U') IS NOT NULL
                         AND COL_LENGTH('dbo.Transferencias','IdTransferencia') IS NOT NULL AND COL_LENGTH('dbo.Transferencias','Folio') IS NOT NULL
                         AND COL_LENGTH('dbo.Transferencias','Fecha') IS NOT NULL AND COL_LENGTH('dbo.Transferencias','Estatus') IS NOT NULL
                         AND COL_LENGTH('dbo.Transferencias','IdAlmacenOrigen') IS NOT NULL AND COL_LENGTH('dbo.Transferencias','IdAlmacenDestino') IS NOT NULL
                         AND COL_LENGTH('dbo.DetalleTransferencias','IdTransferencia') IS NOT NULL AND COL_LENGTH('dbo.DetalleTransferencias','IdArticulo') IS NOT NULL
                         AND COL_LENGTH('dbo.DetalleTransferencias','Cantidad') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Transferencias','IdUsuario') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Transferencias','Observaciones') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Transferencias','FechaEnvio') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Transferencias','FechaRecepcion') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Transferencias','IdOrdenResurtido') IS NOT NULL AND OBJECT_ID('dbo.OrdenesResurtido','U') IS NOT NULL
                         AND COL_LENGTH('dbo.OrdenesResurtido','IdOrdenResurtido') IS NOT NULL AND COL_LENGTH('dbo.OrdenesResurtido','Folio') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadRecibida') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadMerma') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','CantidadDevuelta') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','Linea') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.DetalleTransferencias','IdArticuloTalla') IS NOT NULL AND OBJECT_ID('dbo.ArticulosTalla','U') IS NOT NULL
                         AND COL_LENGTH('dbo.ArticulosTalla','IdArticuloTalla') IS NOT NULL AND COL_LENGTH('dbo.ArticulosTalla','IdTalla') IS NOT NULL
                         AND OBJECT_ID('dbo.Tallas','U') IS NOT NULL AND COL_LENGTH('dbo.Tallas','IdTalla') IS NOT NULL
                         AND COL_LENGTH('dbo.Tallas','Valor') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Almacenes','IdAlmacen') IS NOT NULL AND COL_LENGTH('dbo.Almacenes','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Usuarios','IdUsuario') IS NOT NULL AND COL_LENGTH('dbo.Usuarios','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Articulos','IdArticulo') IS NOT NULL AND COL_LENGTH('dbo.Articulos','Clave') IS NOT NULL THEN 1 ELSE 0 END,
                   CASE WHEN COL_LENGTH('dbo.Articulos','IdArticulo') IS NOT NULL AND COL_LENGTH('dbo.Articulos','Nombre') IS NOT NULL THEN 1 ELSE 0 END
            """;
        using var cmd = new SqlCommand(sql, cnn, trx);
        using var dr = cmd.ExecuteReader();
        // A value is true only when it converts to exactly 1.
        bool B(int i) => Convert.ToInt32(dr.GetValue(i), CultureInfo.InvariantCulture) == 1;
        // The probe always yields one row, so the result of Read is not checked before the columns
        // are read.
        dr.Read();
        return new Esquema(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), B(9),
            B(10), B(11), B(12), B(13), B(14));
    }

    // Columnas de la barra de filtros; el cajero solo se filtra si existe IdUsuario.
    internal static FiltroMovimientosColumnas ColumnasBarra(Esquema e) => new()
    {
        ColFecha = "t.Fecha",
        ColAlmacen = "t.IdAlmacenOrigen",
        ColAlmacenDestino = "t.IdAlmacenDestino",
        ColCajero = e.Usuario ? "t.IdUsuario" : null
    };
}
