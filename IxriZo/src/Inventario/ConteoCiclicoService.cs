using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// BD: lee el catálogo (Existencias/Articulos) + la config (ConfiguracionPOS)
    /// y arma la cola de conteo cíclico del día. Toda la decisión vive en el
    /// núcleo puro. Silencioso por diseño: si algo falla, se
    /// devuelve lista vacía/fallo y el invocador registra y continúa.
    /// </summary>
    public static class ConteoCiclicoService
    {
        /// <summary>Artículos por día. 0 = módulo desactivado.</summary>
        public const string ClavePorDia = "CONTEO_CICLICO_POR_DIA";
        /// <summary>
        /// The CONTEO_CICLICO_DIAS_A/B/C keys are read as integers, and when a value is missing or
        /// unparsable it falls back to 30, 90 or 365 respectively.
        /// </summary>
        public const string ClaveDiasA = "CONTEO_CICLICO_DIAS_A";
        public const string ClaveDiasB = "CONTEO_CICLICO_DIAS_B";
        public const string ClaveDiasC = "CONTEO_CICLICO_DIAS_C";
        /// <summary>
        /// Only "1", "TRUE", "SI" or "SÍ", ignoring case and trimmed, turn this on; any other value
        /// leaves it off.
        /// </summary>
        public const string ClaveIncluirMuertos = "CONTEO_CICLICO_INCLUIR_SIN_EXISTENCIA";

        private static readonly object _lock = new object();
        /// <summary>
        /// The policy is cached for the whole process and only Refrescar clears it, so
        /// configuration changes have no effect until then.
        /// </summary>
        private static PoliticaCiclo? _cache;

        public static PoliticaCiclo Politica()
        {
            lock (_lock)
            {
                // Once a read has failed, the default policy stays cached as well, and it is not
                // retried until Refrescar is called.
                if (_cache.HasValue) return _cache.Value;
                // These are the defaults, with PorDia = 0, so if the configuration cannot be read
                // the module stays disabled rather than failing.
                var p = new PoliticaCiclo(0, 30, 90, 365, false);
                try
                {
                    var cfg = new ConfigService();
                    p = new PoliticaCiclo(
                        Entero(cfg.Get(ClavePorDia), 0),
                        Entero(cfg.Get(ClaveDiasA), 30),
                        Entero(cfg.Get(ClaveDiasB), 90),
                        Entero(cfg.Get(ClaveDiasC), 365),
                        EsSi(cfg.Get(ClaveIncluirMuertos)));
                }
                catch (Exception ex) { AppLogger.Debug("[ConteoCiclicoService] " + ex.Message); }
                // Assigned inside the lock, so concurrent callers see one consistent policy rather
                // than a partly read one.
                _cache = p;
                return p;
            }
        }

        public static void Refrescar()
        {
            lock (_lock) _cache = null;
        }

        // PorDia = 0 es el estado por defecto (módulo opcional)  → sin sugerencia.
        public static bool Habilitado => Politica().PorDia > 0;

        /// <summary>Cola de conteo cíclico del día para el almacén dado.</summary>
        public static IReadOnlyList<SugerenciaCiclo> Proponer(int idAlmacen, out bool fallo)
            => Proponer(idAlmacen, Politica(), HorarioSistema.Ahora().Date, out fallo);

        /// <summary>
        /// The policy and the day are taken as parameters so the plan can be rebuilt for any date
        /// without depending on the clock or on the configuration.
        /// </summary>
        public static IReadOnlyList<SugerenciaCiclo> Proponer(int idAlmacen, PoliticaCiclo pol, DateTime dia, out bool fallo)
        {
            fallo = false;
            // When the module is off, this returns before touching the database, and fallo stays
            // false because nothing failed.
            if (pol.PorDia <= 0) return Array.Empty<SugerenciaCiclo>();
            try { return ConteoCiclicoPlan.Proponer(LeerCatalogo(idAlmacen), pol, dia); }
            catch (Exception ex)
            {
                AppLogger.Debug("[ConteoCiclicoService.Proponer] " + ex.Message);
                // fallo lets the caller tell an empty queue caused by an error apart from a day
                // that simply has nothing to count.
                fallo = true;
                return Array.Empty<SugerenciaCiclo>();
            }
        }

        /// <summary>Catálogo del conteo cíclico (para cosecharlo al cerrar).</summary>
        public static IReadOnlyList<ArticuloCiclo> Catalogo(int idAlmacen)
            => LeerCatalogo(idAlmacen);

        // ---- BD ----

        // Ventana de movimiento "reciente": alimenta la política B (MOVIDOS).
        private const int DiasMovimientoReciente = 90;

        /// <summary>Solo SQL, para poder probar qué columnas toca sin abrir BD.</summary>
        internal static string CatalogoSql(bool conManeja, bool conActivo)
        {
            // Se decide por artículo, no por columna global: un artículo que maneja
            // inventario debe poder surtir la cola aunque ManejaInventario sea NULL
            // en filas viejas.
            var where = (conActivo ? " AND ISNULL(a.Activo,1) = 1" : "")
                      + (conManeja ? " AND ISNULL(a.ManejaInventario,1) = 1" : "");

            // Existencias y movimientos se agregan POR SEPARADO y se cruzan por
            // IdArticulo. Un LEFT JOIN directo contra Existencias multiplicaría
            // filas y duplicaría la cola cuando hay más de un renglón por artículo
            // (varios almacenes / lotes).
            return @"
;WITH ex AS (
    SELECT e.IdArticulo,
           SUM(ISNULL(e.Existencia,0))                              AS Existencia,
           SUM(ISNULL(e.Existencia,0) * ISNULL(e.CostoPromedio,0))  AS Valor,
           MAX(e.FechaUltimoMovimiento)                             AS UltMov
    FROM dbo.Existencias e
    WHERE e.IdAlmacen = @alm
    GROUP BY e.IdArticulo
),
ct AS (
    SELECT d.IdArticulo, MAX(c.FechaInicio) AS UltimoConteo
    FROM dbo.ConteoInventarioDetalle d
    JOIN dbo.ConteosInventario c ON c.IdConteo = d.IdConteo
    WHERE c.IdAlmacen = @alm AND d.CantidadContada IS NOT NULL
    GROUP BY d.IdArticulo
)
SELECT a.IdArticulo,
       ISNULL(ex.Existencia, 0) AS Existencia,
       ISNULL(ex.Valor, 0)      AS Valor,
       ct.UltimoConteo,
       CASE WHEN ex.UltMov >= @desde THEN 1 ELSE 0 END AS Movio
FROM dbo.Articulos a
LEFT JOIN ex ON ex.IdArticulo = a.IdArticulo
LEFT JOIN ct ON ct.IdArticulo = a.IdArticulo
WHERE 1 = 1" + where;
        }

        /// <summary>
        /// Catalogo calls this directly, so from there any database exception reaches the caller.
        /// </summary>
        private static List<ArticuloCiclo> LeerCatalogo(int idAlmacen)
        {
            // A first pass collects the raw rows, because the A/B/C class depends on the total
            // value of the whole warehouse, which is known only after reading every row.
            var brutos = new List<(int Id, decimal Stock, decimal Val, DateTime? Ult, bool Mov)>();

            using (var cnn = SqlConnectionFactory.OpenNew())
            {
                // Las columnas se detectan, no se asumen: la BD de campo es vieja
                // y puede no tener Activo / ManejaInventario.
                var conManeja = ColExiste(cnn, "Articulos", "ManejaInventario");
                var conActivo = ColExiste(cnn, "Articulos", "Activo");

                using (var cmd = new SqlCommand(CatalogoSql(conManeja, conActivo), cnn))
                {
                    // The timeout is in seconds.
                    cmd.CommandTimeout = 120;   // catálogo grande: no usar el 30 s por defecto
                    cmd.Parameters.AddWithValue("@alm", idAlmacen);
                    // "Reciente" se ancla en HorarioSistema, no en la fecha del equipo.
                    cmd.Parameters.AddWithValue("@desde", HorarioSistema.Ahora().Date.AddDays(-DiasMovimientoReciente));
                    // Existencia and Valor already come through ISNULL, so the DBNull checks below
                    // only cover what the query does not guarantee.
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            brutos.Add((
                                Convert.ToInt32(r["IdArticulo"]),
                                r["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Existencia"]),
                                r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]),
                                r["UltimoConteo"] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(r["UltimoConteo"]),
                                Convert.ToInt32(r["Movio"]) == 1));
                        }
                    }
                }
            }

            // El corte A / B / C es sobre lo que cada producto APORTA al total de
            // valor del almacén (acumulado al 80% y al 95%), NO sobre su valor
            // unitario.
            var clase = ConteoCiclicoPlan.ClasificarPorValor(brutos.Select(b => (b.Id, b.Val)), 80, 95);

            // The capacity is sized to the number of rows, since each article produces exactly one
            // entry.
            var catalogo = new List<ArticuloCiclo>(brutos.Count);
            foreach (var b in brutos)
                catalogo.Add(new ArticuloCiclo(b.Id, clase[b.Id], b.Ult, b.Stock, b.Mov));
            return catalogo;
        }

        /// <summary>
        /// Any failure, such as missing permissions or a dropped connection, counts as "column
        /// absent", so the filter is left out rather than the query being aborted.
        /// </summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string col)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@tabla, @col) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    // COL_LENGTH is given the name qualified with the dbo schema, the same schema
                    // the catalog query uses.
                    cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@col", col);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Empty or whitespace-only text, or a value that is not an invariant-culture integer,
        /// returns porOmision. Negative numbers are accepted as they are; for example "-5" gives
        /// -5.
        /// </summary>
        private static int Entero(string? v, int porOmision)
        {
            var t = (v ?? string.Empty).Trim();
            return t.Length > 0 && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : porOmision;
        }

        private static bool EsSi(string? v)
        {
            var t = (v ?? string.Empty).Trim();
            return t == "1" || t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || t.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || t.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
        }
    }
}
