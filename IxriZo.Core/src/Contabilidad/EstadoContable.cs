namespace IxriZo.Core.Contabilidad;

/// <summary>Estado de un documento del libro frente a la contabilización automática.</summary>
public enum EstadoContable
{
    /// <summary>Listo para contabilizarse.</summary>
    Pendiente,
    /// <summary>Ya tiene su póliza.</summary>
    YaContabilizado,
    /// <summary>Anterior al inicio de la contabilización, o sin inicio fijado.</summary>
    AnteriorAlInicio,
    /// <summary>Cancelado sin póliza previa.</summary>
    CanceladoSinContabilizar,
    /// <summary>Dentro de un rango que una póliza de periodo ya cubrió.</summary>
    CubiertoPorPeriodo,
    /// <summary>Sin movimientos que asentar.</summary>
    SinMovimientos,
    /// <summary>Reversa sin póliza previa.</summary>
    ReversaSinContabilizar
}
