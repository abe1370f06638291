using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Catálogos con que se agrupan los artículos (familias, subfamilias, categorías): sus valores
    /// activos y la columna de Articulos que liga a cada artículo con el suyo.
    /// </summary>
    public static class AgrupacionCatalogoRepo
    {
        // Solo se guardan las columnas encontradas: una migración puede agregar la que falta.
        private static readonly ConcurrentDictionary<AgrupacionBusqueda, string> _columnas = new();

        /// <summary>Los valores activos del catálogo (Id, Nombre), por nombre; vacío sin catálogo.</summary>
        public static DataTable Listar(AgrupacionBusqueda ambito)
        {
            var dt = new DataTable();
            string? sql = ambito switch
            {
                AgrupacionBusqueda.Familia => "SELECT IdFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Familias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                AgrupacionBusqueda.Subfamilia => "SELECT IdSubFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.SubFamilias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                AgrupacionBusqueda.Categoria => "SELECT IdCategoria AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre",
                _ => null,
            };
            if (sql == null)
            {
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Nombre", typeof(string));
                return dt;
            }
            using var cnn = SqlConnectionFactory.OpenNew();
            using var da = new SqlDataAdapter(sql, cnn);
            da.Fill(dt);
            return dt;
        }

        /// <summary>La columna de Articulos del catálogo; vacío si la base no la tiene.</summary>
        public static string ColumnaEnArticulos(AgrupacionBusqueda ambito)
        {
            if (_columnas.TryGetValue(ambito, out var c)) return c;
            using var cnn = SqlConnectionFactory.OpenNew();
            return ColumnaEnArticulos(cnn, null, ambito);
        }

        public static string ColumnaEnArticulos(SqlConnection cnn, AgrupacionBusqueda ambito)
            => ColumnaEnArticulos(cnn, null, ambito);

        public static string ColumnaEnArticulos(SqlConnection cnn, SqlTransaction? tx, AgrupacionBusqueda ambito)
        {
            if (_columnas.TryGetValue(ambito, out var c)) return c;
            string? buscada = ambito switch
            {
                AgrupacionBusqueda.Familia => "IdFamilia",
                AgrupacionBusqueda.Subfamilia => "IdSubFamilia",
                AgrupacionBusqueda.Categoria => "IdCategoria",
                _ => null,
            };
            if (buscada == null) return string.Empty;
            using var cmd = new SqlCommand(
                "SELECT TOP 1 name FROM sys.columns WHERE object_id = OBJECT_ID('dbo.Articulos') AND name = @Nombre", cnn, tx);
            cmd.Parameters.AddWithValue("@Nombre", buscada);
            c = cmd.ExecuteScalar() as string ?? string.Empty;
            if (c.Length > 0) _columnas[ambito] = c;
            return c;
        }
    }
}
