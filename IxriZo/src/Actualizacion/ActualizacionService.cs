using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Actualizacion
{
    // Resultado de consultar el manifiesto. Version es la cadena tal cual (viene validada como System.Version).
    public sealed record InfoActualizacion(string Version, string Url, string Notas, string Sha256, long Size);

    // Auto-actualización: al arrancar, SIN bloquear, lee un manifiesto JSON por HTTPS (la URL va en la tabla
    // Configuracion, clave ACTUALIZACION_URL) y, si la versión del servidor es mayor que la del ejecutable,
    // ofrece actualizar (ver ActualizadorService).
    //
    // Manifiesto esperado:
    // { "version": "1.9.63", "url": "https://.../Setup.IxriZo.1.9.63.zip",
    //   "notas": "texto corto de qué cambia", "sha256": "64 hex minúsculas", "size": 123456789 }
    public static class ActualizacionService
    {
        // El chequeo automático corre solo una vez por proceso.
        private static int _yaVerificado;

        // Cliente con timeout propio para que una red lenta no deje colgada la verificación.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        // Los hosts por los que puede llegar un manifiesto o un paquete de actualización. Lo que se baja se
        // ejecuta, así que un host fuera de esta lista se rechaza.
        private static readonly string[] HostsPermitidos = { "update.vendor.example", "packages.vendor.example" };

        // Lectura y validación de la URL de actualización.
        // Solo se acepta HTTPS contra un host conocido (ver HostsPermitidos): cualquier otra cosa se
        // rechaza. Así un manifiesto comprometido no puede llevar a bajar y ejecutar un paquete ajeno.
        internal static bool UrlConfiable(string url, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrWhiteSpace(url))
            {
                motivo = "URL vacía";
                return false;
            }
            // Trimmed here, so leading or trailing spaces in the configured URL do not cause a
            // rejection.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            {
                motivo = "URL malformada";
                return false;
            }
            if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                motivo = "el esquema debe ser https (llegó '" + u.Scheme + "')";
                return false;
            }
            foreach (var h in HostsPermitidos)
            {
                // Only an exact host match counts; a subdomain of an allowed host is rejected.
                if (string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            motivo = "el host '" + u.Host + "' no está en la lista de hosts permitidos";
            return false;
        }

        // La URL no viene cableada: se lee de la tabla Configuracion (clave ACTUALIZACION_URL) a través de ConfigCache.
        public static string UrlManifiesto
            => ConfigCache.Get("ACTUALIZACION_URL")?.Trim() ?? string.Empty;

        // Consulta el manifiesto. Devuelve el release SOLO si la versión es mayor que la del ejecutable; nunca lanza.
        public static async Task<InfoActualizacion> ConsultarAsync()
        {
            string url = UrlManifiesto;
            if (string.IsNullOrWhiteSpace(url))
            {
                // No URL configured means updates are off; this case is not logged.
                return null;
            }
            if (!UrlConfiable(url, out var motivo))
            {
                AppLogger.Warn("[ActualizacionService] ACTUALIZACION_URL rechazada (" + motivo + "): " + url);
                return null;
            }
            try
            {
                // Any network, timeout or JSON error falls to the catch below and reads as no
                // update.
                var json = await _http.GetStringAsync(url).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var raiz = doc.RootElement;

                var version = raiz.TryGetProperty("version", out var vEl) ? (vEl.GetString() ?? "") : "";
                // Example: "1.9" and "1.9.63" parse, "v1.9" does not and gives no update.
                if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version, out var verRemota) || verRemota == null)
                {
                    return null;
                }

                // Solo es actualización si el que viene es más nuevo que el que corre ahora.
                if (verRemota <= MigrationRunner.AppVersion)
                {
                    return null;
                }

                var pkgUrl = raiz.TryGetProperty("url", out var uEl) ? (uEl.GetString() ?? "") : "";
                var notas = raiz.TryGetProperty("notas", out var nEl) ? (nEl.GetString() ?? "") : "";
                var sha256 = raiz.TryGetProperty("sha256", out var hEl) ? (hEl.GetString() ?? "") : "";
                // A missing or non-integer size becomes 0.
                var size = raiz.TryGetProperty("size", out var sEl) && sEl.TryGetInt64(out var s) ? s : 0L;

                // La URL del paquete viene del manifiesto: tiene que pasar la misma validación que la del propio
                // manifiesto antes de que nadie la descargue o la ejecute.
                if (!UrlConfiable(pkgUrl, out var motivoPkg))
                {
                    AppLogger.Warn($"[ActualizacionService] manifiesto v{version} rechazado: la URL del paquete no es confiable ({motivoPkg}): {pkgUrl}");
                    return null;
                }

                // Sin sha256 NO se actualiza: el paquete se baja de internet, se descomprime y se ejecuta como admin.
                if (string.IsNullOrWhiteSpace(sha256))
                {
                    AppLogger.Warn($"[ActualizacionService] manifiesto v{version} rechazado: no trae sha256 y la integridad no es opcional.");
                    return null;
                }

                return new InfoActualizacion(version, pkgUrl, notas, sha256, size);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ActualizacionService] " + ex.Message);
                return null;
            }
        }

        // Fire-and-forget: lanza la verificación y, si hay actualización, pregunta en el hilo de la UI.
        public static void VerificarEnSegundoPlano(Control owner)
        {
            // Exchange sets the flag before checking, so of two simultaneous callers only the
            // first starts a check.
            if (Interlocked.Exchange(ref _yaVerificado, 1) == 1)
            {
                return; // ya se verificó en este proceso
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    var info = await ConsultarAsync().ConfigureAwait(false);
                    // The form may have closed while the request ran; IsDisposed avoids
                    // BeginInvoke on a disposed control.
                    if (info == null || owner == null || owner.IsDisposed)
                    {
                        return;
                    }
                    // The dialog must open on the UI thread, so it is marshalled with BeginInvoke.
                    owner.BeginInvoke(new Action(() => OfrecerInstalar(owner, info)));
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("[ActualizacionService.Verificar] " + ex.Message);
                }
            });
        }

        // Búsqueda manual: no depende de _yaVerificado y avisa también cuando no hay nada que instalar.
        public static async void BuscarAhora(Control owner)
        {
            InfoActualizacion info;
            try
            {
                // ConfigureAwait(true) brings the code back to the UI thread, since it goes on to
                // show message boxes.
                info = await ConsultarAsync().ConfigureAwait(true);
            }
            catch
            {
                info = null;
            }
            if (owner == null || owner.IsDisposed)
            {
                return;
            }
            if (info == null)
            {
                // ConsultarAsync returns null for every failure, so any non-empty URL that fails
                // is reported as already up to date.
                var motivo = string.IsNullOrWhiteSpace(UrlManifiesto)
                    ? "No hay una URL de actualización configurada (clave ACTUALIZACION_URL)."
                    : "IxriZo ya está en la última versión.";
                XtraMessageBox.Show(owner, motivo, "Actualización",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            OfrecerInstalar(owner, info);
        }

        private static void OfrecerInstalar(Control owner, InfoActualizacion info)
        {
            var msg = "Hay una actualización disponible para las cajas: v" + info.Version + ".";
            if (!string.IsNullOrWhiteSpace(info.Notas))
            {
                msg += "\n\n" + info.Notas;
            }
            msg += "\n\n¿Desea instalarla ahora? IxriZo se cerrará, aplicará la actualización y volverá a "
                 + "abrir automáticamente. Se pedirá permiso de administrador.";

            var r = XtraMessageBox.Show(owner, msg, "Actualización disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                ActualizadorService.DescargarYAplicar(owner, info);
            }
        }
    }
}
