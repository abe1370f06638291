namespace IxriZo.Core.Recargas;

/// <summary>
/// Categoría y comisión del cobro de un producto EMIDA: la categoría guardada como texto, la que se
/// deduce del producto (grupo, tipo de flujo A venta / B pago, nombre del carrier) y la comisión fija
/// que las opciones dan a cada categoría.
/// </summary>
public static class CobroRecarga
{
    /// <summary>La categoría escrita como texto ("Recarga", "Servicio", "Otro"); null si está vacía o no se reconoce.</summary>
    public static CategoriaRecarga? Interpretar(string? texto)
    {
        var t = (texto ?? string.Empty).Trim();
        if (t.Length == 0 || char.IsDigit(t[0]) || t[0] == '-') return null;
        return Enum.TryParse<CategoriaRecarga>(t, true, out var c) && Enum.IsDefined(typeof(CategoriaRecarga), c)
            ? c : null;
    }

    /// <summary>Si la categoría es el pago de un servicio.</summary>
    public static bool EsPagoDeServicio(CategoriaRecarga categoria) => categoria == CategoriaRecarga.Servicio;

    /// <summary>
    /// Si se manda como pago de recibo (BillPayment): lo dice el tipo de flujo del producto
    /// (B pago, A venta); sin él, la categoría.
    /// </summary>
    public static bool EsPagoDeRecibo(string? flowType, CategoriaRecarga categoria) => FlujoProveedor(flowType) switch
    {
        "B" => true,
        "A" => false,
        _ => EsPagoDeServicio(categoria),
    };

    /// <summary>La comisión fija de la categoría, tomada de las opciones.</summary>
    public static decimal Comision(CategoriaRecarga categoria, decimal comisionRecarga, decimal comisionServicio, decimal comisionOtro) =>
        categoria switch
        {
            CategoriaRecarga.Recarga => comisionRecarga,
            CategoriaRecarga.Servicio => comisionServicio,
            _ => comisionOtro,
        };

    /// <summary>
    /// La categoría de un producto: el grupo asignado a mano gana; si no, un flujo B es pago de
    /// servicio, un carrier de telefonía es recarga y lo demás es otro.
    /// </summary>
    public static CategoriaRecarga Clasificar(string? grupo, string? flowType, string? nombre)
    {
        if (Interpretar(grupo) is { } asignada) return asignada;
        if (FlujoProveedor(flowType) == "B") return CategoriaRecarga.Servicio;
        var n = (nombre ?? string.Empty).ToUpperInvariant();
        return Telefonia.Any(n.Contains) ? CategoriaRecarga.Recarga : CategoriaRecarga.Otro;
    }

    /// <summary>El tipo de flujo como se guarda (A o B); null si viene vacío o es otro.</summary>
    public static string? FlujoProveedor(string? flowType)
    {
        var t = (flowType ?? string.Empty).Trim().ToUpperInvariant();
        return t is "A" or "B" ? t : null;
    }

    /// <summary>Carriers de tiempo aire.</summary>
    private static readonly string[] Telefonia =
        { "TELCEL", "MOVISTAR", "AT&T", "ATT", "UNEFON", "IUSACELL", "VIRGIN", "BAIT", "WEEX", "OUI", "PILLOFON", "TIEMPO AIRE" };
}
