namespace IxriZo.Core.Contabilidad;

/// <summary>Qué hacer con la póliza de un documento según su cancelación.</summary>
public enum AccionCancelacion
{
    Ninguna,
    /// <summary>El documento se canceló después de contabilizarse: se emite su contra-asiento.</summary>
    EmitirContraAsiento,
    /// <summary>Hay contra-asiento sin póliza de origen: se anula.</summary>
    AnularContraAsientoHuerfano
}
