namespace IxriZo.Core.Recargas;

/// <summary>
/// Claves de los renglones de una recarga o pago de servicio: el monto y la comisión.
/// </summary>
public static class ArticulosRecarga
{
    /// <summary>El monto de la recarga o del pago de servicio.</summary>
    public const string ClaveMonto = "REC";

    /// <summary>La comisión por recarga o pago de servicio.</summary>
    public const string ClaveComision = "RECCOM";

    /// <summary>Nombre del artículo de la comisión.</summary>
    public const string NombreComision = "Comisión por recarga o pago de servicio";

    /// <summary>
    /// Tasa de IVA de la comisión (16 %).
    /// </summary>
    public const decimal TasaIvaComision = 0.16m;

    /// <summary>
    /// The key is trimmed and compared without regard to case, so " rec " and "reccom" match. A
    /// null key returns false.
    /// </summary>
    public static bool EsRenglonDeRecarga(string? claveArticulo)
    {
        var clave = (claveArticulo ?? string.Empty).Trim();
        return clave.Equals(ClaveMonto, StringComparison.OrdinalIgnoreCase)
            || clave.Equals(ClaveComision, StringComparison.OrdinalIgnoreCase);
    }
}
