namespace IxriZo.Ventas;

/// <summary>
/// La ventana de cobro simplificada de la nota de venta: si está encendida en esta caja
/// (<c>POS_VENTANA_SIMPLIFICADA</c>) y si usa el diseño táctil (<c>POS_VENTANA_TACTIL</c>).
/// Se leen con el scope de la caja, igual que <see cref="ModoTouch"/>.
/// </summary>
public static class VentanaSimplificadaConfig
{
    public const string ClaveActiva = "POS_VENTANA_SIMPLIFICADA";
    public const string ClaveTactil = "POS_VENTANA_TACTIL";

    /// <summary>La ventana simplificada está encendida en esta caja.</summary>
    public static bool Activa => ModoTouch.LeerBanderaDeLaCaja(ClaveActiva);

    /// <summary>La ventana simplificada usa el diseño táctil.</summary>
    public static bool Tactil => ModoTouch.LeerBanderaDeLaCaja(ClaveTactil);
}
