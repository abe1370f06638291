using System;
using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Capa de datos de la pantalla "Disponibilidad de platillos":
    /// reúne las recetas, los productos terminados y las existencias del almacén
    /// en curso y delega el cálculo de "cuántas porciones se pueden preparar" a
    /// <see cref="ExistenciaTeorica"/>.
    ///
    /// Solo lee información del momento (SELECT): no consume ni modifica
    /// recetas ni existencias.
    /// </summary>
    public sealed class DisponibilidadService
    {
        /// <summary>Una fila de la tabla que se muestra en pantalla.</summary>
        public sealed class RenglonDisponibilidad
        {
            public int IdArticulo { get; init; }
            public string Articulo { get; init; } = string.Empty;
            public string Categoria { get; init; } = string.Empty;
            public int Porciones { get; init; }
            /// <summary>"Disponible", "Por agotarse", "AGOTADO", "Sin receta" o "Sin dato".</summary>
            public string Estado { get; init; } = string.Empty;
            /// <summary>MP que limita.</summary>
            public string Limitante { get; init; } = string.Empty;
            public decimal ExistenciaLimitante { get; init; }
            public decimal CostoPorcion { get; init; }
            /// <summary>Motivo del resultado.</summary>
            public string Motivo { get; init; } = string.Empty;
        }

        /// <summary>
        /// Each call opens its own connection. Consultar disposes it when the method ends.
        /// </summary>
        private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();

        /// <summary>
        /// Calcula la disponibilidad de todos los platillos con receta (artículos
        /// compuestos) para el almacén indicado. Productos marcados con
        /// <c>EsProductoTerminado</c> se excluyen del ranking (barras/bebidas de
        /// reventa no son "platillos").
        /// </summary>
        /// <param name="soloConReceta">Si es <c>true</c> omite productos sin
        /// estructura en ArticulosCompuestos.</param>
        /// <param name="umbralPorAgotarse">Umbral de porciones a partir del cual
        /// el platillo se marca "Por agotarse".</param>
        public DataTable Consultar(int idAlmacen, bool soloConReceta = true, int umbralPorAgotarse = 5)
        {
            // The table keeps these columns even when it is returned with no rows, so the grid
            // layout stays the same.
            var t = new DataTable();
            t.Columns.Add("IdArticulo", typeof(int));
            t.Columns.Add("Articulo", typeof(string));
            t.Columns.Add("Categoria", typeof(string));
            t.Columns.Add("Porciones", typeof(int));
            t.Columns.Add("Estado", typeof(string));
            t.Columns.Add("Limitante", typeof(string));
            t.Columns.Add("ExistenciaLimitante", typeof(decimal));
            t.Columns.Add("CostoPorcion", typeof(decimal));
            t.Columns.Add("Motivo", typeof(string));

            using var cnn = Abrir();

            // 1) Recetas: idPadre -> componentes.
            var hijos = new Dictionary<int, List<ComponenteReceta>>();
            // A NULL quantity counts as one unit of the component.
            using (var cmd = new SqlCommand(@"SELECT IdArticuloCompuesto, IdArticuloComponente, ISNULL(Cantidad,1) AS Cantidad
                                              FROM dbo.ArticulosCompuestos", cnn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    int padre = Convert.ToInt32(r[0]);
                    int hijo = Convert.ToInt32(r[1]);
                    decimal cant = Convert.ToDecimal(r[2]);
                    // Rows with a non-positive parent or component id are ignored.
                    if (padre <= 0 || hijo <= 0) continue;
                    if (!hijos.TryGetValue(padre, out var lista))
                        hijos[padre] = lista = new List<ComponenteReceta>();
                    lista.Add(new ComponenteReceta(padre, hijo, cant));
                }
            }
            // With no recipes at all, the catalogue and stock are not queried.
            if (hijos.Count == 0)
                return t; // sin recetas cargadas todavía

            // 2) Catálogo: flag EsProductoTerminado (si la columna existe) + nombre.
            string selPt = ColumnaExiste(cnn, "Articulos", "EsProductoTerminado")
                ? "ISNULL(a.EsProductoTerminado,0)" : "CAST(0 AS BIT)";
            // When IdCategoria is missing, the join compares with NULL, which never matches, so
            // every category comes out empty.
            string selCat = ColumnaExiste(cnn, "Articulos", "IdCategoria")
                ? "a.IdCategoria" : "NULL";

            var catalogo = new Dictionary<int, ArticuloReceta>();
            var nombres = new Dictionary<int, string>();
            var categoriaNombre = new Dictionary<int, string>();
            using (var cmd = new SqlCommand($@"
SELECT a.IdArticulo,
       ISNULL(a.Nombre, '')       AS Nombre,
       {selPt}                    AS PT,
       ISNULL(c.Nombre, '')       AS Categoria
FROM dbo.Articulos a
LEFT JOIN dbo.Categorias c ON c.IdCategoria = {selCat}", cnn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    int id = Convert.ToInt32(r["IdArticulo"]);
                    // A NULL flag counts as false.
                    bool pt = r["PT"] != DBNull.Value && Convert.ToBoolean(r["PT"]);
                    // If an id repeats, the last row read wins.
                    nombres[id] = r["Nombre"]?.ToString() ?? string.Empty;
                    categoriaNombre[id] = r["Categoria"]?.ToString() ?? string.Empty;
                    // Factor 1:1 (recetas en unidad base).
                    catalogo[id] = new ArticuloReceta(id, hijos.ContainsKey(id), pt, 1m, 1m);
                }
            }

            // 3) Existencias del almacén.
            var existencias = new Dictionary<int, decimal>();
            using (var cmd = new SqlCommand(
                "SELECT IdArticulo, ISNULL(Existencia,0) FROM dbo.Existencias WHERE IdAlmacen = @a", cnn))
            {
                cmd.Parameters.AddWithValue("@a", idAlmacen);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    existencias[Convert.ToInt32(r[0])] = Convert.ToDecimal(r[1]);
            }

            // Costos desde las existencias por almacén (CostoPromedio).
            var costos = new Dictionary<int, decimal>();
            // A failure while reading costs is only logged. The dictionary then stays empty and
            // availability is still computed. Errors in the stock query above are not caught.
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT IdArticulo, ISNULL(CostoPromedio,0) FROM dbo.Existencias WHERE IdAlmacen = @a", cnn);
                cmd.Parameters.AddWithValue("@a", idAlmacen);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    decimal cu = Convert.ToDecimal(r[1]);
                    // Zero or negative average costs are left out, so such articles look the same
                    // as articles with no cost row.
                    if (cu > 0m) costos[Convert.ToInt32(r[0])] = cu; // solo costos positivos
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Disponibilidad] " + ex.Message); }

            // 4) Calcular por platillo.
            var recetasInmutables = new Dictionary<int, IReadOnlyList<ComponenteReceta>>();
            // The lists are passed through IReadOnlyList so the calculation gets them in that
            // type.
            foreach (var kv in hijos) recetasInmutables[kv.Key] = kv.Value;

            // Dishes are listed in ascending id order, which keeps the row order stable between
            // queries.
            var ids = new List<int>(hijos.Keys);
            ids.Sort();
            foreach (int idPadre in ids)
            {
                if (soloConReceta && !hijos.ContainsKey(idPadre)) continue;
                // Si el artículo no está en el catálogo, asumimos que es
                // platillo. Si lo está, se omiten los marcados como
                // EsProductoTerminado.
                if (catalogo.TryGetValue(idPadre, out var meta) && meta.EsProductoTerminado) continue;

                var resultado = ExistenciaTeorica.Calcular(idPadre, catalogo, recetasInmutables, existencias, costos, umbralPorAgotarse);
                // Values are positional and must follow the column order declared above; a missing
                // name shows as "#" plus the id, e.g. "#42".
                t.Rows.Add(
                    idPadre,
                    nombres.TryGetValue(idPadre, out var n) ? n : $"#{idPadre}",
                    categoriaNombre.TryGetValue(idPadre, out var cat) ? cat : string.Empty,
                    resultado.Porciones,
                    TextoEstado(resultado.Estado),
                    resultado.Limitante is { } lim ? (nombres.TryGetValue(lim.IdArticulo, out var mn) ? mn : $"#{lim.IdArticulo}") : string.Empty,
                    resultado.Limitante?.Existencia ?? 0m,
                    resultado.CostoPorcion,
                    resultado.Motivo);
            }

            return t;
        }

        /// <summary>
        /// Any state not listed here shows as "Sin dato".
        /// </summary>
        private static string TextoEstado(EstadoDisponibilidad e) => e switch
        {
            EstadoDisponibilidad.Disponible => "Disponible",
            EstadoDisponibilidad.PorAgotarse => "Por agotarse",
            EstadoDisponibilidad.Agotado => "AGOTADO",
            EstadoDisponibilidad.SinReceta => "Sin receta",
            _ => "Sin dato",
        };

        /// <summary>
        /// Any error yields false, so the caller falls back to constant expressions instead of
        /// failing.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END;", cnn);
                // COL_LENGTH receives the schema-qualified name, for example "dbo.Articulos".
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                var o = cmd.ExecuteScalar();
                return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
            }
            catch (Exception ex) { AppLogger.Debug("[Disponibilidad] " + ex.Message); return false; }
        }
    }
}
