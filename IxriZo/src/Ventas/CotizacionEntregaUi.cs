/*
 * Wraps printing and sending a quotation from the UI, turning failures into logged errors and
 * message boxes so that callers only receive a bool. OfrecerEnviarAsync asks
 * EnvioDocumento.Resolver for a plan based on three inputs: the configured send mode, whether the
 * customer has an email address, and whether mail is configured. Depending on the plan it sends
 * directly, asks first or stops, and EnviarAsync performs the actual email send. The WhatsApp pair
 * follows the same pattern: OfrecerWhatsAppAsync checks the CotizacionOpciones switch and asks the
 * user, then EnviarWhatsAppAsync sends. Avisar and Preguntar show DevExpress message boxes, owned
 * by the given window when it is not null.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Correo;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Ventas
{
    public static class CotizacionEntregaUi
    {
        /// <summary>
        /// Returns the print service's result. Any exception is logged, shown as a warning and
        /// turned into false.
        /// </summary>
        public static bool ImprimirConPregunta(IWin32Window owner, int idCotizacion, bool mostrarPreview = true)
        {
            try
            {
                return new CotizacionPrintService().ImprimirCotizacion(idCotizacion, mostrarPreview);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("CotizacionEntregaUi.ImprimirConPregunta", ex);
                Avisar(owner, "No fue posible imprimir la cotización: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }
        }

        public static async Task<bool> OfrecerEnviarAsync(IWin32Window owner, int idCotizacion)
        {
            try
            {
                var plan = EnvioDocumento.Resolver(
                    OpcionesDocumento.ModoEnvio("COTIZACION"),
                    TieneDestinatario(idCotizacion),
                    CorreoService.HayConfiguracionValida(out _),
                    false);
                // When the plan neither sends nor asks, the user is told only if the plan reports
                // it was downgraded, using its reason, and the method returns false.
                if (!plan.Envia && !plan.Pregunta)
                {
                    if (plan.Degradado)
                        Avisar(owner, "No se envió la cotización por correo. " + plan.Motivo, MessageBoxIcon.Information);
                    return false;
                }
                if (plan.Envia)
                    return await EnviarAsync(owner, idCotizacion);
                // The send continues only when the user answers Yes.
                if (Preguntar(owner, "¿Desea enviar esta cotización por correo electrónico ahora?", "Enviar cotización") !=
                    DialogResult.Yes)
                    return false;
                return await EnviarAsync(owner, idCotizacion);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("CotizacionEntregaUi.OfrecerEnviarAsync", ex);
                Avisar(owner, "No fue posible procesar el envío por correo: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Answers whether the quotation's customer has at least one email address. A non-positive
        /// id or any error counts as true, which leaves the decision to the later send. A Clientes
        /// table with neither an Email nor an email column counts as false.
        /// </summary>
        private static bool TieneDestinatario(int idCotizacion)
        {
            if (idCotizacion <= 0) return true;
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    // Picks whichever of the two spellings exists on dbo.Clientes and puts that
                    // name into the query text.
                    var col = ColumnaClientes(cnn, "Email") ? "Email" : ColumnaClientes(cnn, "email") ? "email" : string.Empty;
                    if (col.Length == 0) return false;
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT TOP 1 ISNULL(c." + col + ",'') FROM dbo.Cotizaciones q INNER JOIN dbo.Clientes c ON c.IdCliente = q.IdCliente WHERE q.IdCotizacion = @Id", cnn) { CommandTimeout = 30 })
                    {
                        cmd.Parameters.AddWithValue("@Id", idCotizacion);
                        // A null result is treated as blank. The value is split by
                        // CorreoDestinatarios.Separar, and any non-empty result makes this true.
                        return CorreoDestinatarios.Separar(cmd.ExecuteScalar()?.ToString() ?? string.Empty).Count > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CotizacionEntregaUi.TieneDestinatario] " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// True only when COL_LENGTH finds the column on dbo.Clientes; a failed query reads as a
        /// missing column.
        /// </summary>
        private static bool ColumnaClientes(Microsoft.Data.SqlClient.SqlConnection cnn, string columna)
        {
            try
            {
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Clientes', @c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// A non-positive id returns false without showing a message. On success the box shows
        /// res.Correo; otherwise it shows res.Motivo as a warning.
        /// </summary>
        public static async Task<bool> EnviarAsync(IWin32Window owner, int idCotizacion)
        {
            if (idCotizacion <= 0) return false;
            CotizacionPrintService.ResultadoEnvioCotizacion res;
            try
            {
                res = await new CotizacionPrintService().EnviarCotizacionAsync(idCotizacion);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("CotizacionEntregaUi.EnviarAsync", ex);
                Avisar(owner, "No fue posible enviar la cotización por correo: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }

            if (res.Enviado)
            {
                Avisar(owner, "Cotización enviada por correo a " + res.Correo + ".", MessageBoxIcon.Information);
                return true;
            }

            Avisar(owner, res.Motivo, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Works like EnviarAsync, with two differences when nothing is sent: the icon is
        /// Information if res.ChatAbierto and Warning otherwise, and the method returns res.Algo
        /// instead of false.
        /// </summary>
        public static async Task<bool> EnviarWhatsAppAsync(IWin32Window owner, int idCotizacion)
        {
            if (idCotizacion <= 0) return false;

            ResultadoWhatsAppCotizacion res;
            try
            {
                res = await CotizacionWhatsAppService.EnviarAsync(idCotizacion);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("CotizacionEntregaUi.EnviarWhatsAppAsync", ex);
                Avisar(owner, "No fue posible mandar la cotización por WhatsApp: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }

            if (res.Enviado)
            {
                Avisar(owner, "Cotización enviada por WhatsApp.", MessageBoxIcon.Information);
                return true;
            }

            Avisar(owner, res.Motivo, res.ChatAbierto ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return res.Algo;
        }

        public static async Task<bool> OfrecerWhatsAppAsync(IWin32Window owner, int idCotizacion)
        {
            try
            {
                if (idCotizacion <= 0) return false;
                if (!CotizacionOpciones.PreguntaWhatsApp()) return false;
                // This box is shown without an owner window, unlike the ones from Avisar and
                // Preguntar.
                if (XtraMessageBox.Show("¿Mandar la cotización por WhatsApp?", "Cotización",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return false;
                return await EnviarWhatsAppAsync(owner, idCotizacion);
            }
            catch (Exception ex)
            {
                // Errors here are only logged; no message is shown to the user.
                ErroresUi.Registrar("CotizacionEntregaUi.OfrecerWhatsAppAsync", ex);
                return false;
            }
        }

        private static void Avisar(IWin32Window owner, string mensaje, MessageBoxIcon icono)
        {
            if (owner != null) XtraMessageBox.Show(owner, mensaje, "Cotización", MessageBoxButtons.OK, icono);
            else XtraMessageBox.Show(mensaje, "Cotización", MessageBoxButtons.OK, icono);
        }

        private static DialogResult Preguntar(IWin32Window owner, string mensaje, string titulo)
        {
            return owner == null
                ? XtraMessageBox.Show(mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                : XtraMessageBox.Show(owner, mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
