/*
 * Reads, adds and deletes the rows of dbo.OrdenProduccionResultados for one production order, and
 * each call opens and disposes its own connection from SqlConnectionFactory.OpenNew. A row whose
 * Tipo is null is treated as 'PT'. Listar can hide those rows, Agregar only ever writes
 * 'Coproducto' or 'Subproducto', and Eliminar will not delete a 'PT' row.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion;

/// <summary>
/// Resultados por orden: subproductos y coproductos (lo que "sale" del proceso
/// además del producto terminado).
/// </summary>
public static class ProduccionResultadosService
{
    public sealed class ResultadoLinea
    {
        public int IdResultado { get; set; }
        public int IdArticulo { get; set; }
        public string Clave { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "Subproducto";
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
    }

    public static List<ResultadoLinea> Listar(int idOrden, bool soloExtra = true)
    {
        var lista = new List<ResultadoLinea>();
        using var cn = SqlConnectionFactory.OpenNew();
        // With soloExtra true (the default), rows typed 'PT' or with a null Tipo are left out;
        // with false, every row of the order is returned.
        string filtro = soloExtra ? " AND ISNULL(r.Tipo,N'PT') <> N'PT'" : "";
        // The article comes through a LEFT JOIN, so a result with no matching article still
        // appears with an empty Clave and Nombre. Nombre falls back to Descripcion when the
        // article's Nombre is null or empty.
        using var cmd = new SqlCommand(@"
                SELECT r.IdResultado, r.IdArticulo, ISNULL(r.Tipo,N'PT') AS Tipo,
                       ISNULL(r.Cantidad,0) AS Cantidad, ISNULL(r.CostoUnitario,0) AS CostoUnitario,
                       ISNULL(a.Clave,'') AS Clave, ISNULL(NULLIF(a.Nombre,''),ISNULL(a.Descripcion,'')) AS Nombre
                FROM dbo.OrdenProduccionResultados r
                LEFT JOIN dbo.Articulos a ON a.IdArticulo = r.IdArticulo
                WHERE r.IdOrden = @id" + filtro + @"
                ORDER BY r.IdResultado", cn);
        cmd.Parameters.AddWithValue("@id", idOrden);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new ResultadoLinea
            {
                IdResultado = Convert.ToInt32(r["IdResultado"]),
                IdArticulo = Convert.ToInt32(r["IdArticulo"]),
                Tipo = r["Tipo"]?.ToString() ?? "Subproducto",
                Cantidad = Convert.ToDecimal(r["Cantidad"]),
                CostoUnitario = Convert.ToDecimal(r["CostoUnitario"]),
                Clave = r["Clave"]?.ToString() ?? "",
                Nombre = r["Nombre"]?.ToString() ?? ""
            });
        return lista;
    }

    public static int Agregar(int idOrden, int idArticulo, string tipo, decimal cantidad, decimal costoUnitario)
    {
        if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
        if (idArticulo <= 0) throw new InvalidOperationException("Seleccione el artículo del subproducto/coproducto.");
        if (cantidad <= 0) throw new InvalidOperationException("La cantidad debe ser mayor que cero.");
        // Any other tipo, including null or "PT", is stored as "Subproducto". For example,
        // "coproducto" becomes "Coproducto" and "PT" becomes "Subproducto".
        string tip = string.Equals(tipo, "Coproducto", StringComparison.OrdinalIgnoreCase) ? "Coproducto" : "Subproducto";
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(@"
                INSERT INTO dbo.OrdenProduccionResultados (IdOrden, IdArticulo, Tipo, Cantidad, CostoUnitario)
                OUTPUT INSERTED.IdResultado
                VALUES (@ord, @art, @tipo, @cant, @cu)", cn);
        cmd.Parameters.AddWithValue("@ord", idOrden);
        cmd.Parameters.AddWithValue("@art", idArticulo);
        cmd.Parameters.AddWithValue("@tipo", tip);
        cmd.Parameters.AddWithValue("@cant", cantidad);
        cmd.Parameters.AddWithValue("@cu", costoUnitario);
        // OUTPUT INSERTED.IdResultado makes ExecuteScalar return the key of the new row.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void Eliminar(int idResultado)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        // If the id belongs to a 'PT' row or a row with a null Tipo, nothing is deleted, and the
        // affected-row count is not checked.
        using var cmd = new SqlCommand(
            "DELETE FROM dbo.OrdenProduccionResultados WHERE IdResultado = @id AND ISNULL(Tipo,N'PT') <> N'PT'", cn);
        cmd.Parameters.AddWithValue("@id", idResultado);
        cmd.ExecuteNonQuery();
    }
}
