/*
 * Resolves a code typed or scanned at the point of sale into one article. It tries, in order:
 * weight-label decoding, an exact key or barcode match, the raw weight label, a size barcode, and
 * finally an equivalent code. The string overload opens its own connection and swallows errors, so
 * callers always get a Resultado and read Encontrado. The connection overload fills a Resultado
 * supplied by the caller. An inactive equivalent does not resolve, but it leaves a warning in the
 * result.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos
{
    public static class ArticuloBuscadorPos
    {
        /// <summary>
        /// Mutable result whose defaults describe "not found": Encontrado false, factor 1 and no
        /// embedded quantity.
        /// </summary>
        public sealed class Resultado
        {
            public bool Encontrado;
            public int IdArticulo;
            public string Clave = "";
            public string Nombre = "";
            public decimal PrecioVenta;
            public string Unidad = "";
            public int IdArticuloTalla;
            public string Talla = "";
            public bool PorEquivalente;
            /// <summary>
            /// Stays 1 unless the lookup reached an equivalent with a positive factor.
            /// </summary>
            public decimal FactorEquivalente = 1m;
            public decimal CantidadEmbebida;
            public bool EsMonto;
            public decimal MontoEmbebido;

            // El código coincide con un equivalente/sustituto pero está desactivado. No es un alta nueva:
            // es una clave que ya existió y debe indicarse.
            public bool EquivalenteDesactivado;
            public int IdArticuloDesactivado;
            public string ClaveDesactivado = "";
            public string NombreDesactivado = "";
            public string AvisoDesactivado = "";

            // Mensaje para el "no encontrado": prioriza el aviso de clave desactivada por sobre el
            // "artículo no encontrado" para que el cajero vea la causa real.
            public string NoEncontradoTexto(string textoNoEncontrado) =>
                EquivalenteDesactivado ? AvisoDesactivado : textoNoEncontrado;
        }

        public static Resultado Resolver(string codigo)
        {
            var r = new Resultado();
            // Blank input returns the empty Resultado without opening a connection.
            if (string.IsNullOrWhiteSpace(codigo)) return r;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(quien: "Resolver", archivo: @"C:\ixrizo-inst\IxriZo\Articulos\ArticuloBuscadorPos.cs");
                // Errors are only logged at debug level. The caller sees Encontrado false,
                // possibly with some fields filled before the failure.
                Resolver(cnn, codigo, r);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ArticuloBuscadorPos] " + ex.Message); }
            return r;
        }

        public static void Resolver(SqlConnection cnn, string codigo, Resultado r)
        {
            if (cnn == null || string.IsNullOrWhiteSpace(codigo)) return;
            codigo = codigo.Trim();
            // Decoding settings are reloaded on every call, before Decodificar.
            IxriZo.Ventas.CodigoBarrasPeso.ConfigurarDesdeConfig();
            var peso = IxriZo.Ventas.CodigoBarrasPeso.Decodificar(codigo);
            // For a weight label the embedded article code is searched first; any other code is
            // searched whole, already trimmed.
            string claveBuscar = peso.EsCodigoPeso ? peso.CodigoArticulo : codigo;

            DataRow? rowExacto = BuscarPorSku(cnn, claveBuscar);

            // Si el código de peso no resolvió por el artículo embebido, se intenta con el código completo tal cual.
            if (rowExacto == null && peso.EsCodigoPeso && !string.Equals(peso.CodigoRaw, peso.CodigoArticulo, StringComparison.Ordinal))
                rowExacto = BuscarPorSku(cnn, peso.CodigoRaw);

            if (rowExacto == null)
            {
                // The size barcode is tried with the same code, then with the raw label for weight
                // codes. Size data is recorded only when its key resolves to an article, so an
                // unresolved size leaves IdArticuloTalla at 0.
                var talla = IxriZo.Inventario.ArticulosTallaService.ResolverPorCodigoBarras(claveBuscar)
                    ?? (peso.EsCodigoPeso ? IxriZo.Inventario.ArticulosTallaService.ResolverPorCodigoBarras(peso.CodigoRaw) : null);
                if (talla != null && !string.IsNullOrWhiteSpace(talla.Clave))
                {
                    rowExacto = BuscarPorSku(cnn, talla.Clave);
                    if (rowExacto != null)
                    {
                        r.IdArticuloTalla = talla.IdArticuloTalla;
                        r.Talla = talla.Talla;
                    }
                }
            }

            if (rowExacto == null)
            {
                // Reached only when nothing has matched so far. The factor is set before the
                // article lookup, so it can stay above 1 even when the equivalent's key finds no
                // article and PorEquivalente stays false.
                var eq = EquivalentesService.BuscarPorCodigo(claveBuscar, peso.EsCodigoPeso ? peso.CodigoRaw : null);
                if (eq != null && eq.Activo && !string.IsNullOrWhiteSpace(eq.Clave))
                {
                    // A factor of zero or below falls back to 1: Factor 0 gives 1, Factor 12 gives
                    // 12.
                    r.FactorEquivalente = eq.Factor > 0 ? eq.Factor : 1m;
                    rowExacto = BuscarPorSku(cnn, eq.Clave);
                    r.PorEquivalente = rowExacto != null;
                }
                else if (eq != null && !eq.Activo)
                {
                    // Clave coincide con un equivalente/sustituto pero está desactivado: se marca para que el
                    // buscador lo muestre con su aviso específico.
                    r.EquivalenteDesactivado = true;
                    r.IdArticuloDesactivado = eq.IdArticulo;
                    r.ClaveDesactivado = eq.Clave;
                    r.NombreDesactivado = eq.Nombre;
                    r.AvisoDesactivado = eq.AvisoDesactivado(true);
                }
            }

            // Returning here keeps Encontrado false. Any inactive-equivalent warning set above
            // remains for NoEncontradoTexto.
            if (rowExacto == null) return;

            r.Encontrado = true;
            r.IdArticulo = Convert.ToInt32(rowExacto["IdArticulo"]);
            r.Clave = rowExacto["Clave"]?.ToString() ?? "";
            r.Nombre = rowExacto["Nombre"]?.ToString() ?? "";
            // PrecioVenta falls back to 0 when the column is missing or NULL.
            r.PrecioVenta = rowExacto.Table.Columns.Contains("PrecioVenta") && rowExacto["PrecioVenta"] != DBNull.Value ? Convert.ToDecimal(rowExacto["PrecioVenta"]) : 0m;
            r.Unidad = rowExacto.Table.Columns.Contains("Unidad") ? (rowExacto["Unidad"]?.ToString() ?? "") : "";

            // An embedded value is applied only when positive. A monto label fills MontoEmbebido
            // and any other fills CantidadEmbebida: a decoded 1.25 that is not a monto gives
            // CantidadEmbebida 1.25.
            if (peso.EsCodigoPeso && peso.Cantidad > 0)
            {
                if (peso.EsMonto)
                {
                    r.EsMonto = true;
                    r.MontoEmbebido = peso.Cantidad;
                }
                else
                {
                    r.CantidadEmbebida = peso.Cantidad;
                }
            }
        }

        // Busca el artículo que tiene EXACTAMENTE esa clave o ese código de barras (ignorando espacios).
        private static DataRow? BuscarPorSku(SqlConnection cnn, string sku)
        {
            // A blank key returns null without querying.
            if (string.IsNullOrWhiteSpace(sku)) return null;
            string expNom = IxriZo.Articulos.TextoArticuloConfig.ExpresionSql("");
            // The alias "a" must match the alias used in every query below.
            string expPrecio = IxriZo.Precios.PrecioVigenteSql.DeEstaCaja(cnn, "a", null, true);
            // Match EXACTO por clave O por código de barras. Primero vistas (publica y legacy), luego tabla.
            string where = "LTRIM(RTRIM(ISNULL(a.Clave,'')))=@c OR LTRIM(RTRIM(ISNULL(a.CodigoBarras,'')))=@c";
            // Tried in order; the first query that runs and returns a row wins. The last query
            // reads a.Nombre directly instead of the configured name expression.
            string[] intentos = new[]
            {
                // Vista publica vwArticulos (esquema actual).
                $"SELECT TOP 1 a.IdArticulo, a.Clave, {expNom} AS Nombre, {expPrecio} AS PrecioVenta, ISNULL(a.UnidadNombre,'') AS Unidad FROM vwArticulos a WHERE {where}",
                // Vista legacy vw_articulos.
                $"SELECT TOP 1 a.IdArticulo, a.Clave, {expNom} AS Nombre, {expPrecio} AS PrecioVenta, ISNULL(a.UnidadNombre,'') AS Unidad FROM vw_articulos a WHERE {where}",
                // Tabla dbo.Articulos.
                $"SELECT TOP 1 a.IdArticulo, a.Clave, {expNom} AS Nombre, {expPrecio} AS PrecioVenta, '' AS Unidad FROM dbo.Articulos a WHERE {where}",
                // Tabla dbo.Articulos (nombres legacy sin remapeo).
                "SELECT TOP 1 a.IdArticulo, a.Clave, a.Nombre      AS Nombre, " + expPrecio + " AS PrecioVenta, '' AS Unidad FROM dbo.Articulos a WHERE " + where,
            };
            foreach (string sql in intentos)
            {
                // A failing query, such as one against a missing view, is logged and the next one
                // is tried.
                try
                {
                    using var cmd = new SqlCommand(sql, cnn);
                    // The key is trimmed here and the columns by LTRIM/RTRIM in SQL, so " 7501 "
                    // matches a stored "7501 ".
                    cmd.Parameters.AddWithValue("@c", sku.Trim());
                    var dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
                    if (dt.Rows.Count > 0) return dt.Rows[0];
                }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ArticuloBuscadorPos.BuscarPorSku] " + ex.Message); }
            }
            // Reached when every query either failed or found no row.
            return null;
        }
    }
}
