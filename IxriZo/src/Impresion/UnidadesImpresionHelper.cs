/*
 * Adds unit-of-measure text to ticket detail rows, looking up each article's main unit, auxiliary
 * unit and conversion factor in the database. Enriquecer and EnriquecerVentaTicket scan a detail
 * DataTable for known id, key, quantity, auxiliary-quantity and price column names, and
 * batch-resolve articles through PorId or, when no id resolves, PorClave. Both lookups share
 * Construir, which probes the schema with Col and ColName and builds a query that adapts to
 * whichever columns exist; Leer turns each result row into an Info. Sufijo and the ticket enricher
 * then format the text per row, gated by two configuration flags read through LeerCfgBool. Every
 * failure is logged at Debug level and leaves the table as it was at that point.
 */
using IxriZo.Configuracion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Construye el sufijo de unidad para cantidades en tickets:
    /// " (5.28 PZA; 30 Pz)". Resuelve la info de unidad de cada artículo
    /// desde Articulos+Unidades y calcula la cantidad auxiliar
    /// (cantidad / factor) cuando no viene cargada.
    ///
    /// Cuando no hay unidad aplicable el sufijo queda vacío y el texto
    /// del ticket no cambia.
    /// </summary>
    public static class UnidadesImpresionHelper
    {
        /// <summary>Info de unidades de un artículo.</summary>
        public readonly struct Info
        {
            /// <summary>
            /// All string members come from Leer, which turns NULL into an empty string; only a
            /// default Info has them null, and the enrichers read such an Info only when a lookup
            /// resolved.
            /// </summary>
            public string Unidad { get; init; }
            public string UnidadAbrev { get; init; }
            public bool ManejaAux { get; init; }
            public string UnidadAux { get; init; }
            public string UnidadAuxAbrev { get; init; }
            /// <summary>
            /// Defaults to 1 when the column is missing or NULL, and a factor of 1 or less never
            /// yields a computed auxiliary quantity.
            /// </summary>
            public decimal Factor { get; init; }
        }

        /// <summary>Arma " (unidad; cantidad auxiliar unidad auxiliar)".
        /// Las flags indican si se imprime la cantidad y/o la unidad
        /// auxiliar.</summary>
        public static string Sufijo(decimal cantidad, Info info, bool incluirUnidadPrincipal, decimal auxiliarReal = -1m, bool imprimirCantidadAux = true, bool imprimirUnidadAux = true)
        {
            // The main unit uses the full name in Unidad, not the abbreviation.
            string basePart = incluirUnidadPrincipal && !string.IsNullOrWhiteSpace(info.Unidad) ? info.Unidad.Trim() : string.Empty;

            string auxPart = string.Empty;
            // The auxiliary part is skipped entirely when the article has no auxiliary unit or
            // both print flags are off.
            if (info.ManejaAux && (imprimirCantidadAux || imprimirUnidadAux))
            {
                // A loaded auxiliary quantity (0 or more) wins; -1 means none was given. Example:
                // cantidad 12 with Factor 5 gives 12 / 5 = 2.4, rounded to 2 places as 2.40.
                decimal auxVal = auxiliarReal >= 0m ? auxiliarReal : (info.Factor > 1m ? System.Math.Round(cantidad / info.Factor, 2, MidpointRounding.AwayFromZero) : 0m);
                // A zero result, such as when Factor is 1, leaves the auxiliary part empty.
                if (auxVal > 0m)
                {
                    string numPart = imprimirCantidadAux ? auxVal.ToString("N2", CultureInfo.InvariantCulture) : string.Empty;
                    string unitPart = imprimirUnidadAux && !string.IsNullOrWhiteSpace(info.UnidadAux) ? info.UnidadAux.Trim() : string.Empty;
                    // Empty pieces are dropped so that, with only the unit flag on, the part is
                    // just the unit name with no leading space.
                    auxPart = string.Join(" ", new[] { numPart, unitPart }.Where(s => !string.IsNullOrEmpty(s)));
                }
            }
            var parts = new[] { basePart, auxPart }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            // Example: Unidad "Kg", auxiliary 2.40 and UnidadAux "Caja" give " (Kg; 2.40 Caja)";
            // with nothing to show the result is empty and callers append nothing.
            return parts.Length == 0 ? string.Empty : " (" + string.Join("; ", parts) + ")";
        }

        // Agrega el sufijo de unidades a la columna destino de cada renglón,
        // buscando el artículo por id o por clave.
        // Tolerante: si el detalle no trae id ni clave, o si la query
        // falla, el detalle queda igual.
        public static void Enriquecer(DataTable detalle, string colDestino, bool incluirUnidadPrincipal)
        {
            // The whole pass sits in one try, so a failure midway keeps the suffixes already
            // written to earlier rows.
            try
            {
                if (detalle == null || !detalle.Columns.Contains(colDestino)) return;
                // The first matching name in each candidate list wins, so the order of the names
                // sets priority when a table has several.
                var colCant = new[] { "Cantidad", "cantidad", "Cant", "cant", "det_cantidad" }.FirstOrDefault(detalle.Columns.Contains);
                var colId = new[] { "IdArticulo", "id_articulo", "ArticuloId", "idarticulo" }.FirstOrDefault(detalle.Columns.Contains);
                var colClave = new[] { "Clave", "ArticuloClave", "articulo_clave", "SKU", "sku", "det_clave", "clave" }.FirstOrDefault(detalle.Columns.Contains);
                var colAux = new[] { "CantidadAuxiliar", "cantidad_auxiliar" }.FirstOrDefault(detalle.Columns.Contains);

                // Only ids that parse as int reach PorId, which discards values of zero or less
                // and duplicates.
                var porId = colId != null ? PorId(detalle.Rows.Cast<System.Data.DataRow>()
                    .Where(r => r[colId] != DBNull.Value && int.TryParse(r[colId].ToString(), out _))
                    .Select(r => Convert.ToInt32(r[colId]))) : new Dictionary<int, Info>();
                // Keys are looked up only when no id resolved, so a row whose id is absent from a
                // non-empty porId gets no match through its key either.
                var porClave = porId.Count == 0 && colClave != null ? PorClave(detalle.Rows.Cast<System.Data.DataRow>()
                    .Select(r => r[colClave]?.ToString() ?? string.Empty)) : new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
                // With nothing resolved the flags are not read and no row is touched.
                if (porId.Count == 0 && porClave.Count == 0) return;

                // Both flags default to printing when the setting is blank or unreadable.
                bool imprimirCantAux = LeerCfgBool("POS_TICKET_IMPRIMIR_CANTIDAD_AUXILIAR", true);
                bool imprimirUnidAux = LeerCfgBool("POS_TICKET_IMPRIMIR_UNIDAD_AUXILIAR", true);

                foreach (System.Data.DataRow row in detalle.Rows)
                {
                    Info info = default;
                    bool resuelto = false;
                    // A row is tried by id first and falls back to its key only when the id is
                    // missing, unparsable or not found.
                    if (colId != null && row[colId] != DBNull.Value && int.TryParse(row[colId].ToString(), out int idVal) && porId.TryGetValue(idVal, out info)) resuelto = true;
                    else if (colClave != null)
                    {
                        string clave = row[colClave]?.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(clave) && porClave.TryGetValue(clave, out info)) resuelto = true;
                    }
                    // Unresolved rows keep their original text.
                    if (!resuelto) continue;

                    // A missing or unconvertible quantity counts as 0, which makes the computed
                    // auxiliary quantity 0.
                    decimal cant = 0;
                    if (colCant != null)
                    {
                        try { cant = Convert.ToDecimal(row[colCant]); } catch { }
                    }
                    // -1 tells Sufijo that no auxiliary quantity was loaded; an unconvertible
                    // value also stays -1.
                    decimal auxReal = -1m;
                    if (colAux != null && row[colAux] != DBNull.Value)
                    {
                        try { auxReal = Convert.ToDecimal(row[colAux]); } catch { }
                    }
                    string sufijo = Sufijo(cant, info, incluirUnidadPrincipal, auxReal, imprimirCantAux, imprimirUnidAux);
                    if (!string.IsNullOrEmpty(sufijo))
                    {
                        string actual = row[colDestino]?.ToString() ?? string.Empty;
                        // The containment check keeps a second call on the same table from
                        // appending the suffix twice.
                        if (!actual.Contains(sufijo, StringComparison.Ordinal)) row[colDestino] = actual + sufijo;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Logged at Debug level; the table keeps whatever changes were made before the
                // error.
                IxriZo.Helpers.AppLogger.Debug("[UnidadesImpresion] Enriquecer: " + ex.Message);
            }
        }

        // Enriquecedor del ticket de venta: agrega las columnas de unidad de
        // salida/auxiliar, CantidadAuxiliar y DescripcionUnidades. No toca la
        // columna destino.
        //
        // incluirPrecioUnitario: si true, DescripcionUnidades termina con
        // " ; P/U : $ <unitario>".
        public static void EnriquecerVentaTicket(DataTable detalle, string colDestino, bool incluirPrecioUnitario)
        {
            // Unlike Enriquecer, this pass continues when no article resolves, so the new columns
            // and DescripcionUnidades are still filled for every row.
            try
            {
                if (detalle == null || !detalle.Columns.Contains(colDestino)) return;
                var colCant = new[] { "Cantidad", "cantidad", "Cant", "cant", "det_cantidad" }.FirstOrDefault(detalle.Columns.Contains);
                var colId = new[] { "IdArticulo", "id_articulo", "ArticuloId", "idarticulo" }.FirstOrDefault(detalle.Columns.Contains);
                var colClave = new[] { "Clave", "ArticuloClave", "articulo_clave", "SKU", "sku", "det_clave", "clave" }.FirstOrDefault(detalle.Columns.Contains);
                var colAux = new[] { "CantidadAuxiliar", "cantidad_auxiliar" }.FirstOrDefault(detalle.Columns.Contains);
                // Price column candidates; a missing or unconvertible price counts as 0 and is
                // then left out of the description.
                var colPU = new[] { "PrecioUnitario", "precio_unitario", "Precio", "precio", "ValorUnitario" }.FirstOrDefault(detalle.Columns.Contains);

                var porId = colId != null ? PorId(detalle.Rows.Cast<System.Data.DataRow>().Where(r => r[colId] != DBNull.Value && int.TryParse(r[colId].ToString(), out _)).Select(r => Convert.ToInt32(r[colId]))) : new Dictionary<int, Info>();
                var porClave = porId.Count == 0 && colClave != null ? PorClave(detalle.Rows.Cast<System.Data.DataRow>().Select(r => r[colClave]?.ToString() ?? string.Empty)) : new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);

                bool imprimirCantAux = LeerCfgBool("POS_TICKET_IMPRIMIR_CANTIDAD_AUXILIAR", true);
                bool imprimirUnidAux = LeerCfgBool("POS_TICKET_IMPRIMIR_UNIDAD_AUXILIAR", true);

                // Columnas para las plantillas:
                // UnidadSalida/UnidadSalidaDescripcion → la de salida
                // UnidadAuxiliar/UnidadAuxiliarDescripcion → la auxiliar
                // CantidadAuxiliar (decimal) → calculada
                // DescripcionUnidades (unidad + texto destino + cantidad auxiliar +
                //   precio unitario opcional) → texto plano listo para usar
                AsegurarCol(detalle, "UnidadSalida", typeof(string));
                AsegurarCol(detalle, "UnidadSalidaDescripcion", typeof(string));
                AsegurarCol(detalle, "UnidadAuxiliar", typeof(string));
                AsegurarCol(detalle, "UnidadAuxiliarDescripcion", typeof(string));
                // Typed decimal so templates can format it; rows without a positive auxiliary
                // quantity leave it DBNull.
                AsegurarCol(detalle, "CantidadAuxiliar", typeof(decimal));
                AsegurarCol(detalle, "DescripcionUnidades", typeof(string));

                // Every row gets a DescripcionUnidades value, resolved or not.
                foreach (System.Data.DataRow row in detalle.Rows)
                {
                    Info info = default;
                    bool resuelto = false;
                    if (colId != null && row[colId] != DBNull.Value && int.TryParse(row[colId].ToString(), out int idVal) && porId.TryGetValue(idVal, out info)) resuelto = true;
                    else if (colClave != null) { var clave = row[colClave]?.ToString() ?? string.Empty; if (!string.IsNullOrWhiteSpace(clave) && porClave.TryGetValue(clave, out info)) resuelto = true; }

                    decimal cant = 0;
                    if (colCant != null) { try { cant = Convert.ToDecimal(row[colCant]); } catch { } }
                    decimal auxReal = -1m;
                    if (colAux != null && row[colAux] != DBNull.Value) { try { auxReal = Convert.ToDecimal(row[colAux]); } catch { } }
                    decimal precioUnitario = 0m;
                    if (colPU != null && row[colPU] != DBNull.Value) { try { precioUnitario = Convert.ToDecimal(row[colPU]); } catch { } }

                    // CantidadAuxiliar: la cargada si viene; si no, cant / factor
                    // con factor>1 (mismo criterio que Sufijo)
                    decimal auxCalc = (resuelto && info.ManejaAux)
                        ? (auxReal >= 0m ? auxReal : (info.Factor > 1m ? Math.Round(cant / info.Factor, 2, MidpointRounding.AwayFromZero) : 0m))
                        : 0m;

                    // Unit columns stay DBNull for rows whose article was not found.
                    if (resuelto)
                    {
                        // The short form prefers the abbreviation and falls back to the full name;
                        // the description column always holds the full name.
                        row["UnidadSalida"] = !string.IsNullOrWhiteSpace(info.UnidadAbrev) ? info.UnidadAbrev.Trim() : info.Unidad.Trim();
                        row["UnidadSalidaDescripcion"] = info.Unidad.Trim();
                        if (info.ManejaAux)
                        {
                            // Same abbreviation-first rule for the auxiliary unit.
                            row["UnidadAuxiliar"] = !string.IsNullOrWhiteSpace(info.UnidadAuxAbrev) ? info.UnidadAuxAbrev.Trim() : info.UnidadAux.Trim();
                            row["UnidadAuxiliarDescripcion"] = info.UnidadAux.Trim();
                            if (auxCalc > 0m) row["CantidadAuxiliar"] = auxCalc;
                        }
                    }

                    // The destination text is read but never written, so the columns it was built
                    // from stay intact.
                    string actual = row[colDestino]?.ToString() ?? string.Empty;

                    // DescripcionUnidades: Unidad + texto destino + '; N UAux' + ' ; P/U : $ unit'
                    var desc = new System.Text.StringBuilder();
                    // Example: Unidad "Kilogramo", text "Manzana", auxiliary 2.40 "Caja" and price
                    // 35 give "Kilogramo Manzana; 2.40 Caja ; P/U : $ 35.00".
                    if (resuelto && !string.IsNullOrWhiteSpace(info.Unidad)) desc.Append(info.Unidad.Trim()).Append(' ');
                    desc.Append(actual);
                    if (resuelto && info.ManejaAux && auxCalc > 0m)
                    {
                        string numAux = imprimirCantAux ? auxCalc.ToString("N2", CultureInfo.InvariantCulture) : string.Empty;
                        string unitAux = (imprimirUnidAux && !string.IsNullOrWhiteSpace(info.UnidadAux)) ? info.UnidadAux.Trim() : string.Empty;
                        string partesAux = string.Join(" ", new[] { numAux, unitAux }.Where(s => !string.IsNullOrEmpty(s)));
                        if (!string.IsNullOrEmpty(partesAux)) desc.Append("; ").Append(partesAux);
                    }
                    // The price is added only when requested and positive; N2 with the invariant
                    // culture groups thousands, so 1234.5 prints as "1,234.50".
                    if (incluirPrecioUnitario && precioUnitario > 0m)
                        desc.Append(" ; P/U : $ ").Append(precioUnitario.ToString("N2", CultureInfo.InvariantCulture));
                    row["DescripcionUnidades"] = desc.ToString();
                }
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[UnidadesImpresion] EnriquecerVentaTicket: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves ids in one query; the result is keyed by the K column the query returns.
        /// </summary>
        public static Dictionary<int, Info> PorId(IEnumerable<int> ids)
        {
            var result = new Dictionary<int, Info>();
            // Non-positive ids and repeats are removed so each value gets exactly one parameter.
            var lista = (ids ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (lista.Count == 0) return result;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("PorId");
                // Without an IdArticulo column there is nothing to match on and the result stays
                // empty.
                if (!Col(cnn, "Articulos", "IdArticulo")) return result;
                // Names @p0, @p1, ... are generated per value, so the values travel as parameters
                // and only these names appear in the SQL text.
                var par = lista.Select((_, i) => "@p" + i).ToList();
                using var cmd = new SqlCommand(Construir(cnn, "a.IdArticulo", par), cnn);
                for (int i = 0; i < lista.Count; i++) cmd.Parameters.AddWithValue(par[i], lista[i]);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // A NULL or non-positive key is skipped; a repeated key keeps the last row
                    // read.
                    int k = dr["K"] == DBNull.Value ? 0 : Convert.ToInt32(dr["K"]);
                    if (k > 0) result[k] = Leer(dr);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and the entries read so far are returned.
                IxriZo.Helpers.AppLogger.Debug("[UnidadesImpresion] PorId: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Same flow as PorId, with string keys compared case-insensitively both when removing
        /// repeats and in the returned dictionary.
        /// </summary>
        public static Dictionary<string, Info> PorClave(IEnumerable<string> claves)
        {
            var result = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
            var lista = (claves ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (lista.Count == 0) return result;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("PorClave");
                if (!Col(cnn, "Articulos", "Clave")) return result;
                var par = lista.Select((_, i) => "@p" + i).ToList();
                using var cmd = new SqlCommand(Construir(cnn, "a.Clave", par), cnn);
                for (int i = 0; i < lista.Count; i++) cmd.Parameters.AddWithValue(par[i], lista[i]);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Blank keys are skipped so they cannot match a blank value in the table.
                    string k = dr["K"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(k)) result[k] = Leer(dr);
                }
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[UnidadesImpresion] PorClave: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Builds the SELECT returning K, Unidad, UnidadAbrev, ManejaAux, UnidadAux, UnidadAuxAbrev
        /// and Factor, which Leer reads by name; every column probe is a separate round trip on the
        /// caller's open connection.
        /// </summary>
        private static string Construir(SqlConnection cnn, string colKey, IReadOnlyList<string> parametros)
        {
            // Both joins need Unidades.Nombre, a unit id column and a matching column in
            // Articulos.
            bool hayUnidades = Col(cnn, "Unidades", "Nombre");
            string idUnidadCol = ColName(cnn, "Unidades", "IdUnidad", "id_unidad", "id");
            // ColName returns the first existing candidate, so IdUnidadSalida takes precedence
            // over the generic unit id names.
            string idUnidadArtCol = ColName(cnn, "Articulos", "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad", "unidad_id", "IdUnidadMedida");
            string idUnidadAuxArtCol = ColName(cnn, "Articulos", "IdUnidadAuxiliar", "id_unidad_auxiliar", "unidad_auxiliar_id");
            bool hayManeja = Col(cnn, "Articulos", "ManejaUnidadAuxiliar");
            bool hayUnidadAux = Col(cnn, "Articulos", "UnidadAuxiliar");
            bool hayFactor = Col(cnn, "Articulos", "FactorConversion");
            bool hayAbrev = Col(cnn, "Unidades", "Abreviatura");
            // Any missing piece drops the join and its expressions fall back to empty-string
            // literals.
            bool puedeJoinUnidad = hayUnidades && idUnidadCol != null && idUnidadArtCol != null;
            bool puedeJoinUnidadAux = hayUnidades && idUnidadCol != null && idUnidadAuxArtCol != null;

            string expNombreArt = puedeJoinUnidad ? "ISNULL(u.Nombre,'')" : "''";
            string expAbrArt = puedeJoinUnidad && hayAbrev ? "ISNULL(u.Abreviatura,'')" : "''";
            string expManeja = hayManeja ? "ISNULL(a.ManejaUnidadAuxiliar,0)" : "0";
            // La unidad auxiliar se toma de Unidades vía la FK de Articulos; la
            // columna Articulos.UnidadAuxiliar queda como respaldo.
            string colUnidadAuxTxt = hayUnidadAux ? "a.UnidadAuxiliar" : "''";
            // NULLIF turns an empty joined name into NULL so ISNULL falls through to the Articulos
            // text column, then to an empty string.
            string expNombreAux = puedeJoinUnidadAux
                ? $"ISNULL(NULLIF(uaux.Nombre,''), ISNULL({colUnidadAuxTxt},''))"
                : hayUnidadAux ? "ISNULL(a.UnidadAuxiliar,'')" : "''";
            string expAbrAux = puedeJoinUnidadAux && hayAbrev
                ? $"ISNULL(NULLIF(uaux.Abreviatura,''), ISNULL({colUnidadAuxTxt},''))"
                : hayUnidadAux ? "ISNULL(a.UnidadAuxiliar,'')" : "''";
            // A NULL or absent factor becomes 1, which Sufijo treats as no conversion.
            string expFactor = hayFactor ? "ISNULL(a.FactorConversion,1)" : "1";

            // 1er JOIN: unidad de salida (nombre + abrev).
            string joinUnidad = puedeJoinUnidad
                ? $"LEFT JOIN dbo.Unidades u ON u.[{idUnidadCol}] = a.[{idUnidadArtCol}]"
                : string.Empty;
            // 2do JOIN independiente (aliasado uaux): unidad auxiliar → Nombre y Abreviatura desde Unidades.
            string joinUnidadAux = puedeJoinUnidadAux
                ? $"LEFT JOIN dbo.Unidades uaux ON uaux.[{idUnidadCol}] = a.[{idUnidadAuxArtCol}]"
                : string.Empty;

            // Only identifiers from the fixed candidate lists and the generated parameter names
            // are placed into this text.
            return $@"
SELECT {colKey} AS K,
       {expNombreArt} AS Unidad,
       {expAbrArt} AS UnidadAbrev,
       {expManeja} AS ManejaAux,
       {expNombreAux} AS UnidadAux,
       {expAbrAux} AS UnidadAuxAbrev,
       {expFactor} AS Factor
FROM dbo.Articulos a
{joinUnidad}
{joinUnidadAux}
WHERE {colKey} IN ({string.Join(",", parametros)})";
        }

        /// <summary>
        /// ManejaAux is true for any non-zero value; NULL values become empty strings or a factor
        /// of 1.
        /// </summary>
        private static Info Leer(SqlDataReader dr) => new Info
        {
            Unidad = dr["Unidad"]?.ToString() ?? string.Empty,
            UnidadAbrev = dr["UnidadAbrev"]?.ToString() ?? string.Empty,
            ManejaAux = dr["ManejaAux"] != DBNull.Value && Convert.ToInt32(dr["ManejaAux"]) != 0,
            UnidadAux = dr["UnidadAux"]?.ToString() ?? string.Empty,
            UnidadAuxAbrev = dr["UnidadAuxAbrev"]?.ToString() ?? string.Empty,
            Factor = dr["Factor"] == DBNull.Value ? 1m : Convert.ToDecimal(dr["Factor"])
        };

        /// <summary>
        /// A new ConfigService is created on every call; a blank value or any exception returns the
        /// default.
        /// </summary>
        private static bool LeerCfgBool(string clave, bool defecto)
        {
            try
            {
                string v = new ConfigService().Get(clave);
                if (string.IsNullOrWhiteSpace(v)) return defecto;
                // Only "TRUE" in any letter case or "1" count as true; any other non-blank value,
                // such as "yes", is false.
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { return defecto; }
        }

        /// <summary>
        /// Asks COL_LENGTH whether dbo.tabla has the column; any error reads as false, so a failed
        /// probe looks like a missing column.
        /// </summary>
        private static bool Col(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>Asegura que el DataTable tenga columna con el nombre y tipo
        /// indicados. No-op si ya existe.</summary>
        private static void AsegurarCol(System.Data.DataTable dt, string nombre, System.Type tipo)
        {
            // An existing column is left as is, even if its type differs from tipo.
            if (!dt.Columns.Contains(nombre)) dt.Columns.Add(nombre, tipo);
        }

        /// <summary>
        /// Returns the first candidate present in the order given, or null when none exists, which
        /// disables the join that depends on it.
        /// </summary>
        private static string ColName(SqlConnection cnn, string tabla, params string[] candidatos)
        {
            foreach (var c in candidatos) if (Col(cnn, tabla, c)) return c;
            return null;
        }
    }
}
