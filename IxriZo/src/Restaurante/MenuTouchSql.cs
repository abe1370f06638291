using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>Consultas de los botones del menú táctil (comanda y kiosko).</summary>
internal static class MenuTouchSql
{
    /// <summary>« AND alias.VisibleTouch = 1» si la tabla tiene esa columna; si no, vacío.</summary>
    internal static string FiltroVisibleTouch(SqlConnection cnn, string tabla, string alias, SqlTransaction? tx = null)
        => Columna(cnn, tx, tabla, "VisibleTouch") ? $" AND ISNULL({alias}.VisibleTouch, 1) = 1" : "";

    /// <summary>Grupos activos de la tabla (Id, Nombre, ColorBoton) en el orden de la caja.</summary>
    internal static string Categorias(string tabla, string colId, string filtro, MenuTouchCajaConfig.Fragmentos cfg)
        => $@"SELECT b.{colId} AS Id, b.Nombre, {cfg.Color} AS ColorBoton
FROM dbo.{tabla} b{cfg.Join}
WHERE ISNULL(b.Activo, 1) = 1 {filtro}{cfg.Filtro}
ORDER BY {cfg.Orden}b.Nombre";

    /// <summary>True si las subfamilias llevan la familia a la que pertenecen.</summary>
    internal static bool SubfamiliaLigadaAFamilia(SqlConnection cnn) => Columna(cnn, null, "Subfamilias", "IdFamilia");

    /// <summary>Subfamilias de la familia <c>@idFam</c> (Id, Nombre, ColorBoton).</summary>
    internal static string SubfamiliasDeFamilia(string filtro, MenuTouchCajaConfig.Fragmentos cfg)
        => Categorias("Subfamilias", "IdSubfamilia", " AND b.IdFamilia = @idFam" + filtro, cfg);

    /// <summary>Las subfamilias visibles de una familia; vacío si la base no las liga.</summary>
    internal static DataTable LeerSubfamiliasDeFamilia(SqlConnection cnn, int idFamilia)
    {
        var dt = new DataTable();
        if (!SubfamiliaLigadaAFamilia(cnn)) return dt;
        var cfg = MenuTouchCajaConfig.ParaAgrupador("Subfamilias", "b", "b.ColorBoton");
        using var cmd = new SqlCommand(SubfamiliasDeFamilia(FiltroVisibleTouch(cnn, "Subfamilias", "b"), cfg), cnn);
        cmd.Parameters.AddWithValue("@idFam", idFamilia);
        cfg.AgregarParametros(cmd);
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// Artículos activos (IdArticulo, Clave, Nombre, PrecioVenta, ColorBoton); acotados al grupo
    /// <c>@idCat</c> por <paramref name="columna"/> cuando <paramref name="acotado"/>.
    /// </summary>
    internal static string Articulos(bool acotado, string columna, string filtroPlatillo, string filtroTienda,
        MenuTouchCajaConfig.Fragmentos cfg, string exprPrecio)
        => $@"SELECT a.IdArticulo, a.Clave, a.Nombre, {exprPrecio} AS PrecioVenta, {cfg.Color} AS ColorBoton
FROM dbo.Articulos a{cfg.Join}
WHERE ISNULL(a.Activo, 1) = 1{(acotado ? $" AND a.{columna} = @idCat" : "")} {filtroPlatillo} {filtroTienda}{cfg.Filtro}
ORDER BY {cfg.Orden}a.Nombre";

    /// <summary>Origen de los frecuentes: lo más pedido en comandas de los últimos 30 días.</summary>
    internal static string DesdeFrecuentesSql()
        => @"FROM (SELECT TOP 30 dc.IdArticulo, COUNT(*) AS Veces
      FROM dbo.DetalleComandas dc
      INNER JOIN dbo.MaestroComandas mc ON mc.IdComanda = dc.IdComanda
      WHERE mc.FechaApertura >= DATEADD(DAY, -30, GETDATE()) AND ISNULL(dc.Status, 1) <> 5
      GROUP BY dc.IdArticulo) f
INNER JOIN dbo.Articulos a ON a.IdArticulo = f.IdArticulo";

    /// <summary>Los artículos frecuentes con su precio y color, del más pedido al menos.</summary>
    internal static string ArticulosFrecuentes(string exprPrecio, string joinExtra, string filtros, string desde,
        MenuTouchCajaConfig.Fragmentos cfg, string color)
        => $@"SELECT a.IdArticulo, a.Clave, a.Nombre, {exprPrecio} AS PrecioVenta, {color} AS ColorBoton
{desde}{cfg.Join} {joinExtra}
WHERE ISNULL(a.Activo, 1) = 1 {filtros}{cfg.Filtro}
ORDER BY f.Veces DESC, a.Nombre";

    private static bool Columna(SqlConnection cnn, SqlTransaction? tx, string tabla, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }
}
