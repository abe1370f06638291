using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using IxriZo.Fiscal.Motor;
using IxriZo.Helpers;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Perfil fiscal por artículo: de qué impuestos es sujeto, listo para convertirse en un concepto del Motor.
    /// </summary>
    public sealed class PerfilFiscalArticulo
    {
        public int IdArticulo { get; set; }

        /// <summary>Clave ObjetoImp del CFDI (por omisión 02).</summary>
        public string ObjetoImp { get; set; } = "02";

        /// <summary>Tasa de IVA del artículo (fracción).</summary>
        public decimal IvaTasa { get; set; } = 0.16m;

        /// <summary>Factor del IVA: Tasa normalmente; Exento cuando el artículo está marcado como exento.</summary>
        public TipoFactor IvaTipoFactor { get; set; } = TipoFactor.Tasa;

        /// <summary>¿El artículo causa IEPS? (hay TasaIEPS/IepsCuota > 0).</summary>
        public bool TieneIeps { get; set; }

        /// <summary>Factor del IEPS: Tasa para TasaIEPS o Cuota para IepsCuota.</summary>
        public TipoFactor IepsTipoFactor { get; set; } = TipoFactor.Tasa;

        /// <summary>
        /// Tasa (fracción) cuando IepsTipoFactor = Tasa, o cuota en pesos por unidad cuando = Cuota.
        /// </summary>
        public decimal IepsTasaOCuota { get; set; }

        /// <summary>Retención de IVA del artículo (fracción).</summary>
        public decimal RetIvaTasa { get; set; }

        /// <summary>Retención de ISR del artículo (fracción).</summary>
        public decimal RetIsrTasa { get; set; }

        /// <summary>
        /// Convierte el perfil a un ConceptoImpuestoInput con la cantidad/precio del concepto, listo para el Calculador del Motor.
        /// </summary>
        public ConceptoImpuestoInput AConcepto(decimal cantidad, decimal valorUnitario, decimal descuento = 0m,
                                               string clave = "")
            => new ConceptoImpuestoInput
            {
                Clave = clave,
                Cantidad = cantidad,
                ValorUnitario = valorUnitario,
                Descuento = descuento,
                ObjetoImp = ObjetoImp,
                IvaTipoFactor = IvaTipoFactor,
                IvaTasa = IvaTasa,
                TieneIeps = TieneIeps,
                IepsTipoFactor = IepsTipoFactor,
                IepsTasaOCuota = IepsTasaOCuota,
                RetIvaTasa = RetIvaTasa,
                RetIsrTasa = RetIsrTasa
            };
    }

    /// <summary>
    /// Resuelve el <see cref="PerfilFiscalArticulo"/> de uno o varios artículos leyendo sus campos del CFDI
    /// (ObjetoImpCFDI, TasaIVA, IepsTipoFactor, TasaIEPS, IepsCuota, TasaRetencionISR, TasaRetencionIVA).
    ///
    /// Fallback: si un campo viene vacío y el artículo referencia un esquema (Articulos.IdEsquemaImpuesto ->
    /// EsquemasImpuesto), usa el dato del esquema. Un artículo no encontrado recibe el perfil por omisión.
    /// </summary>
    public sealed class PerfilFiscalService
    {
        /// <summary>Tasa de IVA por omisión cuando el artículo no declara otra (p.ej. 0.16).</summary>
        private readonly decimal _ivaDefault;

        /// <summary>
        /// With no argument the fallback IVA rate is 0.16, so an article with no TasaIVA in
        /// its own row or its scheme gets taxed at 0.16 unless the caller passes a default.
        /// </summary>
        public PerfilFiscalService(decimal? ivaDefault = null)
        {
            _ivaDefault = ivaDefault ?? 0.16m;
        }

        /// <summary>Perfil por omisión: 02 gravado con la tasa de IVA por omisión, sin IEPS.</summary>
        public PerfilFiscalArticulo Default(int idArticulo = 0) => new PerfilFiscalArticulo
        {
            IdArticulo = idArticulo,
            ObjetoImp = "02",
            IvaTipoFactor = TipoFactor.Tasa,
            IvaTasa = _ivaDefault
        };

        /// <summary>Perfil de un artículo (resuelve en bloque vía <see cref="Resolver(IEnumerable{int})"/>).</summary>
        public PerfilFiscalArticulo Resolver(int idArticulo)
        {
            // This goes through the bulk path, which already fills missing ids with Default, so
            // the Default here is reached only when idArticulo is 0 or less.
            if (Resolver(new[] { idArticulo }).TryGetValue(idArticulo, out var p))
                return p;
            return Default(idArticulo);
        }

        /// <summary>
        /// Resuelve el perfil de varios artículos en UNA consulta, leyendo sus Obj* del CFDI con fallback al esquema. Usa
        /// una conexión nueva (no la de la venta/cobro). Los ids no encontrados reciben <see cref="Default"/>.
        /// </summary>
        public Dictionary<int, PerfilFiscalArticulo> Resolver(IEnumerable<int> ids)
        {
            var r = new Dictionary<int, PerfilFiscalArticulo>();
            // Ids that are 0 or less, and duplicates, are dropped; an empty or null input returns
            // an empty dictionary without opening a connection.
            var lista = (ids ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (lista.Count == 0) return r;

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                bool hayEsq;

                // ¿está el campo? Si no, el artículo no aporta ese dato y se apoya en el esquema. Resiliente por introspección
                // para que un campo eliminado/renombrado no invalide la consulta.
                string CA(string col, string fb) => Col(cnn, "Articulos", col) ? "a.[" + col + "]" : fb;
                // This reads hayEsq when it is called, not when it is declared, so it must only be
                // used after hayEsq is set below; before that the local is unassigned and the code
                // does not compile.
                string CE(string col, string fb) => hayEsq && Col(cnn, "EsquemasImpuesto", col) ? "ei.[" + col + "]" : fb;

                // The scheme is used only when both the link column and the table exist; otherwise
                // every CE(...) falls back to its typed NULL and no join is added.
                hayEsq = Col(cnn, "Articulos", "IdEsquemaImpuesto") && Tabla(cnn, "EsquemasImpuesto");

                // Blank strings become NULL so the COALESCE falls through from the article to the
                // scheme and then to '02'; the COLLATE keeps the article and scheme columns from
                // clashing on collation.
                string expObj = $"COALESCE(NULLIF(LTRIM(RTRIM({CA("ObjetoImpCFDI", "CAST(NULL AS NVARCHAR(2))")})) COLLATE DATABASE_DEFAULT,''), "
                              + $"NULLIF(LTRIM(RTRIM({CE("ObjetoImp", "CAST(NULL AS NVARCHAR(2))")})) COLLATE DATABASE_DEFAULT,''), '02')";
                string expExe = Col(cnn, "Articulos", "Exento") ? "ISNULL(a.Exento,0)" : "0";
                // Numeric fields are used as they are, with no blank check: a 0 stored on the
                // article wins over the scheme value, and only NULL falls through to the next
                // source.
                string expIva = $"COALESCE({CA("TasaIVA", "CAST(NULL AS DECIMAL(18,6))")}, {CE("TasaIVA", "CAST(NULL AS DECIMAL(18,6))")}, {Lit(_ivaDefault)})";

                string expEsq = $"COALESCE(NULLIF(LTRIM(RTRIM({CA("IepsTipoFactor", "CAST(NULL AS NVARCHAR(10))")})) COLLATE DATABASE_DEFAULT,''), "
                              + $"NULLIF(LTRIM(RTRIM({CE("IepsTipoFactor", "CAST(NULL AS NVARCHAR(10))")})) COLLATE DATABASE_DEFAULT,''))";
                // Each CAST(NULL AS ...) fallback keeps the column typed when it is missing, so
                // COALESCE still resolves to DECIMAL or NVARCHAR.
                string expTasaIeps = $"COALESCE({CA("TasaIEPS", "CAST(NULL AS DECIMAL(18,6))")}, {CE("TasaIEPS", "CAST(NULL AS DECIMAL(18,6))")}, 0)";
                string expCuta = $"COALESCE({CA("IepsCuota", "CAST(NULL AS DECIMAL(18,6))")}, {CE("IepsCuota", "CAST(NULL AS DECIMAL(18,6))")}, 0)";
                string expRetIsr = $"COALESCE({CA("TasaRetencionISR", "CAST(NULL AS DECIMAL(18,6))")}, {CE("TasaRetencionISR", "CAST(NULL AS DECIMAL(18,6))")}, 0)";
                string expRetIva = $"COALESCE({CA("TasaRetencionIVA", "CAST(NULL AS DECIMAL(18,6))")}, {CE("TasaRetencionIVA", "CAST(NULL AS DECIMAL(18,6))")}, 0)";

                string joinEsq = hayEsq
                    ? "LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto"
                    : "";

                // The ids are placed straight into the IN list. That works only because lista
                // holds ints that have been filtered to be greater than 0; nothing else may be put
                // into it this way.
                string sql = $@"
SELECT a.IdArticulo,
       {expObj}    AS ObjetoImp,
       {expExe} AS Exento,
       {expIva}    AS TasaIVA,
       {expEsq} AS IepsTF,
       {expTasaIeps} AS TasaIEPS,
       {expCuta} AS IepsCuota,
       {expRetIsr} AS RetISR,
       {expRetIva} AS RetIVA
FROM dbo.Articulos a
{joinEsq}
WHERE a.IdArticulo IN ({string.Join(",", lista)})";

                using var cmd = new SqlCommand(sql, cnn);
                using var dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    int idArt = Convert.ToInt32(dr["IdArticulo"]);
                    // If one row fails to map it is only logged, and that article ends up with the
                    // default profile in the loop below.
                    try { r[idArt] = Mapear(idArt, dr); }
                    catch (Exception exM) { AppLogger.Debug($"[PerfilFiscalService] artículo {idArt}: {exM.Message}"); }
                }
            }
            catch (Exception ex)
            {
                // A failure of the query or connection is also swallowed, so every requested id
                // still comes back, with the default profile.
                AppLogger.Debug("[PerfilFiscalService] " + ex.Message);
            }

            // Lo que no se encontró recibe el perfil por omisión.
            foreach (var id in lista)
                if (!r.ContainsKey(id)) r[id] = Default(id);
            return r;
        }

        /// <summary>
        /// Mapea una fila (ObjetoImp explícito, Exento del esquema, TasaIVA y el IEPS desde las columnas del CFDI).
        /// </summary>
        private PerfilFiscalArticulo Mapear(int id, Microsoft.Data.SqlClient.SqlDataReader dr)
        {
            bool exentoEsq = D(dr, "Exento") != 0m;
            decimal tasaIva = D(dr, "TasaIVA");

            string ieps = dr["IepsTF"] == DBNull.Value ? null : dr["IepsTF"].ToString();
            decimal tasaIeps = D(dr, "TasaIEPS");
            decimal cuota = D(dr, "IepsCuota");

            TipoFactor factorIeps;
            bool ivaExentoFinal = exentoEsq;

            bool tieneIeps;
            decimal tasaOCuota;
            // The && binds tighter than ||. A per-unit quota wins when the factor says Cuota and
            // there is a quota, or when there is a quota and no rate. Example: TasaIEPS 8 and
            // IepsCuota 1.5 with no factor gives Tasa 0.08.
            if (ParseTipoFactor(ieps) == TipoFactor.Cuota && !string.IsNullOrWhiteSpace(ieps) && cuota > 0m || cuota > 0m && tasaIeps <= 0m)
            {
                factorIeps = TipoFactor.Cuota;
                tieneIeps = true;
                // A quota is an amount per unit, so it is not put through Norm; a quota of 1.5
                // stays 1.5.
                tasaOCuota = cuota;
            }
            else if (tasaIeps > 0m)
            {
                factorIeps = TipoFactor.Tasa;
                tieneIeps = true;
                tasaOCuota = Norm(tasaIeps);
            }
            else if (cuota > 0m)
            {
                factorIeps = TipoFactor.Cuota;
                tieneIeps = true;
                tasaOCuota = cuota;
            }
            else
            {
                factorIeps = TipoFactor.Tasa;
                tieneIeps = false;
                tasaOCuota = 0m;
            }

            return new PerfilFiscalArticulo
            {
                IdArticulo = id,
                ObjetoImp = dr["ObjetoImp"]?.ToString() ?? "02",
                IvaTipoFactor = ivaExentoFinal ? TipoFactor.Exento : TipoFactor.Tasa,
                IvaTasa = ivaExentoFinal ? 0m : Norm(tasaIva),
                TieneIeps = tieneIeps,
                IepsTipoFactor = factorIeps,
                IepsTasaOCuota = tasaOCuota,
                RetIvaTasa = Norm(D(dr, "RetIVA")),
                RetIsrTasa = Norm(D(dr, "RetISR"))
            };
        }

        /// <summary>Factor del IEPS desde el campo del CFDI: "Cuota" -> Cuota, "Exento" -> Exento, otro -> Tasa.</summary>
        private static TipoFactor ParseTipoFactor(string s)
        {
            string t = (s ?? string.Empty).Trim().ToUpperInvariant();
            if (t.StartsWith("CUOTA")) return TipoFactor.Cuota;
            if (t.StartsWith("EXENT")) return TipoFactor.Exento;
            return TipoFactor.Tasa;
        }

        /// <summary>Normaliza tasa a fracción: si viene en porcentaje (>1) la convierte (16 -> 0.16); negativos quedan en 0.</summary>
        private static decimal Norm(decimal v) => v > 1m ? v / 100m : (v < 0m ? 0m : v);

        private static decimal D(Microsoft.Data.SqlClient.SqlDataReader dr, string c)
            => dr[c] == DBNull.Value ? 0m : Convert.ToDecimal(dr[c]);

        /// <summary>
        /// The invariant culture keeps the decimal point in the SQL literal, so 0.16 does not turn
        /// into 0,16 under a Spanish locale.
        /// </summary>
        private static string Lit(decimal v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>¿Existen la tabla y la columna? (con caché — el esquema no cambia en caliente).</summary>
        private static readonly ConcurrentDictionary<string, bool> _colCache
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, bool> _tablaCache
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The result is cached per process, including false, so a column added later is not seen
        /// until the process restarts.
        /// </summary>
        private static bool Col(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla, string col)
        {
            string k = tabla + "." + col;
            if (_colCache.TryGetValue(k, out bool ok)) return ok;
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            // COL_LENGTH is NULL when either the table or the column is missing.
            ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _colCache[k] = ok;
            return ok;
        }

        private static bool Tabla(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
        {
            if (_tablaCache.TryGetValue(tabla, out bool ok)) return ok;
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            ok = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            _tablaCache[tabla] = ok;
            return ok;
        }
    }
}
