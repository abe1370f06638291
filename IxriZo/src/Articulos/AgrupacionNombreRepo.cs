using System.Collections.Generic;
using System.Linq;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Pone nombre a lo que se imprime de un carrito agrupado: familia, subfamilia,
    /// categoría o tipo. El SQL del carrito trae solo el id, así que el nombre se
    /// pregunta acá, en un solo tiro por todos los ids que hace falta.
    /// </summary>
    public static class AgrupacionNombreRepo
    {
        /// <summary>
        /// Mapa idArticulo → nombre de su agrupación, y si la consulta falló.
        /// </summary>
        /// <remarks>
        /// Si no se pudo leer, el resultado sale vacío con <c>Fallo</c> y en el log
        /// queda por qué.
        /// </remarks>
        public static Resultado Nombres(int[] ids, AgrupadorPropuesta agrupador)
        {
            var nombres = new Dictionary<int, string>();
            // These cases aren't failures: nothing was asked for, so the empty map goes back with
            // Fallo = false.
            if (agrupador == AgrupadorPropuesta.Ninguno || ids == null || ids.Length == 0)
                return new Resultado(nombres, false);

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(quien: "Nombres");
                // If the article table has none of the candidate columns there is nothing to join
                // on, so the call reports a failure instead of throwing.
                var colArticulo = PrimeraColumna(cnn, "Articulos", ColumnasEnArticulos(agrupador));
                if (colArticulo == null)
                    return new Resultado(nombres, true);

                // An empty string means no catalog table with both the link column and the name
                // column was found; that counts as a failure, so callers don't print groups as
                // bare numbers.
                var sql = ArmarSql(cnn, agrupador, colArticulo, ids.Length, out var sinCatalogo);
                if (sql.Length == 0)
                    return new Resultado(nombres, true);

                // The command carries one parameter per id, so its placeholder list must have been
                // built from this same ids.Length; every @pN in the IN list has to have a matching
                // parameter here.
                using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 };
                for (var i = 0; i < ids.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, ids[i]);

                var map = new Dictionary<int, string>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL or non-positive id can't be matched to an article, so it is dropped
                    // below instead of taking key 0.
                    var id = reader.IsDBNull(0) ? 0 : System.Convert.ToInt32(reader.GetValue(0));
                    var nombre = reader.IsDBNull(1) ? string.Empty : reader.GetValue(1)?.ToString() ?? string.Empty;
                    // If an id comes back twice, the later row overwrites the earlier one.
                    // Articles with no catalog match still come in with an empty name because of
                    // the LEFT JOIN.
                    if (id > 0)
                        map[id] = nombre.Trim();
                }

                // sinCatalogo is false whenever the SQL was built, so on this path Fallo only
                // reflects the catalog check.
                return new Resultado(map, sinCatalogo);
            }
            catch (System.Exception ex)
            {
                // Any error, whether connection, schema check or reading, ends up here. The caller
                // gets an empty map with Fallo = true, never an exception.
                AppLogger.Error("[AgrupacionNombreRepo] No se pudo leer la agrupación de los artículos; la propuesta sale con la tabla corrida.", ex);
                return new Resultado(nombres, true);
            }
        }

        /// <summary>
        /// Columnas con el código de la agrupación en el catálogo de artículos, en el
        /// orden en que se prueban.
        /// </summary>
        private static string[] ColumnasEnArticulos(AgrupadorPropuesta a) => a switch
        {
            AgrupadorPropuesta.Familia => ["IdFamilia", "id_familia"],
            AgrupadorPropuesta.Subfamilia => ["IdSubfamilia", "IdSubFamilia", "id_subfamilia"],
            AgrupadorPropuesta.Categoria => ["IdCategoria", "id_categoria"],
            _ => ["Tipo", "tipo"]
        };

        /// <summary>
        /// Tabla, columna de enlace en el catálogo y columna del nombre. Las bases
        /// nombran las tablas y las columnas en mayúsculas o en minúsculas, así que se
        /// prueban las variantes en orden.
        /// </summary>
        private static (string Tabla, string ColCatalogo, string ColNombre)[] Catalogos(AgrupadorPropuesta a) => a switch
        {
            AgrupadorPropuesta.Familia =>
            [
                ("dbo.Familias", "IdFamilia", "Nombre"),
                ("dbo.familias", "id_familia", "nombre"),
            ],
            AgrupadorPropuesta.Subfamilia =>
            [
                ("dbo.SubFamilias", "IdSubFamilia", "Nombre"),
                ("dbo.Subfamilias", "IdSubfamilia", "Nombre"),
            ],
            AgrupadorPropuesta.Categoria =>
            [
                ("dbo.Categorias", "IdCategoria", "Nombre"),
                ("dbo.categorias", "id_categoria", "nombre"),
            ],
            _ => [],
        };

        /// <summary>SQL que devuelve, por id del artículo, su nombre de agrupación.</summary>
        private static string ArmarSql(SqlConnection cnn, AgrupadorPropuesta agrupador, string colArticulo,
            int cuantos, out bool sinCatalogo)
        {
            sinCatalogo = false;
            // For cuantos = 3 this gives "@p0,@p1,@p2". Only generated parameter names go into the
            // SQL text; the id values are always passed as parameters.
            var ph = string.Join(",", System.Linq.Enumerable.Range(0, cuantos).Select(i => "@p" + i));

            // El tipo no necesita catálogo: el texto está en el propio artículo.
            if (agrupador == AgrupadorPropuesta.Tipo)
                return $@"
SELECT a.IdArticulo, ISNULL(a.[{colArticulo}], '')
FROM dbo.Articulos a
WHERE a.IdArticulo IN ({ph})";

            // Catalog variants are tried in order and the first table holding both the link column
            // and the name column wins. For Tipo the list is empty, but that case has already
            // returned above.
            foreach (var (tabla, colE, colN) in Catalogos(agrupador))
            {
                if (!Consultas.ReporteFiltros.TablaExiste(cnn, SinEsquema(tabla))) continue;
                if (!Consultas.ReporteFiltros.ColExiste(cnn, SinEsquema(tabla), colE)) continue;
                if (!Consultas.ReporteFiltros.ColExiste(cnn, SinEsquema(tabla), colN)) continue;

                return $@"
SELECT a.IdArticulo, ISNULL(c.[{colN}], '')
FROM dbo.Articulos a
LEFT JOIN {tabla} c ON c.[{colE}] = a.[{colArticulo}]
WHERE a.IdArticulo IN ({ph})";
            }

            // No hay de dónde sacar el texto.
            sinCatalogo = true;
            return string.Empty;
        }

        /// <summary>
        /// Los dos pedazos para agrupar una consulta por el nombre de la agrupación: el
        /// JOIN al catálogo de esta base y el campo que devuelve el nombre. Para el tipo
        /// no hay JOIN: el campo es la columna del propio artículo.
        ///
        /// <paramref name="motivo"/> dice por qué no salió, para mostrárselo al usuario.
        /// </summary>
        public static (string Join, string ValorTabla)? ExpresionNombre(
            SqlConnection cnn, AgrupadorPropuesta agrupador,
            string aliasArticulo, string aliasCatalogo, out string motivo)
        {
            motivo = string.Empty;
            if (agrupador == AgrupadorPropuesta.Ninguno)
            {
                motivo = "No se pidió agrupar.";
                return null;
            }

            // Los alias van pegados al SQL, así que tienen que ser identificadores.
            if (!EsIdentificador(aliasArticulo) || !EsIdentificador(aliasCatalogo))
                throw new System.ArgumentException("El alias no es un identificador SQL válido.");

            var colArticulo = PrimeraColumna(cnn, "Articulos", ColumnasEnArticulos(agrupador));
            if (colArticulo == null)
            {
                motivo = "El catálogo de artículos de esta base no tiene el campo de " + NombreDe(agrupador) + ".";
                return null;
            }

            // El tipo está en el propio artículo, así que no hay catálogo que buscar.
            if (agrupador == AgrupadorPropuesta.Tipo)
                return (string.Empty, aliasArticulo + ".[" + colArticulo + "]");

            foreach (var (tabla, colE, colN) in Catalogos(agrupador))
            {
                // The check is the same as in ArmarSql, so the grouped query and the names map
                // settle on the same catalog table.
                if (!Consultas.ReporteFiltros.TablaExiste(cnn, SinEsquema(tabla))) continue;
                if (!Consultas.ReporteFiltros.ColExiste(cnn, SinEsquema(tabla), colE)) continue;
                if (!Consultas.ReporteFiltros.ColExiste(cnn, SinEsquema(tabla), colN)) continue;

                return (
                    $" LEFT JOIN {tabla} {aliasCatalogo} ON {aliasCatalogo}.[{colE}] = {aliasArticulo}.[{colArticulo}]",
                    aliasCatalogo + ".[" + colN + "]");
            }

            // Avisar y cortar: agrupar por el número de la agrupación no dice nada en el papel.
            motivo = "Esta base no tiene el catálogo de " + NombreDe(agrupador)
                + ": se agruparía por su número, que en el papel no dice nada.";
            return null;
        }

        /// <summary>Cómo se llama la agrupación elegida, en castellano, para el mensaje.</summary>
        public static string NombreDe(AgrupadorPropuesta a) => a switch
        {
            AgrupadorPropuesta.Familia => "familia",
            AgrupadorPropuesta.Subfamilia => "subfamilia",
            AgrupadorPropuesta.Categoria => "categoría",
            AgrupadorPropuesta.Tipo => "tipo",
            _ => "agrupación"
        };

        /// <summary>
        /// Lo que entra en el mapa y si salió bien.
        /// </summary>
        /// <param name="Nombres">Id del artículo → nombre de su agrupación.</param>
        public readonly record struct Resultado(
            IReadOnlyDictionary<int, string> Nombres,
            bool Fallo);

        /// <summary>
        /// This accepts a letter or underscore first and then only letters, digits or underscores.
        /// char.IsLetter also accepts non-ASCII letters.
        /// </summary>
        private static bool EsIdentificador(string s) =>
            !string.IsNullOrEmpty(s) && (char.IsLetter(s[0]) || s[0] == '_')
            && s.All(c => char.IsLetterOrDigit(c) || c == '_');

        /// <summary>
        /// Quita el esquema del nombre de la tabla: las comprobaciones de existencia lo
        /// reciben sin él.
        /// </summary>
        private static string SinEsquema(string tabla)
        {
            // Only the first dot is cut, so "dbo.Familias" becomes "Familias"; a name with no dot
            // stays as it is.
            var p = tabla.IndexOf('.');
            return p >= 0 ? tabla[(p + 1)..] : tabla;
        }

        private static string? PrimeraColumna(SqlConnection cnn, string tabla, string[] candidatas)
        {
            // The first candidate that exists wins, so the order in ColumnasEnArticulos sets the
            // priority when a base has more than one spelling.
            foreach (var c in candidatas)
                if (Consultas.ReporteFiltros.ColExiste(cnn, tabla, c))
                    return c;
            return null;
        }
    }
}
