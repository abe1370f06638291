/*
 * Decides whether each optional module, and with it its menu groups and views, is shown. A
 * module's state comes from its captured configuration value when that value is TRUE/1 or FALSE/0.
 * Otherwise a scalar usage query checks whether the module's tables hold rows. Results are cached
 * per module key under a lock until InvalidarCache runs, which ModulosConfig calls after each
 * write. GrupoVisible matches tree group names against Catalogo, ignoring case, accents and
 * surrounding spaces. ItemVisible maps view names to module keys through two fixed dictionaries.
 * In both cases, a name that is not known stays visible.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Qué módulos del menú están HABILITADOS: manda el valor capturado en la
    /// configuración y, si no lo hay, el uso real de sus tablas en la base de datos.
    /// </summary>
    public static class ModulosMenu
    {
        /// <summary>Olvida los estados guardados en la caché.</summary>
        public static void InvalidarCache()
        {
            // After clearing, the next Habilitado call for each module rereads the configuration
            // and may run its usage query again.
            lock (_lock) _cache.Clear();
        }

        /// <summary>
        /// ¿Este grupo del árbol se dibuja? Sólo se esconde el grupo de un módulo
        /// conocido y deshabilitado; el nombre que no está en el catálogo se queda.
        /// Tolera mayúsculas, acentos y espacios.
        /// </summary>
        public static bool GrupoVisible(string modulo)
        {
            if (string.IsNullOrWhiteSpace(modulo)) return true;
            // Both sides are normalised with Norm, so "nomina" matches the catalog group "Nómina".
            // The first module that lists the name wins. Modules with an empty Grupos array, such
            // as Carta Porte or Autoservicio, never match here.
            var m = Catalogo.FirstOrDefault(x => x.Grupos.Any(g =>
                string.Equals(Norm(g), Norm(modulo), StringComparison.OrdinalIgnoreCase)));
            // A group that no module lists is shown.
            return m == null || Habilitado(m);
        }

        /// <summary>
        /// ¿Esta vista se lista? Se mira por el módulo al que pertenece la vista.
        /// Desconocida se queda, como en GrupoVisible.
        /// </summary>
        public static bool ItemVisible(string nombreVista)
        {
            if (string.IsNullOrWhiteSpace(nombreVista)) return true;
            // The name is trimmed, and both dictionaries ignore case, so " MODOKIOSKO " maps to
            // AUTOSERVICIO.
            var v = nombreVista.Trim();
            // Vistas que sólo se muestran mientras su módulo NO está habilitado.
            if (_soloSinModuloPorVista.TryGetValue(v, out string? claveInversa))
            {
                // This inverse check runs first, so such a view depends only on its module being
                // off. ProduccionRegistrar is listed while Produccion is disabled and hidden once
                // Produccion is enabled.
                var m1 = Catalogo.FirstOrDefault(x => string.Equals(x.Clave, claveInversa, StringComparison.OrdinalIgnoreCase));
                return m1 == null || !Habilitado(m1);
            }
            string? clave;
            // A view found in neither dictionary stays visible; hiding it by its group is left to
            // GrupoVisible.
            if (!_moduloPorVista.TryGetValue(v, out clave)) return true;
            var m = Catalogo.FirstOrDefault(x => string.Equals(x.Clave, clave, StringComparison.OrdinalIgnoreCase));
            return m == null || Habilitado(m);
        }

        /// <summary>El valor capturado, o null si no hay valor capturado.</summary>
        public static bool? Capturado(Modulo m) => LeerCapturado(m, out _);

        /// <param name="fallo">true si la LECTURA falló, que no es lo mismo que
        /// "no está capturado".</param>
        private static bool? LeerCapturado(Modulo m, out bool fallo)
        {
            // The flag is reset up front so the caller can tell a failed read apart from an absent
            // value.
            fallo = false;
            // A module without a configuration key, such as Trazabilidad, is decided only by its
            // usage query.
            if (string.IsNullOrWhiteSpace(m.ClaveConfig)) return null;
            try
            {
                string v = new ConfigService().Get(m.ClaveConfig);
                if (string.IsNullOrWhiteSpace(v)) return null;
                v = v.Trim();
                // Tres respuestas posibles: sí, no, o null (decide el uso).
                if (v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1") return true;
                if (v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || v == "0") return false;
                return null;
            }
            catch (System.Exception ex)
            {
                // After a failed read the method returns null with fallo set, so Habilitado uses
                // the usage query but does not cache the result.
                AppLogger.Debug("[ModulosMenu] " + m.ClaveConfig + ": " + ex.Message);
                fallo = true;
            }
            return null;
        }

        /// <summary>
        /// ¿El módulo está habilitado? Manda el valor capturado; si no lo hay,
        /// el uso. No se guarda en caché un resultado que salió de una lectura fallida.
        /// </summary>
        public static bool Habilitado(Modulo m)
        {
            lock (_lock)
            {
                // The lock is held only to look up and store cache entries, not while reading
                // configuration or querying. Two threads can therefore compute the same module at
                // once, and the later store wins.
                if (_cache.TryGetValue(m.Clave, out bool guardado)) return guardado;
            }
            bool cachear = true;
            bool valor;
            // A captured value is always cached.
            bool? capturado = LeerCapturado(m, out bool falloLectura);
            if (capturado.HasValue)
            {
                valor = capturado.Value;
            }
            else
            {
                // A usage-derived value is cached only when neither the configuration read nor the
                // query failed. Example: the read throws and the query returns 1, so the module
                // counts as enabled but is not cached, and the next call tries again.
                valor = TieneUso(m, out bool falloUso);
                cachear = !falloLectura && !falloUso;
            }
            if (cachear)
            {
                lock (_lock) _cache[m.Clave] = valor;
            }
            return valor;
        }

        /// <summary>Ejecuta la consulta de uso del módulo; si falla, se da por usado.</summary>
        private static bool TieneUso(Modulo m, out bool fallo)
        {
            fallo = false;
            try
            {
                object? r = EjecutarSondaDeUso(m.SqlUso);
                // Only a scalar equal to 1 means used; null or DBNull means unused. If
                // Convert.ToInt32 throws on a non-numeric result, the catch below handles it.
                return r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
            }
            catch (System.Exception ex)
            {
                AppLogger.Debug("[ModulosMenu] uso de " + m.Clave + ": " + ex.Message);
                fallo = true;
                // When usage cannot be determined, the module counts as used and stays visible.
                // The fallo flag keeps this guess out of the cache.
                return true;
            }
        }

        private static string Norm(string s)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, and the
            // loop drops those marks. Example: "Nóminas " becomes "NOMINAS".
            var t = (s ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(t.Length);
            foreach (var c in t)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().ToUpperInvariant();
        }

        /// <summary>Vistas que se filtran por el módulo indicado aunque su grupo no lo delate.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _moduloPorVista
            = new(StringComparer.OrdinalIgnoreCase)
            {
                ["vw_kiosko"] = "AUTOSERVICIO", ["ModoKiosko"] = "AUTOSERVICIO",
                ["RollosTela"] = "TRAZABILIDAD",
                ["TraspasoGenerico"] = "GENERICO", ["RetornoGenerico"] = "GENERICO", ["ArticulosGenericos"] = "GENERICO",
                ["CanalesPedido"] = "RESTAURANTE", ["TiemposOrdenado"] = "RESTAURANTE",
                ["CartaPorteGenerar"] = "CARTAPORTE", ["CartaPorteConsulta"] = "CARTAPORTE",
                ["CategoriaTienda"] = "CONTABILIDAD",
                ["CatalogosExtendidos"] = "CATALOGOSEXT",
            };

        /// <summary>Vistas que sólo se listan mientras el módulo indicado NO está habilitado.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _soloSinModuloPorVista
            = new(StringComparer.OrdinalIgnoreCase)
            {
                ["ProduccionRegistrar"] = "PRODUCCION",
            };

        /// <summary>
        /// Clave is the cache key and the value stored in the view dictionaries. ClaveConfig is the
        /// configuration key, or null. Grupos lists the tree group names the module controls.
        /// SqlUso is a scalar query that returns 1 when the module is in use.
        /// </summary>
        public sealed record Modulo(
            string Clave,
            string? ClaveConfig,
            string Titulo,
            string[] Grupos,
            string SqlUso);

        /// <summary>
        /// Usage queries read row counts from sys.partitions for the heap or clustered index
        /// (index_id 0 or 1) instead of scanning the tables. OBJECT_ID returns NULL for a missing
        /// table, so that table simply matches nothing and the query yields 0.
        /// </summary>
        public static readonly Modulo Farmacia = new(
            "FARMACIA", ModulosConfig.KEY_FARMACIA, "Farmacia (recetas, controlados, libro COFEPRIS)",
            ["Farmacia"],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.Recetas'), OBJECT_ID(N'dbo.ArticulosControlados'),
                                                         OBJECT_ID(N'dbo.LogCOFEPRIS'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        public static readonly Modulo Crm = new(
            "CRM", ModulosConfig.KEY_CRM, "CRM (prospectos, oportunidades y seguimientos)",
            ["Prospectos"],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.crm_Prospectos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        /// <summary>Carta Porte (complemento SAT de traslado de mercancía). El uso
        /// real es su tabla.</summary>
        public static readonly Modulo CartaPorte = new(
            "CARTAPORTE", ModulosConfig.KEY_CARTA_PORTE, "Carta Porte (traslado de mercancía por carretera)",
            [],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.CartaPorte'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        /// <summary>Contabilidad: el uso se mide por pólizas, periodos contables,
        /// saldos iniciales o activos fijos.</summary>
        public static readonly Modulo Contabilidad = new(
            "CONTABILIDAD", ModulosConfig.KEY_CONTABILIDAD, "Contabilidad (pólizas, catálogo de cuentas, estados financieros)",
            ["Contabilidad"],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.Polizas'), OBJECT_ID(N'dbo.PeriodosContables'),
                                                         OBJECT_ID(N'dbo.SaldosInicialesCuenta'), OBJECT_ID(N'dbo.ActivosFijos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        /// <summary>Bancos: cheques, depósitos y conciliación.</summary>
        public static readonly Modulo Bancos = new(
            "BANCOS", ModulosConfig.KEY_BANCOS, "Bancos (cheques, depósitos, conciliación bancaria)",
            ["Bancos"],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.Cheques'), OBJECT_ID(N'dbo.DepositosBanco'),
                                                         OBJECT_ID(N'dbo.ComprasSaldoRecargas'), OBJECT_ID(N'dbo.MovimientosBancarios'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        /// <summary>
        /// Each branch returns a single 0 or 1. The sp_executesql calls keep the
        /// IdDocumentoProduccion reference out of the outer batch's compilation when that column or
        /// the table is absent. When the column exists, only orders with a null
        /// IdDocumentoProduccion count as use.
        /// </summary>
        public static readonly Modulo Produccion = new(
            "PRODUCCION", ModulosConfig.KEY_PRODUCCION, "Producción (recetas, órdenes, centros de trabajo)",
            ["Producción"],
            // El uso se mide por las órdenes de producción.
            @"IF OBJECT_ID(N'dbo.OrdenesProduccion', N'U') IS NULL SELECT 0;
                  ELSE IF COL_LENGTH('dbo.OrdenesProduccion','IdDocumentoProduccion') IS NULL
                      EXEC sp_executesql N'SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.OrdenesProduccion) THEN 1 ELSE 0 END';
                  ELSE
                      EXEC sp_executesql N'SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.OrdenesProduccion WHERE IdDocumentoProduccion IS NULL) THEN 1 ELSE 0 END';");

        /// <summary>Catálogos extendidos: tabla de uso CatalogosExtendidos.</summary>
        public static readonly Modulo CatalogosExtendidos = new(
            "CATALOGOSEXT", "ART_CATALOGOS_EXTENDIDOS", "Catálogos extendidos en artículos",
            [],
            @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.CatalogosExtendidos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;");

        /// <summary>
        /// Static readonly fields initialise in textual order, so this array must stay below the
        /// module fields it reuses; declared above them, it would hold nulls. GrupoVisible takes
        /// the first matching entry. Autoservicio's query always returns 0, so it is enabled only
        /// by a captured TRUE/1.
        /// </summary>
        public static readonly Modulo[] Catalogo =
        [
            new("RESTAURANTE", ModulosConfig.KEY_RESTAURANTE, "Restaurante (mesas, comandas, cocina)",
                ["Restaurante"],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.MaestroComandas'), OBJECT_ID(N'dbo.Mesas'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
            Produccion,
            new("NOMINA", ModulosConfig.KEY_NOMINA, "Nóminas (empleados, periodos, recibos)",
                ["Nómina", "Nóminas"],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.NominaRecibos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
            new("LAVANDERIA", ModulosConfig.KEY_LAVANDERIA, "Lavandería (recepción, entrega, tarifas)",
                ["Lavandería"],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.LavOrdenes'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
            new("ESTACIONAMIENTO", ModulosConfig.KEY_ESTACIONAMIENTO, "Estacionamiento (boletos, tarifas, pensiones)",
                ["Estacionamiento"],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.EstBoletos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
            Farmacia,
            Crm,
            CartaPorte,
            Contabilidad,
            Bancos,
            CatalogosExtendidos,
            new("AUTOSERVICIO", ModulosConfig.KEY_AUTOSERVICIO, "Autoservicio (kiosko de pedidos)",
                [],
                @"SELECT 0;"),
            new("TRAZABILIDAD", null, "Trazabilidad (lotes, caducidades, números de serie)",
                ["Trazabilidad"],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.Lotes'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
            new("GENERICO", "INV_GENERICO_ACTIVO", "Traspaso por artículo genérico (varias telas entran como una)",
                [],
                @"SELECT CASE WHEN EXISTS (
                                  SELECT 1 FROM sys.partitions p
                                   WHERE p.object_id IN (OBJECT_ID(N'dbo.ArticulosGenericos'))
                                     AND p.index_id IN (0, 1) AND p.rows > 0)
                              THEN 1 ELSE 0 END;"),
        ];

        /// <summary>Caché en memoria de <see cref="Habilitado"/> por clave de módulo.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, bool> _cache
            = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The lock guards _cache, a plain Dictionary, across all reads, writes and clears.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>Ejecuta la consulta escalar de uso de un módulo.</summary>
        internal static System.Func<string, object?> EjecutarSondaDeUso = sql =>
        {
            // Each probe opens its own connection outside any caller transaction and allows the
            // query 15 seconds. Because this is an assignable internal field, code in the same
            // assembly can swap the probe.
            using var c = SqlConnectionFactory.OpenNew("EjecutarSondaDeUso");
            using var cmd = new SqlCommand(sql, c) { CommandTimeout = 15 };
            return cmd.ExecuteScalar();
        };
    }
}
