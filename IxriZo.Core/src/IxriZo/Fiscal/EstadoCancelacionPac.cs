namespace IxriZo.Fiscal;

/// <summary>Estado de cancelación de un CFDI ante el PAC.</summary>
public enum EstadoCancelacionPac
{
    /// <summary>Cancelado sin necesidad de aceptación del receptor.</summary>
    ConfirmadaInmediata,
    /// <summary>En proceso: el receptor debe aceptar la cancelación.</summary>
    EnProceso,
}
