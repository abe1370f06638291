namespace IxriZo.Core.Devoluciones;

/// <summary>A dónde vuelve el reintegro de una forma de pago.</summary>
public enum DestinoReintegro
{
    /// <summary>Sale del cajón de la tienda.</summary>
    Caja,
    /// <summary>Se abona a la cuenta del cliente.</summary>
    CuentaCliente,
    /// <summary>Lo devuelve la plataforma externa a su saldo.</summary>
    Externo,
}
