/*
 * Carries the server's answer to an activation or revalidation; success means a Resultado of zero.
 */
using System;

namespace RenraVan.Licenciamiento;

/// <summary>Respuesta del servidor a una activación o revalidación de licencia.</summary>
public sealed class ResultadoActivacion
{
    public int Resultado { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string TipoLicencia { get; set; } = string.Empty;
    public DateTime? FechaVencimiento { get; set; }
    public int? DiasRestantes { get; set; }
    public int? MaxActivaciones { get; set; }
    public int? ActivacionesUsadas { get; set; }
    public string LicenciaFirmada { get; set; } = string.Empty;
    public DateTime? ServerTimeUtc { get; set; }

    public bool EsExito => Resultado == 0;

    /// <summary>
    /// Builds a local failure with Resultado -100, so EsExito is false. LicenseManager treats the
    /// code "ERROR_CONEXION" as a network failure.
    /// </summary>
    public static ResultadoActivacion Error(string codigo, string mensaje)
        => new ResultadoActivacion { Resultado = -100, Codigo = codigo, Mensaje = mensaje };
}
