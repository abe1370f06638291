using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Precios;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Helper centralizado para calcular el PRECIO NETO VIGENTE de un artículo, una sola vez, en SQL,
    /// y reusarlo en todos los grids/consultas de la aplicación (donde antes tenía que duplicarse el
    /// cálculo en cada uno).
    ///
    /// El precio base sale de la lista de precios vigente o, si no hay, de la columna de precio del
    /// artículo; sobre esa base se aplica la cascada IEPS + IVA del artículo (salvo que el artículo
    /// ya incluya impuestos o que el motor de impuestos esté deshabilitado).
    ///
    /// Precedencia del precio (Opción A): Precios (vigente por lista) ?? a.PrecioVenta.
    ///
    /// Resolución de lista (Opción C+D):
    ///   1) AsignacionListaCaja de la caja indicada.
    ///   2) Si no hay caja, usa la asignación más reciente entre las cajas de la tienda.
    ///   3) Si no hay nada, usa la lista base global (más usada en Precios).
    /// </summary>
    public static class PrecioNetoSqlHelper
    {
        /// <summary>Datos para inyectar el fragmento de precio neto en un SELECT de Articulos.</summary>
        public sealed class Fragmentos
        {
            /// <summary>Expresión SQL que produce el Precio Neto con la cascada IEPS + IVA aplicada.</summary>
            public string Expr { get; set; } = "0";

            public string PrecioLista { get; set; } = "0";

            /// <summary>Parámetros opcionales que el caller debe agregar con AgregarParametros(SqlCommand).</summary>
            public int? IdLista { get; set; }
            public decimal TasaDef { get; set; }
            /// <summary>True si PrecioVenta en BD ya incluye IVA (config POS_PRECIO_INCLUYE_IVA = TRUE o DOC_PRECIOS_CON_IMPUESTO = TRUE).</summary>
            public bool PreciosIncluyenIva { get; set; }

            /// <summary>Nivel de precio (1..N) cuando se calculó con ConstruirPorNivel; null si se usó la lista por caja/tienda.</summary>
            public int? Nivel { get; set; }

            /// <summary>OUTER APPLY de Precios. Insertar después del alias principal (ej. "a").</summary>
            public string OuterApply { get; set; } = "";

            /// <summary>LEFT JOIN a EsquemasImpuesto para exponer tasas del esquema. Insertar después de OuterApply.</summary>
            public string JoinEsquema { get; set; } = "";

            public void AgregarParametros(SqlCommand cmd)
            {
                if (IdLista.HasValue) cmd.Parameters.AddWithValue("@PnLista", IdLista.Value);
                if (Nivel.HasValue)   cmd.Parameters.AddWithValue("@PnNivel", Nivel.Value);
                // TasaDef is never assigned in this class, so it goes out as 0 unless the caller
                // sets it.
                cmd.Parameters.AddWithValue("@PnTasaDef", TasaDef);
            }
        }

        /// <summary>
        /// Construye el fragmento de precio neto para un contexto dado.
        /// Resuelve la lista de precios por caja → si no hay caja, tienda →
        /// si no hay nada, lista base global.
        /// </summary>
        public static Fragmentos Construir(
            SqlConnection cnn,
            int idTienda,
            string aliasArt        = "a",
            string colIdArticulo   = "IdArticulo",
            string precioFallbackCol = "PrecioVenta",
            int? idCaja            = null
        )
        {
            var f = new Fragmentos
            {
                PreciosIncluyenIva = EsVerdaderoCfg("POS_PRECIO_INCLUYE_IVA") || EsVerdaderoCfg("DOC_PRECIOS_CON_IMPUESTO")
            };
            try
            {
                // Resolver lista de precios (Opción C+D): caja → tienda → base global
                int? idLista = ResolverListaDeCaja(cnn, idCaja ?? 0) ?? ResolverListaDeTienda(cnn, idTienda) ?? ResolverListaBase(cnn);
                f.IdLista = idLista;

                bool hayPrecios  = Col(cnn, "Precios",   "Precio");
                // The fallback column is the one requested, else the first of
                // PrecioVenta/Precio/PrecioBase that exists. If none exists it is still
                // "PrecioVenta", and the query would fail at run time.
                string colFb     = Col(cnn, "Articulos", precioFallbackCol)  ? precioFallbackCol :
                                   Col(cnn, "Articulos", "PrecioVenta")      ? "PrecioVenta" :
                                   Col(cnn, "Articulos", "Precio")           ? "Precio"      :
                                   Col(cnn, "Articulos", "PrecioBase")       ? "PrecioBase"  : "PrecioVenta";

                string precioBase = $"ISNULL({aliasArt}.[{colFb}], 0)";

                // Vigencia del precio de lista: PrecioVigenteSql (única fuente).
                if (hayPrecios)
                {
                    // The list price comes from PrecioVigenteSql with the alias "prNeto". IdLista
                    // resolved above is only passed as @PnLista and is not given to this call.
                    var par = IxriZo.Precios.PrecioVigenteSql.Fragmentos(
                        cnn, aliasArt, idCaja: idCaja, idTienda: idTienda,
                        alias: "prNeto");
                    f.OuterApply  = par.Join;
                    f.PrecioLista = par.Expr;
                    // The list price takes precedence. The article column is used only when the
                    // OUTER APPLY finds no row.
                    precioBase    = $"ISNULL({par.Expr}, ISNULL({aliasArt}.[{colFb}], 0))";
                }

                AplicarCascadaImpuestos(cnn, aliasArt, precioBase, f);
            }
            catch
            {
                // Fallback: proyectar 0 en lugar de reventar el SELECT completo.
                f.Expr = "CAST(0 AS DECIMAL(18,2))";
                // On failure every fragment is cleared so the caller's SELECT still compiles and
                // shows 0. IdLista and TasaDef may still be set.
                f.OuterApply = "";
                f.JoinEsquema = "";
            }
            return f;
        }

        /// <summary>
        /// Construye el fragmento de precio neto para un NIVEL DE PRECIO específico (1..N).
        /// Si el nivel no existe en tabla Precios o está inactivo → cae a Articulos.PrecioVenta+IVA+IEPS.
        /// </summary>
        public static Fragmentos ConstruirPorNivel(
            SqlConnection cnn,
            int    nivelPrecio,
            string aliasArt          = "a",
            string colIdArticulo     = "IdArticulo",
            string precioFallbackCol = "PrecioVenta")
        {
            var f = new Fragmentos
            {
                PreciosIncluyenIva = EsVerdaderoCfg("POS_PRECIO_INCLUYE_IVA") || EsVerdaderoCfg("DOC_PRECIOS_CON_IMPUESTO"),
                Nivel = nivelPrecio < 1 ? 1 : nivelPrecio
            };
            try
            {
                bool hayPrecios = Col(cnn, "Precios",   "Precio");
                string colArtPrecios = Col(cnn, "Precios", "ArticuloId") ? "ArticuloId"
                                      : Col(cnn, "Precios", "IdArticulo") ? "IdArticulo"
                                      : "ArticuloId";
                string colNivel = Col(cnn, "Precios", "NivelPrecio")  ? "NivelPrecio"
                                : Col(cnn, "Precios", "nivel_precio")  ? "nivel_precio"
                                : Col(cnn, "Precios", "nivel")         ? "nivel"
                                : "";
                string colFb = Col(cnn, "Articulos", precioFallbackCol) ? precioFallbackCol :
                               Col(cnn, "Articulos", "PrecioVenta")      ? "PrecioVenta" :
                               Col(cnn, "Articulos", "Precio")           ? "Precio"      :
                               Col(cnn, "Articulos", "PrecioBase")       ? "PrecioBase"  : "PrecioVenta";

                string precioBase = $"ISNULL({aliasArt}.[{colFb}], 0)";

                if (hayPrecios && !string.IsNullOrEmpty(colNivel))
                {
                    // OUTER APPLY sobre Precios filtrando por NivelPrecio.
                    // Si el nivel pedido no existe → el APPLY devuelve NULL → fallback Articulos.PrecioVenta.
                    string condActivo = Col(cnn, "Precios", "Activo") ? "AND ISNULL(p.Activo,1) = 1" : "";
                    // When there is more than one row per level, the one whose minimum quantity is
                    // closest to 1 wins, and the lower minimum quantity breaks ties.
                    string ordenExtra = Col(cnn, "Precios", "CantidadMinima") ? "ORDER BY ABS(ISNULL(p.CantidadMinima,1) - 1), p.CantidadMinima" : "";
                    f.OuterApply = $@"
OUTER APPLY (
    SELECT TOP 1 p.Precio AS Precio
    FROM dbo.Precios p
    WHERE p.[{colArtPrecios}]            = {aliasArt}.[{colIdArticulo}]
      AND ISNULL(p.[{colNivel}],1) = @PnNivel
      {condActivo}
    {ordenExtra}
) prNeto";
                    precioBase = $"ISNULL(prNeto.Precio, ISNULL({aliasArt}.[{colFb}], 0))";
                }

                AplicarCascadaImpuestos(cnn, aliasArt, precioBase, f);
            }
            catch
            {
                f.Expr = "CAST(0 AS DECIMAL(18,2))";
                f.OuterApply = "";
                f.JoinEsquema = "";
            }
            return f;
        }

        // ── helpers compartidos de expresiones IVA/IEPS ──────────────────────────────
        //
        // FUENTE ÚNICA de las fórmulas SQL de impuestos de esta clase.
        //
        // Resolución del esquema fiscal del artículo: DIRECTO por su IdEsquemaImpuesto
        // (JOIN con eiNeto/ei), no por el nombre del esquema.

        /// <summary>True si PrecioVenta en BD ya incluye IVA (config POS_PRECIO_INCLUYE_IVA o DOC_PRECIOS_CON_IMPUESTO).</summary>
        public static bool PreciosIncluyenIvaConfig()
            => EsVerdaderoCfg("POS_PRECIO_INCLUYE_IVA") || EsVerdaderoCfg("DOC_PRECIOS_CON_IMPUESTO");

        /// <summary>FUENTE ÚNICA matemática de la extracción de base. Delega a
        /// <see cref="IxriZo.Articulos.CalculosPrecio.ExtraerBase"/>. Mantenida por compatibilidad.</summary>
        public static decimal ExtraerBase(decimal capturado, decimal ivaTasa, decimal iepsTasa = 0m)
            => IxriZo.Articulos.CalculosPrecio.ExtraerBase(capturado, ivaTasa, iepsTasa);

        /// <summary>Extrae la base del precio CAPTURADO usando la tasa IVA/IEPS del artículo.
        /// Si los precios no incluyen IVA, el artículo no es válido o algo falla, devuelve
        /// el capturado tal cual.</summary>
        public static decimal ExtraerBasePorArticulo(decimal capturado, int idArticulo)
        {
            // Prices without VAT, or an invalid id, need no extraction. The entered price is the
            // base as it stands.
            if (!PreciosIncluyenIvaConfig() || idArticulo <= 0) return capturado;
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

                // Columnas tolerantes (Articulos.IdEsquemaImpuesto/Exento pueden faltar en
                // BDs viejas; TasaIEPS/IepsCuota pueden ser decimal ó varchar según la BD →
                // se convierten a decimal(18,6) ANTES del COALESCE).
                bool hayEsq = Col(cnn, "Articulos", "IdEsquemaImpuesto") && Col(cnn, "EsquemasImpuesto", "IdEsquemaImpuesto");
                bool hayExentoCol = Col(cnn, "Articulos", "Exento");

                string An(string c) => Col(cnn, "Articulos", c) ? $"TRY_CONVERT(decimal(18,6), a.[{c}])" : "NULL";
                string En(string c) => hayEsq && Col(cnn, "EsquemasImpuesto", c) ? $"TRY_CONVERT(decimal(18,6), ei.[{c}])" : "NULL";
                string At(string c) => Col(cnn, "Articulos", c) ? $"NULLIF(LTRIM(RTRIM(a.[{c}])),'')" : "NULL";
                string Et(string c) => hayEsq && Col(cnn, "EsquemasImpuesto", c) ? $"NULLIF(LTRIM(RTRIM(ei.[{c}])),'')" : "NULL";

                string exprIva = ExprIvaAsignada(cnn, "a", hayEsq ? "ei" : null);
                string exentoSent = hayExentoCol ? "ISNULL(a.Exento,0)" : "0";
                string eiTasaIepsNum   = $"COALESCE({An("TasaIEPS")}, {En("TasaIEPS")}, 0)";
                string eiIepsCNum      = $"COALESCE({An("IepsCuota")}, {En("IepsCuota")}, 0)";
                string eiIepsFTxt      = $"COALESCE({At("IepsTipoFactor")}, {Et("IepsTipoFactor")})";
                // This is the same normalization and fee test as ExprIepsPartes, written inline
                // here over the alias "a" and the scheme alias "ei".
                string eiIepsFVal      = $"(CASE WHEN ({eiTasaIepsNum})>1 THEN ({eiTasaIepsNum})/100.0 ELSE ({eiTasaIepsNum}) END)";
                string eiIsCuota       = $"(CASE WHEN (UPPER(LTRIM({eiIepsFTxt})) LIKE 'CUOTA%' AND ({eiIepsCNum})>0) OR (({eiIepsCNum})>0 AND ({eiTasaIepsNum})<=0) THEN 1 ELSE 0 END)";
                string exprTasaIeps = $"(CASE WHEN {eiIsCuota}=1 THEN 0 ELSE {eiIepsFVal} END)";
                string exprCuotaFija = $"(CASE WHEN {eiIsCuota}=1 THEN ({eiIepsCNum}) ELSE 0 END)";

                string joinEi = hayEsq ? "LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto" : "";

                // Misma fórmula de tasa IVA/IEPS que ObtenerFiscalArticulosDetalle; ExtraerBase
                // usa ESTOS mismos valores.
                string sqlFiscal = $@"
SELECT (CASE WHEN {exentoSent}=1 THEN 0 ELSE {exprIva} END) AS Iva,
       {exprTasaIeps}  AS IepsTasa,
       {exprCuotaFija} AS IepsCuota
FROM dbo.Articulos a {joinEi}
WHERE a.IdArticulo = @id";

                decimal tasa, iepsTasa, cuotaFija;
                using (var cmd = new SqlCommand(sqlFiscal, cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idArticulo);
                    using var rd = cmd.ExecuteReader();
                    if (rd.Read())
                    {
                        tasa      = rd["Iva"]       == DBNull.Value ? 0m : Convert.ToDecimal(rd["Iva"]);
                        iepsTasa  = rd["IepsTasa"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["IepsTasa"]);
                        cuotaFija = rd["IepsCuota"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["IepsCuota"]);
                    }
                    else { tasa = 0m; iepsTasa = 0m; cuotaFija = 0m; }
                }
                if (cuotaFija > 0m)
                {
                    // Cuota fija por unidad: primero se quita el IVA del precio capturado,
                    // luego se resta la cuota fija.
                    decimal baseIva    = tasa > 0m ? Math.Round(capturado / (1m + tasa), 4, MidpointRounding.AwayFromZero) : capturado;
                    decimal restar     = Math.Round(baseIva - cuotaFija, 4, MidpointRounding.AwayFromZero);
                    // If the fee would leave a result of 0 or less, the entered price is returned
                    // unchanged instead of a negative base.
                    return restar > 0m ? restar : capturado;
                }
                return ExtraerBase(capturado, tasa, iepsTasa);
            }
            catch { return capturado; }
        }

        /// <summary>
        /// Obtiene tasa IVA, tasa IEPS (decimal; 6% => 0.06) y cuota fija IEPS (por unidad, 0 si es %)
        /// por artículo usando la MISMA fórmula SQL del fragmento del precio neto.
        /// Todas las columnas se leen tolerantes a su presencia.
        /// </summary>
        public static Dictionary<int, (decimal iva, decimal iepsTasa, decimal iepsCuota)> ObtenerFiscalArticulos(
            SqlConnection cnn, IEnumerable<int> ids)
        {
            var res = new Dictionary<int, (decimal, decimal, decimal)>();
            foreach (var kv in ObtenerFiscalArticulosDetalle(cnn, ids))
                res[kv.Key] = (kv.Value.iva, kv.Value.iepsTasa, kv.Value.iepsCuota);
            return res;
        }

        /// <summary>Versión extendida: también indica si el precio del artículo YA incluye
        /// impuestos (Articulos.PrecioIncluyeImpuesto). Reusa la misma fórmula SQL del
        /// fragmento del precio neto.</summary>
        public static Dictionary<int, (decimal iva, decimal iepsTasa, decimal iepsCuota, bool incluye)> ObtenerFiscalArticulosDetalle(
            SqlConnection cnn, IEnumerable<int>? ids = null, bool lanzarSiFalla = false, SqlTransaction? tx = null)
        {
            var res = new Dictionary<int, (decimal, decimal, decimal, bool)>();
            List<int>? lista = null;
            // Ids of 0 or below and duplicates are dropped. A non-null list that ends up empty
            // returns an empty result without querying, while a null list reads every article.
            if (ids != null) { lista = new List<int>(); foreach (var i in ids) if (i > 0 && !lista.Contains(i)) lista.Add(i); if (lista.Count == 0) return res; }
            try
            {
                bool hayEsq = Col(cnn, "Articulos", "IdEsquemaImpuesto", tx) && Col(cnn, "EsquemasImpuesto", "IdEsquemaImpuesto", tx);
                string? aEsq = hayEsq ? "ei" : null;
                string exprIva = ExprIvaAsignada(cnn, "a", aEsq, tx);
                string exentoSent = Col(cnn, "Articulos", "Exento",                tx) ? "ISNULL(a.Exento,0)"                : "0";
                string incluye = Col(cnn, "Articulos", "PrecioIncluyeImpuesto", tx) ? "(CASE WHEN ISNULL(a.PrecioIncluyeImpuesto,0)=1 THEN 1 ELSE 0 END)" : "0";
                // Tasa, cuota y tipo de IEPS vienen resueltos desde la única fuente (ExprIepsPartes).
                var (dblIepsFVal, dblIepsCFijo, dblIsCuota) = ExprIepsPartes(cnn, "a", aEsq, tx);
                string dblIepsF = dblIepsFVal;
                string dblIepsC = dblIepsCFijo;
                string eiJoin = hayEsq ? "LEFT JOIN dbo.EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto" : "";
                // Interpolating the ids is limited to filtered positive integers, so no parameters
                // are needed. A null list removes the WHERE clause entirely.
                string where  = lista != null ? $"WHERE a.IdArticulo IN ({string.Join(",", lista)})" : "";
                string sql = $@"
SELECT a.IdArticulo,
       (CASE WHEN {exentoSent}=1 THEN 0 ELSE {exprIva} END) AS Iva,
       (CASE WHEN {dblIsCuota}=1 THEN 0 ELSE {dblIepsF} END)  AS IepsTasa,
       (CASE WHEN {dblIsCuota}=1 THEN ({dblIepsC}) ELSE 0 END) AS IepsCuota,
       {incluye}                                              AS Incluye
FROM dbo.Articulos a {eiJoin}
{where}";
                using var cmd = new SqlCommand(sql, cnn, tx);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int id = Convert.ToInt32(rd["IdArticulo"]);
                    decimal iva  = rd["Iva"]       == DBNull.Value ? 0m : Convert.ToDecimal(rd["Iva"]);
                    decimal ieps = rd["IepsTasa"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["IepsTasa"]);
                    decimal cuot = rd["IepsCuota"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["IepsCuota"]);
                    bool inc     = rd["Incluye"] != DBNull.Value && Convert.ToInt32(rd["Incluye"]) == 1;
                    res[id] = (iva, ieps, cuot, inc);
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle] " + ex.Message); if (lanzarSiFalla) throw; }
            return res;
        }

        // Partes encadenables de la cascada precio-neto + IEPS + IVA, expresadas sobre un alias de
        // Articulos y una expresión de precio base.
        internal readonly record struct PartesCascada(string Incluye, string IepsMonto, string TasaIva, string JoinEsquema);

        // Tasa IVA asignada: TasaIVA (o IVA) del artículo y del esquema, convertida a decimal(18,6)
        // ANTES del COALESCE; si no hay valor ⇒ 0. Tasas mayores a 1 se toman como porcentaje.
        private static string ExprIvaAsignada(SqlConnection cnn, string aliasArt, string? aliasEsq, SqlTransaction? tx = null)
        {
            // Columna del artículo: TasaIVA y, si no existe, IVA.
            string? colArt = Col(cnn, "Articulos", "TasaIVA", tx) ? "TasaIVA"
                           : Col(cnn, "Articulos", "IVA", tx) ? "IVA" : null;
            bool hayEiEsq = !string.IsNullOrEmpty(aliasEsq) && Col(cnn, "EsquemasImpuesto", "TasaIVA", tx);
            string artE  = colArt  != null ? $"TRY_CONVERT(decimal(18,6), {aliasArt}.[{colArt}])" : "NULL";
            string eiVal = hayEiEsq ? $"TRY_CONVERT(decimal(18,6), {aliasEsq}.TasaIVA)" : "NULL";
            // Asignado por ID (esquema directo): el esquema manda; el de la fila es respaldo.
            string expr;
            // If the article has a scheme assigned, the scheme's rate wins and the article's rate
            // is the fallback. Without a scheme the order is reversed.
            if      (hayEiEsq && colArt != null) expr = $"CASE WHEN {aliasArt}.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({eiVal}, {artE}) ELSE COALESCE({artE}, {eiVal}) END";
            else if (hayEiEsq)                   expr = eiVal;
            else if (colArt != null)             expr = artE;
            else                                 return "0";
            // Rates above 1 are treated as percentages, so 16 becomes 0.16. A NULL result becomes
            // 0, which means VAT is 0.
            return $"ISNULL(CASE WHEN ({expr}) > 1 THEN ({expr})/100.0 ELSE ({expr}) END, 0)";
        }

        // Monto IEPS en pesos: tasa % o cuota fija, nunca ambas — cuota fija si IepsTipoFactor ~ 'Cuota%'
        // con cuota>0, o si hay cuota>0 y tasa<=0. Tasa/cuota NULL ⇒ 0. Directo por IdEsquemaImpuesto.
        private static string ExprIepsMonto(SqlConnection cnn, string aliasArt, string? aliasEsq, string exprBase, SqlTransaction? tx = null)
        {
            bool hayEiEsq = !string.IsNullOrEmpty(aliasEsq);
            // Las columnas pueden estar como varchar/decimal en BD → convertir
            // a decimal ANTES del COALESCE, no como texto crudo.
            string T(string c)  => Col(cnn, "Articulos", c, tx)          ? $"TRY_CONVERT(decimal(18,6), {aliasArt}.[{c}])" : "NULL";
            string E(string c)  => hayEiEsq && Col(cnn, "EsquemasImpuesto", c, tx) ? $"TRY_CONVERT(decimal(18,6), {aliasEsq}.[{c}])" : "NULL";
            string S(string c)  => Col(cnn, "Articulos", c, tx)          ? $"NULLIF(LTRIM(RTRIM({aliasArt}.[{c}])),'')" : "NULL";
            string SE(string c) => hayEiEsq && Col(cnn, "EsquemasImpuesto", c, tx) ? $"NULLIF(LTRIM(RTRIM({aliasEsq}.[{c}])),'')" : "NULL";
            // Directo por IdEsquemaImpuesto.
            string tasaIeps  = $"COALESCE({T("TasaIEPS")}, {E("TasaIEPS")}, 0)";
            string cuotaFija = $"COALESCE({T("IepsCuota")}, {E("IepsCuota")}, 0)";
            string tipoFactor = $"COALESCE({S("IepsTipoFactor")}, {SE("IepsTipoFactor")})";
            // Rates above 1 are read as percentages and divided by 100, so 8 and 0.08 both give
            // 0.08. A rate of exactly 1 stays at 100%.
            string factor = $"(CASE WHEN ({tasaIeps}) > 1 THEN ({tasaIeps})/100.0 ELSE ({tasaIeps}) END)";
            // The amount is a fixed per-unit fee, never combined with the rate. A fee applies if
            // the factor type starts with "CUOTA" and the fee is above 0, or if the fee is above 0
            // and the rate is 0 or below. Otherwise the rate is applied to the base.
            string esCuota   = $"(CASE WHEN (UPPER(LTRIM({tipoFactor})) LIKE 'CUOTA%' AND ({cuotaFija}) > 0) OR (({cuotaFija}) > 0 AND ({tasaIeps}) <= 0) THEN 1 ELSE 0 END)";
            string montoStd  = $"(CASE WHEN {esCuota}=1 THEN ({cuotaFija}) ELSE ({exprBase}) * {factor} END)";
            return montoStd;
        }

        private static (string tasaIeps, string cuotaFija, string esCuota) ExprIepsPartes(
            SqlConnection cnn, string aliasArt, string? aliasEsq, SqlTransaction? tx = null)
        {
            bool hayEiEsq = !string.IsNullOrEmpty(aliasEsq);
            // Mismo criterio que ExprIepsMonto: convertir a decimal numérico antes del
            // COALESCE; TRY_CONVERT deja en NULL los valores no numéricos.
            string T(string c)  => Col(cnn, "Articulos", c, tx)              ? $"TRY_CONVERT(decimal(18,6), {aliasArt}.[{c}])" : "NULL";
            string E(string c)  => hayEiEsq && Col(cnn, "EsquemasImpuesto", c, tx) ? $"TRY_CONVERT(decimal(18,6), {aliasEsq}.[{c}])" : "NULL";
            string S(string c)  => Col(cnn, "Articulos", c, tx)              ? $"NULLIF(LTRIM(RTRIM({aliasArt}.[{c}])),'')" : "NULL";
            string SE(string c) => hayEiEsq && Col(cnn, "EsquemasImpuesto", c, tx) ? $"NULLIF(LTRIM(RTRIM({aliasEsq}.[{c}])),'')" : "NULL";
            // Directo por IdEsquemaImpuesto; el esquema es respaldo del artículo.
            string tasaIeps  = $"COALESCE({T("TasaIEPS")}, {E("TasaIEPS")}, 0)";
            string cuotaFija = $"COALESCE({T("IepsCuota")}, {E("IepsCuota")}, 0)";
            string tipoFactor = $"COALESCE({S("IepsTipoFactor")}, {SE("IepsTipoFactor")})";
            string factor = $"(CASE WHEN ({tasaIeps}) > 1 THEN ({tasaIeps})/100.0 ELSE ({tasaIeps}) END)";
            // This must match the fee test in ExprIepsMonto exactly, or the detail lookups and the
            // net price will disagree.
            string esCuota   = $"(CASE WHEN (UPPER(LTRIM({tipoFactor})) LIKE 'CUOTA%' AND ({cuotaFija}) > 0) OR (({cuotaFija}) > 0 AND ({tasaIeps}) <= 0) THEN 1 ELSE 0 END)";
            // The first element returned is the rate already normalized to a fraction, not the raw
            // column value.
            return (factor, cuotaFija, esCuota);
        }

        // Aplica la CASCADA COMERCIAL precio-neto + IEPS + IVA al fragmento.
        // Incluye=0 (default) ⇒ se suman IEPS e IVA; Incluye=1 ⇒ precio ya con impuestos (no se suma).
        private static void AplicarCascadaImpuestos(SqlConnection cnn, string aliasArt, string exprBase, Fragmentos f)
        {
            // With taxes disabled, the base is only rounded to 2 decimals and no scheme join is
            // emitted.
            if (!ImpuestosHabilitados()) { f.JoinEsquema = ""; f.Expr = "ROUND(" + exprBase + ", 2)"; return; }
            (f.Expr, f.JoinEsquema) = CascadaSobre(cnn, aliasArt, exprBase);
        }

        public static (string expr, string joinEsq) CascadaSobre(SqlConnection cnn, string aliasArt, string exprBase, SqlTransaction? tx = null)
        {
            var (incluye, iepsMonto, tasaIva, joinEsq) = Partes(cnn, aliasArt, exprBase, tx);
            string montoIeps = $"ROUND(({iepsMonto}), 6)";
            // VAT is computed on the base plus the IEPS amount at 6 decimals, not on the bare
            // base. The 2-decimal rounding is left to the final expression.
            string ivaSobre  = $"ROUND((({exprBase}) + {montoIeps}) * {tasaIva}, 6)";
            // Tax-inclusive articles pass the base through untouched. Otherwise IEPS is added,
            // then VAT is charged on base plus IEPS, each part rounded to 2 decimals before the
            // total is rounded. Example: base 100, IEPS 8%, VAT 16% gives 100 + 8.00 + 17.28 =
            // 125.28.
            string expr = $"ROUND(CASE WHEN {incluye}=1 THEN ({exprBase}) " +
                          $"ELSE ({exprBase}) + ROUND({montoIeps}, 2) + ROUND({ivaSobre}, 2) END, 2)";
            return (expr, joinEsq);
        }
        /// <summary>Partes de precio-neto+IEPS como expresiones SQL encadenables.</summary>
        internal static PartesCascada Partes(SqlConnection cnn, string aliasArt, string exprBase, SqlTransaction? tx = null)
        {
            bool hayEsq = Col(cnn, "Articulos", "IdEsquemaImpuesto", tx) && Col(cnn, "EsquemasImpuesto", "IdEsquemaImpuesto", tx);
            // The leading newline keeps the join from running into the previous FROM text when it
            // is concatenated.
            string joinEsq = hayEsq ? $"\nLEFT JOIN dbo.EsquemasImpuesto eiNeto ON eiNeto.IdEsquemaImpuesto = {aliasArt}.IdEsquemaImpuesto" : "";
            string? aEsq = hayEsq ? "eiNeto" : null;
            string exprIva = ExprIvaAsignada(cnn, aliasArt, aEsq, tx);
            string exprIepsMonto = ExprIepsMonto(cnn, aliasArt, aEsq, exprBase, tx);
            // Without the PrecioIncluyeImpuesto column, every article is treated as not including
            // tax.
            string incluye = Col(cnn, "Articulos", "PrecioIncluyeImpuesto", tx) ? $"(CASE WHEN ISNULL({aliasArt}.PrecioIncluyeImpuesto,0)=1 THEN 1 ELSE 0 END)" : "0";
            // Exento se aplica en SQL dentro de la tasa IVA.
            string exentoSent = Col(cnn, "Articulos", "Exento", tx) ? $"ISNULL({aliasArt}.Exento,0)" : "0";
            // Exempt articles get a VAT rate of 0 but still carry IEPS.
            string tasaIva = $"(CASE WHEN {exentoSent}=1 THEN 0 ELSE ({exprIva}) END)";
            return new(incluye, exprIepsMonto, tasaIva, joinEsq);
        }

        /// <summary>
        /// Calcula el precio neto vigente de cada fila de un DataTable y agrega la columna
        /// con el nombre indicado. Fuente única SQL para todos los resúmenes en memoria.
        /// La fórmula se evalúa una vez por ARTÍCULO (DISTINCT IdArticulo del DT) y se mapea a cada fila;
        /// artículos sin resultado quedan en 0.
        /// </summary>
        public static void AgregarColumnaADataTable(
            DataTable dt, int idTienda, string colIdArticulo = "IdArticulo", string nombreColumna = "Precio Neto")
        {
            // With no table, no rows, or no id column, nothing is added, not even the column.
            if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains(colIdArticulo)) return;
            try
            {
                var ids = new List<int>();
                foreach (DataRow r in dt.Rows)
                    if (r[colIdArticulo] != DBNull.Value)
                    {
                        int idp = Convert.ToInt32(r[colIdArticulo]);
                        // List.Contains makes deduplication quadratic, so this gets slow for large
                        // tables.
                        if (!ids.Contains(idp)) ids.Add(idp);
                    }
                if (ids.Count == 0) return;
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // Cascada precio-neto + IEPS + IVA con la lista resuelta para la tienda.
                var f = Construir(cnn, idTienda);
                string sql = $@"
SELECT a.IdArticulo, {f.Expr} AS PrecioNeto
FROM dbo.Articulos a{f.OuterApply}{f.JoinEsquema}
WHERE a.IdArticulo IN ({string.Join(",", ids)})";
                var mapa = new Dictionary<int, decimal>();
                using (var cmd = new SqlCommand(sql, cnn))
                { f.AgregarParametros(cmd);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    if (rd["IdArticulo"] != DBNull.Value)
                        mapa[Convert.ToInt32(rd["IdArticulo"])] = rd["PrecioNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PrecioNeto"]); }
                if (!dt.Columns.Contains(nombreColumna)) dt.Columns.Add(nombreColumna, typeof(decimal));
                foreach (DataRow r in dt.Rows)
                {
                    int idp = r[colIdArticulo] == DBNull.Value ? 0 : Convert.ToInt32(r[colIdArticulo]);
                    // Rows with a NULL id or with no result get 0.
                    r[nombreColumna] = mapa.TryGetValue(idp, out var v) ? (object)v : (object)0m;
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PrecioNetoSqlHelper.AgregarColumnaADataTable] " + ex.Message); }
        }

        // ── Resolutor de lista de precios (Opción C+D) ────────────────────────────

        /// <summary>
        /// La lista de precios asignada a la caja indicada: la asignación activa más reciente
        /// en AsignacionListaCaja. Null si la caja no es válida o no tiene asignación.
        /// </summary>
        public static int? ResolverListaDeCaja(SqlConnection cnn, int idCaja)
        {
            // An id of 0 or below means no register. Returns null so the caller moves on to the
            // store.
            if (idCaja <= 0) return null;
            try
            {
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.AsignacionListaCaja','U') IS NOT NULL
    SELECT TOP 1 alc.IdListaPrecio
    FROM dbo.AsignacionListaCaja alc
    WHERE alc.IdCaja = @c AND ISNULL(alc.Activo,1) = 1 AND alc.IdListaPrecio IS NOT NULL
    ORDER BY alc.FechaAsignacion DESC, alc.IdAsignacionListaCaja DESC;", cnn);
                cmd.Parameters.AddWithValue("@c", idCaja);
                var o = cmd.ExecuteScalar();
                // If the table does not exist the IF returns no result set, ExecuteScalar gives
                // null, and this returns null.
                return (o == null || o == DBNull.Value) ? null : Convert.ToInt32(o);
            }
            catch { return null; }
        }

        /// Compat: versión por caja + tienda. Caja → tienda → lista base.
        public static int? ResolverListaPorOmision(SqlConnection cnn, int idCaja, int idTienda)
        {
            var porCaja = ResolverListaDeCaja(cnn, idCaja);
            return porCaja ?? ResolverListaDeTienda(cnn, idTienda) ?? ResolverListaBase(cnn);
        }

        private static int? ResolverListaDeTienda(SqlConnection cnn, int idTienda)
        {
            if (idTienda <= 0) return null;
            try
            {
                // Trae el IdListaPrecio de la última asignación activa entre TODAS las cajas de la tienda.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.AsignacionListaCaja','U') IS NOT NULL AND OBJECT_ID('dbo.Cajas','U') IS NOT NULL
    SELECT TOP 1 alc.IdListaPrecio
    FROM dbo.AsignacionListaCaja alc
    INNER JOIN dbo.Cajas c ON c.IdCaja = alc.IdCaja
    WHERE c.IdTienda = @t AND ISNULL(alc.Activo,1) = 1 AND alc.IdListaPrecio IS NOT NULL
    ORDER BY alc.FechaAsignacion DESC, alc.IdAsignacionListaCaja DESC;", cnn);
                cmd.Parameters.AddWithValue("@t", idTienda);
                var o = cmd.ExecuteScalar();
                return (o == null || o == DBNull.Value) ? null : Convert.ToInt32(o);
            }
            catch { return null; }
        }

        /// Regresa la lista de precios más usada en la tabla Precios (tolerante al nombre de la columna de lista).
        private static int? ResolverListaBase(SqlConnection cnn)
        {
            try
            {
                // Columna de lista: ListaPrecioId y, si no existe, IdListaPrecio.
                string colLista = Col(cnn, "Precios", "ListaPrecioId") ? "ListaPrecioId"
                                : Col(cnn, "Precios", "IdListaPrecio") ? "IdListaPrecio"
                                : "ListaPrecioId";
                using var cmd = new SqlCommand($@"
SELECT TOP 1 p.[{colLista}]
FROM dbo.Precios p
WHERE p.[{colLista}] IS NOT NULL
  AND (COL_LENGTH('dbo.Precios','Activo') IS NULL OR ISNULL(p.Activo,1) = 1)
GROUP BY p.[{colLista}]
ORDER BY COUNT(*) DESC", cnn);
                var o = cmd.ExecuteScalar();
                return (o == null || o == DBNull.Value) ? null : Convert.ToInt32(o);
            }
            catch { return null; }
        }

        // ── utilidades ────────────────────────────────────────────────────────────

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _colCache
            = new(StringComparer.OrdinalIgnoreCase);

        private static bool Col(SqlConnection cnn, string tabla, string columna, SqlTransaction? tx = null)
        {
            // The key includes the server and the database, so cached answers from one database
            // are not reused for another. Results live for the whole process, so columns added
            // later go unseen until restart.
            string key = cnn.DataSource + "|" + cnn.Database + "|" + tabla + "." + columna;
            if (_colCache.TryGetValue(key, out bool cached)) return cached;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                bool result = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                _colCache[key] = result;
                return result;
            }
            catch { return false; }
        }

        /// <summary>Lee valor de config POS y lo interpreta como true/false (true/1/si).</summary>
        private static bool EsVerdaderoCfg(string key)
        {
            try
            {
                string? raw = new Configuracion.ConfigService().Get(key);
                // Only "TRUE", "1" or "SI" count as true, ignoring case and surrounding spaces.
                // Anything else, or an error, is false.
                return !string.IsNullOrWhiteSpace(raw) &&
                   (raw.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                    raw.Trim() == "1" || raw.Trim().Equals("SI", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>El motor de impuestos puede deshabilitarse por config.
        /// Sin config (BD vieja) se mantiene habilitado para no alterar tickets existentes.</summary>
        public static bool ImpuestosHabilitados()
        {
            try
            {
                string raw = (new Configuracion.ConfigService().Get("POS_IMPUESTOS") ?? string.Empty).Trim();
                // A missing or empty setting keeps taxes enabled.
                if (string.IsNullOrWhiteSpace(raw))
                    return true;
                return raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || raw == "1"
                    || raw.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

    }
}
