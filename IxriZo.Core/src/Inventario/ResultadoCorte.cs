namespace IxriZo.Core.Inventario;

/// <summary>Cómo quedó el plan de corte de rollos.</summary>
public enum ResultadoCorte
{
    /// <summary>Se cubre lo solicitado.</summary>
    Ok,
    /// <summary>Sólo se cubre una parte.</summary>
    Parcial,
    /// <summary>La solicitud no es válida.</summary>
    Rechazado,
    /// <summary>No hay rollos con metros disponibles.</summary>
    SinRollos,
}
