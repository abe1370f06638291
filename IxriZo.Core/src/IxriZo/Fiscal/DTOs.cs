namespace IxriZo.Fiscal;

/// <summary>
/// Resultado del procesamiento completo CFDI.
/// </summary>
public sealed class CFDIProcessResult
{
    public bool Exitoso { get; init; }
    public int IdFactura { get; init; }
    public int IdVenta { get; init; }
    public string? UUID { get; init; }
    public string? XmlTimbrado { get; init; }
    public string? RutaXml { get; init; }
    public string? RutaPdf { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Resultado del timbrado PAC.
/// </summary>
public sealed class PACResponse
{
    public string UUID { get; init; } = string.Empty;
    public string XmlTimbrado { get; init; } = string.Empty;
}

/// <summary>
/// Resultado de cancelación.
/// </summary>
public sealed class CancelacionResult
{
    public bool Exitoso { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Set when the cancellation request has been submitted but not yet resolved.
    /// </summary>
    public bool EnProceso { get; init; }
    public string? Mensaje { get; init; }

    /// <summary>
    /// Indica que un ADMINISTRADOR puede confirmar el registro manualmente.
    /// </summary>
    public bool PuedeConfirmarAdmin { get; init; }

    /// <summary>
    /// Cantidad de notas de venta pendientes que se guardaron.
    /// </summary>
    public int VentasPendientesGuardadas { get; init; }
}

/// <summary>
/// Resultado de una solicitud de cancelación ante el PAC.
/// </summary>
public sealed class CancelacionPacResultado
{
    /// <summary>
    /// The state is reported together with the provider's raw code, message and acknowledgement, so
    /// callers can keep them.
    /// </summary>
    public EstadoCancelacionPac Estado { get; init; }
    public string CodigoPac { get; init; } = string.Empty;
    public string MensajePac { get; init; } = string.Empty;
    public string Acuse { get; init; } = string.Empty;
}

/// <summary>
/// Resultado de consulta de estatus SAT.
/// </summary>
public sealed class ConsultaEstatusCfdiResultado
{
    public EstadoCfdiSat Estado { get; init; }
    public string EstatusCancelacion { get; init; } = string.Empty;
    public string CodigoEstatus { get; init; } = string.Empty;
    public string Detalle { get; init; } = string.Empty;
    /// <summary>
    /// False means the status lookup got no answer, so Estado should not be treated as a real
    /// status.
    /// </summary>
    public bool Consultado { get; init; }
}

/// <summary>
/// Resultado de reconciliar un CFDI timbrado con el SAT.
/// </summary>
public sealed class ReconciliacionResult
{
    /// <summary>CFDI confirmado como vigente ante el SAT.</summary>
    public bool Confirmada { get; init; }

    /// <summary>Hubo respuesta del SAT.</summary>
    public bool PudoConsultar { get; init; }

    /// <summary>CFDI rechazado explícitamente.</summary>
    public bool Rechazada { get; init; }

    /// <summary>Un ADMINISTRADOR puede confirmar el resultado manualmente.</summary>
    public bool PuedeConfirmarAdmin { get; init; }

    /// <summary>Se espera a que haya una caja abierta.</summary>
    public bool EsperaCajaAbierta { get; init; }

    public string Mensaje { get; init; } = string.Empty;
}
