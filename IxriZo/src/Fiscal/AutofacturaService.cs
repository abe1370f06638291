/*
 * Builds the link printed on a sale ticket for requesting an invoice, or returns null when no link
 * should be printed. Configuration values decide whether a link is made, which client identifier
 * goes in the path, and which of two modes applies. The internal mode appends a token generated
 * with a lazily created HMAC key. The portal mode adds query values read from the sale's database
 * row. Errors are logged at debug level and turn into null, so callers get either a URL or
 * nothing.
 */
using System;
using System.Text;
using IxriZo.Configuracion;
using IxriZo.Core.Fiscal;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Fiscal
{
    public static class AutofacturaService
    {
        public const string KeyHmac = "AUTOFACTURA_HMAC_KEY";
        public const string KeyCliente = "AUTOFACTURA_CLIENTE";
        public const string KeyUrl = "AUTOFACTURA_URL";
        public const string KeyTicket = "AUTOFACTURA_TICKET";
        public const string KeyModo = "AUTOFACTURA_MODO";
        public const string ModoPortal = "PORTAL";
        public const string ModoInterno = "INTERNO";
        public const string UrlPortalDefault = "https://facturacion.codesi.mx";
        public const string UrlInternaDefault = "https://callback.example/autofactura";

        /// <summary>
        /// Filled on the first call to ObtenerLlaveHmac and kept for the life of the process, so
        /// later calls skip the configuration lookup.
        /// </summary>
        private static string _llaveCache;

        public static string ObtenerLlaveHmac()
        {
            if (_llaveCache != null) return _llaveCache;
            var cfg = new ConfigService();
            var k = (cfg.Get(KeyHmac) ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(k))
            {
                // Two GUIDs in "N" format give a 64-character hex key. It is saved back to
                // configuration so the same key is read on later runs.
                k = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                cfg.Set(KeyHmac, k);
            }
            return _llaveCache = k;
        }

        public static string UrlParaTicket(int idVenta, string folio)
        {
            try
            {
                var cfg = new ConfigService();
                // A missing setting counts as "1", so links are produced unless the setting is
                // exactly "0".
                if ((cfg.Get(KeyTicket) ?? "1").Trim() == "0") return null;
                var cliente = (cfg.Get(KeyCliente) ?? string.Empty).Trim();
                // With no client identifier or a non-positive sale id there is nothing to link, so
                // the result is null.
                if (cliente.Length == 0 || idVenta <= 0) return null;
                // A missing mode falls back to portal. The comparison ignores case, so "interno"
                // also selects internal mode.
                var interno = string.Equals((cfg.Get(KeyModo) ?? ModoPortal).Trim(), ModoInterno, StringComparison.OrdinalIgnoreCase);
                var baseUrl = (cfg.Get(KeyUrl) ?? string.Empty).Trim();
                if (baseUrl.Length == 0) baseUrl = interno ? UrlInternaDefault : UrlPortalDefault;
                // Removing trailing slashes keeps the "/" joins below from producing "//".
                baseUrl = baseUrl.TrimEnd('/');
                if (interno)
                {
                    var tok = AutofacturaToken.Generar(idVenta, folio, ObtenerLlaveHmac());
                    return $"{baseUrl}/{Uri.EscapeDataString(cliente)}/{idVenta}/{tok}";
                }
                return UrlPortalCodesi(baseUrl, cliente, idVenta, folio);
            }
            catch (Exception ex) { AppLogger.Debug("[Autofactura.Url] " + ex.Message); return null; }
        }

        // Prefill del portal: GET <portal>/<slug>?folio=..&consumption_date=YYYY-MM-DD&hora=HH:mm&total=..
        private static string UrlPortalCodesi(string baseUrl, string slug, int idVenta, string folio)
        {
            var url = baseUrl + "/" + Uri.EscapeDataString(slug);
            var venta = LeerVentaParaQr(idVenta);
            var f = (folio ?? string.Empty).Trim();
            // With no folio and no sale data, the bare URL is returned without a dangling "?".
            if (venta == null && f.Length == 0) return url;
            var qs = new StringBuilder(url).Append('?');
            if (f.Length > 0) qs.Append("folio=").Append(Uri.EscapeDataString(f));
            if (venta != null)
            {
                // The "&" is written only when a folio came first, so the query never starts with
                // "&".
                if (f.Length > 0) qs.Append('&');
                // Invariant culture keeps the output independent of the machine's locale. For
                // example, a total of 1234.5 is written as "1234.50" and never with a comma.
                qs.Append("consumption_date=").Append(venta.Value.Fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("&hora=").Append(Uri.EscapeDataString(venta.Value.Fecha.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)))
                  .Append("&total=").Append(venta.Value.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            return qs.ToString();
        }

        private static (DateTime Fecha, decimal Total)? LeerVentaParaQr(int idVenta)
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew("LeerVentaParaQr"))
                {
                    using (var cmd = new SqlCommand("SELECT CAST(Fecha AS DATETIME), ISNULL(Total, 0) FROM dbo.Ventas WHERE IdVenta = @v", cn))
                    {
                        // The timeout is 10 seconds, so a slow query costs at most that long
                        // before it throws and the catch below returns null.
                        cmd.CommandTimeout = 10;
                        cmd.Parameters.AddWithValue("@v", idVenta);
                        using (var r = cmd.ExecuteReader())
                        {
                            // A missing row or a null date gives null, and the portal link then
                            // carries only the folio. A null Total is read as 0 because of ISNULL.
                            if (!r.Read() || r.IsDBNull(0)) return null;
                            return (r.GetDateTime(0), r.GetDecimal(1));
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Autofactura.LeerVenta] " + ex.Message); return null; }
        }
    }
}
