using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Una clave que salió de cajero.ini y entró a la tabla Configuracion, con el grupo en el que vive
/// en el catálogo.
/// </summary>
public sealed record ClaveMovida(string Clave, bool EsSecreto, string Grupo);

/// <summary>
/// Las claves que se sacaron de cajero.ini para ponerlas en la tabla Configuracion.
/// </summary>
public static class ClavesMovidas
{
    /// <summary>
    /// Sello que se deja en cajero.ini para no volver a correr la migración.
    /// </summary>
    public const string MarcaMigrada = "CFG_INI_MIGRADO";

    /// <summary>Todas las claves movidas, con su grupo.</summary>
    public static IReadOnlyList<ClaveMovida> Todas { get; } = Construir();

    /// <summary>Case-insensitive, igual que el ini: COMISIONOTRO y ComisionOtro son la misma clave.</summary>
    public static bool Es(string? clave) => !string.IsNullOrEmpty(clave) && _porClave.ContainsKey(clave);

    /// <summary>
    /// Null or empty gives null; otherwise the lookup ignores case, like Es.
    /// </summary>
    public static ClaveMovida? Buscar(string? clave)
    {
        if (string.IsNullOrEmpty(clave)) return null;
        return _porClave.TryGetValue(clave, out var c) ? c : null;
    }

    /// <summary>
    /// Las claves que también forman parte de la configuración del DLL.
    /// </summary>
    public static IReadOnlySet<string> DelDllConfig { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Claude_ApiKey", "Claude_Modelo", "Claude_ModeloRouter",
        "IA_Activa",
        "IA_ConfianzaMinima",
        "SAT_FISCAL_SERVER", "SAT_FISCAL_DB",
    };

    /// <summary>
    /// ToDictionary throws on a repeated key, ignoring case, so listing one key in two groups fails
    /// when the type is first used, and every caller of this class fails with it.
    /// </summary>
    private static readonly Dictionary<string, ClaveMovida> _porClave = Todas.ToDictionary(c => c.Clave, StringComparer.OrdinalIgnoreCase);

    // Los grupos son los de la pantalla de configuración; un grupo mal escrito crearía otra lengüeta.
    private static List<ClaveMovida> Construir()
    {
        // Order is kept: groups and keys appear in Todas in the order they are added here.
        var l = new List<ClaveMovida>();
        void G(string grupo, bool secreto, params string[] claves)
        {
            foreach (var c in claves) l.Add(new ClaveMovida(c, secreto, grupo));
        }

        // Notificaciones: interruptores y umbrales.
        G("Notificaciones", false,
            "NOTIF_ENABLED",
            "NOTIF_LICENCIA", "NOTIF_STOCK", "NOTIF_OFERTAS", "NOTIF_CADUCIDAD", "NOTIF_RETIROS",
            "NOTIF_CARTERA", "NOTIF_NEGATIVOS", "NOTIF_BAJOCOSTO", "NOTIF_FALTANTE", "NOTIF_CANCELACIONES",
            "NOTIF_SINFACTURAR", "NOTIF_CFDI_PEND", "NOTIF_CXP", "NOTIF_META", "NOTIF_INACTIVOS",
            "NOTIF_SINVENTA", "NOTIF_RESURTIDO", "NOTIF_COTIZACIONES", "NOTIF_ALERTAS",
            "NOTIF_RESURTIDO_DIAS", "NOTIF_TRANSITO_DIAS", "NOTIF_COTIZACIONES_DIAS",
            "NOTIF_LICENCIA_DIAS", "NOTIF_DIAS_OFERTA", "NOTIF_DIAS_CADUCIDAD", "NOTIF_RETIRO_TOL_MIN",
            "NOTIF_INTERVALO_MIN", "NOTIF_SINVENTA_DIAS", "NOTIF_BAJOCOSTO_DIAS", "NOTIF_FALTANTE_MIN",
            "NOTIF_FALTANTE_DIAS", "NOTIF_CANCELA_MIN", "NOTIF_CXP_DIAS", "NOTIF_META_MENSUAL",
            "NOTIF_INACTIVO_DIAS");

        // Alertas de estación.
        G("Alertas", false, "ALERTAS_DESPACHO_MIN", "ALERTAS_VIGILANCIA_MIN", "ALERTAS_VIGILANCIA_REPITE_H");

        // Facturación diferida.
        G("Factura electrónica", false, "CFDI_DIFERIDO_AUTO", "CFDI_DIFERIDO_MIN", "CFDI_DIFERIDO_DIAS");

        // Only one diagnostic key is listed, and it is not secret.
        G("Diagnóstico", false, "PERF_TELEMETRIA");

        // WhatsApp Cloud: número y credencial.
        G("WhatsApp", false, "WA_CLOUD_PHONE_NUMBER_ID");
        // The same group is used in two calls so that only the token is marked secret.
        G("WhatsApp", true, "WA_CLOUD_ACCESS_TOKEN");

        // Recargas: primero las opciones, luego los tres secretos.
        G("Recargas", false,
            "EmidaEndpoint", "EmidaTimeoutSeconds", "EmidaRetryCount", "EmidaRetryDelayMs",
            "EmidaIgnoreSslErrors", "EmidaComisionRecarga", "EmidaComisionServicio", "EmidaComisionOtro",
            "EmidaMostrarSaldoPOS", "EmidaHabilitado", "EmidaInvoice", "EmidaSeparaComision",
            "EmidaLookupIntervalSeconds", "EmidaLookupMaxAttempts", "EmidaSiteId", "EmidaMarca", "EmidaOmiteMensaje");
        // These three identifiers are marked secret, so ClavesNoExportables keeps them out even
        // though their names contain no secret word.
        G("Recargas", true, "EmidaTerminalId", "EmidaClerkId", "EmidaMerchantId");

        // Sincronización con el espejo.
        G("Sincronización", false, "SYNC_TIENDA_ACTIVO", "SYNC_INTERVALO_SEG", "SYNC_LOTE", "SYNC_BACKFILL_AUTO", "SYNC_BACKFILL_LOTE", "SYNC_MODO");

        // Hora.
        G("Hora", false, "AZURE_SERVIDOR_HABILITADO", "AZURE_OFFSET_HORAS", "TimeOffsetMinutes", "TimeZoneId");

        // Inteligencia artificial: la clave del API va como secreto.
        G("Inteligencia artificial", false, "Claude_Modelo", "Claude_ModeloRouter", "IA_Activa", "IA_ConfianzaMinima");
        // Only the API key is secret; the other AI keys share its group and can be exported.
        G("Inteligencia artificial", true, "Claude_ApiKey");

        // Added to the existing "Factura electrónica" group; the group text must match the one
        // above exactly or it makes another tab.
        G("Factura electrónica", false, "SAT_FISCAL_SERVER", "SAT_FISCAL_DB");

        // Terminal bancaria.
        G("Terminal bancaria", false, "NETPAY_BASE_URL", "NETPAY_OAUTH_USER", "NETPAY_SERIAL",
            "NETPAY_STORE_ID", "NETPAY_CALLBACK_URL", "NETPAY_SALE_PATH", "NETPAY_OAUTH_PATH",
            "NETPAY_CANCEL_PATH", "NETPAY_REPRINT_PATH", "NETPAY_WAKE_DELAY_SEG");
        // Every NETPAY_ key is already excluded by prefix in ClavesNoExportables; the secret flag
        // here also matters for anything that reads EsSecreto.
        G("Terminal bancaria", true, "NETPAY_OAUTH_PASS", "NETPAY_AUTH_STRING", "NETPAY_CALLBACK_SECRET");

        // Every entry in DelDllConfig must also appear in this list.
        return l;
    }
}
