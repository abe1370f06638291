/*
 * Holds the settings for the Emida recharge provider: endpoint, terminal, clerk and merchant
 * credentials, timeouts, commissions, retry and lookup-polling values, and display flags. Tiempos
 * chooses TimeoutServicioSeconds when esPromesa is true and TimeoutSeconds otherwise, and passes
 * that value to TiemposEmida.Normalizar together with the lookup interval and attempt count.
 * CredencialesCompletas and FaltanCredenciales check only TerminalId and ClerkId, and they are the
 * settings that gate whether a request can be built.
 */
namespace IxriZo.Recargas.Models;

using System.Collections.Generic;

public sealed class EmidaOptions
{
    /// <summary>
    /// Endpoint starts with this value until configuration assigns another.
    /// </summary>
    public const string DefaultEndpoint = "https://ws-uat.axexo.com:8180/services/rpcrouter";
    public string Endpoint { get; set; } = DefaultEndpoint;
    public bool IgnoreSslErrors { get; set; }
    public string TerminalId { get; set; } = string.Empty;
    public string ClerkId { get; set; } = string.Empty;
    public string MerchantId { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 40;
    public decimal ComisionRecarga { get; set; } = 0m;
    public decimal ComisionServicio { get; set; } = 0m;
    public decimal ComisionOtro { get; set; } = 0m;
    public bool MostrarSaldoPOS { get; set; }
    public string ChatWidget { get; set; } = string.Empty;
    public bool Habilitado { get; set; } = false;
    public bool SeparaComision { get; set; } = false;
    /// <summary>Tiempo de espera en segundos para los pagos de servicio.</summary>
    public int TimeoutServicioSeconds { get; set; } = 60;

    /// <summary>Tiempos del SOAP y del Lookup normalizados con <c>TiemposEmida</c>.</summary>
    public IxriZo.Core.Recargas.TiemposConsulta Tiempos(bool esPromesa) =>
        IxriZo.Core.Recargas.TiemposEmida.Normalizar(new(
            esPromesa ? TimeoutServicioSeconds : TimeoutSeconds, LookupIntervalSeconds, LookupMaxAttempts));
    public string TipoFacturaDepositos { get; set; } = string.Empty;
    /// <summary>Si es <c>true</c>, no se usa el mensaje que manda el proveedor.</summary>
    public bool OmiteMensajeProveedor { get; set; } = false;
    public int RetryCount { get; set; } = 2;
    public int RetryDelayMs { get; set; } = 700;
    /// <summary>
    /// Passed with LookupMaxAttempts into Tiempos, so both reach TiemposEmida.Normalizar next to
    /// the chosen SOAP timeout.
    /// </summary>
    public int LookupIntervalSeconds { get; set; } = 10;
    public int LookupMaxAttempts { get; set; } = 4;

    /// <summary>
    /// Both IDs must contain non-whitespace text; MerchantId is not part of this check.
    /// </summary>
    public bool CredencialesCompletas => !string.IsNullOrWhiteSpace(TerminalId) && !string.IsNullOrWhiteSpace(ClerkId);

    /// <summary>Mensaje listo para avisar al cajero, o cadena vacía si las credenciales están completas.</summary>
    public string FaltanCredenciales()
    {
        // An empty result means nothing is missing, so callers can test the message itself instead
        // of the flag.
        if (CredencialesCompletas) return string.Empty;
        // Example: if only ClerkId is blank, the message names just "el ID de operador (clerk)";
        // if both are blank, the two phrases are joined with " y ".
        var faltan = new List<string>(2);
        if (string.IsNullOrWhiteSpace(TerminalId)) faltan.Add("el ID de terminal");
        if (string.IsNullOrWhiteSpace(ClerkId)) faltan.Add("el ID de operador (clerk)");
        return "Faltan las credenciales del proveedor de recargas: " + string.Join(" y ", faltan)
            + ". Se capturan en Configuración → Módulos → Emida.";
    }
    public string SiteId { get; set; } = string.Empty;
    public string Marca { get; set; } = string.Empty;
}
