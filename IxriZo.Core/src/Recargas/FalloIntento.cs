namespace IxriZo.Core.Recargas;

/// <summary>Qué clase de fallo tuvo un envío de recarga.</summary>
public enum FalloIntento
{
    /// <summary>El envío no salió: se puede reenviar.</summary>
    NoSalio,
    /// <summary>Pudo haber llegado al proveedor.</summary>
    PosibleEnvio,
    /// <summary>El proveedor lo rechazó.</summary>
    RechazoProveedor,
}
