using System;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Lavanderia;

/// <summary>
/// <b>Avisar al cliente que su orden está lista</b> (AVISO-CLIENTE-LAVANDERIA).
/// Casi cualquier lavandería de mostrador les avisa a sus clientes por WhatsApp cuando su ropa
/// está lista; sin ese aviso, los pedidos se quedan días sin recoger.
/// </summary>
public static class LavanderiaAvisoService
{
    /// <summary>Mensaje que se le manda al cliente. {cliente}, {folio} y {saldo} se reemplazan.</summary>
    public const string ClaveMensaje = "LAV_MSG_LISTO";

    public const string MensajePorOmision =
        "Hola {cliente}, su pedido {folio} ya está listo para recoger. {saldo}¡Gracias!";

    /// <summary>El mensaje guardado, o el de omisión.</summary>
    public static string Plantilla()
    {
        try
        {
            var s = new ConfigService().Get(ClaveMensaje);
            return string.IsNullOrWhiteSpace(s) ? MensajePorOmision : s;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[LavanderiaAviso] plantilla: " + ex.Message);
            return MensajePorOmision;
        }
    }

    /// <summary>Guarda el mensaje pasando por el diálogo de alcance, como cualquier ajuste.</summary>
    public static bool GuardarPlantilla(IWin32Window? dueno, string texto, AlcanceConfiguracion.Alcance alcance) =>
        AlcanceConfigUi.Guardar(dueno,
            new[] { new System.Collections.Generic.KeyValuePair<string, string>(
                ClaveMensaje, string.IsNullOrWhiteSpace(texto) ? "" : texto.Trim()) },
            alcance, "Lavandería → Configuración", null, out _);

    public static string ComponerMensaje(string cliente, string folio, decimal saldo)
    {
        // The balance sentence ends in a space so it runs into the next word of the template; with
        // no balance it vanishes and the double space is collapsed below.
        var abono = saldo > 0 ? $"Queda un saldo de {saldo:C2} por pagar al recoger. " : string.Empty;
        return Plantilla()
            .Replace("{cliente}", (cliente ?? string.Empty).Trim())
            .Replace("{folio}", (folio ?? string.Empty).Trim())
            .Replace("{saldo}", abono)
            .Replace("  ", " ").Trim();
    }

    /// <summary>
    /// Manda el aviso y lo anota en el historial de la orden.
    ///
    /// <para>El historial importa aquí: es lo que deja constancia de que al cliente ya se le
    /// avisó.</para>
    /// </summary>
    public static bool AvisarListo(IWin32Window? owner, int idOrden, bool preguntar = true)
    {
        var d = LavanderiaService.ObtenerParaRecibo(idOrden);
        if (d.Rows.Count == 0) return false;
        var r = d.Rows[0];
        var telefono = Txt(r["TelefonoCliente"]);
        var cliente = Txt(r["NombreCliente"]);
        var folio = Txt(r["Folio"]);
        // An order that already has a sale is treated as settled, so no balance is owed; otherwise
        // the balance is total minus advance, floored at zero, so an advance of 300 on a total of
        // 250 gives 0, not -50.
        var saldo = r["IdVenta"] != DBNull.Value
            ? 0m
            : Math.Max(0m, Dec(r["Total"]) - Dec(r["Anticipo"]));

        // Numbers are normalized with country code 52; an empty result means no usable phone.
        var numero = WhatsAppHelper.NormalizarNumero(telefono, "52");
        if (string.IsNullOrWhiteSpace(numero))
        {
            // With preguntar false, every outcome is silent and only the return value reports it.
            if (preguntar)
                XtraMessageBox.Show(
                    "La orden " + folio + " no tiene un teléfono válido, así que no se puede avisar.\n\n" +
                    "Captúrelo en la orden si quiere avisarle al cliente cuando esté lista.",
                    "Sin teléfono", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var mensaje = ComponerMensaje(cliente, folio, saldo);

        // Declining the confirmation sends nothing and writes nothing to the history.
        if (preguntar &&
            XtraMessageBox.Show(
                $"Avisar a {cliente} ({telefono}) que su pedido está listo?\n\n\"{mensaje}\"",
                "Avisar al cliente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;

        // API oficial si está configurada.
        if (WhatsAppCloudService.IsConfigurado)
        {
            try
            {
                // Blocks the UI thread until the API answers; the returned status is written into
                // the history note.
                var estado = WhatsAppCloudService.EnviarTextoAsync(numero, mensaje).GetAwaiter().GetResult();
                var avisoApi = Anotar(idOrden, "Aviso enviado por WhatsApp (" + estado + ")");
                if (preguntar)
                    XtraMessageBox.Show("Aviso enviado." + avisoApi, "WhatsApp",
                        MessageBoxButtons.OK,
                        avisoApi == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // A send that succeeded counts as delivered even if the history note failed; that
                // failure only changes the icon and appends text.
                return true;
            }
            catch (Exception ex)
            {
                // Any API failure, including one raised inside Anotar after sending, falls through
                // to opening the chat.
                AppLogger.Debug("[LavanderiaAviso] API: " + ex.Message);
                // Si falla, se cae al wa.me de abajo: el aviso importa más que la vía.
            }
        }

        // Opening the chat only prepares the message; the note says "prepared", not "sent".
        var abierto = WhatsAppHelper.AbrirChat(numero, mensaje);
        if (abierto)
        {
            var aviso = Anotar(idOrden, "Aviso preparado en WhatsApp");
            if (preguntar && aviso != null)
                XtraMessageBox.Show("El aviso se preparó en WhatsApp." + aviso, "WhatsApp",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (preguntar)
        {
            XtraMessageBox.Show(
                "No se pudo abrir WhatsApp en esta computadora.\n\nPuede copiar el mensaje y mandarlo desde el teléfono:\n\n" + mensaje,
                "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // True means the chat opened, not that the customer received the message.
        return abierto;
    }

    /// <summary>
    /// Anota el aviso y suma el contador. Si el historial no se pudo guardar, el fallo se
    /// registra y se devuelve un aviso para que lo muestre quien mandó el mensaje.
    /// </summary>
    private static string? Anotar(int idOrden, string nota)
    {
        // The counter is raised before the history is written and outside its try, so a failed
        // history write still leaves the count raised, and a counter failure propagates to the
        // caller.
        LavanderiaService.ContarAviso(idOrden);
        try
        {
            // A missing current user is recorded as user 0.
            LavanderiaService.AnotarEnHistorial(idOrden, Program.UsuarioActual?.IdUsuario ?? 0, nota);
            return null;
        }
        catch (Exception ex)
        {
            // El mensaje se mandó pero no quedó anotado: se da el folio, no el error crudo.
            var folio = Diagnostico.ErroresUi.Registrar("LavanderiaAvisoService.Anotar",
                ex, $"IdOrden={idOrden}");
            // Starts with blank lines because callers append it straight after their own message.
            return "\n\nPero no quedó anotado en el historial de la orden (folio " + folio +
                "): la orden no dice que se le avisó. Revise la conexión y repórtelo a soporte con ese folio.";
        }
    }

    private static string Txt(object? o) =>
        o == null || o == DBNull.Value ? "" : (o.ToString() ?? "").Trim();

    private static decimal Dec(object? o) =>
        o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
}
