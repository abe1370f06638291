using IxriZo.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Los candados del CORTE/CIERRE de caja (v3). Cada uno se ENCIENDE o se APAGA desde
    /// Herramientas -> Configuracion (Cortes y Cajas) con un interruptor, porque cada tienda
    /// necesita un control distinto: un restaurante NO puede impedir que corten por komandas
    /// abiertas (siempre hay mesas sirviendose), una farmacia con cotizaciones y facturas
    /// pendientes SI (asi no se va dinero sin reportar).
    /// </summary>
    internal static class CorteCandados
    {
        // Pendientes del turno.
        internal const string KEY_IMPIDE_COTIZACIONES = "CORTE_IMPIDE_COTIZACIONES_PENDIENTES";
        internal const string KEY_IMPIDE_FACTURAS     = "CORTE_IMPIDE_FACTURAS_PENDIENTES";
        internal const string KEY_IMPIDE_COMANDAS     = "CORTE_IMPIDE_COMANDAS_ABIERTAS";

        // No se puede cerrar caja si el efectivo excede el maximo parametrizado.
        internal const string KEY_MONTO_MAXIMO        = "CORTE_MONTO_MAXIMO";

        // La X no imprime importes.
        internal const string KEY_X_OCULTA_IMPORTES   = "CORTE_X_OCULTA_IMPORTES";

        internal static bool CorteXOcultaImportes()
        {
            return Prendido(KEY_X_OCULTA_IMPORTES);
        }

        /// <summary>
        /// Revisa las condiciones que IMPIDEN o ADVIERTEN el corte. null = puede cerrarse.
        /// No toca nada de BD: solo lee (tolerante a la version de la tienda: cada tabla y
        /// columna se revisa por separado y, si algo no existe, se omite en vez de tronar).
        ///
        /// CUANDO YA NO DEJA CERRAR
        ///  - Cotizaciones SIN convertir a venta (impedido por config).
        ///  - Facturas SIN timbrar (impedido por config).
        ///  - Cuentas de restaurante (komandas) ABIERTAS (impedido por config).
        ///  - Monto maximo parametrizado excedido (CORTE_MONTO_MAXIMO).
        ///  - Un TRASPASO DE CAJAS sin cerrar DE ESTA caja, o uno que va hacia ella
        ///    (<see cref="TraspasoCajaCierre"/>).
        /// </summary>
        internal static string MotivoBloqueo(int? idCaja, int idTienda, decimal efectivoEsperado)
        {
            // Callers that only need the blocking reason discard the non-blocking warning from the
            // transfer check.
            return MotivoBloqueo(idCaja, idTienda, efectivoEsperado, out _);
        }

        internal static string MotivoBloqueo(int? idCaja, int idTienda,
                                             decimal efectivoEsperado, out string aviso)
        {
            // Cleared first so every path returns a defined warning; only the transfer check can
            // set it.
            aviso = null;
            // Each enabled lock adds one bullet, so all reasons are reported together instead of
            // stopping at the first.
            var bloqueos = new List<string>();

            if (Prendido(KEY_IMPIDE_COTIZACIONES))
            {
                int n = ContarCotizacionesPendientes(idTienda);
                if (n > 0) bloqueos.Add($"• Hay {n} cotización(es) pendiente(s) de vender en esta tienda.");
            }

            if (Prendido(KEY_IMPIDE_FACTURAS))
            {
                int n = ContarFacturasSinTimbrar(idTienda);
                if (n > 0) bloqueos.Add($"• Hay {n} factura(s) pendiente(s) de timbrar.");
            }

            if (Prendido(KEY_IMPIDE_COMANDAS))
            {
                var (n, detalle) = ContarComandasAbiertas(idTienda);
                if (n > 0)
                    bloqueos.Add($"• Hay {(n == 1 ? "1 cuenta de restaurante abierta" : n + " cuentas de restaurante abiertas")} ({detalle})." +
                        " Cóbrelas o cancélelas antes del corte: una venta cobrada DESPUÉS del cierre cae al corte siguiente.");
            }

            // Zero, empty or unparseable maximum disables this lock, so an unset key never blocks
            // closing.
            decimal maximo = MontoMaximo();
            if (maximo > 0m && efectivoEsperado > maximo)
                bloqueos.Add($"• El efectivo en caja (${efectivoEsperado:N2}) excede el máximo permitido para cerrar (${maximo:N2}). " +
                             "Haga un retiro antes de cerrar.");

            // With no explicit register the current one is used; expected cash is passed lazily so
            // the transfer check only uses it when needed.
            var tras = TraspasoCajaCierre.Revisar(idTienda, idCaja ?? CajaService.CajaActual, () => efectivoEsperado);
            if (tras.Bloqueo != null) bloqueos.Add("• " + TraspasoCajaCierre.ConPunto(tras.Bloqueo));
            aviso = tras.Aviso;

            // null means closing is allowed; otherwise the bullets are joined one per line.
            return bloqueos.Count == 0 ? null : string.Join(Environment.NewLine, bloqueos);
        }

        // ------------- conteos tolerantes a la version de la tienda -------------

        private static int ContarCotizacionesPendientes(int idTienda)
        {
            // Any failure counts as zero pending, so a database problem here never blocks closing;
            // it is only logged.
            try
            {
                using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ContarCotizacionesPendientes");
                if (!TablaExiste(cnn, "Cotizaciones")) return 0;
                bool hayVendida = ColExiste(cnn, "Cotizaciones", "Vendida");
                bool hayEstado  = ColExiste(cnn, "Cotizaciones", "Estado");
                // Without either status column there is no way to tell sold from pending, so
                // nothing is counted.
                if (!hayVendida && !hayEstado) return 0;

                var cond = new List<string>();
                if (hayVendida) cond.Add("ISNULL(Vendida, 0) = 0");
                // When both columns exist both must say unsold, so a quote marked sold by either
                // one is not counted.
                if (hayEstado)  cond.Add("ISNULL(Estado, 'Vigente') <> 'Convertida'");

                // Rows with null IdTienda match every store, and stores without the column are
                // counted as a whole.
                string donde = ColExiste(cnn, "Cotizaciones", "IdTienda")
                    ? " AND ISNULL(IdTienda, @IdTienda) = @IdTienda" : string.Empty;

                using var cmd = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.Cotizaciones WHERE " + string.Join(" AND ", cond) + donde, cnn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                // COUNT always returns a row; the null fallback only guards the conversion.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex) { AppLogger.Debug("[CorteCandados.Cotizaciones] " + ex.Message); return 0; }
        }

        private static int ContarFacturasSinTimbrar(int idTienda)
        {
            try
            {
                using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ContarFacturasSinTimbrar");
                // Without a UUID column stamping cannot be checked, so no invoice is treated as
                // pending.
                if (!TablaExiste(cnn, "Facturas") || !ColExiste(cnn, "Facturas", "UUID")) return 0;

                string donde = ColExiste(cnn, "Facturas", "IdTienda")
                    ? " AND ISNULL(IdTienda, @IdTienda) = @IdTienda" : string.Empty;

                using var cmd = new SqlCommand(
                    "SELECT COUNT(1) FROM dbo.Facturas WHERE (ISNULL(UUID,'') = '' OR UUID LIKE 'PEND-%')" + donde, cnn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex) { AppLogger.Debug("[CorteCandados.Facturas] " + ex.Message); return 0; }
        }

        private static (int cuentas, string detalle) ContarComandasAbiertas(int idTienda)
        {
            try
            {
                using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ContarComandasAbiertas");
                if (!TablaExiste(cnn, "MaestroComandas")) return (0, "");

                string donde = ColExiste(cnn, "MaestroComandas", "IdTienda")
                    ? " AND ISNULL(mc.IdTienda, @IdTienda) = @IdTienda" : string.Empty;

                var mesas = new List<string>();
                int total = 0;
                // Status values 1 through 4 are the ones counted as open; tabs without a table
                // show as "para llevar".
                using (var cmd = new SqlCommand(
                    "\r\n                    SELECT ISNULL(m.Numero, N'para llevar') AS Mesa\r\n                    FROM dbo.MaestroComandas mc\r\n                    LEFT JOIN dbo.Mesas m ON m.IdMesa = mc.IdMesa\r\n                    WHERE mc.Status IN (1,2,3,4)" + donde + "\r\n                    ORDER BY mc.IdComanda", cnn))
                {
                    cmd.CommandTimeout = 15;
                    cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            total++;
                            // Every open tab is counted but only the first eight tables are
                            // listed, keeping the message short.
                            if (mesas.Count < 8) mesas.Add(rd["Mesa"]?.ToString() ?? "?");
                        }
                    }
                }

                // An ellipsis marks that more tabs exist than are listed, e.g. 11 open tabs list 8
                // tables then "…".
                string detalle = "mesas " + string.Join(", ", mesas) + (total > mesas.Count ? ", …" : "");
                return (total, total == 0 ? "" : detalle);
            }
            catch (Exception ex) { AppLogger.Debug("[CorteCandados.Comandas] " + ex.Message); return (0, ""); }
        }

        // ------------- helpers -------------

        private static bool Prendido(string clave)
        {
            try
            {
                string v = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                // Only TRUE, 1 or SI (case-insensitive, trimmed) turn a lock on; anything else, or
                // a read error, leaves it off.
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1" ||
                       string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static decimal MontoMaximo()
        {
            try
            {
                string v = (new ConfigService().Get(KEY_MONTO_MAXIMO) ?? string.Empty).Trim();
                if (v.Length == 0) return 0m;
                // Invariant culture means a dot is the decimal separator whatever the machine
                // locale.
                return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
            }
            catch { return 0m; }
        }

        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            // The 'U' type restricts the check to user tables, so a view with the same name does
            // not count.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
