/*
 * Reads each article's tax treatment from dbo.Articulos, or from its dbo.EsquemasImpuesto scheme
 * when it has one, and turns it into @fx parameters for DetalleVenta inserts. Resolver first
 * probes the schema with COL_LENGTH and OBJECT_ID. It then builds one SELECT whose column
 * expressions depend on which columns exist, and returns a Snapshot per article id.
 * AgregarColumnas and AgregarParametros must receive the same existeColumna predicate so the
 * column list and the parameter names line up. ConImpuestoAdentro uses a resolved Snapshot to
 * re-split a ticket row's charged amount into base and IVA.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Tratamientos fiscales del artículo que se congelan en las líneas de
    /// <c>DetalleVenta</c>: tasas de traslado (IVA, IEPS), cuota y tipo de factor IEPS,
    /// tasas de retención (ISR, IVA), exención y objeto de impuesto.
    /// </summary>
    internal static class DetalleFiscalSnapshot
    {
        /// <summary>
        /// Columnas que <c>DetalleVenta</c> lleva para el snapshot.
        /// </summary>
        private static readonly string[] _columnas = {
            "TasaTrasladoIva", "TasaTrasladoIeps", "IepsTipoFactor", "IepsCuota",
            "TasaRetencionIsr", "TasaRetencionIva", "Exento"
        };

        internal static void AgregarColumnas(List<string> cols, List<string> vals,
            Func<string, bool> existeColumna)
        {
            foreach (var c in _columnas)
                if (existeColumna(c)) { cols.Add("[" + c + "]"); vals.Add("@fx" + c); }
        }

        /// <summary>
        /// Tasas y tratamiento fiscal de un artículo, tal como se leen al mover stock.
        /// </summary>
        internal sealed class Snapshot
        {
            /// <summary>
            /// Resolver runs the four rates through Norm, so they hold fractions such as 0.16.
            /// IepsCuota is stored as read.
            /// </summary>
            public decimal? TasaIva, TasaIeps, RetIsr, RetIva, IepsCuota;
            public string IepsTipoFactor;
            public bool Exento;
            public string ObjetoImp;
        }

        /// <summary>
        /// Adds a parameter only for columns existeColumna accepts, matching what AgregarColumnas
        /// put in the INSERT. A null snapshot writes DBNull for every accepted column.
        /// </summary>
        internal static void AgregarParametros(SqlCommand cmd, Snapshot s,
            Func<string, bool> existeColumna)
        {
            void Add(string col, object v)
            {
                if (!existeColumna(col)) return;
                cmd.Parameters.AddWithValue("@fx" + col, v ?? DBNull.Value);
            }
            // An exempt article stores no IVA transfer rate, even when Resolver read one.
            Add("TasaTrasladoIva", s != null && !s.Exento ? s.TasaIva : null);
            Add("TasaTrasladoIeps", s?.TasaIeps);
            // The factor type is stored only when there is an IEPS rate or quota to qualify and
            // the text is not blank.
            Add("IepsTipoFactor", s != null && (s.TasaIeps.HasValue || s.IepsCuota.HasValue)
                && !string.IsNullOrWhiteSpace(s.IepsTipoFactor) ? s.IepsTipoFactor : null);
            Add("IepsCuota", s?.IepsCuota);
            Add("TasaRetencionIsr", s?.RetIsr);
            Add("TasaRetencionIva", s?.RetIva);
            // A null snapshot gives DBNull, while an existing one gives 1 or 0.
            Add("Exento", s == null ? (object)null : (s.Exento ? 1 : 0));
        }

        /// <summary>
        /// Ids that are not found are absent from the result. Any exception is logged at debug
        /// level and whatever was already read is returned, so callers must tolerate missing keys.
        /// </summary>
        internal static Dictionary<int, Snapshot> Resolver(
            SqlConnection cnn, SqlTransaction trx, IEnumerable<int> idsArticulo)
        {
            var r = new Dictionary<int, Snapshot>();
            // Ids of zero or less and duplicates are dropped. The ids are ints, so the IN list
            // built from them holds only digits and commas.
            var ids = (idsArticulo ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0) return r;
            decimal? D(SqlDataReader z, string c) => z[c] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(z[c]);
            try
            {
                // Schemes are used only when Articulos has IdEsquemaImpuesto and the
                // EsquemasImpuesto table exists. Otherwise every expression reads the article
                // alone.
                bool hayEsq = Tiene("Articulos", "IdEsquemaImpuesto", cnn, trx)
                           && Tiene2("EsquemasImpuesto", cnn, trx);
                // For IVA, F yields ei.[TasaIVA] if the scheme has that column, and Fb yields the
                // first existing of a.[TasaIVA] or a.[TasaIva]. Coalesce then decides which one
                // wins per row.
                string iva = Coalesce(F("TasaIVA", hayEsq, cnn, trx), Fb(new[] { "TasaIVA", "TasaIva" }, cnn, trx), hayEsq);
                string ieps = Coalesce(F("TasaIEPS", hayEsq, cnn, trx), Fb(new[] { "TasaIEPS", "TasaIeps" }, cnn, trx), hayEsq);
                string ietf = Coalesce(FStr("IepsTipoFactor", hayEsq, cnn, trx), FbStr("IepsTipoFactor", cnn, trx), hayEsq);
                string iecu = Coalesce(F("IepsCuota", hayEsq, cnn, trx), Fb(new[] { "IepsCuota" }, cnn, trx), hayEsq);
                string ri = Coalesce(F("TasaRetencionISR", hayEsq, cnn, trx), Fb(new[] { "TasaRetencionISR", "TasaRetISR" }, cnn, trx), hayEsq);
                string rf = Coalesce(F("TasaRetencionIVA", hayEsq, cnn, trx), Fb(new[] { "TasaRetencionIVA", "TasaRetIVA" }, cnn, trx), hayEsq);
                // A missing Exento column makes every article non-exempt.
                string ex = Tiene("Articulos", "Exento", cnn, trx) ? "ISNULL(a.Exento, 0)" : "CAST(0 AS BIT)";
                // ObjetoImpCFDI is preferred over ObjetoImp, and trimmed blank values become NULL
                // so the COALESCE in omEsq can fall through.
                string om = Tiene("Articulos", "ObjetoImpCFDI", cnn, trx) ? "NULLIF(LTRIM(RTRIM(a.[ObjetoImpCFDI])) COLLATE DATABASE_DEFAULT,'')"
                          : (Tiene("Articulos", "ObjetoImp", cnn, trx) ? "NULLIF(LTRIM(RTRIM(a.[ObjetoImp])) COLLATE DATABASE_DEFAULT,'')"
                                                                      : "CAST(NULL AS NVARCHAR(10))");
                string omEsq = Coalesce(hayEsq && Tiene("EsquemasImpuesto", "ObjetoImp", cnn, trx)
                    ? "NULLIF(LTRIM(RTRIM(ei.[ObjetoImp])) COLLATE DATABASE_DEFAULT,'')"
                    : "CAST(NULL AS NVARCHAR(10))", om, hayEsq);
                string esqJoin = hayEsq ? " LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto" : string.Empty;
                using (var cmd = new SqlCommand(
                    "SELECT a.IdArticulo, " + iva + " AS TasaIva, " + ieps + " AS TasaIeps," +
                    " " + ietf + " AS IepsTf, " + iecu + " AS IepsCuota," +
                    " " + ri + " AS RetIsr, " + rf + " AS RetIva, " + ex + " AS Exento, " + omEsq + " AS ObjetoImp" +
                    " FROM dbo.Articulos a" + esqJoin +
                    " WHERE a.IdArticulo IN (" + string.Join(",", ids) + ")", cnn, trx))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        r[Convert.ToInt32(rd["IdArticulo"])] = new Snapshot
                        {
                            TasaIva = Norm(D(rd, "TasaIva")), TasaIeps = Norm(D(rd, "TasaIeps")),
                            IepsTipoFactor = rd["IepsTf"] == DBNull.Value ? null : rd["IepsTf"].ToString(),
                            IepsCuota = D(rd, "IepsCuota"),
                            RetIsr = Norm(D(rd, "RetIsr")), RetIva = Norm(D(rd, "RetIva")),
                            Exento = rd["Exento"] != DBNull.Value && Convert.ToBoolean(rd["Exento"]),
                            ObjetoImp = rd["ObjetoImp"] == DBNull.Value ? null : rd["ObjetoImp"].ToString()
                        };
            }
            catch (Exception ex) { AppLogger.Debug("[DetalleFiscalSnapshot] " + ex.Message); }
            return r;
        }

        /// <summary>
        /// Values above 1 are taken as percentages: 16 becomes 0.16, while 0.16 and exactly 1 are
        /// kept.
        /// </summary>
        private static decimal? Norm(decimal? v) => (v.HasValue && v.Value > 1) ? v / 100m : v;

        /// <summary>
        /// COL_LENGTH returns NULL when the table or the column is missing, so both cases give
        /// false.
        /// </summary>
        private static bool Tiene(string tabla, string col, SqlConnection cnn, SqlTransaction trx)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        /// <summary>
        /// The 'U' type restricts the check to user tables. A view with the same name gives false.
        /// </summary>
        private static bool Tiene2(string tabla, SqlConnection cnn, SqlTransaction trx)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        // Columnas de tasa: de EsquemasImpuesto cuando hay esquemas y la columna existe;
        // del primer candidato existente en Articulos; y si ninguno, NULL.
        private static string F(string col, bool hayEsq, SqlConnection cnn, SqlTransaction trx) =>
            hayEsq && Tiene("EsquemasImpuesto", col, cnn, trx)
                ? "TRY_CONVERT(decimal(18,6), ei.[" + col + "])" : "CAST(NULL AS DECIMAL(18,6))";
        /// <summary>
        /// Candidates are tried in order, so with both spellings present the first one listed is
        /// read.
        /// </summary>
        private static string Fb(string[] cands, SqlConnection cnn, SqlTransaction trx)
        {
            foreach (var c in cands)
                if (Tiene("Articulos", c, cnn, trx)) return "TRY_CONVERT(decimal(18,6), a.[" + c + "])";
            return "CAST(NULL AS DECIMAL(18,6))";
        }
        private static string FStr(string col, bool hayEsq, SqlConnection cnn, SqlTransaction trx) =>
            hayEsq && Tiene("EsquemasImpuesto", col, cnn, trx)
                ? "NULLIF(LTRIM(RTRIM(ei.[" + col + "])),'')" : "CAST(NULL AS NVARCHAR(10))";
        private static string FbStr(string col, SqlConnection cnn, SqlTransaction trx) =>
            Tiene("Articulos", col, cnn, trx) ? "NULLIF(LTRIM(RTRIM(a.[" + col + "])),'')" : "CAST(NULL AS NVARCHAR(10))";
        /// <summary>
        /// El renglón de un ticket cobrado sin impuestos, con el impuesto adentro: si su línea está en
        /// <paramref name="lineas"/>, lo cobrado se parte en base e IVA con las tasas del artículo.
        /// </summary>
        internal static IxriZo.CFDI.FacturacionMultipleFrm.RenglonFacturaFiscal ConImpuestoAdentro(
            IxriZo.CFDI.FacturacionMultipleFrm.RenglonFacturaFiscal r, HashSet<int> lineas, Dictionary<int, Snapshot> fiscal)
        {
            // The row is returned unchanged when its line is not selected, the article was not
            // resolved, or the article is exempt.
            if (!lineas.Contains(r.Linea) || !fiscal.TryGetValue(r.IdArticulo, out var s) || s.Exento) return r;
            // Applies the same percentage rule as Norm, and a missing rate counts as 0.
            decimal Tasa(decimal? t) => t is > 1m ? t.Value / 100m : t ?? 0m;
            decimal tasaIva = Tasa(s.TasaIva);
            decimal baseNueva = IxriZo.Core.Fiscal.TicketSinImpuestos.BaseIncluida(
                r.Base, r.Cantidad, tasaIva, Tasa(s.TasaIeps), s.IepsCuota);
            // Price and discount scale by the same ratio as the base. For example, if BaseIncluida
            // returns 100 for a base of 116, the factor is about 0.862069 and a price of 116
            // becomes 100. A base of zero or less gives factor 0, which zeroes price and discount.
            decimal factor = r.Base > 0m ? baseNueva / r.Base : 0m;
            // The with expression copies the record, marks it taxable with ObjetoImp "02", and
            // recomputes IVA from the new base. At a rate of 0.16 and a base of 100, that gives
            // 16.
            return r with
            {
                PrecioUnitario = Math.Round(r.PrecioUnitario * factor, 6),
                Descuento = Math.Round(r.Descuento * factor, 6),
                Base = baseNueva,
                Iva = Math.Round(baseNueva * tasaIva, 6),
                ObjetoImp = "02",
                TasaIva = tasaIva,
            };
        }

        // Con esquema asignado manda el del esquema; sin él, el del artículo.
        private static string Coalesce(string esq, string art, bool hayEsq) =>
            hayEsq ? "CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE(" + esq + ", " + art + ") " +
                     "ELSE COALESCE(" + art + ", " + esq + ") END" : art;
    }
}
